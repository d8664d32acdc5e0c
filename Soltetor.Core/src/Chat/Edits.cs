namespace Soltetor.Core.Chat;

/// <summary>
/// Editing a sent message.
///
/// Both sides accept it only inside a window, counted from when the
/// message was sent. The sender has 15 minutes. The receiver has 17.
///
/// The receiver's window is deliberately longer, so that an edit made
/// near the end of the sender's window is not refused on the far end
/// for no discoverable reason.
/// </summary>
public static class Edits
{
    /// <summary>How long after sending an edit is allowed, measured on the sender's clock.</summary>
    public const long SendLimit = 15L * 60 * 1000;

    /// <summary>
    /// How long after sending a received edit is still accepted.
    /// Two minutes longer than the send window.
    /// </summary>
    public const long ReceiveLimit = 17L * 60 * 1000;

    /// <summary>Whether a message sent at <paramref name="sentTs"/> may still be edited now.</summary>
    public static bool MayEdit(long sentTs, long now) => now - sentTs <= SendLimit;

    /// <summary>
    /// Whether a received edit should be applied at all.
    ///
    /// <paramref name="editTs"/> is the edit's own timestamp, and it is measured against the
    /// original's timestamp <paramref name="originalTs"/>, not against the current time.
    ///
    /// An edit is also refused if it is no newer than the edit already applied
    /// (<paramref name="editedTs"/>). A reordered or replayed edit must never move text backwards.
    /// </summary>
    public static bool Accepts(long originalTs, long editedTs, long editTs) =>
        editTs <= originalTs + ReceiveLimit && editTs > editedTs;
}
