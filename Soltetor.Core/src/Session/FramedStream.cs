/*
 * Reads and writes whole frames over one stream, so callers exchange complete messages instead of
 * raw bytes. Reads and writes share only the stream; Close and Dispose share the `_closed` flag.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Soltetor.Core.Session;

/// <summary>
/// Frames over a stream: a two-byte big-endian length followed by the payload.
/// Closing disposes the stream and the optional owner once.
/// </summary>
public sealed class FramedStream : IFrameTransport, IDisposable
{
    readonly Stream _stream;
    readonly IDisposable? _owner;
    int _closed;

    public FramedStream(Stream stream, IDisposable? owner = null)
    {
        _stream = stream;
        _owner = owner;
    }

    public async Task WriteAsync(byte[] frame, CancellationToken ct = default)
    {
        // 65535 is the largest length the two-byte header can hold; a 70000-byte frame would
        // otherwise wrap to 4464.
        if (frame.Length > ushort.MaxValue)
        {
            throw new IOException("Frame too large");
        }

        var buffer = new byte[2 + frame.Length];
        BinaryPrimitives.WriteUInt16BigEndian(buffer, (ushort)frame.Length);
        frame.CopyTo(buffer, 2);
        // Header and payload go out in one write, and the flush sends the frame at once.
        await _stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public async Task<byte[]> ReadAsync(CancellationToken ct = default)
    {
        var header = new byte[2];
        await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        // A zero header yields an empty frame; a stream ending mid-frame makes ReadExactlyAsync
        // throw EndOfStreamException.
        var frame = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
        await _stream.ReadExactlyAsync(frame, ct).ConfigureAwait(false);
        return frame;
    }

    public void Close()
    {
        // The atomic swap lets only the first caller proceed, even when calls race.
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }

        // Errors are swallowed so a failing stream still lets the owner be disposed.
        try
        {
            _stream.Dispose();
        }
        catch
        {
        }

        try
        {
            _owner?.Dispose();
        }
        catch
        {
        }
    }

    public void Dispose() => Close();
}
