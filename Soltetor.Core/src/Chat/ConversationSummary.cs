namespace Soltetor.Core.Chat;

/// <summary>
/// Immutable row for the conversation list, one per PeerId. Group rows carry "g:&lt;groupId&gt;" as
/// PeerId, so "g:abc" gives IsGroup true and GroupId "abc". LastFilePreview is null unless
/// LastIsFile; a file with a null or non-media mime falls back to a 📎 marker plus LastText.
/// </summary>
public sealed record ConversationSummary(string PeerId, string Name, byte[] PublicKey,
    string LastText, bool LastIsFile, bool LastIsDeleted, long? LastTimestamp, int UnreadCount,
    bool IsRequest = false, bool IsAwaitingAccept = false, bool IsArchived = false,
    string? LastMime = null, string? LastCaption = null, bool LastIsMine = false,
    MessageState LastState = MessageState.Pending, string? LastAuthor = null,
    string? LastSenderName = null, bool IsDeclined = false, bool IsHiddenRequest = false,
    long? AskedAt = null, long? DeclinedAt = null)
{
    // A short, non-mojibake label for the conversation preview — a generic
    // marker plus the filename, or a caption for an image.
    public string? LastFilePreview => LastIsFile
        ? (LastMime is not null && MediaInfo.IsImageMime(LastMime) ? "📷 " + (LastCaption ?? "Photo")
           : LastMime is not null && MediaInfo.IsVideoMime(LastMime) ? "🎥 " + (LastCaption ?? "Video")
           : "📎 " + LastText)
        : null;

    // True for a conversation that is a group (PeerId is "g:<groupId>").
    public bool IsGroup => PeerId.StartsWith("g:", StringComparison.Ordinal);

    // The group id when this row is a group, else null.
    public string? GroupId => IsGroup ? PeerId[2..] : null;
}
