
namespace Soltetor.Core.Chat;

/// <summary>A chat message, as stored.</summary>
public sealed record StoredMessage(
    string Id, string PeerId, bool IsOutgoing, string Text, long Timestamp, MessageState State,
    FileAttachment? File = null, bool IsDeleted = false, string? Author = null, bool IsEvent = false,
    Quote? Reply = null, bool IsForwarded = false, bool IsStarred = false,
    long? EditedAt = null, LinkPreview? Preview = null, MessageAttachment? Attachment = null)
{
    /// <summary>
    /// Whether this message can still be edited — your own, without a file or attachment,
    /// not deleted, not an event or a forward, and within the send window.
    /// </summary>
    public bool IsEditable(long? now = null) =>
        IsOutgoing && File == null && Attachment == null && !IsDeleted && !IsEvent
        && !IsForwarded
        && Edits.MayEdit(Timestamp, now ?? ClockOffset.NowMs());
}
