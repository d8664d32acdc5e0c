using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Soltetor.Core.Mesh;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// <summary>
/// One packet as it came, with the name the server keyed it by. The box is the packet
/// as its sender wrote it, not yet opened: what knows a packet belongs to it is the
/// session, not this.
/// </summary>
public sealed record InboxItem(string Id, string Box)
{
    /// <summary>The packet, or null when what came is not one.</summary>
    public MeshPacket? Packet
    {
        get
        {
            // Checked before decoding so an oversized box is never base64-decoded or parsed; a
            // malformed one also comes back as null rather than throwing.
            if (Box.Length > Inbox.MaxBox) return null;
            try { return MeshPacket.Parse(Convert.FromBase64String(Box)); }
            catch (FormatException) { return null; }
        }
    }
}

/// <summary>
/// What filing a packet came back with. Ok on its own is that it went; Online is that
/// the phone is in the app and took it just now, which is the difference between
/// "send" and "send failed, couldn't reach anyone".
/// </summary>
public sealed record InboxSent(bool Ok, bool Online, string? Error = null);

/// <summary>
/// What asking for relay servers came back with, three ways: servers to use, the worker
/// over its limit, or none to be had. They differ in whether trying again is worth it.
/// </summary>
public abstract record TurnResult
{
    public sealed record Pass(System.Collections.Generic.IReadOnlyList<IceServer> Servers) : TurnResult;
    public sealed record Limit : TurnResult;
    public sealed record Unavailable : TurnResult;
}

/// <summary>
/// Held mail, on the machine that would have handled it if it were running
/// (<c>docs/INBOX.md</c>, "waiting for the app to open").
///
/// One marker per packet, in one folder, named for the conversation and the packet's own
/// id so that a whole conversation is one prefix to find. The marker is the whole record:
/// there is nothing to parse and nothing to migrate, because the id is in the name and
/// never in a file.
/// </summary>
public sealed class HeldMail(string directory)
{
    public string Directory { get; } = directory;

    /// <summary>
    /// Whether this packet is the kind worth waking someone for: an invitation or a
    /// message, and only there because <c>AsChatContent</c> knows which those are and
    /// this does not restate it.
    /// </summary>
    public static bool WaitsForRead(SessionMessage? message) => message?.AsChatContent is not null;

    /// <summary>
    /// The conversation a held invitation or message is waiting as: their address for a
    /// message, the group for an invitation. Null for anything else.
    /// </summary>
    public static string? Conversation(SessionMessage message, Identity.SoltetorId sender) =>
        message.AsChatContent is not { } c ? null
        : c.Group is { } g ? Chat.MessageStore.GroupConversation(g)
        : sender.Raw;

    public void Add(string id, string conversation)
    {
        // Only 1 to 64 lowercase hex characters reach the file name, so an id can never hold a
        // path separator, a `~` or `..`.
        if (!IsSafe(id)) return;
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The marker is empty: conversation and id are both in the name, split at the `~`.
            File.WriteAllBytes(Path.Combine(Directory, FileName(conversation) + "~" + id), []);
        }
        catch (Exception e) { CoreLog.W("SoltetorInbox", "Couldn't note held mail: " + e.Message); }
    }

    /// <summary>
    /// Every held id for a conversation, removing them, which keeps a second open of the
    /// same conversation from opening it twice.
    /// </summary>
    public List<string> Take(string conversation)
    {
        string prefix = FileName(conversation) + "~";
        var taken = new List<string>();
        foreach (var file in Files())
        {
            string name = Path.GetFileName(file);
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // A file that cannot be deleted is left out, so an id is only handed back once its
            // marker is gone and a second Take cannot return it again.
            try { File.Delete(file); } catch { continue; }
            taken.Add(name[prefix.Length..]);
        }
        return taken;
    }

    /// <summary>
    /// Every conversation that has mail held: bare addresses and <c>g:</c>-prefixed
    /// groups, so one comparison covers both.
    /// </summary>
    public HashSet<string> Conversations() =>
        Files()
            .Select(f => Path.GetFileName(f).Split('~')[0])
            .Select(n => n.StartsWith("g_", StringComparison.Ordinal) ? "g:" + n[2..] : n)
            .ToHashSet();

    private IEnumerable<string> Files()
    {
        // A missing or unreadable folder counts as no held mail, so Take and Conversations never
        // throw.
        try { return System.IO.Directory.Exists(Directory) ? System.IO.Directory.GetFiles(Directory) : []; }
        catch { return []; }
    }

    /// A conversation key holds `:`, which no filename allows on Windows, so it becomes
    /// `_`. Only the file itself is given a legal name.
    private static string FileName(string conversation) => conversation.Replace(':', '_');

    private static bool IsSafe(string id) => id.Length is > 0 and <= 64 && id.All(char.IsAsciiHexDigitLower);
}

/// <summary>The worker closed the connection with a code of its own (<c>docs/INBOX.md</c>, "How it moves").</summary>
public sealed class InboxClosedException(int code) : IOException("Closed " + code) { public int Code { get; } = code; }

public sealed class WebSocketInboxSocket : IInboxSocket
{
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _closing = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Task _connected;
    private int _closed;

    public WebSocketInboxSocket(Uri url)
    {
        // No keep-alive frames of the socket's own.
        _socket.Options.KeepAliveInterval = TimeSpan.Zero;
        // The connect starts here and is awaited by every send and receive, so callers may use the
        // socket straight away.
        _connected = ConnectAsync(url);
    }

    private async Task ConnectAsync(Uri url)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // The connect is abandoned after 20 seconds, or as soon as Close cancels _closing.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        await _socket.ConnectAsync(url, timeout.Token).ConfigureAwait(false);
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        await _connected.ConfigureAwait(false);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closing.Token);
        // A ClientWebSocket allows only one send at a time, so concurrent sends are queued here.
        await _sendLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try { await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage: true, linked.Token).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    public async Task<string> ReceiveAsync(CancellationToken ct = default)
    {
        await _connected.ConfigureAwait(false);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closing.Token);
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (true)
        {
            var frame = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token).ConfigureAwait(false);
            // A close frame becomes an InboxClosedException carrying the worker's code, or 1005
            // when none was sent, which is what the reconnect logic reads.
            if (frame.MessageType == WebSocketMessageType.Close) throw new InboxClosedException((int?)_socket.CloseStatus ?? 1005);
            message.Write(buffer, 0, frame.Count);
            // Frames are gathered until the end of the message; past 1 MiB the read stops rather
            // than buffering without limit.
            if (message.Length > 1 << 20) throw new WebSocketException("Message too big");
            if (frame.EndOfMessage) break;
        }
        // GetBuffer can be longer than what was written, so only the written length is decoded.
        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    public void Close()
    {
        // Only the first Close does anything; later calls return at once, so dispose never runs
        // twice.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _closing.Cancel();
        try { _socket.Abort(); } catch { }
        _socket.Dispose();
    }
}
