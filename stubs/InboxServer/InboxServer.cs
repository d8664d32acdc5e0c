// Stands in for the Soltetor inbox ("doorbell") and directory server that the library talks to
// (Internet/InboxConnection.cs, Inbox.cs, SoltetorDirectory.cs), written from that client code.
// It keeps everything in memory and is meant for 127.0.0.1 only (README: http://127.0.0.1:8787).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Soltetor.Core;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;

namespace Soltetor.Stubs;

public sealed class InboxServer
{
    public const string DefaultUrl = "http://127.0.0.1:8787";
    /// <summary>The relay handed out by `turn`: the SIPSorcery stand-in's links stay on this machine.</summary>
    public const string TurnUrl = "turn:127.0.0.1:3478";
    private const long DayMs = 24L * 3600 * 1000;
    /// <summary>How far a forget's time may be from the server's, either way (the client's skew allowance).</summary>
    private const long ForgetFreshMs = 15 * 60 * 1000;
    private static readonly byte[] ForgetContext = Enc.Utf8("SOLTETOR-DIR-FORGET-v0");
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The clock items are dated and expired by, and forgets are checked against (Unix ms).</summary>
    public Func<long> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>How long a socket has to say hello before it is closed with 4001.</summary>
    public TimeSpan HelloWithin { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>Whether the relay's quota is spent: `turn` then answers "limit" instead of a pass.</summary>
    public bool TurnSpent { get; set; }

    private sealed class Item(string id, string box, long arrived)
    {
        public string Id { get; } = id;
        public string Box { get; } = box;
        public long Arrived { get; } = arrived;
        public bool Held { get; set; }
    }

    /// <summary>One inbox: its items in arrival order and its open sockets. Locked on itself.</summary>
    private sealed class Box
    {
        public List<Item> Items { get; } = new();
        public List<Link> Open { get; } = new();
    }

    /// <summary>One open socket. Frames go out through one queue, so they leave in the order they were queued.</summary>
    private sealed class Link
    {
        public System.Threading.Channels.Channel<string> Out { get; } = System.Threading.Channels.Channel.CreateUnbounded<string>();
        public volatile bool Away;
        public void Send(string frame) => Out.Writer.TryWrite(frame);
    }

    private readonly ConcurrentDictionary<string, Box> _boxes = new();
    private readonly ConcurrentDictionary<string, string> _records = new();
    private readonly byte[] _turnSecret = Crypto.RandomBytes(32);
    private CancellationToken _stopping;

    public static async Task Main(string[] args) => await (await StartAsync(null, args)).WaitForShutdownAsync();

    /// <summary>
    /// Builds and starts the server on <paramref name="url"/> (or on `--urls`, else <see cref="DefaultUrl"/>).
    /// With port 0 the bound address is in the returned app's Urls. The state is the app's <see cref="InboxServer"/> service.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string? url = null, string[]? args = null)
    {
        var builder = WebApplication.CreateBuilder(args ?? []);
        builder.WebHost.UseUrls(url ?? builder.Configuration["urls"] ?? DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<InboxServer>();
        var app = builder.Build();
        var server = app.Services.GetRequiredService<InboxServer>();
        server._stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets();
        app.Map("/inbox/{id}", (HttpContext context, string id) => server.InboxAsync(context, id));
        app.MapPost("/dir/publish", (HttpRequest request) => server.PublishAsync(request));
        app.MapPost("/dir/lookup", (HttpRequest request) => server.LookupAsync(request));
        app.MapPost("/dir/forget", (HttpRequest request) => server.ForgetAsync(request));
        await app.StartAsync();
        return app;
    }

    // ---- the inbox ----

    private async Task InboxAsync(HttpContext context, string id)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _stopping);
        // A fresh key pair and nonce for every socket.
        var serverPrivate = Crypto.X25519NewPrivate();
        var nonce = Crypto.RandomBytes(32);
        await SendNowAsync(ws, Json(new() { ["type"] = "challenge", ["nonce"] = Convert.ToBase64String(nonce), ["key"] = Convert.ToBase64String(Crypto.X25519Public(serverPrivate)) }));

        var helloTask = ReceiveAsync(ws, stop.Token);
        if (await Task.WhenAny(helloTask, Task.Delay(HelloWithin, stop.Token)) != helloTask)
        {
            await CloseAsync(ws, (WebSocketCloseStatus)InboxReconnect.CloseNoHello, "No hello");
            try { await helloTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            return;
        }
        string? hello;
        try { hello = await helloTask; } catch { return; }
        if (!HelloIsGood(hello, id, nonce, serverPrivate))
        {
            await CloseAsync(ws, WebSocketCloseStatus.PolicyViolation, "Bad hello");
            return;
        }

        var socket = new Link();
        var box = BoxOf(id);
        lock (box)
        {
            // Welcome, every stored item not held in arrival order, then synced, all queued before any
            // mail a send pushes to this socket afterwards.
            Expire(box);
            box.Open.Add(socket);
            socket.Send(Json(new() { ["type"] = "welcome", ["now"] = Now() }));
            foreach (var item in box.Items.Where(i => !i.Held)) socket.Send(Mail(item));
            socket.Send("{\"type\":\"synced\"}");
        }
        var writer = WriteAsync(ws, socket, stop.Token);
        var status = WebSocketCloseStatus.NormalClosure;
        try
        {
            while (await ReceiveAsync(ws, stop.Token) is { } text) Handle(text, socket, id);
        }
        catch (InvalidDataException) { status = WebSocketCloseStatus.MessageTooBig; }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            lock (box) box.Open.Remove(socket);
            socket.Out.Writer.TryComplete();
        }
        try { await writer; } catch { }
        await CloseAsync(ws, status, null);
    }

    /// <summary>The inbox id belongs to `a`, and the proof is the HMAC that Inbox.Proof makes over this socket's nonce and key.</summary>
    private static bool HelloIsGood(string? hello, string id, byte[] nonce, byte[] serverPrivate)
    {
        if (Parse(hello) is not { } m || Str(m, "type") != "hello"
            || Enc.FromB64(Str(m, "a")) is not { Length: 32 } a || Enc.FromB64(Str(m, "proof")) is not { } proof
            || Inbox.Id(a) != id) return false;
        // X25519(serverPrivate, a) is the same secret the client got from X25519(its private, our key).
        try { return CryptographicOperations.FixedTimeEquals(Inbox.Proof(nonce, a, serverPrivate), proof); }
        catch (CryptographicException) { return false; }
    }

    private void Handle(string text, Link socket, string self)
    {
        // The client's keep-alive is a bare `ping`; any frame back answers it.
        if (text == "ping") { socket.Send("pong"); return; }
        if (Parse(text) is not { } m) return;
        int? reference = m.TryGetProperty("ref", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var v) ? v : null;
        switch (Str(m, "type"))
        {
            case "send": socket.Send(Send(m, reference)); break;
            case "presence":
            {
                bool online = Str(m, "to") is { } to && _boxes.TryGetValue(to, out var box) && Locked(box, () => box.Open.Any(s => !s.Away));
                socket.Send(Reply("presence", reference, new() { ["online"] = online }));
                break;
            }
            case "turn":
            {
                if (TurnSpent) { socket.Send(Reply("turn", reference, new() { ["error"] = "limit" })); break; }
                // Made for this request: an expiry and a random part, and an HMAC of them under the server's secret.
                var user = (Now() / 1000 + 3600) + ":" + Enc.Hex(Crypto.RandomBytes(8));
                var credential = Convert.ToBase64String(Crypto.HmacSha256(_turnSecret, Enc.Utf8(user)));
                var ice = new[] { new Dictionary<string, object?> { ["urls"] = TurnUrl, ["username"] = user, ["credential"] = credential } };
                socket.Send(Reply("turn", reference, new() { ["ice"] = ice }));
                break;
            }
            case "delete": Ids(self, m, hold: false); break;
            case "hold": Ids(self, m, hold: true); break;
            case "away": socket.Away = true; break;
            case "back": socket.Away = false; break;
        }
    }

    private string Send(JsonElement m, int? reference)
    {
        var to = Str(m, "to");
        var boxText = Str(m, "box");
        if (to is not { Length: 32 } || !to.All(char.IsAsciiHexDigitLower) || boxText == null)
            return Reply("sent", reference, new() { ["ok"] = false, ["error"] = "malformed" });
        // The client reads no box longer than this, so it is refused rather than kept.
        if (boxText.Length > Inbox.MaxBox)
            return Reply("sent", reference, new() { ["ok"] = false, ["error"] = "too big" });
        bool live = m.TryGetProperty("live", out var l) && l.ValueKind == JsonValueKind.True;
        var box = BoxOf(to);
        bool online;
        lock (box)
        {
            Expire(box);
            string frame;
            if (live) frame = Json(new() { ["type"] = "live", ["box"] = boxText });
            else
            {
                var item = new Item(Inbox.ItemId(boxText), boxText, Now());
                // The same box sent again is one item, under its one id.
                if (!box.Items.Any(i => i.Id == item.Id)) box.Items.Add(item);
                frame = Mail(item);
            }
            foreach (var socket in box.Open) socket.Send(frame);
            online = box.Open.Count > 0;
        }
        return Reply("sent", reference, new() { ["ok"] = true, ["online"] = online });
    }

    private void Ids(string self, JsonElement m, bool hold)
    {
        if (!m.TryGetProperty("ids", out var list) || list.ValueKind != JsonValueKind.Array) return;
        var ids = list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToHashSet();
        var box = BoxOf(self);
        lock (box)
        {
            if (!hold) box.Items.RemoveAll(i => ids.Contains(i.Id));
            else foreach (var item in box.Items.Where(i => ids.Contains(i.Id))) item.Held = true;
        }
    }

    private Box BoxOf(string id) => _boxes.GetOrAdd(id, _ => new Box());

    /// <summary>Drops what has been kept longer than Inbox.KeepDays since it arrived. The caller holds the box's lock.</summary>
    private void Expire(Box box)
    {
        long now = Now();
        box.Items.RemoveAll(i => now - i.Arrived > Inbox.KeepDays * DayMs);
    }

    private static T Locked<T>(Box box, Func<T> read) { lock (box) return read(); }

    private static string Mail(Item item) => Json(new() { ["type"] = "mail", ["id"] = item.Id, ["box"] = item.Box });

    private static string Reply(string type, int? reference, Dictionary<string, object?> fields)
    {
        var body = new Dictionary<string, object?> { ["type"] = type };
        if (reference is { } r) body["ref"] = r;
        foreach (var (k, v) in fields) body[k] = v;
        return Json(body);
    }

    private static async Task WriteAsync(WebSocket ws, Link socket, CancellationToken ct)
    {
        await foreach (var frame in socket.Out.Reader.ReadAllAsync(ct)) await SendNowAsync(ws, frame, ct);
    }

    private static Task SendNowAsync(WebSocket ws, string text, CancellationToken ct = default) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);

    /// <summary>One whole message, or null at the client's close. Past 1 MiB, as the client's own limit, it throws.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (true)
        {
            var frame = await ws.ReceiveAsync(buffer, ct);
            if (frame.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, frame.Count);
            if (message.Length > 1 << 20) throw new InvalidDataException("Message too big");
            if (frame.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }

    private static async Task CloseAsync(WebSocket ws, WebSocketCloseStatus status, string? reason)
    {
        try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(status, reason, default); }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }
    }

    // ---- the directory ----

    private async Task<IResult> PublishAsync(HttpRequest request)
    {
        var body = await BodyAsync(request);
        SoltetorDirectory.Record? record;
        try { record = JsonSerializer.Deserialize<SoltetorDirectory.Record>(body); }
        catch (JsonException) { return Results.BadRequest(); }
        // The same test a client applies to what a lookup returns.
        if (record?.Id is not { } raw || SoltetorId.Parse(raw) is not { } id || id.Raw != raw
            || SoltetorDirectory.Check(record, id) == null) return Results.BadRequest();
        _records[raw] = body;
        return Results.NoContent();
    }

    private async Task<IResult> LookupAsync(HttpRequest request)
    {
        if (Str(Parse(await BodyAsync(request)), "id") is not { } id) return Results.BadRequest();
        return _records.TryGetValue(id, out var record) ? Results.Content(record, "application/json") : Results.NotFound();
    }

    private async Task<IResult> ForgetAsync(HttpRequest request)
    {
        // The signature covers only the context and the time, so the time must be fresh, and the key must be the id's.
        if (Parse(await BodyAsync(request)) is not { } m || Str(m, "id") is not { } raw
            || SoltetorId.Parse(raw) is not { } id || id.Raw != raw
            || Enc.FromB64(Str(m, "k")) is not { Length: 32 } key || !id.Matches(key)
            || !m.TryGetProperty("ts", out var t) || t.ValueKind != JsonValueKind.Number || !t.TryGetInt64(out var ts) || Math.Abs(Now() - ts) > ForgetFreshMs
            || Enc.FromB64(Str(m, "sig")) is not { } sig
            || !Crypto.Verify(key, Enc.Concat(ForgetContext, SoltetorDirectory.BigEndian(ts)), sig)) return Results.BadRequest();
        _records.TryRemove(raw, out _);
        return Results.NoContent();
    }

    private static async Task<string> BodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    // ---- JSON ----

    private static JsonElement? Parse(string? text)
    {
        if (text == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonElement? o, string name) =>
        o is { } e && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string Json(Dictionary<string, object?> body) => JsonSerializer.Serialize(body, JsonOptions);
}
