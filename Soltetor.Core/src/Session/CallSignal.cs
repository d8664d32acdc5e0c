/*
 * Defines the signalling messages of a call (offer, answer, ICE candidate, end, update) and
 * converts them to and from JSON bodies tagged with the type numbers 112 to 116. Encode writes
 * each record's fields through JsonOut and packs SDP text as raw deflate in base64. Decode parses
 * the body, checks field ranges, unpacks SDP and checks the call id last. Unpack caps the inflated
 * size at 64 KiB and rejects deflate data that does not end on its own.
 */
using System.IO.Compression;
using System.Text;

namespace Soltetor.Core.Session;

/// <summary>Signalling messages for a voice or video call between two peers.</summary>
public abstract record CallSignal(string Call)
{
    /// <summary>End reasons a peer may send.</summary>
    public static readonly IReadOnlySet<string> EndReasons = new HashSet<string>
    { "hangup", "declined", "busy", "missed", "failed", "unsupported" };

    /// <summary>
    /// Decode also puts Failed in place of any end reason not in EndReasons.
    /// </summary>
    public const string Unsupported = "unsupported";
    public const string Failed = "failed";
    /// <summary>How long an offer stays answerable, milliseconds.</summary>
    public const long OfferLifetime = 60_000;
    public const string MissedUnsupportedLine = "Missed voice call (not supported on Windows yet)";

    /// <summary>
    /// The same 64 KiB limit bounds the UTF-8 SDP before packing, the base64 text before unpacking,
    /// and the inflated result.
    /// </summary>
    private const int MaxSdpBytes = 64 * 1024;
    internal const int MaxCandidateBytes = 1024;

    /// <summary>
    /// Screen defaults to false. Encode writes it only when it is true, and Decode reads it with
    /// Flag.
    /// </summary>
    public sealed record Offer(string Call, long Ts, bool Video, string Sdp, bool Screen = false)
        : CallSignal(Call);
    public sealed record Answer(string Call, string Sdp) : CallSignal(Call);
    public sealed record Ice(string Call, string Candidate, string? Mid, int? Index)
        : CallSignal(Call);
    public sealed record End(string Call, string Why) : CallSignal(Call);
    public sealed record Update(string Call, string Sdp, bool IsAnswer) : CallSignal(Call);

    /// <summary>Is an offer still within its lifetime.</summary>
    public static bool IsOfferFresh(long ts, long? now = null) =>
        ClockOffset.CallOfferFresh(ts, now ?? ClockOffset.NowMs());

    /// <summary>The end sent for an offer this side cannot take.</summary>
    public static End UnsupportedEnd(string call) => new(call, Unsupported);

    public static string CannotTakeCalls(string name) => $"{name}'s computer can't take calls yet";

    /// <summary>A fresh call id, 128-bit hex.</summary>
    public static string NewCallId() => Enc.Hex(Crypto.RandomBytes(16));

    /// <summary>
    /// Only exactly 32 lowercase hex characters pass, the form NewCallId produces. Uppercase hex is
    /// rejected.
    /// </summary>
    public static bool IsValidCallId(string id) =>
        id.Length == 32 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Each case tags its body with the type number that Decode switches on. Pack throws
    /// IOException for SDP over the limit, so encoding can fail.
    /// </summary>
    public static byte[] Encode(CallSignal signal) => signal switch
    {
        Offer o => WithScreen(new JsonOut().Str("call", o.Call).Num("ts", o.Ts)
                .Bool("video", o.Video), o.Screen)
            .Str("sdp", Pack(o.Sdp)).Bytes(112),
        Answer a => new JsonOut().Str("call", a.Call).Str("sdp", Pack(a.Sdp)).Bytes(113),
        Ice i => new JsonOut().Str("call", i.Call).Str("c", i.Candidate).Str("m", i.Mid)
            .Num("i", i.Index).Bytes(114),
        End e => new JsonOut().Str("call", e.Call).Str("why", e.Why).Bytes(115),
        Update u => new JsonOut().Str("call", u.Call).Str("sdp", Pack(u.Sdp))
            .Bool("answer", u.IsAnswer).Bytes(116),
        _ => throw new ArgumentException("Unknown call signal"),
    };

    /// <summary>Adds the screen flag only when it is set.</summary>
    private static JsonOut WithScreen(JsonOut o, bool screen) => screen ? o.Bool("screen", true) : o;

    /// <summary>
    /// Unknown type numbers throw IOException. The call id is checked after the switch, so every
    /// message kind goes through that one check.
    /// </summary>
    public static CallSignal Decode(int type, string body)
    {
        var j = JsonIn.Parse(body);
        CallSignal r;
        switch (type)
        {
            case 112:
            {
                var call = j.Str("call");
                var ts = j.Long("ts");
                var video = j.Bool("video");
                var sdp = j.Str("sdp");
                // A timestamp below zero or above SessionMessage.MaxTimestamp rejects the whole
                // offer.
                if (ts is < 0 or > SessionMessage.MaxTimestamp) throw new IOException("Invalid call offer");
                r = new Offer(call, ts, video, Unpack(sdp), j.Flag("screen"));
                break;
            }
            case 113:
                r = new Answer(j.Str("call"), Unpack(j.Str("sdp")));
                break;
            case 114:
            {
                var call = j.Str("call");
                var candidate = j.Str("c");
                var mid = j.OptStr("m");
                var index = j.OptInt("i");
                // A missing mid counts as length 0 and a missing index counts as 0, so both pass.
                // An index of 64 or a 65-character mid fails.
                if (System.Text.Encoding.UTF8.GetByteCount(candidate) > MaxCandidateBytes
                    || (mid?.Length ?? 0) > 64
                    || (index ?? 0) is < 0 or >= 64)
                    throw new IOException("Invalid ICE candidate");
                r = new Ice(call, candidate, mid, index);
                break;
            }
            case 115:
            {
                var call = j.Str("call");
                var why = j.Str("why");
                // Unknown reasons become "failed" instead of being rejected, so a peer sending
                // "timeout" yields End with Why "failed".
                r = new End(call, EndReasons.Contains(why) ? why : Failed);
                break;
            }
            case 116:
            {
                var call = j.Str("call");
                var sdp = j.Str("sdp");
                r = new Update(call, Unpack(sdp), j.Bool("answer"));
                break;
            }
            default:
                throw new IOException("Not a call message");
        }
        if (!IsValidCallId(r.Call)) throw new IOException("Invalid call id");
        return r;
    }

    /// <summary>Wire form: raw deflate, base64.</summary>
    public static string Pack(string sdp)
    {
        var utf = Encoding.UTF8.GetBytes(sdp);
        if (utf.Length > MaxSdpBytes) throw new IOException("SDP too big");
        using var ms = new MemoryStream();
        using (var z = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(utf);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Accepts raw deflate, base64.</summary>
    public static string Unpack(string packed)
    {
        // Base64 text is longer than the bytes it holds, so bounding its length also bounds the
        // compressed input.
        if (packed.Length > MaxSdpBytes) throw new IOException("SDP too big");
        var data = StrictBase64.Decode(packed);
        if (data == null || data.Length == 0) throw new IOException("Invalid SDP");
        // The buffer is one byte larger than the limit, so oversized output shows up. Input that
        // inflates to 70,000 bytes stops at 65,537, and total > MaxSdpBytes then fails.
        var buffer = new byte[MaxSdpBytes + 1];
        var total = 0;
        try
        {
            using var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
            while (total < buffer.Length)
            {
                var n = z.Read(buffer, total, buffer.Length - total);
                if (n == 0) break;
                total += n;
            }
        }
        catch (InvalidDataException) { throw new IOException("Invalid SDP"); }
        if (total == 0 || total > MaxSdpBytes || !IsCompleteDeflate(data))
            throw new IOException("Invalid SDP");
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>A complete stream inflates to the same length whatever bytes follow it.</summary>
    private static bool IsCompleteDeflate(byte[] data)
    {
        // The data is inflated alone, then with 16 zero bytes appended, then with 16 0xff bytes
        // appended. A stream that ends by itself ignores the padding and gives the same length
        // each time. Any mismatch, oversize (-1) or decode error returns false.
        try
        {
            var inflated = InflatedLength(data);
            return inflated >= 0
                && InflatedLength(Enc.Concat([data, new byte[16]])) == inflated
                && InflatedLength(Enc.Concat(
                    [data, System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Repeat((byte)0xff, 16))])) == inflated;
        }
        catch (InvalidDataException) { return false; }
    }

    private static long InflatedLength(byte[] data)
    {
        using var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        var buf = new byte[8192];
        long total = 0;
        int n;
        // Each read's count is added before the comparison, so the loop stops as soon as the total
        // passes MaxSdpBytes. InflatedLength then returns -1 and never reads the whole of a large
        // inflation.
        while ((n = z.Read(buf, 0, buf.Length)) > 0 && (total += n) <= MaxSdpBytes) { }
        return total > MaxSdpBytes ? -1 : total;
    }
}
