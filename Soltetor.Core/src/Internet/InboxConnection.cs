/*
 * Keeps one signed-in websocket session to an inbox server alive and turns it into request/answer
 * calls and event callbacks. Start opens a socket from the connect factory, and RunAsync answers
 * the server's challenge with a hello. RunAsync then passes each received text to Handle, which
 * routes it by "type" either to a callback or to a pending request matched by its "ref". The
 * current socket, the connection flags, the pending-request tables and the sync waiters are shared
 * under _gate, and every socket-bound task checks IsCurrent so that a replaced socket's late
 * events are ignored. Read errors, unanswered pings and NetworkLost all go through Lost, which
 * drops the socket, fails pending requests and schedules Open after a backoff delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Soltetor.Core.Mesh;

namespace Soltetor.Core.Internet;

/// <summary>
/// Requests and SetAway do nothing useful until Start has run and the server's "welcome" has set
/// _connected; before that, Request returns its fallback value.
/// </summary>
public sealed class InboxConnection : IDisposable
{
    /// <summary>
    /// Shared by all instances; Lost draws from it inside its lock to supply the jitter term of the
    /// reconnect delay.
    /// </summary>
    private static readonly Random Jitter = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Copied in the constructor, so later changes to the caller's array have no effect; used only
    /// to derive the public key and build the challenge proof.
    /// </summary>
    private readonly byte[] _agreementPrivate;
    private readonly byte[] _agreementPublic;
    /// <summary>
    /// Called by Open for every connection attempt; if it throws or returns null, no socket is
    /// opened.
    /// </summary>
    private readonly Func<IInboxSocket> _connect;
    private readonly bool _background;
    /// <summary>
    /// Guards every mutable field below except _lastHeard and _losses, which use Volatile and
    /// Interlocked instead.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Pending requests keyed by the "ref" number sent with them: Complete removes an entry and
    /// resolves it, and Drop resolves all of them with failure values.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<InboxSent?>> _sends = new();
    private readonly Dictionary<int, TaskCompletionSource<bool?>> _presences = new();
    private readonly Dictionary<int, TaskCompletionSource<TurnResult>> _turns = new();
    /// <summary>
    /// SyncedAsync callers waiting for the server's "synced" message; Handle completes them with
    /// true.
    /// </summary>
    private readonly List<TaskCompletionSource<bool>> _syncWaiters = new();
    /// <summary>
    /// Null while disconnected; compared by reference in IsCurrent so that tasks tied to an older
    /// socket can tell they are stale.
    /// </summary>
    private IInboxSocket? _socket;
    private bool _running;
    /// <summary>
    /// Set only by "welcome" and cleared by Drop; _synced follows the same lifetime but is set by
    /// "synced".
    /// </summary>
    private bool _connected;
    private bool _synced;
    /// <summary>
    /// Kept across reconnects, so the welcome handler can send "away" again on each new connection.
    /// </summary>
    private bool _away;
    /// <summary>
    /// Starts true, so urgent is never sent before a welcome advertises it; SendAsync also sets it
    /// after a "bad" answer to an urgent send.
    /// </summary>
    private bool _noUrgent = true;
    /// <summary>
    /// Backoff base in seconds: Lost advances it, while Reconnect and ResetBackoffLater set it back
    /// to the first value.
    /// </summary>
    private double _retry = InboxReconnect.FirstRetrySeconds;
    /// <summary>
    /// Pre-incremented under the lock, so the first request carries ref 1 and refs are never reused
    /// within an instance.
    /// </summary>
    private int _nextRef;
    private CancellationTokenSource? _pinger;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last received message, compared against each
    /// ping's send time.
    /// </summary>
    private long _lastHeard;
    /// <summary>
    /// Time of the last accepted Reconnect, used by ShouldReconnect to debounce; Lost moves it
    /// forward after a server refusal.
    /// </summary>
    private long? _lastReconnectAsked;
    private int _losses;
    /// <summary>
    /// Tail of the chain that runs callbacks one after another.
    /// </summary>
    private Task _callbacks = Task.CompletedTask;

    /// <summary>
    /// Callbacks run on the thread pool through Callback, never on the receive loop; an exception
    /// they throw is logged and swallowed.
    /// </summary>
    public System.Action<InboxItem> OnMail { get; set; } = _ => { };
    public System.Action<MeshPacket> OnLive { get; set; } = _ => { };
    public System.Action OnConnected { get; set; } = () => { };
    public System.Action OnSynced { get; set; } = () => { };
    public System.Action OnDisconnected { get; set; } = () => { };
    /// <summary>
    /// A ping goes out PingEvery after the previous check; if nothing at all arrives within
    /// PongDeadline after it, the connection counts as lost.
    /// </summary>
    public TimeSpan PingEvery { get; set; } = TimeSpan.FromSeconds(25);
    public TimeSpan PongDeadline { get; set; } = TimeSpan.FromMilliseconds(InboxReconnect.PongDeadlineMs);
    public TimeSpan BackoffResetAfter { get; set; } = TimeSpan.FromMilliseconds(InboxReconnect.BackoffResetAfterMs);

    /// <summary>
    /// Only stores its inputs and derives the public key; no socket is created until Start.
    /// </summary>
    public InboxConnection(byte[] agreementPrivateKey, Func<IInboxSocket> connect, bool background = false)
    {
        _agreementPrivate = (byte[])agreementPrivateKey.Clone();
        _agreementPublic = Crypto.X25519Public(_agreementPrivate);
        _connect = connect;
        _background = background;
    }

    /// <summary>
    /// Builds the inbox URL from the server and the id of the derived public key; every reconnect
    /// creates a fresh WebSocketInboxSocket on that same URL.
    /// </summary>
    public static InboxConnection For(Uri server, byte[] agreementPrivateKey, bool background = false)
    {
        var url = Inbox.Url(server, Inbox.Id(Crypto.X25519Public(agreementPrivateKey)));
        return new(agreementPrivateKey, () => new WebSocketInboxSocket(url), background);
    }

    public string Id => Inbox.Id(_agreementPublic);

    /// <summary>
    /// Counts each Lost that acted on the current socket, including losses before any welcome.
    /// </summary>
    public int Losses => Volatile.Read(ref _losses);

    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                return _connected;
            }
        }
    }

    public bool IsSynced
    {
        get
        {
            lock (_gate)
            {
                return _synced;
            }
        }
    }

    /// <summary>
    /// Only the first call opens a socket; repeated calls return at once while running.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_running)
            {
                return;
            }

            _running = true;
        }

        Open();
    }

    /// <summary>
    /// _running is cleared before Drop, so the receive loop's failure on the closed socket, and any
    /// delayed Open from Lost, find nothing to do.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _running = false;
        }

        Drop();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Reconnects at once with backoff reset, but only while running and when ShouldReconnect
    /// allows it for the current state and the time of the last request. This path does not count a
    /// loss or raise OnDisconnected.
    /// </summary>
    public void Reconnect()
    {
        lock (_gate)
        {
            if (!_running)
            {
                return;
            }

            long now = Environment.TickCount64;
            if (!InboxReconnect.ShouldReconnect(_connected, _lastReconnectAsked, now))
            {
                return;
            }

            _lastReconnectAsked = now;
            _retry = InboxReconnect.FirstRetrySeconds;
        }

        Drop();
        Open();
    }

    /// <summary>
    /// Handled like a failed read with no close code: losses are counted, backoff applies, and
    /// OnDisconnected fires if a welcome had been received.
    /// </summary>
    public void NetworkLost()
    {
        IInboxSocket? socket;
        lock (_gate)
        {
            socket = _running ? _socket : null;
        }

        if (socket != null)
        {
            CoreLog.I("SoltetorInbox", "Network lost: dropping the connection");
            Lost(socket);
        }
    }

    /// <summary>
    /// Returns true at once if already synced; otherwise waits up to timeout and then re-reads
    /// _synced under the lock, because "synced" may have landed just as the delay ended. On timeout
    /// the waiter is removed so it does not pile up.
    /// </summary>
    public async Task<bool> SyncedAsync(TimeSpan timeout)
    {
        TaskCompletionSource<bool> waiter;
        lock (_gate)
        {
            if (_synced)
            {
                return true;
            }

            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _syncWaiters.Add(waiter);
        }

        if (await Task.WhenAny(waiter.Task, Task.Delay(timeout)).ConfigureAwait(false) == waiter.Task)
        {
            return waiter.Task.Result;
        }

        lock (_gate)
        {
            _syncWaiters.Remove(waiter);
            return _synced;
        }
    }

    /// <summary>
    /// Urgent is sent only when the caller asks for it together with wake and the server has
    /// advertised support. If the server answers an urgent send with error "bad", support is
    /// switched off and the packet is sent once more without the flag. Null means not connected,
    /// send failure, the 15 s timeout, or a drop.
    /// </summary>
    public async Task<InboxSent?> SendAsync(MeshPacket packet, string inbox, bool wake = false, bool live = false, bool urgent = false)
    {
        bool asUrgent;
        lock (_gate)
        {
            asUrgent = urgent && wake && !_noUrgent;
        }

        var sent = await Request(_sends, SendBody(packet, inbox, wake, live, asUrgent), TimeSpan.FromSeconds(15), null).ConfigureAwait(false);
        if (!asUrgent || sent?.Error != "bad")
        {
            return sent;
        }

        lock (_gate)
        {
            _noUrgent = true;
        }

        CoreLog.I("SoltetorInbox", "The server doesn't know urgent: sending without it until the next sign-in");
        return await Request(_sends, SendBody(packet, inbox, wake, live, false), TimeSpan.FromSeconds(15), null).ConfigureAwait(false);
    }

    /// <summary>
    /// Also true before the first welcome, since _noUrgent starts out true.
    /// </summary>
    public bool ServerLacksUrgent
    {
        get
        {
            lock (_gate)
            {
                return _noUrgent;
            }
        }
    }

    /// <summary>
    /// Optional flags are added only when true, so an absent key means false; Request adds "ref"
    /// later.
    /// </summary>
    private static Dictionary<string, object> SendBody(MeshPacket packet, string inbox, bool wake, bool live, bool urgent)
    {
        var body = new Dictionary<string, object>
        {
            ["type"] = "send",
            ["to"] = inbox,
            ["box"] = Convert.ToBase64String(packet.Encoded),
        };
        if (wake)
        {
            body["wake"] = true;
        }

        if (urgent)
        {
            body["urgent"] = true;
        }

        if (live)
        {
            body["live"] = true;
        }

        return body;
    }

    /// <summary>
    /// Fire-and-forget: no answer is awaited, and nothing is sent while disconnected.
    /// </summary>
    public Task HoldAsync(IEnumerable<string> ids) => PostIds("hold", ids);

    public Task DeleteAsync(IEnumerable<string> ids) => PostIds("delete", ids);

    /// <summary>
    /// Only a change is acted on. The new state is stored even while disconnected, but
    /// "away"/"back" goes out only on a connected socket.
    /// </summary>
    public void SetAway(bool away)
    {
        IInboxSocket? socket;
        lock (_gate)
        {
            if (_away == away)
            {
                return;
            }

            _away = away;
            socket = _connected ? _socket : null;
        }

        if (socket != null)
        {
            _ = SendQuietly(socket, away ? "{\"type\":\"away\"}" : "{\"type\":\"back\"}");
        }
    }

    /// <summary>
    /// True or false comes from the server's "online"; null means not connected, a timeout or a
    /// drop.
    /// </summary>
    public Task<bool?> PresenceAsync(string inbox, TimeSpan? timeout = default)
    {
        var body = new Dictionary<string, object>
        {
            ["type"] = "presence",
            ["to"] = inbox,
        };
        return Request(_presences, body, timeout ?? TimeSpan.FromSeconds(10), null);
    }

    /// <summary>
    /// Never null: not connected, a send failure, a timeout and a drop all give Unavailable.
    /// </summary>
    public Task<TurnResult> TurnAsync(TimeSpan? timeout = default)
    {
        var body = new Dictionary<string, object>
        {
            ["type"] = "turn",
        };
        return Request<TurnResult>(_turns, body, timeout ?? TimeSpan.FromSeconds(10), new TurnResult.Unavailable());
    }

    /// <summary>
    /// Registers the answer under a fresh ref before sending, so a fast reply always finds its
    /// entry. On a send failure or a timeout it removes the entry and returns fallback. If Drop
    /// gets there first, the caller instead receives Drop's failure value (null or Unavailable).
    /// Asynchronous continuations keep the caller's code off the receive loop when Complete
    /// resolves the answer.
    /// </summary>
    private async Task<T> Request<T>(Dictionary<int, TaskCompletionSource<T>> table, Dictionary<string, object> body, TimeSpan timeout, T fallback)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        IInboxSocket socket;
        int reference;
        lock (_gate)
        {
            if (!_connected || _socket == null)
            {
                return fallback;
            }

            socket = _socket;
            reference = ++_nextRef;
            table[reference] = answer;
        }

        // Adds "ref" to the caller's dictionary, outside the lock, after the reference has been
        // reserved.
        body["ref"] = reference;
        try
        {
            await socket.SendAsync(Json(body), default).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                table.Remove(reference);
            }

            return fallback;
        }

        if (await Task.WhenAny(answer.Task, Task.Delay(timeout)).ConfigureAwait(false) == answer.Task)
        {
            // The answer task has already won the race here, so Result does not block.
            return answer.Task.Result;
        }

        lock (_gate)
        {
            table.Remove(reference);
        }

        return fallback;
    }

    /// <summary>
    /// Removes duplicate ids and sends them in batches of 500; for example, 1200 ids go out as 500,
    /// 500 and 200. The first failed send stops the rest.
    /// </summary>
    private async Task PostIds(string type, IEnumerable<string> ids)
    {
        var list = ids.Distinct().ToList();
        IInboxSocket? socket;
        lock (_gate)
        {
            socket = _connected ? _socket : null;
        }

        if (socket == null || list.Count == 0)
        {
            return;
        }

        for (int at = 0; at < list.Count; at += 500)
        {
            var text = Json(new Dictionary<string, object>
            {
                ["type"] = type,
                ["ids"] = list.Skip(at).Take(500).ToList(),
            });
            if (!await SendQuietly(socket, text).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Any exception from the socket becomes false.
    /// </summary>
    private static async Task<bool> SendQuietly(IInboxSocket socket, string text)
    {
        try
        {
            await socket.SendAsync(text, default).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing while stopped or while a socket exists, so a delayed Open from Lost cannot open
    /// a second socket after Reconnect has already opened one. The factory is called inside the
    /// lock, and the receive loop starts on the thread pool.
    /// </summary>
    private void Open()
    {
        IInboxSocket? opened;
        lock (_gate)
        {
            if (!_running || _socket != null)
            {
                return;
            }

            try
            {
                opened = _connect();
            }
            catch
            {
                opened = null;
            }

            if (opened == null)
            {
                return;
            }

            _socket = opened;
        }

        IInboxSocket socket = opened;
        Task.Run(() => RunAsync(socket));
    }

    private bool IsCurrent(IInboxSocket socket)
    {
        lock (_gate)
        {
            return ReferenceEquals(_socket, socket);
        }
    }

    /// <summary>
    /// The first message must be an object of type "challenge" with a base64 nonce and a 32-byte
    /// base64 key; anything else throws and ends in Lost. The hello carries the public key, the
    /// proof from Inbox.Proof and, for background connections only, "bg". Any later exception,
    /// including InboxClosedException with its close code, also leads to Lost unless the socket has
    /// already been replaced.
    /// </summary>
    private async Task RunAsync(IInboxSocket socket)
    {
        try
        {
            var first = await socket.ReceiveAsync(default).ConfigureAwait(false);
            using (var challenge = JsonDocument.Parse(first))
            {
                var root = challenge.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || Str(root, "type") != "challenge"
                    || Enc.FromB64(Str(root, "nonce")) is not { } nonce
                    || Enc.FromB64(Str(root, "key")) is not { Length: 32 } key)
                {
                    throw new IOException("Not a challenge");
                }

                var hello = new Dictionary<string, object>
                {
                    ["type"] = "hello",
                    ["a"] = Convert.ToBase64String(_agreementPublic),
                    ["proof"] = Convert.ToBase64String(Inbox.Proof(nonce, key, _agreementPrivate)),
                };
                if (_background)
                {
                    hello["bg"] = true;
                }

                await socket.SendAsync(Json(hello), default).ConfigureAwait(false);
            }

            while (true)
            {
                var text = await socket.ReceiveAsync(default).ConfigureAwait(false);
                if (!IsCurrent(socket))
                {
                    return;
                }

                // Every message updates this, even one Handle ignores, so any traffic counts as
                // the answer to a ping.
                Volatile.Write(ref _lastHeard, Environment.TickCount64);
                Handle(text, socket);
            }
        }
        catch (Exception ex)
        {
            if (!IsCurrent(socket))
            {
                return;
            }

            CoreLog.I("SoltetorInbox", "Inbox connection ended: " + ex.Message);
            Lost(socket, (ex as InboxClosedException)?.Code);
        }
    }

    /// <summary>
    /// Text that is not valid JSON, and JSON that is not an object, are ignored. The root is cloned
    /// because the document is disposed on leaving the try. "ref" is used only when it is a number
    /// that fits an Int32.
    /// </summary>
    private void Handle(string text, IInboxSocket socket)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(text);
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        int? reference = null;
        if (root.TryGetProperty("ref", out var refElement) && refElement.ValueKind == JsonValueKind.Number && refElement.TryGetInt32(out var refValue))
        {
            reference = refValue;
        }

        switch (Str(root, "type"))
        {
            // Reports the server's "now" to ClockOffset, or null if it is missing. Marks the
            // connection live and treats anything but a literal true "urgent" as no support. It
            // then resends "away" if needed, starts the ping loop and backoff reset, and queues
            // OnConnected.
            case "welcome":
            {
                long? now = null;
                if (root.TryGetProperty("now", out var nowElement) && nowElement.ValueKind == JsonValueKind.Number && nowElement.TryGetInt64(out var nowValue))
                {
                    now = nowValue;
                }

                ClockOffset.Update(now, null);
                bool away;
                lock (_gate)
                {
                    _connected = true;
                    _noUrgent = !(root.TryGetProperty("urgent", out var urgent) && urgent.ValueKind == JsonValueKind.True);
                    away = _away;
                }

                if (away)
                {
                    _ = SendQuietly(socket, "{\"type\":\"away\"}");
                }

                StartPinging(socket);
                ResetBackoffLater(socket);
                Callback(OnConnected);
                return;
            }
            // Needs both "id" and "box" as strings; otherwise the message is ignored. The box is
            // passed on undecoded.
            case "mail":
            {
                var id = Str(root, "id");
                if (id == null)
                {
                    break;
                }

                var box = Str(root, "box");
                if (box == null)
                {
                    break;
                }

                Callback(() => OnMail(new InboxItem(id, box)));
                return;
            }
            // The length check against Inbox.MaxBox happens before decoding; the InboxItem with an
            // empty id exists only to decode Packet, and a box that does not decode is dropped.
            case "live":
            {
                var box = Str(root, "box");
                if (box == null || box.Length > Inbox.MaxBox)
                {
                    break;
                }

                var packet = new InboxItem("", box).Packet;
                if (packet == null)
                {
                    break;
                }

                Callback(() => OnLive(packet));
                return;
            }
            // Waiters are taken out under the lock but completed inside the callback chain before
            // OnSynced, so they resume only after every earlier mail callback has run.
            case "synced":
            {
                List<TaskCompletionSource<bool>> waiters;
                lock (_gate)
                {
                    _synced = true;
                    waiters = _syncWaiters.ToList();
                    _syncWaiters.Clear();
                }

                Callback(() =>
                {
                    foreach (var waiter in waiters)
                    {
                        waiter.TrySetResult(true);
                    }

                    OnSynced();
                });
                return;
            }
            // A reply with no ref is ignored, and Complete ignores a ref whose request already
            // timed out.
            case "sent":
                if (reference is not { } sentRef)
                {
                    break;
                }

                Complete(_sends, sentRef, new InboxSent(Bool(root, "ok"), Bool(root, "online"), Str(root, "error")));
                return;
            case "presence":
                if (reference is not { } presenceRef)
                {
                    break;
                }

                Complete(_presences, presenceRef, (bool?)Bool(root, "online"));
                return;
            // A "limit" error wins even if servers are listed; an empty list gives Unavailable.
            case "turn":
                if (reference is { } turnRef)
                {
                    var servers = IceServers(root);
                    TurnResult result;
                    if (Str(root, "error") == "limit")
                    {
                        result = new TurnResult.Limit();
                    }
                    else if (servers.Count != 0)
                    {
                        result = new TurnResult.Pass(servers);
                    }
                    else
                    {
                        result = new TurnResult.Unavailable();
                    }

                    Complete(_turns, turnRef, result);
                }

                break;
        }
    }

    /// <summary>
    /// Removes the entry under the lock but sets the result outside it; a ref that is unknown or
    /// already removed is ignored.
    /// </summary>
    private void Complete<T>(Dictionary<int, TaskCompletionSource<T>> table, int reference, T value)
    {
        TaskCompletionSource<T>? answer;
        lock (_gate)
        {
            table.Remove(reference, out answer);
        }

        answer?.TrySetResult(value);
    }

    /// <summary>
    /// "urls" may be a single string or an array whose non-string members are skipped, so ["a", 1,
    /// "b"] gives ["a", "b"]. Entries without any URL are dropped, and username and credential are
    /// null when absent or not strings.
    /// </summary>
    internal static List<IceServer> IceServers(JsonElement o)
    {
        var servers = new List<IceServer>();
        if (!o.TryGetProperty("ice", out var ice) || ice.ValueKind != JsonValueKind.Array)
        {
            return servers;
        }

        foreach (var entry in ice.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("urls", out var urls))
            {
                continue;
            }

            List<string> list;
            if (urls.ValueKind == JsonValueKind.String)
            {
                list = new List<string> { urls.GetString()! };
            }
            else if (urls.ValueKind == JsonValueKind.Array)
            {
                list = urls.EnumerateArray()
                    .Where(u => u.ValueKind == JsonValueKind.String)
                    .Select(u => u.GetString()!)
                    .ToList();
            }
            else
            {
                list = new List<string>();
            }

            if (list.Count != 0)
            {
                servers.Add(new IceServer(list, Str(entry, "username"), Str(entry, "credential")));
            }
        }

        return servers;
    }

    /// <summary>
    /// Cancels the previous loop and starts a new one. Each round waits PingEvery, sends the text
    /// "ping" and waits PongDeadline, then declares the connection lost if nothing arrived since
    /// the send. It exits without a loss if the socket was replaced or the ping could not be sent.
    /// </summary>
    private void StartPinging(IInboxSocket socket)
    {
        var cancel = new CancellationTokenSource();
        lock (_gate)
        {
            _pinger?.Cancel();
            _pinger = cancel;
        }

        Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(PingEvery, cancel.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                long sent = Environment.TickCount64;
                if (!IsCurrent(socket) || !await SendQuietly(socket, "ping").ConfigureAwait(false))
                {
                    return;
                }

                try
                {
                    await Task.Delay(PongDeadline, cancel.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (!IsCurrent(socket))
                {
                    return;
                }

                // Not strictly less, so a message stamped in the same millisecond as the ping
                // counts as heard.
                if (Volatile.Read(ref _lastHeard) < sent)
                {
                    CoreLog.I("SoltetorInbox", "No answer to our ping: the connection is lost");
                    Lost(socket);
                    return;
                }
            }
        });
    }

    /// <summary>
    /// Resets backoff only if the same socket is still connected after BackoffResetAfter, so
    /// connections that keep dropping quickly keep growing the delay.
    /// </summary>
    private void ResetBackoffLater(IInboxSocket socket)
    {
        Task.Run(async () =>
        {
            await Task.Delay(BackoffResetAfter).ConfigureAwait(false);
            lock (_gate)
            {
                if (ReferenceEquals(_socket, socket) && _connected)
                {
                    _retry = InboxReconnect.FirstRetrySeconds;
                }
            }
        });
    }

    /// <summary>
    /// Ignores stale sockets. It counts the loss, and OnDisconnected fires only if a welcome had
    /// been received. When still running, the delay is computed from the current _retry, random
    /// jitter and the close code before _retry is advanced.
    /// </summary>
    private void Lost(IInboxSocket socket, int? closeCode = null)
    {
        if (!IsCurrent(socket))
        {
            return;
        }

        Interlocked.Increment(ref _losses);
        if (Drop())
        {
            Callback(OnDisconnected);
        }

        double delay;
        lock (_gate)
        {
            if (!_running)
            {
                return;
            }

            delay = InboxReconnect.DelayAfter(_retry, Jitter.NextDouble(), closeCode);
            _retry = InboxReconnect.NextRetry(_retry);
            // After a server refusal, _lastReconnectAsked is dated to DebounceMs before the
            // planned retry, which feeds ShouldReconnect's check in Reconnect.
            if (InboxReconnect.IsServerRefusal(closeCode))
            {
                _lastReconnectAsked = Environment.TickCount64 + (long)(delay * 1000) - InboxReconnect.DebounceMs;
            }
        }

        // If Stop ran meanwhile, or Reconnect already opened a socket, Open's own checks turn this
        // into a no-op.
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(delay)).ConfigureAwait(false);
            Open();
        });
    }

    /// <summary>
    /// Snapshots and clears all shared state under the lock, then closes the socket and resolves
    /// pending requests outside it. Sync waiters are left for their own timeouts. Returns whether a
    /// welcome had been received.
    /// </summary>
    private bool Drop()
    {
        IInboxSocket? socket;
        bool wasConnected;
        List<TaskCompletionSource<InboxSent?>> sends;
        List<TaskCompletionSource<bool?>> presences;
        List<TaskCompletionSource<TurnResult>> turns;
        lock (_gate)
        {
            _pinger?.Cancel();
            _pinger = null;
            socket = _socket;
            _socket = null;
            wasConnected = _connected;
            _connected = false;
            _synced = false;
            sends = _sends.Values.ToList();
            presences = _presences.Values.ToList();
            turns = _turns.Values.ToList();
            _sends.Clear();
            _presences.Clear();
            _turns.Clear();
        }

        socket?.Close();
        foreach (var send in sends)
        {
            send.TrySetResult(null);
        }

        foreach (var presence in presences)
        {
            presence.TrySetResult(null);
        }

        foreach (var turn in turns)
        {
            turn.TrySetResult(new TurnResult.Unavailable());
        }

        return wasConnected;
    }

    /// <summary>
    /// Each action is chained onto the previous tail on the default scheduler, so callbacks run one
    /// at a time in the order queued. A failing callback is logged so the chain keeps going. The
    /// lock keeps two threads from chaining onto the same tail.
    /// </summary>
    private void Callback(System.Action action)
    {
        lock (_gate)
        {
            _callbacks = _callbacks.ContinueWith(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    CoreLog.E("SoltetorInbox", "Callback failed", ex);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Null when the element is not an object, or when the property is missing or not a string.
    /// </summary>
    private static string? Str(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Only a JSON true counts; false, a missing key or any other type gives false.
    /// </summary>
    private static bool Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string Json(Dictionary<string, object> body) => JsonSerializer.Serialize(body, JsonOptions);
}
