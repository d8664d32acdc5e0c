namespace Soltetor.Core.Chat;

/// <summary>
/// A file manifest attached to a chat message. A file that carries voice metadata is a voice note.
/// </summary>
public sealed record FileAttachment(
    string Sha256,
    string Name,
    long Size,
    string Mime,
    VoiceNote? Voice = null,
    MediaInfo? Media = null)
{
    /// <summary>
    /// Decided by MIME prefix only, so a voice note with an image type still counts here; callers
    /// that care check IsVoiceNote first.
    /// </summary>
    public bool IsImage => this.Mime.StartsWith("image/", StringComparison.Ordinal);

    /// <summary>
    /// Decided by MIME type only; the media itself is not decoded.
    /// </summary>
    public bool IsVideo => this.Voice is null && this.Mime.StartsWith("video/", StringComparison.Ordinal);

    /// <summary>
    /// A voice note is never visual, even when its MIME type is image or video.
    /// </summary>
    public bool IsVisual => this.Voice is null && (this.IsImage || this.IsVideo);

    public string? Caption => this.Media?.Caption;

    /// <summary>
    /// Any non-null Voice makes this a voice note, regardless of MIME type.
    /// </summary>
    public bool IsVoiceNote => this.Voice is not null;
}
