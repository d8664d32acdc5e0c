// ---- src/Soltetor.Core/Internet/SoltetorDirectory.cs ----
using System.Net;
using System.Net.Http;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// The answer to "X, but where is X": key -> address. This is what turns a
/// phone number (or a name) into something anyone can call from anywhere,
/// within a few hundred milliseconds of deciding to.
///
/// Until there is a directory, everything still works. Soltetor is already
/// addressed by public key, the mesh already finds peers and relays, and you
/// already have someone's address off their Transfer Page or shared folder.
/// What a directory adds is the thing that is annoying to live without: a
/// phone number that means a person and not just a machine.
///
/// == The privacy decision, which is the load-bearing one ==
///
/// The usual answer to that is CONTACT DISCOVERY: hash the numbers in your
/// address book, ask who they are, and upload your whole address book to a
/// company in the process.
///
/// So this one is the other way around: the directory is a phonebook you look
/// numbers up in. You ask "what is 04 12 34 56 78" and it says "this key" or
/// "nothing", and it never holds your contacts, because you never send it
/// any. You can still be unlisted, find someone by their key (a QR code, a Hi,
/// a shared folder) exactly as today, and the directory sees nothing it could
/// build your address book out of. Publishing is the one thing that weakens
/// that, so it is opt-in (a server built without a directory is a pure mesh),
/// it updates at most once a day, and a number nobody has published answers
/// exactly like one that is not listed, so "is this number registered" is not
/// something a lookup reveals.
public sealed class SoltetorDirectory
{
    /// One record, as the directory stores and returns it.
    public sealed record Record(
        [property: JsonPropertyName("id")]  string Id,
        [property: JsonPropertyName("k")]   string PublicKey,   // account key, base64
        [property: JsonPropertyName("a")]   string AgreementKey,   // agreement key, base64
        [property: JsonPropertyName("ts")]  long Ts,
        [property: JsonPropertyName("sig")] string Sig);

    /// What a verified record is worth: who it is and where to send for him.
    public sealed record Found(byte[] PublicKey, byte[] AgreementKey)
    {
        /// Compared by the keys' bytes, not by the arrays' identity.
        public bool Equals(Found? other)
            => other is not null
               && PublicKey.AsSpan().SequenceEqual(other.PublicKey)
               && AgreementKey.AsSpan().SequenceEqual(other.AgreementKey);

        /// <summary>
        /// Hashing only the first key byte keeps equal records in one bucket, because equal keys
        /// share that byte; unequal records may collide, and that is allowed.
        /// </summary>
        public override int GetHashCode() => PublicKey.Length == 0 ? 0 : PublicKey[0];
    }

    /// The operator's address.
    public Uri Server { get; }

    /// <summary>
    /// One client is shared by every directory built without its own, so sockets are reused; the
    /// 15-second timeout bounds every request made through it, and a timeout surfaces as a null
    /// reply.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly HttpClient _http;

    public SoltetorDirectory(Uri server, HttpClient? http = null)
    {
        // A caller-supplied client is used as given, timeout included, and is never disposed here.
        _http = http ?? SharedHttp;
        Server = server;
    }

    /// <summary>
    /// The two contexts keep a publish signature and a forget signature from ever being swapped for
    /// one another, since each signs under a different prefix.
    /// </summary>
    private static readonly byte[] PublishContext = Enc.Utf8("SOLTETOR-DIR-v0");
    private static readonly byte[] ForgetContext  = Enc.Utf8("SOLTETOR-DIR-FORGET-v0");
    /// <summary>
    /// A day in milliseconds: 24 * 60 * 60 * 1000 = 86,400,000. FarPacket.Day divides by this too,
    /// so both notions of "a day" change together.
    /// </summary>
    public const long RepublishAfterMs = 24L * 60 * 60 * 1000;

    /// The record another peer can verify without asking anything else: the
    /// account key says whose it is (its hash is the Soltetor ID), and the
    /// signature by that key says it is the record its owner put out. A peer
    /// that is handed one of these can check it with the same test as one
    /// from the directory, so where an address came from stops mattering.
    public static Record RecordFor(Identity.Identity identity, long? nowMs = null)
    {
        // The timestamp is signed as eight big-endian bytes, so the Ts stored in the record has to
        // be this exact value or verification fails.
        var ts = nowMs ?? Rules.NowMs();
        var agreement = identity.AgreementPublicKey;
        return new Record(
            identity.Id.Raw,
            Convert.ToBase64String(identity.PublicKey),
            Convert.ToBase64String(agreement),
            ts,
            Convert.ToBase64String(identity.Sign(Enc.Concat(PublishContext, agreement, BigEndian(ts)))));
    }

    /// Does this record really say what it claims. Checked by whoever received
    /// it, not trusted from who sent it: that is the whole of why a directory
    /// and a peer can be interchangeable about this.
    public static Found? Check(Record record, SoltetorId id)
    {
        // A record is about ONE id, and is checked against the one you asked
        // about: otherwise "register my key under nobody's number" would be a
        // way to park a key in someone else's namespace.
        if (record.Id != id.Raw) return null;
        // Each field is decoded and its length checked before any crypto, so a malformed record
        // gives null and never an exception.
        var publicKey = Enc.FromB64(record.PublicKey);
        if (publicKey is not { Length: 32 }) return null;          // wrong length, as the ID would be too
        if (!id.Matches(publicKey)) return null;                  // the key is not the id it claims to be of
        var agreement = Enc.FromB64(record.AgreementKey);
        if (agreement is not { Length: 32 }) return null;         // a short key is not an agreement key
        var signature = Enc.FromB64(record.Sig);
        if (signature is not { Length: 64 }) return null;         // not an Ed25519 signature
        // The signed bytes are the publish context, then the agreement key, then the timestamp;
        // RecordFor has to build them in the same order.
        return Crypto.Verify(publicKey,
                   Enc.Concat(PublishContext, agreement, BigEndian(record.Ts)), signature)
            ? new Found(publicKey, agreement)
            : null;                                                // not signed by the key it claims
    }

    /// <summary>
    /// A fixed width and byte order, so one timestamp always signs to the same eight bytes whatever
    /// the platform's endianness.
    /// </summary>
    public static byte[] BigEndian(long value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    /// The mark a record grows from: whose ID, their agreement key as base64,
    /// and the day, so the mark changes at most once a day.
    public static string PublishMark(Identity.Identity identity, long? nowMs = null)
        => identity.Id.Raw + " " + Convert.ToBase64String(identity.AgreementPublicKey) + " " + FarPacket.Day(nowMs);

    /// The mark for how to reach someone, when what you have is their keys and
    /// no additional data: an ID and an agreement key.
    public static string KeysMark(Identity.Identity identity)
        => identity.Id.Raw + " " + Convert.ToBase64String(identity.AgreementPublicKey);

    /// Whether a record is old enough to hand out again: publishing more often
    /// than once a day gains nothing.
    public static bool ShouldRepublish(long? lastPublishedAt, long now)
        => lastPublishedAt == null || now - lastPublishedAt.Value > RepublishAfterMs;

    // ---- the three things the server is asked ----

    /// "Record this."
    ///
    /// Whether the number exists afterwards is deliberately NOT reported
    /// back. A success here and a found there would answer "is this number
    /// in Soltetor" to anyone who asked, which is the thing the directory is
    /// designed not to be able to say. A failure is different and is reported:
    /// "my server is not set" and "the directory is down" are informational.
    public async Task<bool> PublishAsync(Identity.Identity identity, long? nowMs = null)
        => (await PostAsync("dir/publish",
            JsonSerializer.Serialize(RecordFor(identity, nowMs))).ConfigureAwait(false))?.Status == HttpStatusCode.NoContent;

    /// <summary>
    /// Only 404 means "not listed". Any other failure throws, so a directory that is down is never
    /// mistaken for a number that is absent.
    /// </summary>
    public async Task<Found?> LookupAsync(SoltetorId id)
    {
        var reply = await PostAsync("dir/lookup",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = id.Raw })).ConfigureAwait(false)
            ?? throw new UnreachableException("No answer");
        // A 404 and a record that fails Check both return null, so callers cannot tell a forged
        // listing apart from no listing.
        if (reply.Status == HttpStatusCode.NotFound) return null;   // not listed, same as "no such number"
        if (reply.Status != HttpStatusCode.OK)       throw new UnreachableException($"HTTP {(int)reply.Status}");
        Record? record;
        // A body of the JSON literal null deserializes to null and is reported as not found.
        try { record = JsonSerializer.Deserialize<Record>(reply.Body); }
        catch (JsonException) { throw new UnreachableException("Not a record"); }
        return record == null ? null : Check(record, id);
    }

    /// Remove the sender's listing, proving it by signing over the sender's own
    /// action and not by presenting the code that registered it, so that making
    /// changes and being able to undo them are not the same thing. Whether there
    /// was a listing is deliberately not reported back, for the same reason a
    /// lookup reports only found-or-not-listed.
    public async Task<bool> ForgetAsync(Identity.Identity identity, long? nowMs = null)
    {
        // Forget signs only the context and the time, not the ID, so its freshness depends on the
        // server checking ts.
        var ts = nowMs ?? Rules.NowMs();
        var signature = Convert.ToBase64String(identity.Sign(Enc.Concat(ForgetContext, BigEndian(ts))));
        var json = new Session.JsonOut()
            .Str("id", identity.Id.Raw).Str("k", Convert.ToBase64String(identity.PublicKey))
            .Num("ts", ts).Str("sig", signature).ToString();
        return (await PostAsync("dir/forget", json).ConfigureAwait(false))?.Status == HttpStatusCode.NoContent;
    }

    /// One request. A directory that will not answer is not a mesh that has found
    /// nobody, and the difference has to be able to reach the view.
    private async Task<Reply?> PostAsync(string path, string json)
    {
        try
        {
            var url = new Uri(new Uri(Server.AbsoluteUri.TrimEnd('/') + "/"), path);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The body is read before the response is disposed, and every status comes back as a
            // Reply, so non-success codes are left for the caller to judge.
            using var response = await _http.PostAsync(url, content).ConfigureAwait(false);
            return new Reply(response.StatusCode,
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Only network failures and timeouts turn into null. Any other exception still
            // propagates.
            return null;
        }
    }

    private sealed record Reply(HttpStatusCode Status, string Body);

    public sealed class UnreachableException : Exception
    {
        public UnreachableException(string message) : base(message) { }
    }
}
