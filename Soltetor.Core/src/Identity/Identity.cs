using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Soltetor.Core.Identity;

/// <summary>
/// Twelve base-32 characters from a 32-character alphabet, 5 bits each, so an ID carries 60 bits of
/// the public key's SHA-256.
/// </summary>
public readonly record struct SoltetorId : IEquatable<SoltetorId>
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Length = 12;

    public string Raw { get; }
    private SoltetorId(string raw) => Raw = raw;

    /// <summary>
    /// Raw is always 12 characters here, so this splits it 4-4-4, e.g. "ABCD-EFGH-JKMN".
    /// </summary>
    public string Display => $"{Raw[..4]}-{Raw[4..8]}-{Raw[8..]}";
    public override string ToString() => Display;

    public bool Matches(byte[] publicKey) => FromPublicKey(publicKey) == this;

    public static SoltetorId FromPublicKey(byte[] publicKey)
    {
        var hash = Crypto.Sha256(publicKey);
        ulong x = 0;
        // Packs the first 8 hash bytes big-endian, e.g. bytes 01 02 ... 08 give
        // 0x0102030405060708.
        for (var i = 0; i < 8; i++) x = (x << 8) | hash[i];
        // Dropping the low 4 bits leaves exactly the 60 bits the 12 characters encode, so no
        // character is ever partial.
        x >>= 4; // top 60 bits
        var chars = new char[Length];
        // Character 0 takes bits 59..55 and character 11 takes bits 4..0, most significant first.
        for (var i = 0; i < Length; i++) chars[i] = Alphabet[(int)((x >> (5 * (11 - i))) & 31)];
        return new SoltetorId(new string(chars));
    }

    /// <summary>Parse user input, tolerant of separators, case and confusable chars; null if malformed.</summary>
    public static SoltetorId? Parse(string? input)
    {
        if (input == null) return null;
        var sb = new System.Text.StringBuilder();
        // Upper-casing first means 'o', 'i' and 'l' also reach the confusable cases below.
        foreach (var raw in input.ToUpperInvariant())
        {
            switch (raw)
            {
                case ' ' or '-':
                    continue;
                case 'O':
                    sb.Append('0');
                    continue;
                case 'I' or 'L':
                    sb.Append('1');
                    continue;
            }
            if (!Alphabet.Contains(raw)) return null;
            sb.Append(raw);
        }
        // Separators may sit anywhere, since only the count of kept characters is checked.
        return sb.Length == Length ? new SoltetorId(sb.ToString()) : null;
    }
}

/// <summary>The device identity: one Ed25519 keypair, one Soltetor ID.</summary>
public sealed class Identity
{
    public byte[] PublicKey { get; }
    public byte[] AgreementPublicKey { get; }
    public SoltetorId Id { get; }

    private readonly byte[] _seed;
    private readonly byte[] _agreementPrivate;

    private Identity(byte[] seed, byte[] agreementPrivate)
    {
        // Copies keep callers' arrays from changing the keys after construction; the getters below
        // hand out copies for the same reason.
        _seed = (byte[])seed.Clone();
        _agreementPrivate = (byte[])agreementPrivate.Clone();
        PublicKey = Crypto.Ed25519PublicKey(_seed);
        AgreementPublicKey = Crypto.X25519Public(_agreementPrivate);
        Id = SoltetorId.FromPublicKey(PublicKey);
    }

    public byte[] Sign(byte[] data) => Crypto.Sign(_seed, data);

    public byte[] AgreementPrivateKey => (byte[])_agreementPrivate.Clone();
    public byte[] Seed => (byte[])_seed.Clone();
    /// <summary>
    /// False for identities built with a separately supplied agreement key, which the recovery
    /// phrase alone cannot restore.
    /// </summary>
    public bool HasDerivedAgreementKey => _agreementPrivate.AsSpan().SequenceEqual(DerivedAgreementKey(_seed));

    /// <summary>Seed (32 B) ‖ agreement private (32 B).</summary>
    public byte[] SecretBytes() => Enc.Concat(_seed, _agreementPrivate);

    public static Identity Generate() => FromSeed(Crypto.RandomBytes(32));

    /// <summary>New identities derive the agreement key from the seed (recoverable from the phrase).</summary>
    public static Identity FromSeed(byte[] seed)
    {
        // Only this overload checks the length; the two-argument overload and FromSecretBytes pass
        // arrays on unchecked.
        if (seed.Length != 32) throw new ArgumentException("Seed must be 32 bytes");
        return new Identity(seed, DerivedAgreementKey(seed));
    }

    public static Identity FromSeed(byte[] seed, byte[] agreementPrivate) => new(seed, agreementPrivate);

    /// <summary>
    /// The info string is part of the derivation, so changing it changes every derived agreement
    /// key and breaks recovery of existing identities.
    /// </summary>
    public static byte[] DerivedAgreementKey(byte[] seed)
        => Crypto.Hkdf(seed, [], Enc.Utf8("SOLTETOR-X25519-v0"), 32);

    /// <summary>Returns null if the bytes aren't a valid identity blob.</summary>
    public static Identity? FromSecretBytes(byte[] bytes) => bytes.Length == 64
        ? new Identity(bytes[..32], bytes[32..])
        : null;
}

/// <summary>The display name plus the optional detail fields, shared everywhere presence does (<see cref="ProfileInfo"/>).</summary>
public sealed record Profile(
    [property: JsonPropertyName("displayName"), JsonRequired] string DisplayName,
    [property: JsonPropertyName("profession")] string? Profession = null,
    [property: JsonPropertyName("company")] string? Company = null,
    [property: JsonPropertyName("about")] string? About = null,
    [property: JsonPropertyName("photo")] string? Photo = null,
    [property: JsonPropertyName("phone")] string? Phone = null,
    [property: JsonPropertyName("designation")] string? Designation = null)
{
    public const int MaxNameBytes = 32;

    /// <summary>The details as a presence payload (updated is stamped where it's sent).</summary>
    [JsonIgnore]
    public ProfileInfo Info => ProfileInfo.Of(Profession, Company, About, Photo, Phone, Designation);

    /// <summary>Trimmed, capped at <c>maxBytes</c> (by byte budget from the front, whole characters only); null if nothing's left.</summary>
    public static string? ValidatedDetail(string? input, int maxBytes = ProfileInfo.MaxDetailBytes)
    {
        var trimmed = input?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var sb = new System.Text.StringBuilder();
        var bytes = 0;
        var i = 0;
        while (i < trimmed.Length)
        {
            // Steps over whole surrogate pairs so a cut never splits one into an invalid half.
            var next = i + (char.IsSurrogatePair(trimmed, i) ? 2 : 1);
            var len = System.Text.Encoding.UTF8.GetByteCount(trimmed.AsSpan(i, next - i));
            // Stops at the first character that would overflow, so the result is the longest
            // prefix within budget, e.g. 63 ASCII bytes plus a 2-byte character gives 63 bytes.
            if (bytes + len > maxBytes) break;
            sb.Append(trimmed, i, next - i);
            bytes += len;
            i = next;
        }
        // Empty only when the first character alone exceeds maxBytes.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>Trimmed and within the 32-byte UTF-8 cap; null if that leaves nothing.</summary>
    public static string? ValidatedName(string input)
    {
        var name = input.Trim();
        // Unlike ValidatedDetail, an over-long name is rejected rather than truncated.
        return name.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(name) > MaxNameBytes ? null : name;
    }
}

/// <summary>
/// Everything else a card can show (profession, company, about, photo, phone), riding the
/// presence envelope's <c>info</c> (§4.3) and next to the public key in the trust file (§14.2 —
/// display only, never a trust decision). The display name stays its own field so non-Soltetor
/// clients still see it.
/// </summary>
public sealed record ProfileInfo(
    [property: JsonPropertyName("profession")] string? Profession = null,
    [property: JsonPropertyName("company")] string? Company = null,
    [property: JsonPropertyName("about")] string? About = null,
    /// <summary>content address of a <em>self-encrypted</em> photo chunk (<see cref="Soltetor.Core.Files.ProfilePhoto"/>)</summary>
    [property: JsonPropertyName("photo")] string? Photo = null,
    /// <summary>digits / + - . ( ) only, at most 32 bytes</summary>
    [property: JsonPropertyName("phone")] string? Phone = null,
    [property: JsonPropertyName("designation")] string? Designation = null,
    /// <summary>when these details were last changed (ms since the Unix epoch)</summary>
    [property: JsonPropertyName("updated")] long? Updated = null)
{
    public const int MaxDetailBytes = 64;
    public const int MaxAboutBytes = 140;
    public const int MaxPhotoBytes = 65_536; // the encrypted thumbnail (Files.ProfilePhoto)

    /// <summary>Trimmed, about capped at 140 bytes and the other detail fields at 64, and photo checked as a content address (Rules.IsValidHash); null fields mean "not shared".</summary>
    public static ProfileInfo Of(string? profession, string? company, string? about, string? photo, string? phone = null, string? designation = null)
        => new(
            Profile.ValidatedDetail(profession), Profile.ValidatedDetail(company), Profile.ValidatedDetail(about, MaxAboutBytes),
            photo != null && Chat.Rules.IsValidHash(photo) ? photo : null, PhoneNumber.Validated(phone),
            Profile.ValidatedDetail(designation));

    [JsonIgnore]
    public bool IsEmpty => Designation == null && Profession == null && Company == null && About == null && Photo == null && Phone == null;
}

/// <summary>A display-field validator rather than parsing: numbers are placed everywhere, so letters gaining a language meaning would be the accident.</summary>
public static class PhoneNumber
{
    /// <summary>Trimmed; at most 32 bytes of digits / + - . ( ) with 7–15 digits; otherwise null.</summary>
    public static string? Validated(string? input)
    {
        var trimmed = input?.Trim();
        if (string.IsNullOrEmpty(trimmed) || System.Text.Encoding.UTF8.GetByteCount(trimmed) > 32) return null;
        // Letters are rejected outright, so vanity numbers fail.
        if (!trimmed.All(c => c is >= '0' and <= '9' || " +-.()".Contains(c))) return null;
        var digits = trimmed.Count(c => c is >= '0' and <= '9');
        return digits is >= 7 and <= 15 ? trimmed : null;
    }

    /// <summary>The comparison key across formats: digits only, last 10 at most; null under 7 digits. Not a trust decision (§14.2).</summary>
    public static string? MatchKey(string number)
    {
        var digits = new string(number.Where(c => c is >= '0' and <= '9').ToArray());
        // Keeping at most the last 10 digits lets "+1 555 123 4567" and "(555) 123-4567" yield the
        // same key "5551234567".
        return digits.Length >= 7 ? digits[Math.Max(0, digits.Length - 10)..] : null;
    }
}

/// <summary>The display name &amp; profile: local JSON, never synced (§3.6, §14.2).</summary>
public sealed class ProfileStore(string directory)
{
    /// <summary>
    /// Null optional fields are left out of the file instead of written as null.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _file = Path.Combine(directory, "profile.json");

    public Profile? Load() => File.Exists(_file)
        ? JsonSerializer.Deserialize<Profile>(File.ReadAllText(_file), Json)
        : null;

    public void Save(Profile profile)
    {
        // Writing to a temporary file and then renaming means a crash mid-write leaves the
        // previous profile.json whole.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profile, Json));
        File.Move(tmp, _file, overwrite: true);
    }
}
