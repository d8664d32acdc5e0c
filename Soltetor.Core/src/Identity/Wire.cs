using System;
using System.Linq;

namespace Soltetor.Core.Identity;

/// Wire-format constants and helpers
internal static class Wire
{
    public const int ProtocolVersion = 0;

    // Strict, canonical base64url. Returns null on malformed, padded, or non-canonical input
    public static byte[]? FromB64Url(string? text)
    {
        if (text is null) return null;
        string core = text.TrimEnd('=');
        int pad = text.Length - core.Length;
        if (!core.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return null;
        // A base64 group holding a single character carries only 6 bits, less than a byte.
        if (core.Length % 4 == 1) return null;  // unrepresentable as whole bytes
        // Padding is optional, but if present it must complete the last group
        if (pad > 0 && (pad > 2 || (core.Length + pad) % 4 != 0)) return null;
        return Enc.FromB64Url(core);
    }

    // Like Integer.parseInt(s, 16): optional single sign (+/-), then 1+ hex digits
    public static int? KotlinHexToInt(string s)
    {
        int i = 0, sign = 1;
        if (s.Length > 0 && (s[0] == '+' || s[0] == '-'))
        {
            sign = s[0] == '-' ? -1 : 1;
            i = 1;
        }
        if (i == s.Length) return null;
        int value = 0;
        for (int j = i; j < s.Length; j++)
        {
            // Only ASCII hex digits count, and there is no overflow check; %XX uses at most two
            // digits.
            int digit = s[j] is >= '0' and <= '9' ? s[j] - '0'
                : s[j] is >= 'a' and <= 'f' ? s[j] - 'a' + 10
                : s[j] is >= 'A' and <= 'F' ? s[j] - 'A' + 10
                : -1;
            if (digit < 0) return null;
            value = value * 16 + digit;
        }
        return sign * value;
    }
}
