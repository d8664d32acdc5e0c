namespace Soltetor.Core.Chat;

using System.Text.Json;
using Soltetor.Core.Session;

/// <summary>An album: a group of photos and videos sent as separate file messages that the
/// receiver shows together. The header is just <c>{id,i,n}</c>, so a receiver that ignores it
/// still shows the single media messages. Validated on decode.</summary>
public sealed record Album(string Id, int Index, int Count) {
    /// <summary>
    /// An album of one is rejected, because a lone item goes out as a plain message instead.
    /// </summary>
    public const int MinCount = 2;
    public const int MaxCount = 30;

    /// <summary>Valid: the id is a valid message id, 2…30 parts, my index inside.</summary>
    public bool IsValid => SessionMessage.IsValidMessageId(Id) && Count is >= MinCount and <= MaxCount
        && Index >= 0 && Index < Count;

    /// <summary>True when both belong to the SAME album (ids compared case-insensitively).</summary>
    public bool SameAlbum(Album? other) => other is not null
        && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The keys are kept to the short names "id", "i" and "n" that Of reads back. Renaming one
    /// breaks decoding on the other side.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object> {
        ["id"] = Id, ["i"] = Index, ["n"] = Count });

    public static Album? FromJson(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Malformed JSON throws inside Parse, and the catch turns that into null, the same as a
        // header that fails validation.
        try { return Of(JsonDocument.Parse(json).RootElement); }
        catch { return null; }
    }

    public static Album? Of(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
        // TryGetInt32 rejects fractions and values beyond int range, so 1.5 or 1e12 drops the
        // whole header.
        if (!e.TryGetProperty("i", out var i) || i.ValueKind != JsonValueKind.Number || !i.TryGetInt32(out var index)) return null;
        if (!e.TryGetProperty("n", out var n) || n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out var count)) return null;
        var album = new Album(id.GetString()!, index, count);
        // Values that parse but break the rules, such as i=5 with n=3, still yield null.
        return album.IsValid ? album : null;
    }
}
