using System.Security.Cryptography;

namespace Soltetor.Core.Chat;

/// <summary>
/// Finished files content-addressed as &lt;root&gt;/&lt;sha256 of the whole file&gt;.
/// partial/ is receive staging: one &lt;sha256&gt; file that grows in order, renamed into place once
/// the sha256 of its bytes matches.
/// </summary>
public sealed class ContentStore
{
    /// <summary>File bytes per BytesChunk message for file transfer.</summary>
    public const int ChunkSize = 64_000;

    /// <summary>sha256 of zero bytes â€” the content id of an empty file.</summary>
    public static readonly string EmptySha256 = Enc.Hex(SHA256.HashData([]));

    private readonly string _partialDir, _stagingDir;
    private readonly object _gate = new();
    private readonly Dictionary<string, (FileStream File, long Bytes)> _openPartials = new();

    /// <summary>
    /// All three directories are created up front, so Store, Import and Append can write into them
    /// without checking first.
    /// </summary>
    public ContentStore(string root)
    {
        Root = root;
        _partialDir = Path.Combine(root, "partial");
        _stagingDir = Path.Combine(root, "staging");
        foreach (var d in new[] { root, _partialDir, _stagingDir }) Directory.CreateDirectory(d);
    }

    public string Root { get; }

    /// <summary>The path of a complete file by its sha256, or null.</summary>
    public string? File(string sha256)
    {
        if (!IsValidHash(sha256)) return null;
        var path = Path.Combine(Root, sha256);
        return System.IO.File.Exists(path) ? path : null;
    }

    public bool HasFile(string sha256) => File(sha256) is not null;

    /// <summary>Content-address the given bytes; returns their sha256.</summary>
    public string Store(byte[] data)
    {
        var sha256 = Enc.Hex(SHA256.HashData(data));
        var path = Path.Combine(Root, sha256);
        if (!System.IO.File.Exists(path))
        {
            // Writing under a fresh staging name and then moving it into place means a reader
            // never sees a half-written file at the content path.
            var temp = Path.Combine(_stagingDir, Guid.NewGuid().ToString());
            System.IO.File.WriteAllBytes(temp, data);
            // If the move fails because another writer put the same content there first, the
            // staged copy is deleted; the existing file already holds identical bytes.
            try { System.IO.File.Move(temp, path); }
            catch (IOException) { System.IO.File.Delete(temp); }
        }
        return sha256;
    }

    /// <summary>Keep <paramref name="bytes"/> under <paramref name="key"/>; returns the path, or null when there is nothing to keep.</summary>
    public string? Stage(string key, byte[]? bytes)
    {
        if (bytes is not { Length: > 0 }) return null;
        var path = Path.Combine(Root, key);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Stream any file into the store. Returns the sha256 and byte count.</summary>
    public (string Sha256, long Bytes) Import(Stream input)
    {
        // The hash is taken while the bytes are copied, so the final name is only known once the
        // stream ends. Staging is needed for that reason.
        var temp = Path.Combine(_stagingDir, Guid.NewGuid().ToString());
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytes;
        try
        {
            bytes = 0;
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[1 << 20];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    hash.AppendData(buffer, 0, n);
                    output.Write(buffer, 0, n);
                    bytes += n;
                }
            }
            var sha256 = Enc.Hex(hash.GetHashAndReset());
            var path = Path.Combine(Root, sha256);
            // The same content is already stored, so the new copy is dropped and the existing file
            // is kept.
            if (System.IO.File.Exists(path)) { System.IO.File.Delete(temp); }
            else
            {
                // Another import of the same bytes may have moved its copy in first; that copy is kept.
                try { System.IO.File.Move(temp, path); }
                catch (IOException) when (System.IO.File.Exists(path)) { System.IO.File.Delete(temp); }
                catch (IOException ex) { throw new IOException("Couldn't store file", ex); }
            }
            return (sha256, bytes);
        }
        finally { hash.Dispose(); }
    }

    /// <summary>Random-access reads of a complete file, or null when it is not here.</summary>
    public ChunkReader? Reader(string sha256)
    {
        var path = File(sha256);
        return path is null ? null : new ChunkReader(path);
    }

    // Partial files

    private string PartialFile(string sha256) => Path.Combine(_partialDir, sha256);

    /// <summary>Bytes of a partial file already received.</summary>
    public long PartialBytes(string sha256)
    {
        lock (_gate)
        {
            // The count for an open stream is checked before the hash is validated. Only keys that
            // passed Append's validation can be in this map.
            if (_openPartials.TryGetValue(sha256, out var open)) return open.Bytes;
            if (!IsValidHash(sha256)) return 0;
            var info = new FileInfo(PartialFile(sha256));
            return info.Exists ? info.Length : 0;
        }
    }

    /// <summary>
    /// Whole chunks only. For example, 150,000 bytes received gives 2, because the last chunk is
    /// the only one allowed to be short.
    /// </summary>
    public int ReceivedChunks(string sha256) => (int)(PartialBytes(sha256) / ContentStore.ChunkSize);

    /// <summary>
    /// Add one received chunk, strictly in order.
    /// </summary>
    public AppendResult Append(string sha256, int index, byte[] data, long fileSize)
    {
        lock (_gate)
        {
            // Content that is already complete takes no more chunks. Duplicate or late chunks
            // after completion are ignored.
            if (!IsValidHash(sha256) || HasFile(sha256)) return AppendResult.Ignored;
            var offset = PartialBytes(sha256);
            // The cast to long comes before the multiply. Without it, index 40,000 times 64,000
            // would overflow int.
            var offered = index * (long)ContentStore.ChunkSize;
            // This is the expected length of this chunk. For a 150,000-byte file, chunk 2 is
            // 150,000 − 128,000 = 22,000 bytes. Any index at or past the end gives 0 or less.
            var bytes = Math.Min(ContentStore.ChunkSize, fileSize - offered);
            // A chunk must start exactly where the received bytes end and have exactly the
            // expected length. Anything out of order, repeated or resized is ignored, not
            // buffered.
            if (offered != offset || bytes <= 0 || data.Length != bytes) return AppendResult.Ignored;

            var file = _openPartials.TryGetValue(sha256, out var open)
                ? open.File
                : new FileStream(PartialFile(sha256), FileMode.Append, FileAccess.Write);
            file.Write(data);
            var newSize = offset + data.Length;
            // The stream stays open between chunks. It is flushed so that PartialBytes from disk
            // matches the count if the process stops.
            if (newSize < fileSize)
            {
                file.Flush();
                _openPartials[sha256] = (file, newSize);
                return new AppendResult.Appended(newSize);
            }
            // The stream is closed before Finalize, which reopens the file to hash it and then
            // moves it.
            file.Dispose();
            _openPartials.Remove(sha256);
            return new AppendResult.Complete(Finalize(sha256));
        }
    }

    /// <summary>
    /// The private constructor limits results to the three nested cases.
    /// </summary>
    public abstract record AppendResult
    {
        private AppendResult() { }

        public sealed record IgnoredResult : AppendResult;
        public sealed record Appended(long Bytes) : AppendResult;
        /// <summary>Valid is false when the assembled bytes do not add up to the offer's sha256.</summary>
        public sealed record Complete(bool Valid) : AppendResult;

        public static readonly AppendResult Ignored = new IgnoredResult();
    }

    public bool StoreEmpty(string sha256)
    {
        // Only the empty hash qualifies, because a zero-length file never reaches Append: its
        // chunk length would be 0.
        if (sha256 != EmptySha256) return false;
        var path = Path.Combine(Root, sha256);
        if (!System.IO.File.Exists(path)) System.IO.File.Create(path).Dispose();
        return true;
    }

    public void Remove(string sha256)
    {
        lock (_gate)
        {
            if (!IsValidHash(sha256)) return;
            // The partial is dropped first, so the open stream is closed before anything is
            // deleted.
            DiscardPartial(sha256);
            try { System.IO.File.Delete(Path.Combine(Root, sha256)); }
            catch (Exception ex) { CoreLog.W("SoltetorContent", $"Couldn't remove {sha256[..8]}: {ex.Message}"); }
        }
    }

    public void DiscardPartial(string sha256)
    {
        lock (_gate)
        {
            if (!IsValidHash(sha256)) return;
            // The stream must be closed before the file can be deleted on Windows.
            if (_openPartials.Remove(sha256, out var open)) open.File.Dispose();
            System.IO.File.Delete(PartialFile(sha256));
        }
    }

    /// <summary>Verify the assembled bytes and rename the partial in. False and the partial is gone when they do not add up.</summary>
    private bool Finalize(string sha256)
    {
        var temp = PartialFile(sha256);
        string actual;
        using (var input = System.IO.File.OpenRead(temp)) actual = Enc.Hex(SHA256.HashData(input));
        // A mismatch deletes the whole partial, so the transfer restarts from chunk 0.
        if (actual != sha256)
        {
            System.IO.File.Delete(temp);
            return false;
        }
        // If the move fails, the partial is left in place.
        try { System.IO.File.Move(temp, Path.Combine(Root, sha256)); return true; }
        catch (IOException) { return false; }
    }

    // Helpers

    public static int ChunkCount(long size) => (int)((size + ContentStore.ChunkSize - 1) / ContentStore.ChunkSize);

    public static bool IsValidHash(string? s) => Rules.IsValidHash(s);

    public static string Hex(byte[] bytes) => Enc.Hex(bytes);
}

/// <summary>A finished file opened once for reading chunks by index. Dispose it.</summary>
public sealed class ChunkReader : Soltetor.Core.Session.IChunkReader
{
    private readonly FileStream _file;

    public ChunkReader(string path)
    {
        // FileShare.Delete lets Remove delete the file while a reader still holds it open.
        _file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
    }

    /// <summary>Chunk i: <see cref="ContentStore.ChunkSize"/> bytes, except the last.</summary>
    public byte[] Chunk(int index)
    {
        var offset = index * (long)ContentStore.ChunkSize;
        // Indexes past the end give an empty array rather than a negative length.
        var length = (int)Math.Max(Math.Min(ContentStore.ChunkSize, _file.Length - offset), 0);
        var buffer = new byte[length];
        if (length == 0) return buffer;
        _file.Seek(offset, SeekOrigin.Begin);
        _file.ReadExactly(buffer);
        return buffer;
    }

    public void Dispose() => _file.Dispose();
}
