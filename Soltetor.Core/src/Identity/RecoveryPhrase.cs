/*
 * Converts a 32-byte seed to 24 words and back using a 2048-word list. Words appends the first
 * byte of the seed's SHA-256 and reads 11-bit word indices from the 264 bits. Seed packs the
 * indices back into bits and accepts the result only if that checksum byte matches. The bundled
 * list is read from an embedded resource, hash-checked, and parsed once on first use of Bundled.
 */
using System.Text.RegularExpressions;

namespace Soltetor.Core.Identity;

/// <summary>BIP-39 (24 words ↔ 32 bytes), bundled with a pinned checksum. §10</summary>
public sealed class RecoveryPhrase
{
    private readonly IReadOnlyList<string> _wordList;
    private readonly Dictionary<string, int> _index = [];
    public const string WordListSha256 = "2f5eed53a4727b4bf8880d8f3f199efc90e58503646d9ff8eff3a2ed3b24dbda";
    private const string ResourceName = "Soltetor.Core.Resources.bip39-english.txt";

    public RecoveryPhrase(IReadOnlyList<string> wordList)
    {
        if (wordList.Count != 2048) throw new ArgumentException("BIP-39 word list must have 2048 words");
        _wordList = wordList;
        // TryAdd keeps the first index when a word repeats, so duplicates don't throw.
        for (var i = 0; i < wordList.Count; i++) _index.TryAdd(wordList[i], i);
    }

    public IReadOnlyList<string> Words(byte[] seed)
    {
        if (seed.Length != 32) throw new ArgumentException("Seed must be 32 bytes");
        var bytes = Enc.Concat(seed, [Crypto.Sha256(seed)[0]]); // 264 bits
        // 24 × 11 = 264 bits, so the last word's low 8 bits are exactly the checksum byte.
        return Enumerable.Range(0, 24).Select(i => _wordList[ReadBits(bytes, i * 11, 11)]).ToList();
    }

    public byte[]? Seed(string phrase)
    {
        // Lowercasing, splitting on whitespace runs and dropping empty pieces lets leading,
        // trailing or repeated spaces through.
        var ws = Whitespace.Split(phrase.ToLowerInvariant()).Where(w => w.Length > 0).ToList();
        if (ws.Count != 24) return null;
        var bytes = new byte[33];
        for (var i = 0; i < ws.Count; i++)
        {
            if (!_index.TryGetValue(ws[i], out var val)) return null;
            for (var b = 0; b < 11; b++)
                if ((val & (1 << (10 - b))) != 0)
                {
                    var pos = i * 11 + b;
                    // Bits count from each byte's most significant bit, e.g. pos 13 sets 0x80 >> 5
                    // = 0x04 in bytes[1].
                    bytes[pos / 8] |= (byte)(0x80 >> (pos % 8));
                }
        }
        var seed = bytes[..32];
        return Crypto.Sha256(seed)[0] == bytes[32] ? seed : null;
    }

    private static int ReadBits(byte[] bytes, int start, int count)
    {
        var result = 0;
        for (var i = start; i < start + count; i++)
            result = (result << 1) | ((bytes[i / 8] >> (7 - (i % 8))) & 1);
        return result;
    }

    public static RecoveryPhrase Bundled => BundledPhrase.Value;

    public static byte[] BundledWordListBytes()
    {
        using var stream = typeof(RecoveryPhrase).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"Missing {ResourceName}");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // Dropping byte 13 (CR) means the pinned hash covers LF-only content.
        var raw = ms.ToArray().Where(b => b != 13).ToArray();
        if (Enc.Hex(Crypto.Sha256(raw)) != WordListSha256)
            throw new InvalidOperationException("BIP-39 word list doesn't match §1.3");
        return raw;
    }

    public static IReadOnlyList<string> ParseWordList(byte[] bytes)
        => Enc.Utf8(bytes).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();

    private static readonly Regex Whitespace = new("[ \\t\\n\\x0B\\f\\r]+");

    private static readonly Lazy<RecoveryPhrase> BundledPhrase = new(() => new RecoveryPhrase(ParseWordList(BundledWordListBytes())));
}
