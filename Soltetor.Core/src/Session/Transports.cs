namespace Soltetor.Core.Session;

using System.Net;

/// <summary>
/// One chunk after another. The two ends must agree how big a chunk is.
/// </summary>
public interface IChunkReader : IDisposable
{
    /// <summary>
    /// Returns the chunk at this index, using the chunk size both ends have agreed on.
    /// </summary>
    byte[] Chunk(int index);
}

/// <summary>
/// Finding something on the local segment. Browsing is the one thing this
/// does that a socket connection cannot, because the caller does not know
/// where the thing is.
/// </summary>
public interface IServiceAdvertiser
{
    /// <summary>
    /// Disposing the result withdraws the advertisement.
    /// </summary>
    IDisposable Register(
        string serviceName, string serviceType, int port,
        IReadOnlyDictionary<string, string> txt);
}

public interface IServiceBrowser
{
    /// <summary>The first instance whose TXT passes, else null at the timeout.</summary>
    Task<IPEndPoint?> FindAsync(
        string serviceType,
        Func<IReadOnlyDictionary<string, string>, bool> match,
        CancellationToken ct);
}

/// <summary>Framed messages, both ways, over whatever carries them.</summary>
public interface IFrameTransport
{
    Task WriteAsync(byte[] frame, CancellationToken ct = default);
    /// <summary>
    /// A null result means nothing more will arrive.
    /// </summary>
    Task<byte[]?> ReadAsync(CancellationToken ct = default);
    void Close();
}
