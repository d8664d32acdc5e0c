namespace Soltetor.Core.Chat;

using Soltetor.Core.Session;

/// <summary>Optional rich media hints for a photo or video file: a
/// <paramref name="Caption"/>, the <paramref name="Width"/>/<paramref name="Height"/> to
/// reserve before the bytes arrive, a small JPEG <paramref name="Thumb"/> (base64),
/// the <paramref name="VideoDuration"/> in ms and the <paramref name="Album"/> it belongs to.
/// An info with nothing set is treated as absent.</summary>
public sealed record MediaInfo(
    string? Caption = null,
    int? Width = null,
    int? Height = null,
    string? Thumb = null,
    long? VideoDuration = null,
    Album? Album = null)
{
    /// <summary>
    /// Captions are measured in runes, not UTF-16 chars, so an emoji made of a surrogate pair
    /// counts once.
    /// </summary>
    public const int MaxCaption = 1024;
    public const int MaxSide = 100_000;
    /// <summary>
    /// This limit applies to the decoded bytes. As base64, 4096 bytes is about 5464 chars.
    /// </summary>
    public const int MaxThumbBytes = 4096;
    /// <summary>The standard thumbnail side, tried first by the thumbnail encoder.</summary>
    public const int ThumbSide = 96;
    /// <summary>The longest accepted video duration, ms (24 h); values outside
    /// 1…this are dropped.</summary>
    public const long MaxDuration = 86_400_000;

    /// <summary>A usable caption: non-empty, ≤ <see cref="MaxCaption"/> runes.</summary>
    public static bool IsValidCaption(string? s) =>
        s is not null && s.Length > 0 && s.EnumerateRunes().Count() <= MaxCaption;

    /// <summary>Both sides present and within 1…<see cref="MaxSide"/>.</summary>
    public static bool IsValidSize(long? w, long? h) =>
        w is >= 1 and <= MaxSide && h is >= 1 and <= MaxSide;

    /// <summary>Video duration sanity: 1 ms…<see cref="MaxDuration"/>.</summary>
    public static bool IsValidDuration(long? ms) => ms is >= 1 and <= MaxDuration;

    /// <summary>The thumbnail's raw JPEG bytes if the base64 decodes strictly to 2…
    /// <see cref="MaxThumbBytes"/> bytes starting with the JPEG SOI marker; null otherwise.</summary>
    public static byte[]? ThumbBytes(string? base64)
    {
        // The length is checked on the decoded bytes, so the size of the base64 text never decides
        // acceptance.
        if (base64 is null) return null;
        if (StrictBase64.Decode(base64) is not { Length: >= 2 and <= MaxThumbBytes } b) return null;
        // Two bytes is the smallest input that can hold the SOI marker, which is why the lower
        // bound is 2.
        return (b[0] == 0xFF && b[1] == 0xD8) ? b : null;   // JPEG SOI only
    }

    /// <summary>The thumbnail's raw JPEG bytes, or null when the thumbnail is invalid.</summary>
    public byte[]? ThumbJpeg => ThumbBytes(Thumb);

    /// <summary>True when no field is set.</summary>
    public bool IsEmpty => Caption is null && Width is null && Height is null
        && Thumb is null && VideoDuration is null && Album is null;

    /// <summary>Keeps only the valid fields: caption, size (both sides), thumbnail,
    /// duration (video mime types only) and album. Returns null when nothing remains.</summary>
    public MediaInfo? Cleaned(string mime)
    {
        // The sides are kept or dropped together. A lone valid width is discarded when its height
        // is invalid.
        var size = IsValidSize(Width, Height);
        var cleaned = new MediaInfo(
            Caption: IsValidCaption(Caption) ? Caption : null,
            Width: size ? Width : null,
            Height: size ? Height : null,
            Thumb: ThumbBytes(Thumb) is not null ? Thumb : null,
            VideoDuration: IsVideoMime(mime) && IsValidDuration(VideoDuration) ? VideoDuration : null,
            Album: Album is { } a && a.IsValid ? Album : null);
        // Returning null when nothing survives lets callers treat "no media info" and "nothing
        // valid" the same way.
        return cleaned.IsEmpty ? null : cleaned;
    }

    /// <summary>The info for a forwarded copy: caption and album stripped; null when
    /// nothing remains.</summary>
    public MediaInfo? Forwarded =>
        this with { Caption = null, Album = null } is { IsEmpty: false } f ? f : null;

    /// <summary>
    /// The test is a plain prefix on the mime string, so parameters after the type do not matter.
    /// </summary>
    public static bool IsImageMime(string mime) =>
        mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>The video media class (<c>video/*</c>), ordinal like the image class.</summary>
    public static bool IsVideoMime(string mime) =>
        mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>A larger still (a video's first frame) kept on this device only; never sent.</summary>
    public byte[]? Poster { get; init; }

    /// <summary>The info to send once the poster is <paramref name="staged"/> in the store
    /// (found again by <see cref="MediaRules.PosterKey"/>): the poster bytes stay behind.</summary>
    public MediaInfo With(string? staged) => this with { Poster = null };

    /// <summary>Previewable visual media — photos and videos.</summary>
    public static bool IsVisual(string mime) => IsImageMime(mime) || IsVideoMime(mime);
}
