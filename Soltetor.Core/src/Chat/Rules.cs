using System.Text;

namespace Soltetor.Core.Chat;

/// <summary>
/// The pure encoding and validation rules. Never holds per-session state.
/// </summary>
public static class Rules
{
    /// <summary>How long a member asked for a file (a Want) has to answer before the next is asked.</summary>
    public const int ChunkAnswerTimeoutMs = 10_000;

    /// <summary>A file hash is 64 lowercase hex characters; anything else is ignored.</summary>
    public static bool IsValidHash(string? s)
        => s is { Length: 64 } && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// A receiver-side display and container label only. Strip directional controls, map
    /// slashes, backslashes and every remaining control scalar to an underscore, keep the last
    /// 255 UTF-8 bytes on a scalar boundary, and treat an empty result as <c>file</c>.
    /// </summary>
    public static string SanitizedName(string name) => Sanitized(name, strip: true);

    /// <summary>
    /// The older sanitizer, which leaves directional controls alone. <see cref="IsAcceptedStoredName"/>
    /// uses it to accept rows stored under that form.
    /// </summary>
    public static string LegacySanitizedName(string name) => Sanitized(name, strip: false);

    /// <summary>A non-empty name that the older sanitizer leaves unchanged.</summary>
    public static bool IsAcceptedStoredName(string name) => name.Length > 0 && LegacySanitizedName(name) == name;

    /// <summary>
    /// strip chooses whether directional controls are removed; every other step is shared, so the
    /// two forms differ only in that.
    /// </summary>
    private static string Sanitized(string name, bool strip)
    {
        var out_ = new StringBuilder();
        foreach (var rune in name.EnumerateRunes())
        {
            if (strip && IsBidiControl(rune.Value)) continue;
            // Slashes become underscores so the name cannot name a path segment.
            if (rune.Value == '/' || rune.Value == '\\' || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Control)
                out_.Append('_');
            else
                out_.Append(rune.ToString());
        }
        var text = out_.ToString();
        // Trims from the front, keeping the end of the name where its extension sits.
        while (Encoding.UTF8.GetByteCount(text) > 255)
        {
            // Drop one whole scalar at a time until the UTF-8 budget is met, so the cut never
            // lands inside a multi-byte sequence
            var first = Rune.GetRuneAt(text, 0);
            // Utf16SequenceLength is 2 for a supplementary scalar, so both surrogates go together.
            text = text[first.Utf16SequenceLength..];
        }
        // A name emptied by stripping or trimming falls back to "file".
        return text.Length > 0 ? text : "file";
    }

    /// <summary>The directional-control scalars stripped from an offered name before display or storage.</summary>
    public static bool IsBidiControl(int c) => c is
        0x200E or 0x200F or
        0x202A or 0x202B or 0x202C or 0x202D or 0x202E or
        0x2066 or 0x2067 or 0x2068 or 0x2069 or
        0x061C;

    /// <summary>The UTF-8 byte length of a string, for the client input caps.</summary>
    public static int Utf8Length(string s) => Encoding.UTF8.GetByteCount(s);

    /// <summary>The packet timestamp on the wire and a message's sort key.</summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
