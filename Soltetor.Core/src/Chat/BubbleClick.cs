namespace Soltetor.Core.Chat;

/// <summary>
/// Single-click versus double-click split: a bubble opens its details on one click and reacts on
/// the second, so a click that is really the start of a reaction must not open the details.
/// </summary>
/// <remarks>
/// The first click records the bubble and waits; the second click on the same bubble inside the
/// window is the double. The open is deferred to <see cref="Settle"/> rather than done on the
/// first click.
/// </remarks>
public sealed class BubbleClick
{
    private readonly long _window;
    private string? _pendingId;
    private long _pendingAt;

    /// <summary>
    /// A negative window is clamped to zero, so only a second click at the very same time completes
    /// a double.
    /// </summary>
    public BubbleClick(long doubleClickMs) => _window = System.Math.Max(0, doubleClickMs);

    /// <summary>The bubble waiting on its window, or null when nothing is pending.</summary>
    public string? Pending => _pendingId;

    /// <summary>
    /// A click on a bubble. True when it completes a double click on the same bubble inside the
    /// window, else false. Otherwise the click becomes pending and starts the window.
    /// </summary>
    public bool Click(string id, long t)
    {
        // The gap is inclusive, so with a 400 ms window, clicks at 1000 and 1400 make a double; a
        // click on another bubble replaces the pending one instead.
        if (_pendingId == id && t - _pendingAt <= _window)
        {
            // Clearing here means a third quick click starts a new pending click rather than a
            // second double.
            _pendingId = null;
            return true;
        }

        _pendingId = id;
        _pendingAt = t;
        return false;
    }

    /// <summary>
    /// The pending bubble when its window has passed, to open; null while it is still waiting or
    /// nothing is pending. Opening it clears it, so it settles exactly once.
    /// </summary>
    public string? Settle(long t)
    {
        // Settle uses a strict less-than, so at exactly the window's end it opens, while Click
        // would still have counted it a double; callers settling and clicking at the same instant
        // see both.
        if (_pendingId is null || t - _pendingAt < _window)
        {
            return null;
        }

        var id = _pendingId;
        _pendingId = null;
        return id;
    }

    /// <summary>Drops a pending click, for a view that is going away and must not act again.</summary>
    public void Cancel() => _pendingId = null;
}
