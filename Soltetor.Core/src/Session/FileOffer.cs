using Soltetor.Core.Chat;
using System.Text.Json;

namespace Soltetor.Core.Session;

/// <summary>
/// The data behind the `fileOffer` line. Validation delegates to Chat.Rules
/// and SessionMessage.IsValidMessageId/-Timestamp.
/// </summary>
public sealed record FileOffer(
    string Id,
    long Ts,
    string Name,
    long Size,
    string Mime,
    string Sha256,
    int ChunkSize = FileOffer.DefaultChunkSize,
    string? G = null,
    bool Fwd = false,
    VoiceNote? Voice = null,
    MediaInfo? Media = null,
    string? Kind = null)
{
    /// <summary>
    /// IsValid rejects any other chunk size, so changing this value changes which offers are
    /// accepted.
    /// </summary>
    public const int DefaultChunkSize = 64000;

    public static readonly System.Collections.Generic.IReadOnlySet<string> KnownKinds =
        new System.Collections.Generic.HashSet<string> { "group-photo" };

    public bool IsGroupPhoto => Kind == "group-photo";

    // A `kind` needs a known kind, a group and a size from 1 up to the group message limit.
    bool IsKindValid => Kind == null || (KnownKinds.Contains(Kind) && G != null && Size is >= 1 and <= Soltetor.Core.Group.GroupPhoto.MaxBytes);

    /// Media out of a metadata object: `w`/`h` only as a valid size pair, `cap`, `th`,
    /// `dur` only when the offer has neither a voice note nor a `wave`, then the `alb`
    /// album via Album.Of. Numbers are read with `TryGetInt64`, so `.5` or `1e3` do not count.
    /// The result is cleaned against `mime`.
    internal static MediaInfo? MediaOf(JsonIn m, string? mime, VoiceNote? voice)
    {
        long? Number(JsonIn p, string name)
        {
            if (p.OptAny(name) is { } e && e.ValueKind == JsonValueKind.Number &&
                e.TryGetInt64(out var v))
            {
                return v;
            }

            return null;
        }

        var w = Number(m, "w");
        var h = Number(m, "h");
        // Width and height are kept only as a pair; if either is missing or invalid, both are
        // dropped.
        var sized = MediaInfo.IsValidSize(w, h);
        var cap = m.TryStr("cap");
        var previewW = sized ? (int?)w!.Value : null;
        var previewH = sized ? (int?)h!.Value : null;
        var th = m.TryStr("th");
        // `dur` is media duration only when the offer is not a voice note; with a voice note or a
        // `wave` present, it belongs to the voice note instead.
        long? dur = voice == null && m.OptAny("wave") == null ? Number(m, "dur") : null;
        Album? album = m.OptAny("alb") is { } a ? Album.Of(a) : null;
        return new MediaInfo(cap, previewW, previewH, th, dur, album).Cleaned(mime);
    }

    /// Voice note from a metadata map, built from Duration and Wave.
    internal static VoiceNote? VoiceOf(JsonIn m) => VoiceNote.Of(Duration(m), Wave(m));

    /// The `dur` field as an integer, or null when it is missing, not an integer
    /// or not a valid voice note duration.
    internal static long? Duration(JsonIn m)
    {
        if (m.OptAny("dur") is { } d && d.ValueKind == JsonValueKind.Number &&
            d.TryGetInt64(out var n) && VoiceNote.IsValidDuration(n))
        {
            return n;
        }

        return null;
    }

    /// The `wave` bytes if present: a string decoded with StrictBase64 and
    /// accepted by VoiceNote.IsValidWave.
    internal static byte[]? Wave(JsonIn m)
    {
        // A `wave` that is not a string, fails strict decoding or is rejected by IsValidWave
        // counts as absent.
        if (m.OptAny("wave") is { } j && j.ValueKind == JsonValueKind.String &&
            StrictBase64.Decode(j.GetString()!) is { } bytes && VoiceNote.IsValidWave(bytes))
        {
            return bytes;
        }

        return null;
    }

    /// <summary>
    /// The size limit is 100000000000 bytes; the name limit counts UTF-8 bytes, so 255 bytes may be
    /// fewer than 255 characters.
    /// </summary>
    public bool IsValid =>
        ChunkSize == DefaultChunkSize &&
        Size is >= 0 and <= SessionMessage.MaxFileSize &&
        Rules.IsValidHash(Sha256) &&
        Name.Length > 0 &&
        System.Text.Encoding.UTF8.GetByteCount(Name) <= 255 &&
        SessionMessage.IsValidMessageId(Id) &&
        SessionMessage.IsValidTimestamp(Ts) &&
        IsKindValid;

    public static FileOffer Create(
        string id,
        long ts,
        string name,
        long size,
        string mime,
        string sha256,
        string? group = null,
        bool forwarded = false,
        VoiceNote? voice = null,
        MediaInfo? media = null)
    {
        // A null or empty mime falls back to the generic binary type, and media is cleaned against
        // that same value.
        var mimeOrDefault = string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime;
        return new FileOffer(
            id,
            ts,
            SanitizedName(name),
            size,
            mimeOrDefault,
            sha256,
            DefaultChunkSize,
            group,
            forwarded,
            voice,
            media?.Cleaned(mimeOrDefault));
    }

    /// File names are untrusted peer input: sanitizing is `Soltetor.Core.Chat.Rules.SanitizedName`,
    /// the one implementation in this port.
    public static string SanitizedName(string name) => Rules.SanitizedName(name);

    /// <summary>
    /// Rounds up, e.g. size 64001 gives 2 chunks and size 0 gives 0; the cast to int follows the
    /// IsValid size limit.
    /// </summary>
    public static int ChunkCount(long size) => (int)((size + DefaultChunkSize - 1) / DefaultChunkSize);
}
