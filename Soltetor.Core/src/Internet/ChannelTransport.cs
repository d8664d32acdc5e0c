using System.Threading.Channels;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// <summary>
/// A bidirectional message stream over byte messages (a data channel delivers whole messages, so
/// frames need no wire delimiting). The host supplies the channel's operations as a <see cref="Link"/>.
/// </summary>
public sealed class ChannelTransport : IFrameTransport
{
    /// <summary>Never push more than this unsent; a slow peer must not be able to grow memory unboundedly.</summary>
    public const ulong MaxBuffered = 4194304UL;
    /// <summary>The low-water mark below which a backpressured write may continue, in bytes.</summary>
    public const ulong LowThreshold = 1048576UL;
    /// <summary>
    /// How often a backpressured write re-checks the buffer while waiting for a drain signal, so a
    /// missing signal only delays the write by this period.
    /// </summary>
    public static readonly TimeSpan DrainCheck = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Send returns false when the channel refuses the message; the write then closes the
    /// transport.
    /// </summary>
    public sealed record Link(Func<byte[], bool> Send, Func<ulong> BufferedAmount, Action Close);

    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Link _link;
    // Completed by BufferedAmountChanged when the buffer falls back below LowThreshold, and
    // replaced once a waiter has seen it complete.
    private TaskCompletionSource _drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // Cancelled once on close; a write blocked in the backpressure wait below wakes on either a drain
    // signal or this.
    private readonly CancellationTokenSource _closed = new CancellationTokenSource();
    /// <summary>
    /// Set to 1 exactly once by Finish; this is the only closed state.
    /// </summary>
    private int _finished;

    public ChannelTransport(Link link)
    {
        _link = link;
    }

    /// <summary>True once the local end has closed or the channel errored or ended.</summary>
    public bool IsClosed => Volatile.Read(in _finished) == 1;

    public async Task WriteAsync(byte[] frame, CancellationToken ct = default)
    {
        // Frames are limited to 65535 bytes.
        if (frame.Length > 65535) throw new IOException("Frame too large");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            // Backpressure: once the frame would overfill the buffer, wait until it drains below the threshold.
            if ((ulong)((long)_link.BufferedAmount() + frame.Length) > MaxBuffered)
            {
                while (_link.BufferedAmount() > LowThreshold)
                {
                    var drained = Volatile.Read(ref _drained);
                    // Race the drain signal against a re-check timer.
                    await Task.WhenAny(drained.Task, Task.Delay(DrainCheck, linked.Token)).ConfigureAwait(false);
                    // Turns cancellation from the timer or the linked token into an exception even
                    // if the drain signal won the race.
                    linked.Token.ThrowIfCancellationRequested();
                    if (drained.Task.IsCompleted)
                        Interlocked.CompareExchange(ref _drained, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), drained);
                }
            }
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new IOException("Channel closed");
        }
        // Close can happen without any backpressure wait, so the state is checked again just
        // before sending.
        if (IsClosed) throw new IOException("Channel closed");
        bool sent;
        try { sent = _link.Send(frame); }
        catch { sent = false; }
        if (!sent)
        {
            Close();
            throw new IOException("Channel closed");
        }
    }

    public async Task<byte[]> ReadAsync(CancellationToken ct = default)
    {
        try
        {
            return await _incoming.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // Once the reader has drained the queued messages after Finish, reads end with
            // EndOfStreamException.
            throw new EndOfStreamException("Channel closed");
        }
    }

    public void Close()
    {
        if (!Finish()) return;
        try { _link.Close(); } catch { }
    }

    /// <summary>Called by the host when a message arrives.</summary>
    public void Received(byte[] message)
    {
        // Messages arriving after the close are dropped.
        if (!IsClosed) _incoming.Writer.TryWrite(message);
    }

    /// <summary>Called by the host when the send buffer drops below its low threshold.</summary>
    public void BufferedAmountChanged(ulong amount)
    {
        if (amount <= LowThreshold) Volatile.Read(ref _drained).TrySetResult();
    }

    /// <summary>Called by the host when its channel closes or errors.</summary>
    public void ChannelClosed()
    {
        Finish();
    }

    private bool Finish()
    {
        // Only the first caller of Finish completes the queue and cancels waiters; later calls
        // return false, so the link is closed once.
        if (Interlocked.Exchange(ref _finished, 1) == 1) return false;
        _incoming.Writer.TryComplete();
        _closed.Cancel();
        return true;
    }
}
