using Soltetor.Core.Chat;

namespace Soltetor.Core.Session;

/// <summary>
/// Strict Base64 over exactly one alphabet: the standard
/// `A-Z a-z 0-9 + /` or the URL-safe `A-Z a-z 0-9 - _`, never mixed.
/// At most two trailing `=` are allowed, and when present the total length must be
/// a multiple of four. Unpadded input is accepted. Whitespace, interior padding and
/// any other character are rejected.
/// Pure function, no state: testable in isolation.
/// </summary>
static class StrictBase64
{
    const string Standard = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    const string Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    /// <summary>Pure Base64 with `+`/`/`, the canonical form.</summary>
    public static byte[]? Decode(string s) => Decode(s, Standard);

    /// <summary>URL-safe variant (`-`/`_`).</summary>
    public static byte[]? DecodeUrl(string s) => Decode(s, Url);

    static byte[]? Decode(string s, string alphabet)
    {
        // Only trailing padding is stripped, so an `=` left inside the text fails the alphabet
        // check below.
        var stripped = s.TrimEnd('=');
        var padding = s.Length - stripped.Length;
        if (padding > 2 || stripped.Any(c => !alphabet.Contains(c)))
        {
            return null;
        }

        // One leftover character carries only six bits and cannot form a byte; two or three
        // leftover characters decode to one or two bytes.
        if (stripped.Length % 4 == 1)
        {
            return null;
        }

        // Padded input must come out to a whole number of four-character groups, e.g. "QQ==" (4)
        // passes and "QQ=" (3) fails.
        if (s.Length != stripped.Length && s.Length % 4 != 0)
        {
            return null;
        }

        // Both alphabets are mapped to the standard one here; mixing was already rejected by the
        // alphabet check.
        var pure = stripped.Replace('-', '+').Replace('_', '/');
        // Repads to a multiple of four, e.g. 6 characters gets two `=`, 8 gets none.
        pure += new string('=', (4 - pure.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(pure);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
