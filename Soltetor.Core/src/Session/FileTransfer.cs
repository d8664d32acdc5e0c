using System.Diagnostics;
using System.IO;

namespace Soltetor.Core.Session;

/// <summary>Streams a staged file to a peer as sequential chunks, reporting progress.</summary>
public static class FileTransfer
{
    /// <summary>Streams chunks from <paramref name="fromChunk"/> (resume point on
    /// reconnect) to end of file, reading on demand + reporting byte progress.
    /// The file is <b>streamed</b> chunk-by-chunk via <paramref name="openReader"/>
    /// — never loaded whole.</summary>
    /// <remarks>Opening the reader and every chunk read are blocking file IO, so
    /// they run on the pool and the transfer stays awaitable. The encrypted send
    /// happens on the caller.</remarks>
    public static async Task SendFileChunksAsync(
        string sha256, long size, int fromChunk, SecureSession session,
        Func<string, IChunkReader?> openReader, Action<long> progress,
        CancellationToken ct = default)
    {
        // The reader is opened on the pool because opening is blocking file IO; a null reader
        // means the staged file is gone and the transfer fails before any chunk is sent.
        var reader = await Task.Run(() => openReader(sha256), ct).ConfigureAwait(false)
            ?? throw new IOException("File missing");
        try
        {
            long lastReported = 0;
            bool toldWhy = false;       // a slow read is logged once per file
            // A negative resume point is clamped to zero; a resume point at or past the chunk
            // count sends nothing and reports no progress.
            for (int index = Math.Max(0, fromChunk); index < FileOffer.ChunkCount(size); index++)
            {
                ct.ThrowIfCancellationRequested();
                // The loop variable is copied so the pool lambda reads this chunk's index and not
                // a later one.
                int i = index;
                long reading = Stopwatch.GetTimestamp();
                var chunk = await Task.Run(() => reader.Chunk(i), ct).ConfigureAwait(false);
                // Only the first read slower than 250 ms is logged, so a slow disk yields one
                // trace line per file rather than one per chunk.
                if (!toldWhy && Stopwatch.GetElapsedTime(reading) > TimeSpan.FromMilliseconds(250))
                {
                    toldWhy = true;
                    CoreLog.I("SoltetorTrace",
                        $"stream {sha256[..Math.Min(8, sha256.Length)]} waited {Stopwatch.GetElapsedTime(reading).TotalMilliseconds:0} ms reading chunk {i} from disk");
                }
                await session.SendAsync(new SessionMessage.FileChunk(sha256, index, chunk), ct).ConfigureAwait(false);
                // Progress assumes 64000-byte chunks and is capped at size, so a 150000-byte file
                // reports 64000, 128000, then 150000 rather than 192000.
                long sent = Math.Min(size, ((long)index + 1) * FileOffer.DefaultChunkSize);
                // Reports are throttled to every 256000 bytes, but the final chunk is always
                // reported so the receiver sees completion.
                if (sent - lastReported >= 256000L || sent == size)
                {
                    lastReported = sent;
                    progress(sent);
                }
            }
        }
        finally { reader.Dispose(); }
    }
}
