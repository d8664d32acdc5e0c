using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Soltetor.Core.Nearby;
using Soltetor.Core.Session;

namespace Soltetor.Core.Identity;

/// <summary>
/// Linking a new device to an account on another one, over the same network.
///
/// The new device makes a one-time identity and shows a link holding its ID and a secret
/// (<see cref="Request"/>); it listens and advertises that ID over mDNS. The device that has the
/// account finds it by the ID, opens a <see cref="SecureSession"/> that must end at that one-time
/// identity, and sends the secret with its own seed. The new device takes the seed only when the
/// secret matches and the session's far end is the identity the seed makes.
/// </summary>
public static class DeviceLink
{
    public const string ServiceType = "_soltetor-link._tcp";
    private const string Tag = "SoltetorLink";

    /// <summary>The link the new device shows: <c>soltetor://link?id=…&amp;s=…</c>.</summary>
    public sealed record Request(SoltetorId Id, string Secret)
    {
        public string Uri => $"soltetor://link?id={Id.Raw}&s={Secret}";

        /// <summary>Null unless the text is a whole link with a valid ID and a 16-byte secret.</summary>
        public static Request? Parse(string text)
        {
            const string prefix = "soltetor://link?";
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            string? id = null, secret = null;
            foreach (var pair in text[prefix.Length..].Split('&'))
            {
                if (pair.StartsWith("id=", StringComparison.Ordinal)) id = pair[3..];
                else if (pair.StartsWith("s=", StringComparison.Ordinal)) secret = pair[2..];
            }
            return SoltetorId.Parse(id) is { } parsed && parsed.Raw == id
                && secret != null && Enc.FromB64Url(secret) is { Length: 16 }
                ? new Request(parsed, secret) : null;
        }
    }

    /// <summary>What the new device is given: the account's seed and name, and the device that gave them.</summary>
    public sealed record Grant(byte[] Seed, string DisplayName, DeviceInfo From);

    /// <summary>The device that took the link, and the system it runs.</summary>
    public sealed record Linked(DeviceInfo Device, string Os);

    public static bool IsWindows(string os) => os.Contains("Windows", StringComparison.OrdinalIgnoreCase);

    private static string Os => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>
    /// The one message of a link, each way. The grant carries the seed; the answer carries none.
    /// </summary>
    public sealed record Message(string Secret, string Name, DeviceInfo Device, string Os, byte[]? Seed = null) : SessionMessage
    {
        internal const byte Type = 40;

        internal byte[] Encode() => new JsonOut().Str("s", Secret).Str("n", Name).Str("d", Device.Id)
            .Str("dn", Device.Name).Str("os", Os).Str("seed", Seed is null ? null : Enc.B64Url(Seed)).Bytes(Type);

        internal static Message Decode(string text)
        {
            var m = JsonIn.Parse(text);
            var device = m.Str("d");
            byte[]? seed = m.OptStr("seed") is { } s ? Enc.FromB64Url(s) : null;
            if (!DeviceInfo.IsValidId(device) || (m.OptStr("seed") != null && seed is not { Length: 32 }))
                throw new IOException("Invalid link message");
            return new Message(m.Str("s"), Take(m.Str("n")), new DeviceInfo(device, Take(m.Str("dn"))), Take(m.Str("os")), seed);
        }

        private static string Take(string s) => s.Length <= 64 ? s : s[..64];
    }

    /// <summary>The new device's side: shows <see cref="Request"/> and waits to be granted.</summary>
    public sealed class Offer : IDisposable
    {
        private readonly DeviceInfo _device;
        private readonly MdnsLink _link;
        private readonly Identity _once = Identity.Generate();
        private readonly TcpListener _listener = TcpListener.Create(0);
        private readonly CancellationTokenSource _stop = new();
        private IDisposable? _advert;
        private int _granted;

        public Offer(DeviceInfo device, MdnsLink link)
        {
            _device = device;
            _link = link;
            Request = new Request(_once.Id, Enc.B64Url(Crypto.RandomBytes(16)));
        }

        public Request Request { get; }

        /// <summary>Raised once, off the UI thread, when an account has been granted.</summary>
        public event Action<Grant>? Granted;

        public void Start()
        {
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _advert = _link.Register("soltetor-link-" + Request.Id.Raw, ServiceType, port,
                new Dictionary<string, string> { ["id"] = Request.Id.Raw });
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch { return; }
                _ = AnswerAsync(client);
            }
        }

        private async Task AnswerAsync(TcpClient client)
        {
            try
            {
                using var session = await SecureSession.RespondAsync(client, _once, _stop.Token);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                cts.CancelAfter(SecureSession.HandshakeTimeout);
                // Only someone who read the link knows the secret, and only the account's owner
                // can open the session as the identity its seed makes.
                if (await session.ReceiveAsync(cts.Token) is not Message { Seed: { } seed } grant
                    || !CryptographicOperations.FixedTimeEquals(Enc.Utf8(grant.Secret), Enc.Utf8(Request.Secret))
                    || Identity.FromSeed(seed).Id != session.RemoteId
                    || Profile.ValidatedName(grant.Name) is not { } name)
                    return;
                await session.SendAsync(new Message(Request.Secret, _device.Name, _device, DeviceLink.Os), cts.Token);
                if (Interlocked.Exchange(ref _granted, 1) == 0)
                    Granted?.Invoke(new Grant(seed, name, grant.Device));
            }
            catch (Exception e)
            {
                CoreLog.W(Tag, "A link attempt failed: " + e.Message);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _advert?.Dispose();
            _listener.Stop();
        }
    }

    /// <summary>Finds the new device on this network by the ID in its link; throws when the time is up.</summary>
    public static async Task<IPEndPoint> FindAsync(MdnsLink browser, Request request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        return await browser.FindAsync(ServiceType,
            txt => txt.TryGetValue("id", out var id) && id == request.Id.Raw, cts.Token)
            ?? throw new TimeoutException();
    }

    /// <summary>Gives the found device this account: the session must end at the link's identity.</summary>
    public static async Task<Linked> GrantDetailedAsync(Request request, IPEndPoint at, Identity identity,
        string displayName, DeviceInfo device, CancellationToken ct)
    {
        using var session = await SecureSession.InitiateAsync(at, identity, request.Id, ct: ct);
        await session.SendAsync(new Message(request.Secret, displayName, device, Os, identity.Seed), ct);
        return await session.ReceiveAsync(ct) is Message answer
            ? new Linked(answer.Device, answer.Os)
            : throw new IOException("The new device didn't answer");
    }
}
