using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Soltetor.Core.Identity;

/// A shareable contact: ID, public key, display name and, optionally, the agreement key
public sealed record ContactCard(SoltetorId Id, byte[] PublicKey, string DisplayName, byte[]? AgreementKey = null)
{
    private const string Prefix = "soltetor://add?";
    public const string InvitePrefix = "https://invite.example/add#";

    private const string Unreserved =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>
    /// Field order is v, id, k, n, then a only when the agreement key is exactly 32 bytes; every
    /// value is percent-encoded.
    /// </summary>
    public string Uri =>
        Prefix + string.Join("&", new (string, string)[] { ("v", Wire.ProtocolVersion.ToString()), ("id", Id.Raw), ("k", Enc.B64Url(PublicKey)), ("n", DisplayName) }
            .Concat(AgreementKey is { Length: 32 } ? new[] { ("a", Enc.B64Url(AgreementKey)) } : System.Array.Empty<(string, string)>())
            .Select(p => p.Item1 + "=" + PercentEncode(p.Item2)));

    /// <summary>
    /// The invite link is the same query with the https prefix instead of the soltetor scheme.
    /// </summary>
    public string InviteLink => InvitePrefix + Uri[Prefix.Length..];

    /// <summary>
    /// Byte arrays are compared by content, and a null agreement key equals an empty one.
    /// </summary>
    public bool Equals(ContactCard? other)
        => other is not null && Id == other.Id && PublicKey.AsSpan().SequenceEqual(other.PublicKey)
           && DisplayName == other.DisplayName
           && (AgreementKey ?? []).AsSpan().SequenceEqual(other.AgreementKey ?? []);

    /// <summary>
    /// Hashing only the Id keeps equal cards with equal hashes, since equal cards have equal Ids.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();

    public static ContactCard? Parse(string input)
    {
        // An invite link is rewritten to the soltetor form so both share one parser. Prefix
        // matching here is case-sensitive.
        string uri = input.StartsWith(InvitePrefix, StringComparison.Ordinal)
            ? Prefix + input[InvitePrefix.Length..]
            : input;
        if (!uri.StartsWith(Prefix, StringComparison.Ordinal)) return null;

        var fields = new Dictionary<string, string>();
        foreach (var pair in uri[Prefix.Length..].Split('&'))
        {
            int i = pair.IndexOf('=');
            // Pairs without '=' are ignored; repeated keys keep the last value.
            if (i < 0) continue;
            var value = PercentDecode(pair[(i + 1)..]);
            // One malformed percent escape rejects the whole card.
            if (value is null) return null;
            fields[pair[..i]] = value;
        }
        if (fields.GetValueOrDefault("v") != Wire.ProtocolVersion.ToString()) return null;
        var id = SoltetorId.Parse(fields.GetValueOrDefault("id"));
        if (id is null) return null;
        var key = Wire.FromB64Url(fields.GetValueOrDefault("k"));
        // The public key must be 32 bytes and must match the ID, so a card cannot pair an ID with
        // another key.
        if (key is not { Length: 32 } || !id.Value.Matches(key)) return null;
        var name = fields.GetValueOrDefault("n") is { } n ? Profile.ValidatedName(n) : null;
        // A missing or wrongly sized agreement key is dropped, not rejected.
        var agreementKey = Wire.FromB64Url(fields.GetValueOrDefault("a"));
        return name is null
            ? null
            : new ContactCard(id.Value, key, name, agreementKey is { Length: 32 } ? agreementKey : null);
    }

    // The first valid invite link or URI in free text (e.g. a clipboard)
    public static ContactCard? Find(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var starts = new List<int>();
        foreach (var prefix in new[] { InvitePrefix, Prefix })
        {
            // Matching ignores case, but the candidate is rebuilt with the canonical prefix,
            // because Parse is case-sensitive.
            int i = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                starts.Add(i);
                i = text.IndexOf(prefix, i + 1, StringComparison.OrdinalIgnoreCase);
            }
        }
        // Sorted so the earliest occurrence in the text wins, whichever prefix it has.
        starts.Sort();
        foreach (int index in starts)
        {
            string matchedPrefix = string.Compare(text, index, InvitePrefix, 0, InvitePrefix.Length, StringComparison.OrdinalIgnoreCase) == 0
                ? InvitePrefix : Prefix;
            int end = index + matchedPrefix.Length;
            // Extend over the characters a link can contain
            while (end < text.Length && (Unreserved.Contains(text[end]) || text[end] is '%' or '&' or '+' or '='))
                end++;
            string candidate = matchedPrefix + text[(index + matchedPrefix.Length)..end];
            // A link ending a sentence picks up the trailing period, which is unreserved; it is
            // tried first with the periods removed, since Parse drops an agreement key spoilt by
            // one rather than refusing the card.
            if (candidate.EndsWith('.') && Parse(candidate.TrimEnd('.')) is { } trimmed) return trimmed;
            var card = Parse(candidate);
            if (card is not null) return card;
        }
        return null;
    }

    private static string PercentEncode(string s)
    {
        var sb = new StringBuilder();
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            // Each UTF-8 byte is tested on its own, so non-ASCII characters always become %XX
            // sequences.
            char c = (char)b;
            if (Unreserved.Contains(c)) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    // Malformed %XX is rejected
    private static string? PercentDecode(string s)
    {
        using var bytes = new System.IO.MemoryStream();
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '%')
            {
                // This check needs one more character than the escape uses, so a "%XX" at the very
                // end of the string is rejected.
                if (i + 2 >= s.Length) return null;
                // The parser accepts a sign, so "%+F" decodes; the & 0xFF keeps a negative result
                // within one byte.
                var hex = Wire.KotlinHexToInt(s.Substring(i + 1, 2));
                if (hex is null) return null;
                bytes.WriteByte((byte)(hex.Value & 0xFF));
                i += 3;
            }
            else
            {
                // Non-ASCII characters are truncated to their low byte.
                bytes.WriteByte((byte)(s[i] & 0xFF));
                i++;
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
