using System.Globalization;
using System.Text;
using System.Text.Json;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// <summary>
/// What one link is worth in a chat: where it goes, what that page is called, a line about
/// it, and optionally its image. Made by the sending device, so other people's copies come from
/// this value rather than be fetched by whoever receives the message.
///
/// The limits apply to the value no matter where it came from.
/// </summary>
public sealed record LinkPreview(string Url, string Title, string Summary, byte[]? Image = null)
{
    // A caption, not an article excerpt.
    public const int MaxTitleLength = 120;
    /// <summary>
    /// Lengths are in text elements, not chars, so an emoji with modifiers counts as one.
    /// </summary>
    public const int MaxSummaryLength = 200;

    /// <summary>
    /// An image over this limit, or empty, is dropped rather than cut, leaving the rest of the
    /// preview.
    /// </summary>
    public const int MaxImageBytes = 1500;

    public const int MaxUrlBytes = 2048;

    /// <summary>
    /// Every route in, including FromWire, passes through here, so no preview carries text or
    /// images past the limits.
    /// </summary>
    public static LinkPreview Make(string url, string title, string summary, byte[]? image = null) =>
        new(url, Cut(title, MaxTitleLength), Cut(summary, MaxSummaryLength),
            image is { Length: > 0 and <= MaxImageBytes } ? image : null);

    /// <summary>Whether this is something a chat may carry: it points at an https address, that address
    /// fits the limit, the message text contains it, and there is a title or a summary to show.</summary>
    public bool IsValid(string text) =>
        Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && Encoding.UTF8.GetByteCount(Url) <= MaxUrlBytes
            && text.Contains(Url, StringComparison.Ordinal)
            && (Title.Length > 0 || Summary.Length > 0);

    /// <summary>The same preview without the image.</summary>
    public LinkPreview WithoutImage => this with { Image = null };

    /// <summary>Where the address goes, without a leading "www.", for the line that names the source.
    /// A string that does not parse is shown whole.</summary>
    public string Host
    {
        get
        {
            // The address is validated in IsValid, not here, so a bad one still gets a host line.
            var host = Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : Url;
            return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
        }
    }

    /// <summary>
    /// Byte arrays compare by reference in the generated equality, so images are compared by
    /// content instead; a missing image equals an empty one.
    /// </summary>
    public bool Equals(LinkPreview? other) =>
        other is not null && Url == other.Url && Title == other.Title && Summary == other.Summary
            && (Image ?? Array.Empty<byte>()).AsSpan().SequenceEqual(other.Image ?? Array.Empty<byte>());

    /// <summary>
    /// The image is left out of the hash, which stays consistent with Equals since equal previews
    /// have equal text fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Url, Title, Summary);

    bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Url = ").Append(Url);
        builder.Append(", Title = ").Append(Title);
        builder.Append(", Summary = ").Append(Summary);
        // Only the array's type name is printed, not its bytes.
        builder.Append(", Image = ").Append(Image);
        builder.Append(", Host = ").Append(Host);
        return true;
    }

    // --- How it travels ----------------------------------------------------------------
    //
    // The image is base64 inside the message JSON.

    internal JsonOut Wire() =>
        new JsonOut().Str("u", Url).Str("t", Title).Str("d", Summary)
            .Str("i", Image is { } b ? Convert.ToBase64String(b) : null);

    public string ToJson() => Wire().ToString();

    /// <summary>A message embeds these as a sub-object, not a JSON string. Anything malformed or
    /// not valid for <paramref name="text"/> is none.</summary>
    public static LinkPreview? FromWire(JsonElement e, string text)
    {
        // Without a string "u" there is no link to check against the text, so the whole preview is
        // none.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("u", out var u)
            || u.ValueKind != JsonValueKind.String) return null;
        string Field(string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        byte[]? image = null;
        if (e.TryGetProperty("i", out var i) && i.ValueKind == JsonValueKind.String)
            image = StrictBase64.Decode(i.GetString());
        var p = Make(u.GetString()!, Field("t"), Field("d"), image);
        // Made before the check, so a too-long title is cut rather than the preview rejected.
        return p.IsValid(text) ? p : null;
    }

    /// <summary>The line a device's copy is stored as. Malformed text is none.</summary>
    public static LinkPreview? FromJson(string json, string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return FromWire(doc.RootElement, text);
        }
        catch (JsonException) { return null; }
    }

    internal static string Cut(string s, int n)
    {
        var t = new StringInfo(s);
        // Cuts on text element boundaries so a surrogate pair or combined character is never
        // split.
        return t.LengthInTextElements > n ? t.SubstringByTextElements(0, n) : s;
    }
}
