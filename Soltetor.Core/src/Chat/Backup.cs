/*
 * Packs files into one encrypted stream and unpacks that stream into a folder. Write emits a plain
 * header of magic plus a 16-byte salt. It then frames each entry as name length, name, file length
 * and bytes, and lets ChunkWriter seal that byte stream in chunks. Read re-derives the key from
 * the seed and salt, opens the chunks in order and feeds each plaintext to EntryParser, which
 * writes files as their bytes arrive.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Soltetor.Core.Chat;

/// <summary>
/// The backup file: one encrypted stream containing everything a Soltetor ID holds. A different ID can't
/// open it, however the file was obtained. A chunk that doesn't decrypt fails the way one with the wrong key
/// does, whatever is inside it; each chunk's associated data marks whether it is the last, so a chunk can't be dropped unnoticed.
/// </summary>
public static class Backup
{
    /// <summary>
    /// Plaintext bytes per chunk; every chunk except the last holds exactly this many.
    /// </summary>
    public const int ChunkSize = 1_048_576;
    public static readonly byte[] Magic = Enc.Utf8("KNCTBK01");
    private static readonly byte[] Info = Enc.Utf8("SOLTETOR-BACKUP-v0");

    public class BackupException(string message) : Exception(message);
    public sealed class NotABackupException() : BackupException("Not a Soltetor backup");
    public sealed class CannotOpenException() : BackupException("This backup can't be opened with this Soltetor ID");
    public sealed class BadEntryException() : BackupException("Bad entry in backup");

    private static byte[] Key(byte[] seed, byte[] salt) => Crypto.Hkdf(seed, salt, Info, 32);

    private static byte[] Nonce(long index)
    {
        // Four zero bytes, then the chunk index big-endian, so a chunk opened at any other
        // position fails authentication.
        byte[] nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), index);
        return nonce;
    }

    /// <summary>Entry names are relative paths with no ".." part, so a crafted backup can't write outside
    /// its folder.</summary>
    public static bool IsSafe(string path) => path.Length > 0 && !path.StartsWith('/')
        && !path.Contains('\\') && path.Split('/').All(part => part != "..");

    /// <summary>Writes the streaming byte format: magic, a random salt, then length-prefixed entries cut into chunks.
    /// The entries are the relative path (messages.sqlite, profile.json, linked-devices.json, Files/name) and the file.</summary>
    public static void Write(IEnumerable<(string Name, string Source)> entries, byte[] seed, Stream output, byte[]? salt = null)
    {
        byte[] actualSalt = salt ?? Crypto.RandomBytes(16);
        byte[] header = Enc.Concat(Magic, actualSalt);
        // The header is sent in the clear but goes into every chunk's associated data, which binds
        // each chunk to it.
        output.Write(header);

        var writer = new ChunkWriter(Key(seed, actualSalt), header, output);
        foreach (var (name, source) in entries)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            if (!IsSafe(name) || nameBytes.Length > ushort.MaxValue) throw new BadEntryException();
            long length = new FileInfo(source).Length;

            // Frame: a 2-byte big-endian name length, the UTF-8 name, then an 8-byte big-endian
            // file length; the file bytes follow directly.
            byte[] frame = new byte[2 + nameBytes.Length + 8];
            BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)nameBytes.Length);
            nameBytes.CopyTo(frame, 2);
            BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(2 + nameBytes.Length), length);
            writer.Add(frame);

            long copied = 0;
            using (var file = File.OpenRead(source))
            {
                var buffer = new byte[ChunkSize];
                while (copied < length)
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length - copied));
                    if (read <= 0) break;
                    writer.Add(buffer.AsSpan(0, read));
                    copied += read;
                }
            }
            // A file that shrank while being read would leave the frame promising bytes that never
            // follow.
            if (copied != length) throw new BadEntryException();
        }
        // With no entries this still seals one empty final chunk, which Read requires.
        writer.Finish();
        output.Flush();
    }

    /// <summary>Writes the entries into <paramref name="directory"/> and returns the relative names that were there.</summary>
    public static List<string> Read(Stream input, byte[] seed, string directory)
    {
        var header = new byte[24];
        try { input.ReadExactly(header); }
        catch (EndOfStreamException) { throw new NotABackupException(); }
        if (!header.AsSpan(0, 8).SequenceEqual(Magic)) throw new NotABackupException();

        byte[] key = Key(seed, header[8..24]);
        var parser = new EntryParser(directory);
        long index = 0;

        byte[] current = ReadChunk(input) ?? throw new CannotOpenException();
        while (true)
        {
            byte[] ciphertext = current;
            // Reading one chunk ahead tells the loop whether the current chunk is the last. If
            // trailing chunks were cut off, the new final chunk was sealed with flag 0 but is
            // opened with flag 1, so it fails.
            byte[]? next = ReadChunk(input);
            bool last = next == null;
            byte[] plain;
            // A wrong seed, altered bytes, reordered chunks and a truncated stream all surface as
            // the same CannotOpenException.
            try { plain = Crypto.ChaChaOpen(key, Nonce(index), ciphertext, Enc.Concat(header, [last ? (byte)1 : (byte)0])); }
            catch (CryptographicException) { throw new CannotOpenException(); }
            parser.Feed(plain);
            index++;
            if (last) break;
            current = next!;
        }
        parser.Finish();
        return parser.Paths;
    }

    private static byte[]? ReadChunk(Stream input)
    {
        // End of stream exactly between chunks is the only clean end; stopping inside a length or
        // a body counts as damage.
        int first = input.ReadByte();
        if (first < 0) return null;
        var length = new byte[3];
        try { input.ReadExactly(length); }
        catch (EndOfStreamException) { throw new CannotOpenException(); }
        long count = ((long)first << 24) | ((long)length[0] << 16) | ((long)length[1] << 8) | length[2];
        // 16 is an empty plaintext plus its tag, and ChunkSize + 16 is a full chunk plus its tag;
        // the bound also caps the allocation when a length is damaged.
        if (count < 16 || count > ChunkSize + 16) throw new CannotOpenException();
        var chunk = new byte[count];
        try { input.ReadExactly(chunk); }
        catch (EndOfStreamException) { throw new CannotOpenException(); }
        return chunk;
    }

    private sealed class ChunkWriter(byte[] key, byte[] header, Stream output)
    {
        /// <summary>
        /// One byte larger than a chunk: a full chunk is sealed as non-last only once a further
        /// byte has arrived, so the chunk Finish seals is never empty unless the whole stream is.
        /// </summary>
        private readonly byte[] _buffer = new byte[ChunkSize + 1];
        private int _count;
        private long _index;

        public void Add(ReadOnlySpan<byte> bytes)
        {
            while (bytes.Length > 0)
            {
                int fit = Math.Min(bytes.Length, _buffer.Length - _count);
                bytes[..fit].CopyTo(_buffer.AsSpan(_count));
                _count += fit;
                bytes = bytes[fit..];
                if (_count > ChunkSize)
                {
                    Seal(_buffer.AsSpan(0, ChunkSize), last: false);
                    // The extra byte starts the next chunk. Example: adding ChunkSize + 5 bytes
                    // seals ChunkSize of them and leaves 5 buffered.
                    _buffer[0] = _buffer[ChunkSize];
                    _count = 1;
                }
            }
        }

        public void Finish() => Seal(_buffer.AsSpan(0, _count), last: true);

        private void Seal(ReadOnlySpan<byte> plain, bool last)
        {
            byte[] sealed_ = Crypto.ChaChaSeal(key, Nonce(_index), plain.ToArray(), Enc.Concat(header, [last ? (byte)1 : (byte)0]));
            output.Write(Enc.U32((uint)sealed_.Length));
            output.Write(sealed_);
            _index++;
        }
    }

    /// <summary>Streams the entries as they are decrypted, so a multi-gigabyte backup never needs to fit in RAM.</summary>
    private sealed class EntryParser(string directory)
    {
        private byte[] _buffer = [];
        public List<string> Paths { get; } = [];
        private (FileStream Stream, long Remaining)? _current;

        public void Feed(byte[] bytes)
        {
            // Leftover bytes of a header that was split across chunks go in front of the new data.
            byte[] data = _buffer.Length == 0 ? bytes : Enc.Concat(_buffer, bytes);
            int position = 0;
            while (true)
            {
                // Bytes owed to an open entry go straight to its file; if the data runs out first,
                // the remaining count is kept for the next Feed.
                if (_current is var (stream, remaining))
                {
                    int take = (int)Math.Min(data.Length - position, remaining);
                    if (take > 0) stream.Write(data, position, take);
                    position += take;
                    long left = remaining - take;
                    if (left == 0) { stream.Dispose(); _current = null; }
                    else { _current = (stream, left); break; }
                }

                if (data.Length - position < 2) break;
                int nameLength = (data[position] << 8) | data[position + 1];
                // A header is parsed only once it is complete, and until then it waits in _buffer.
                // Example: a 15-byte name needs 2 + 15 + 8 = 25 bytes.
                if (data.Length - position < 2 + nameLength + 8) break;
                string name = Encoding.UTF8.GetString(data, position + 2, nameLength);
                if (!IsSafe(name)) throw new BadEntryException();
                long length = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(position + 2 + nameLength, 8));
                if (length < 0) throw new BadEntryException();
                position += 2 + nameLength + 8;

                string target = Target(name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // FileMode.Create truncates an existing file, so a repeated name keeps the later
                // contents and is listed twice in Paths.
                var file = new FileStream(target, FileMode.Create, FileAccess.Write);
                Paths.Add(name);
                if (length == 0) file.Dispose();
                else _current = (file, length);
            }
            _buffer = data[position..];
        }

        public void Finish()
        {
            // The stream ended mid-entry; the open file is closed before throwing, and files
            // already written stay on disk.
            if (_current != null || _buffer.Length != 0)
            {
                _current?.Stream.Dispose();
                throw new BadEntryException();
            }
        }

        private string Target(string path)
        {
            string root = Path.GetFullPath(directory);
            string full = Path.GetFullPath(Path.Combine(root, path));
            string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            // Appending a separator stops a sibling folder whose name starts with the root's name
            // from passing; any colon is refused.
            if (path.Contains(':') || !full.StartsWith(prefix, StringComparison.Ordinal)) throw new BadEntryException();
            return full;
        }
    }
}
