using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Session;

/// <summary>An encrypted, authenticated channel with another Soltetor device.</summary>
/// <remarks>After <see cref="InitiateAsync"/>/<see cref="RespondAsync"/> it is ready
/// to Send/Receive.</remarks>
public sealed class SecureSession : IDisposable
{
    private readonly IFrameTransport _framed;
    private readonly CipherState _sendCipher, _receiveCipher;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// All three clocks start at construction, so a fresh session is neither silent nor due a ping
    /// straight away.
    /// </summary>
    private long _lastSent = Stopwatch.GetTimestamp();
    private long _lastReceived = Stopwatch.GetTimestamp();
    private long _lastActivity = Stopwatch.GetTimestamp();
    /// <summary>
    /// 0 means open and 1 means closed; it only ever moves from 0 to 1, through
    /// Interlocked.Exchange in Close.
    /// </summary>
    private int _closed;
    private Abilities _peerAbilities;
    /// <summary>The questions asked on this session that wait for their answer, oldest first.</summary>
    private readonly List<(IReadOnlyList<string> Wanted, TaskCompletionSource<SessionMessage.Puts?> Answer)> _asks = [];

    private SecureSession(IFrameTransport framed, bool isInitiator, SessionPath path,
        byte[] remotePublicKey, byte[] remoteAgreementKey, CipherState send, CipherState receive)
    {
        _framed = framed;
        IsInitiator = isInitiator;
        Path = path;
        RemotePublicKey = remotePublicKey;
        RemoteAgreementKey = remoteAgreementKey;
        RemoteId = SoltetorId.FromPublicKey(remotePublicKey);
        _sendCipher = send;
        _receiveCipher = receive;
    }

    public bool IsInitiator { get; }
    public SessionPath Path { get; }

    /// <summary>Our address on the connected network. Null if unknown.</summary>
    public IPAddress? LocalAddress { get; set; }
    public byte[] RemotePublicKey { get; }

    /// <summary>The peer's X25519 key — verified against their proof, so it's
    /// trustworthy.</summary>
    public byte[] RemoteAgreementKey { get; }
    public SoltetorId RemoteId { get; }

    /// <summary>The <see cref="DeviceInfo"/> found in the newest
    /// <see cref="SessionMessage.Profile"/> this session has received, or null
    /// if the peer hasn't sent one.</summary>
    public DeviceInfo? RemoteDevice { get; private set; }
    public bool IsClosed => Volatile.Read(ref _closed) == 1;

    /// <summary>Keepalive cadence: send a Ping after this much send-side silence.</summary>
    public TimeSpan PingAfter { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Keepalive tick: tear the session down after this much receive-side silence.</summary>
    public TimeSpan SilenceTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How long the encryption handshake may take.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Time since anything was last received on this channel, including pings.</summary>
    public TimeSpan Silence => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastReceived));

    /// <summary>Time since an actual message (not a ping) last crossed this channel in either direction.</summary>
    public TimeSpan Idle => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastActivity));

    /// <summary>Fired by <see cref="RunAsync"/> for each received message other than unknown ones.</summary>
    public event Action<SecureSession, SessionMessage>? MessageReceived;

    /// <summary>Closed, with the error that caused it or null if closed deliberately.</summary>
    public event Action<SecureSession, Exception?>? Closed;

    #region Sending and receiving messages
    /// <summary>Encrypt and send a message.</summary>
    public async Task SendAsync(SessionMessage message, CancellationToken ct = default)
    {
        // Encoding happens before the lock is taken so serialisation does not hold up other
        // senders.
        byte[] plaintext = SessionMessage.Encode(message);
        // Encryption and write share one lock because the cipher state advances per message; two
        // interleaved sends could put frames on the wire in a different order from their
        // encryption.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] ciphertext = _sendCipher.Encrypt(Array.Empty<byte>(), plaintext);
            await _framed.WriteAsync(ciphertext, ct).ConfigureAwait(false);
            Interlocked.Exchange(ref _lastSent, Stopwatch.GetTimestamp());
            // Pings refresh only the send clock, so keepalive traffic never makes an idle session
            // look active.
            if (message is not SessionMessage.Ping) Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Receive and decrypt the next message, skipping pings.</summary>
    public async Task<SessionMessage> ReceiveAsync(CancellationToken ct = default)
    {
        SessionMessage message;
        do
        {
            byte[] ciphertext = await _framed.ReadAsync(ct).ConfigureAwait(false);
            byte[] plaintext = _receiveCipher.Decrypt(Array.Empty<byte>(), ciphertext);
            // The receive clock is set after a successful decrypt but before decoding, so even a
            // message that fails to decode counts as proof the link is alive.
            Interlocked.Exchange(ref _lastReceived, Stopwatch.GetTimestamp());
            try { message = SessionMessage.Decode(plaintext); }
            catch (Exception ex) when (ex is IOException or ArgumentException or FormatException or InvalidOperationException)
            {
                // A payload that cannot be decoded becomes Unknown, tagged with its first byte or
                // -1 when empty, so one unreadable message does not end the session.
                int kind = plaintext.Length == 0 ? -1 : plaintext[0];
                message = new SessionMessage.Unknown(kind);
            }
        } while (message is SessionMessage.Ping     // consumed internally, never handed back
            || (message is SessionMessage.Puts puts && Answered(puts)));
        // Activity is refreshed only for non-ping messages, since pings are looped over above.
        Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());

        // A profile refreshes what we know about this peer.
        if (message is SessionMessage.Profile profile && profile.Device is { } device)
            RemoteDevice = device;
        if (message is SessionMessage.Profile announced) _peerAbilities = announced.Can;
        return message;
    }

    /// <summary>Sends without waiting; a failure is only noted, since a broken link closes by itself.</summary>
    public void Send(SessionMessage message) =>
        SendAsync(message).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>Whether the peer's profile announced all of <paramref name="abilities"/>; nothing counts
    /// before a profile arrives.</summary>
    public bool PeerSupports(Abilities abilities) => (_peerAbilities & abilities) == abilities;

    /// <summary>Sends <paramref name="question"/> and hands the peer's answer to <paramref name="onAnswer"/>,
    /// on the caller's context. If the session closes first, the wait ends with no call.</summary>
    public async Task Ask(SessionMessage.Want question, Func<SessionMessage.Puts, Task> onAnswer)
    {
        var answer = new TaskCompletionSource<SessionMessage.Puts?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_asks) _asks.Add((question.Sha256s, answer));
        await SendAsync(question);
        if (await answer.Task is { } puts) await onAnswer(puts);
    }

    // An answer goes to the oldest question for the same files; one nobody asked is handed on.
    private bool Answered(SessionMessage.Puts puts)
    {
        TaskCompletionSource<SessionMessage.Puts?> waiting;
        lock (_asks)
        {
            var i = _asks.FindIndex(a => a.Wanted.SequenceEqual(puts.Wanted));
            if (i < 0) return false;
            waiting = _asks[i].Answer;
            _asks.RemoveAt(i);
        }
        waiting.TrySetResult(puts);
        return true;
    }
    #endregion

    /// <summary>Pings while idle, tears the session down on prolonged silence.</summary>
    /// <param name="pingAfter">Default: <see cref="PingAfter"/>.</param>
    /// <param name="timeout">Default: <see cref="SilenceTimeout"/>.</param>
    /// <remarks>A dead link is detected and closed shortly after <paramref name="timeout"/>.</remarks>
    public async Task KeepAliveAsync(TimeSpan? pingAfter = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var ping = pingAfter ?? PingAfter;
        var silence = timeout ?? SilenceTimeout;
        // The tick is a quarter of the shorter interval; with 20 s ping and 60 s silence it wakes
        // every 5 s, so the timeout is overshot by at most one tick.
        var tick = (ping < silence ? ping : silence) / 4;
        while (!IsClosed)
        {
            await Task.Delay(tick, ct).ConfigureAwait(false);
            // The silence check runs before the ping check, so a dead link is closed rather than
            // pinged again.
            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastReceived)) > silence)
            {
                Close(new TimeoutException("Session went silent"));
                return;
            }
            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastSent)) > ping)
            {
                // A failed ping is swallowed; a broken link is caught by the silence check on a
                // later tick. Cancellation still propagates so the loop can be stopped.
                try { await SendAsync(SessionMessage.Ping.Instance, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
        }
    }

    /// <summary>Receive loop: hands each incoming message on and keeps the channel alive.</summary>
    /// <param name="onMessage">Called for each non-unknown message, after <see cref="MessageReceived"/>.</param>
    /// <remarks>Members of a session:
    /// <list type="bullet">
    /// <item><see cref="RunAsync"/> — the pump.</item>
    /// <item><see cref="SendAsync"/> / <see cref="ReceiveAsync"/> — the raw exchange, without maintenance or events.</item>
    /// <item><see cref="KeepAliveAsync"/> — ping and silence detection by itself; <see cref="RunAsync"/> does this.</item>
    /// <item><see cref="MessageReceived"/> (event) — each incoming non-unknown message.</item>
    /// <item><see cref="Closed"/> (event) — the session ended; the argument is the error, or null for a deliberate close.</item>
    /// <item><see cref="Close"/> — end it; also fires <see cref="Closed"/>.</item>
    /// </list></remarks>
    public async Task RunAsync(
        Func<SessionMessage, Task>? onMessage = null, CancellationToken ct = default)
    {
        // A linked source lets the finally block stop keepalive even when the caller's token was
        // never cancelled.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var keepAlive = KeepAliveAsync(ct: cts.Token);
        Exception? error = null;
        try
        {
            while (!IsClosed)
            {
                var message = await ReceiveAsync(cts.Token).ConfigureAwait(false);
                if (message is SessionMessage.Unknown) continue;
                MessageReceived?.Invoke(this, message);
                if (onMessage is not null) await onMessage(message).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {                                                   // a clean stop, not an error
        }
        catch (Exception ex) { if (!IsClosed) error = ex; }
        finally
        {
            // Keepalive is cancelled and awaited before Close so it cannot outlive the pump or
            // raise its own Close with a different error.
            cts.Cancel();
            try { await keepAlive.ConfigureAwait(false); } catch { }
            Close(error);
        }
    }

    /// <summary>End the session, closing its channel.</summary>
    public void Close() => Close(error: null);

    private void Close(Exception? error)
    {
        // Only the first call closes the transport and raises Closed; later calls return at once.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _framed.Close();
        lock (_asks)
        {
            foreach (var ask in _asks) ask.Answer.TrySetResult(null);
            _asks.Clear();
        }
        Closed?.Invoke(this, error);
    }

    /// <inheritdoc />
    public void Dispose() => Close();

    /// <summary>Connects to <paramref name="address"/> and handshakes as initiator; throws <see cref="IdentityMismatchException"/> unless the peer is <paramref name="expectedId"/>.</summary>
    public static async Task<SecureSession> InitiateAsync(
        IPEndPoint address, Identity.Identity identity, SoltetorId expectedId,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The socket is created for the endpoint's address family so both IPv4 and IPv6 peers can
        // be reached. NoDelay keeps small handshake and ping frames from being held back.
        var client = new TcpClient(address.AddressFamily) { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers both the TCP connect and the handshake together.
            cts.CancelAfter(timeout ?? HandshakeTimeout);
            await client.ConnectAsync(address, cts.Token).ConfigureAwait(false);
            var session = await HandshakeAsInitiatorAsync(
                new FramedStream(client.GetStream(), client), SessionPath.Local, identity, expectedId, cts.Token).ConfigureAwait(false);
            session.LocalAddress = LocalAddressOf(client);
            return session;
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>Handshakes over an accepted connection as responder.</summary>
    public static async Task<SecureSession> RespondAsync(
        TcpClient client, Identity.Identity identity, CancellationToken ct = default)
    {
        try
        {
            client.NoDelay = true;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(HandshakeTimeout);
            var session = await HandshakeAsResponderAsync(
                new FramedStream(client.GetStream(), client), SessionPath.Local, identity, cts.Token).ConfigureAwait(false);
            session.LocalAddress = LocalAddressOf(client);
            return session;
        }
        catch { client.Dispose(); throw; }
    }

    private static IPAddress? LocalAddressOf(TcpClient client)
    {
        try
        {
            var address = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
            if (address is null) return null;
            // Dual-stack sockets report IPv4 peers as mapped IPv6 addresses; they are converted so
            // callers see plain IPv4.
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }
        catch { return null; }
    }

    /// <summary>Handshakes over any stream — e.g. relayed bytes — instead of TCP.</summary>
    /// <param name="stream">Reads/writes go to the stream itself.</param>
    /// <param name="path">How we reached this peer, so the UI can show it.</param>
    /// <param name="identity">This device's long-term keypair.</param>
    /// <param name="expectedId">The peer's expected fingerprint, or null to play responder.</param>
    /// <param name="timeout">Bounds the handshake; defaults to <see cref="HandshakeTimeout"/>.</param>
    /// <param name="owner">Closed if setup fails.</param>
    public static async Task<SecureSession> OverStreamAsync(
        System.IO.Stream stream, SessionPath path, Identity.Identity identity, SoltetorId? expectedId,
        TimeSpan? timeout = null, IDisposable? owner = null, CancellationToken ct = default)
    {
        // The owner is handed to the framed stream so that closing it on failure also releases the
        // owner.
        var framed = new FramedStream(stream, owner);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout ?? HandshakeTimeout);
            return expectedId is SoltetorId id
                ? await HandshakeAsInitiatorAsync(framed, path, identity, id, cts.Token).ConfigureAwait(false)
                : await HandshakeAsResponderAsync(framed, path, identity, cts.Token).ConfigureAwait(false);
        }
        catch { framed.Close(); throw; }
    }

    /// <summary>Handshakes over <b>any</b> message channel — e.g. a WebRTC data
    /// channel — with the given role. On failure the TRANSPORT is closed, so the
    /// spent connection doesn't outlive the attempt.</summary>
    public static async Task<SecureSession> OverTransportAsync(
        IFrameTransport transport, SessionPath path, Identity.Identity identity,
        bool isInitiator, SoltetorId expectedId, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout ?? HandshakeTimeout);
            if (isInitiator)
                return await HandshakeAsInitiatorAsync(transport, path, identity, expectedId, cts.Token).ConfigureAwait(false);
            var session = await HandshakeAsResponderAsync(transport, path, identity, cts.Token).ConfigureAwait(false);
            // A responder handshake learns the peer's identity without checking it, so the check
            // against the expected id is done here.
            if (session.RemoteId != expectedId) throw new IdentityMismatchException();
            return session;
        }
        catch { transport.Close(); throw; }
    }

    #region Handshake
    private static async Task<SecureSession> HandshakeAsInitiatorAsync(
        IFrameTransport framed, SessionPath path, Identity.Identity identity, SoltetorId expectedId, CancellationToken ct)
    {
        var handshake = new NoiseHandshake(isInitiator: true, staticPrivate: identity.AgreementPrivateKey);

        // → e
        await framed.WriteAsync(handshake.WriteMessage(Array.Empty<byte>()), ct).ConfigureAwait(false);
        // ← e, ee, s + proof
        var payload = handshake.ReadMessage(await framed.ReadAsync(ct).ConfigureAwait(false));
        // A missing static key is treated the same as a wrong identity.
        var remoteStatic = handshake.RemoteStatic ?? throw new IdentityMismatchException();
        var remoteKey = IdentityProof.Verify(payload, remoteStatic);
        // The proof must bind the long-term key to the Noise static key and match the expected id
        // before this side reveals its own identity in the next message.
        if (remoteKey is null || !expectedId.Matches(remoteKey)) throw new IdentityMismatchException();
        // → s + proof
        await framed.WriteAsync(handshake.WriteMessage(IdentityProof.Make(identity)), ct).ConfigureAwait(false);

        // Split is called only after the final handshake message, so both sides derive their
        // cipher pair from the same transcript.
        var (send, receive) = handshake.Split();
        return new SecureSession(framed, isInitiator: true, path, remoteKey, remoteStatic, send, receive);
    }

    private static async Task<SecureSession> HandshakeAsResponderAsync(
        IFrameTransport framed, SessionPath path, Identity.Identity identity, CancellationToken ct)
    {
        var handshake = new NoiseHandshake(isInitiator: false, staticPrivate: identity.AgreementPrivateKey);

        // ← e
        handshake.ReadMessage(await framed.ReadAsync(ct).ConfigureAwait(false));
        // → e, ee, s + proof
        await framed.WriteAsync(handshake.WriteMessage(IdentityProof.Make(identity)), ct).ConfigureAwait(false);
        // ← s + proof
        var payload = handshake.ReadMessage(await framed.ReadAsync(ct).ConfigureAwait(false));
        var remoteStatic = handshake.RemoteStatic ?? throw new IdentityMismatchException();
        // The responder accepts any valid proof here; callers that need a particular peer have to
        // check RemoteId afterwards.
        var remoteKey = IdentityProof.Verify(payload, remoteStatic) ?? throw new IdentityMismatchException();

        var (send, receive) = handshake.Split();
        return new SecureSession(framed, isInitiator: false, path, remoteKey, remoteStatic, send, receive);
    }
    #endregion
}

/// <summary>What a peer's software can do beyond the base protocol, announced in its profile.</summary>
[Flags]
public enum Abilities
{
    None = 0,
    /// <summary>Answers a <see cref="SessionMessage.Want"/> with <see cref="SessionMessage.Puts"/>.</summary>
    Chunked = 1,
}
