using System.Text.Json;
using Soltetor.Core.Chat;

namespace Soltetor.Core.Group;

/// <summary>
/// The group's photo: the thumbnail inline, plus the sha and size of the full image, which rides
/// as a session file of kind <see cref="FileKind"/>.
/// </summary>
public sealed record GroupPhoto(byte[] Th, string Sha256, long Size)
{
    /// <summary>The thumbnail's byte bound — it rides inline, so it stays small.</summary>
    public const int MaxThumbnailBytes = 1024;

    /// <summary>The thumbnail's side in pixels.</summary>
    public const int ThumbnailSide = 48;

    /// <summary>The full image's byte bound.</summary>
    public const long MaxBytes = 204_800;

    /// <summary>The full image's pixel bound per side.</summary>
    public const int MaxSide = 512;

    /// <summary>The session file kind the full image rides under.</summary>
    public const string FileKind = "group-photo";

    /// <summary>
    /// Standard base64, not the base64url used for member keys.
    /// </summary>
    public string ThBase64 => Convert.ToBase64String(Th);

    /// <summary>The thumbnail within its bound and non-empty, a valid sha, and a bounded size for the full image.</summary>
    public bool IsValid => Th.Length >= 1 && Th.Length <= MaxThumbnailBytes && Rules.IsValidHash(Sha256) && Size is >= 1 and <= MaxBytes;

    // The thumbnail is an array: record equality would compare references, so equal thumbnails
    // in two arrays would differ; compare bytes instead.
    public bool Equals(GroupPhoto? other) => other is not null && Th.AsSpan().SequenceEqual(other.Th)
        && Sha256 == other.Sha256 && Size == other.Size;

    /// <summary>
    /// Hashes only the thumbnail length, which equal byte contents always share, so it stays
    /// consistent with the byte-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Th.Length, Sha256, Size);

    public string ToJson() => new GroupJson.Obj().Str("th", ThBase64).Str("sha256", Sha256).Num("size", Size).ToString();

    public static GroupPhoto FromJson(JsonElement e)
    {
        GroupJson.Object(e);
        var th = GroupJson.Text(GroupJson.Field(e, "th"));
        byte[] bytes;
        // A malformed thumbnail surfaces as JsonException, the same failure as any other bad
        // field.
        try { bytes = Convert.FromBase64String(th); }
        catch (FormatException) { throw new JsonException("th isn't base64"); }

        // Parsing doesn't enforce bounds; check IsValid before trusting an inbound photo.
        return new GroupPhoto(bytes, GroupJson.Text(GroupJson.Field(e, "sha256")), GroupJson.Long(GroupJson.Field(e, "size")));
    }
}
