/*
 * Handles contact cards, shared places, incoming attachments, buzzes, call signalling, reactions
 * and edits for the chat service. Work that changes state is posted to `_loop` through `Run` or
 * `Invoke`. Incoming content is checked, written to `_store` and acknowledged as Delivered. The
 * open conversation is then marked read. Outgoing traffic first looks for a standing session to a
 * device that is not one of our own; otherwise it calls `Connect` and tries the internet route
 * through `SendFar`. Call signals that cannot leave yet wait in `_callQueue` for `FlushCallQueue`,
 * and reactions or edits stay in `_owedChanges` until the far route reports them taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Soltetor.Core.Calls;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    private const string Tag = "SoltetorChat";

    /// <summary>
    /// Single event loop that sends, saves and receives in this part all go through, so store
    /// writes and `Reload` calls are not interleaved.
    /// </summary>
    private readonly EventLoop _loop = new();
    private readonly MessageStore _store;
    private readonly DeviceInfo _device;

    private readonly string _dataDir;

    private readonly Settings _settings;

    private string? _active;
    private string _activeFolder = "";
    private FolderSeen _folderSeen;
    private Dictionary<string, int> _unreadBefore = [];

    private Identity.Identity? _identity;
    private bool _isRunning;
    private int _previewTurn;

    private List<IPAddress> _addresses = [];
    private InboxConnection? _inbox;
    private SoltetorDirectory? _directory;
    private InternetConnector? _internet;
    private System.Threading.Timer? _serverTimer;
    private int _serverTicks;

    private int _farInFlight;

    public const int GroupCopyWatchMs = 60_000;

    private bool _publishingDirectory;

    private const int FarFolderPage = 2_800;

    private bool _folderLinesPosted;

    private bool _groupReceiptsHealed;

    private int _visitItems;

    // ================================ Cards and places ================================

    public void SendContact(ContactMessage card, ChatTarget target)
    {
        // An invalid card is dropped silently: nothing is saved and nothing is sent.
        if (!card.IsValid) return;

        // Each card message gets a fresh GUID as its id, and the card's own preview becomes the
        // message text.
        _loop.Run(() => Save(target, Guid.NewGuid().ToString(), card.Preview, null, null, false, null, new MessageAttachment.Contact(card)));
    }

    public void SendLocation(LocationMessage place, ChatTarget target)
    {
        if (!place.IsValid) return;

        // Unlike cards, a place always shows the same fixed preview text rather than one taken
        // from the location.
        _loop.Run(() => Save(target, Guid.NewGuid().ToString(), "📍 Location", null, null, false, null, new MessageAttachment.Location(place)));
    }

    public ContactMessage? MyCard(byte[]? photo = null)
    {
        // Returns null until an identity has been loaded.
        if (_identity is not { } me) return null;

        // Falls back to the id's display form when no display name is set (empty string).
        return ContactMessage.Of(me.Id, me.PublicKey, me.AgreementPublicKey, _displayName.Length > 0 ? _displayName : me.Id.Display, photo);
    }

    public ContactMessage? CardOf(SoltetorId peer, byte[]? photo = null)
    {
        // Asking for our own id returns our own card, so the caller need not special-case self.
        if (_identity is { } me && peer == me.Id) return MyCard(photo);

        // No card can be built for a peer whose signing key is unknown.
        if (KnownKey(peer) is not { } key) return null;

        // Name lookup order: conversation name, then a learned name, then the id's display form.
        string name = _store.Conversation(peer)?.Name ?? _knownNames.GetValueOrDefault(peer) ?? peer.Display;

        return ContactMessage.Of(peer, key, PeerKey(peer), name, photo);
    }

    /// <summary>
    /// Builds a whole card without a photo just to test whether one is possible.
    /// </summary>
    public bool HasCard(SoltetorId peer) => CardOf(peer) != null;

    public Task<bool> SaveContact(ContactMessage card)
    {
        return _loop.Invoke(() =>
        {
            // Refuses invalid cards, our own card, and cards for blocked ids.
            if (!card.IsValid || _identity is not { } me || card.Id == me.Id || IsBlocked(card.Id)) return false;

            // A card whose key differs from a key already known for that id is refused, so a card
            // cannot replace a known key.
            if (KnownKey(card.Id) is { } known && !known.AsSpan().SequenceEqual(card.PublicKey)) return false;

            // The card's details are learned first, then `Reload` refreshes the lists so the new
            // contact appears.
            Learn(card.AsCard);
            Reload();

            return true;
        });
    }

    /// <summary>
    /// Counts as known if it is us, if a conversation exists, or if a peer agreement key is already
    /// stored.
    /// </summary>
    public bool IsKnownContact(ContactMessage card) =>
        (_identity is { } me && card.Id == me.Id) || _store.Conversation(card.Id) != null || PeerKey(card.Id) != null;

    // ================================ Attachments ================================

    private void ReceiveAttachment(SessionMessage.ChatContent content, SecureSession session)
    {
        // The sender comes from the session's remote id, never from the message content.
        var peer = session.RemoteId;

        // Invalid attachments, ids or timestamps are dropped without an ack, so the sender never
        // sees Delivered for them.
        if (content.Attachment is not { } incoming || !incoming.IsValid
            || !SessionMessage.IsValidMessageId(content.Id) || !SessionMessage.IsValidTimestamp(content.Ts)) return;

        if (content.Group is { } group)
        {
            // Group content from someone who is not a member of that group is ignored.
            if (!IsMember(peer, group)) return;

            _store.InsertIncomingGroupMessage(group, content.Id, peer, content.Text, content.Ts, null, content.Forwarded, null, incoming);

            // The ack carries the group id so the sender can tell which group copy was delivered.
            Fire(session, new SessionMessage.Ack(content.Id, SessionMessage.AckState.Delivered, group));
            // If the group chat is the one being looked at, the new message is read at once.
            if (IsLooking(MessageStore.GroupConversation(group))) ReadOnArrival(_active);

            return;
        }

        // The `added` result tells `EnsureConversation` whether this was a new message rather than
        // a repeat.
        bool added = _store.InsertIncoming(content.Id, peer, content.Text, content.Ts, null, content.Forwarded, null, incoming);
        EnsureConversation(session, added);
        Fire(session, new SessionMessage.Ack(content.Id, SessionMessage.AckState.Delivered, null));

        // An arriving message clears the sender's typing indicator.
        StopTyping(peer);
        if (IsLooking(peer.Raw)) ReadOnArrival(peer.Raw);
    }

    // Received over the internet; everything else is the same as over a local session.
    private void ReceiveAttachmentFar(SessionMessage.ChatContent content, SoltetorId peer, byte[]? key)
    {
        if (content.Attachment is not { } incoming || !incoming.IsValid
            || !SessionMessage.IsValidMessageId(content.Id) || !SessionMessage.IsValidTimestamp(content.Ts)) return;

        if (content.Group is { } group)
        {
            // Over the internet, group rules decide acceptance for text content, instead of the
            // plain membership test used on a local session.
            if (!AcceptsGroup(GroupRules.Kind.Text, group, peer)) return;

            _store.InsertIncomingGroupMessage(group, content.Id, peer, content.Text, content.Ts, null, content.Forwarded, null, incoming);

            SendFar(new SessionMessage.Ack(content.Id, SessionMessage.AckState.Delivered, group), peer);
            if (IsLooking(MessageStore.GroupConversation(group))) ReadOnArrival(_active);

            return;
        }

        bool added = _store.InsertIncoming(content.Id, peer, content.Text, content.Ts, null, content.Forwarded, null, incoming);
        var existing = _store.Conversation(peer);
        // The conversation is written when the message is new, or when no chat exists yet and this
        // message was not removed earlier.
        if (added || (existing == null && !_store.IsRemoved(content.Id, peer)))
        {
            // Adds nearby names to the lookup chain that local sessions use.
            string name = existing?.Name ?? _knownNames.GetValueOrDefault(peer)
                ?? _nearbyNames.GetValueOrDefault(peer) ?? peer.Display;
            // Only a brand-new conversation can start as a request; `DirectChat.FirstIsRequest`
            // decides this, given whether we share a group with the peer.
            _store.UpsertConversation(peer, name, key,
                existing == null && DirectChat.FirstIsRequest(DirectChat.Kind.Text, SharesGroup(peer), false));
        }

        // `existing` was read before the upsert, so only a chat that already waited for acceptance
        // or was declined is accepted here.
        if (existing is { } chat && (chat.IsAwaitingAccept || chat.IsDeclined)) _store.AcceptConversation(peer);
        SendFar(new SessionMessage.Ack(content.Id, SessionMessage.AckState.Delivered, null), peer);

        StopTyping(peer);
        if (IsLooking(peer.Raw)) ReadOnArrival(peer.Raw);
    }

    // ================================ Buzzes ================================

    public event Action<SoltetorId, string>? Buzzed;

    /// <summary>
    /// Remaining wait in milliseconds before another buzz may go; a peer never buzzed passes null.
    /// </summary>
    public long BuzzWaitMs(SoltetorId peer) =>
        Buzz.SenderWait(_buzzSent.TryGetValue(peer, out var sent) ? sent : default(long?), Rules.NowMs());

    /// <summary>
    /// Buzzes go only to peers whose relationship works out as Contact and who are not blocked.
    /// </summary>
    public bool CanBuzz(ChatTarget target) =>
        target.PeerId is { } peer && CanSend(target) && !IsBlocked(peer) && Relationship(peer) == Buzz.Relationship.Contact;

    public void SendBuzz(ChatTarget target)
    {
        _loop.Run(() =>
        {
            // Checked again on the loop because state may have changed since the caller's
            // `CanBuzz` check.
            if (_identity is null || target.PeerId is not { } peer || !CanBuzz(target)) return;

            long now = Rules.NowMs();
            // Rate limit: any remaining wait from the last send cancels this buzz.
            if (Buzz.SenderWait(_buzzSent.TryGetValue(peer, out var last) ? last : default(long?), now) > 0) return;

            // The send time is recorded before sending, so a second tap during the send is already
            // limited.
            _buzzSent[peer] = now;
            var buzz = new SessionMessage.Buzz(now);

            // Uses the newest session to a device that is not our own; without one, a connection
            // is started.
            if (_sessions.TryGetValue(peer, out var sessions)
                && sessions.LastOrDefault(s => !IsOwnDevice(s)) is { } session)
            {
                Fire(session, buzz);
            }
            else
            {
                Connect(peer);
            }

            // The buzz also goes over the far route whether or not a session took it.
            SendFar(buzz, peer, true, false, $"buzz {now}", null);
            // The event line id holds the send time; a store failure is logged under "buzz" and
            // does not stop the reload.
            Try(() => _store.InsertEvent(peer.Raw, $"buzz-out-{now}", Buzz.YouBuzzed(target.Name), now), "buzz");
            Reload();
        });
    }

    private Buzz.Relationship Relationship(SoltetorId peer)
    {
        // Blocked or departed peers rank as Blocked before the conversation rules are consulted.
        if (IsBlocked(peer) || HasLeft(peer)) return Buzz.Relationship.Blocked;

        if (!DirectChat.Allowed(_store.Conversation(peer), false, false)) return Buzz.Relationship.Stranger;

        return Buzz.Relationship.Contact;
    }

    private void ReceiveBuzz(SessionMessage.Buzz buzz, SoltetorId peer)
    {
        long? accepted = _buzzAccepted.TryGetValue(peer, out var last) ? last : default(long?);
        // `Buzz.Dropped` weighs the relationship, the buzz time and the last accepted buzz time
        // against the current clock, and returns a reason when the buzz is dropped.
        if (Buzz.Dropped(Relationship(peer), buzz.Ts, accepted, ClockOffset.NowMs()) is { } drop)
        {
            CoreLog.I(Tag, $"Buzz from {peer.Raw}: dropped ({Buzz.Word(drop)})");

            return;
        }

        // Remembers the accepted timestamp so the next buzz can be judged against it.
        _buzzAccepted[peer] = buzz.Ts;
        string name = _store.Conversation(peer)?.Name ?? _knownNames.GetValueOrDefault(peer) ?? peer.Display;

        Try(() => _store.InsertEvent(peer.Raw, $"buzz-in-{peer.Raw}-{buzz.Ts}", Buzz.BuzzedYou(name), Rules.NowMs()), "buzz");
        Reload();

        // With the chat open, the `Buzzed` event is raised instead of a notification.
        if (IsLooking(peer.Raw))
        {
            CoreLog.I(Tag, "Buzz from " + peer.Raw + ": shown in chat");
            Buzzed?.Invoke(peer, name);

            return;
        }

        CoreLog.I(Tag, "Buzz from " + peer.Raw + ": shown");
        Notify?.Invoke(new Alert(Buzz.NotificationTitle(name), "Tap to open the chat", peer.Raw, null, true, false, null));
    }

    // ================================ Calls ================================

    public Calls.CallEngine? Calls { get; private set; }

    /// <summary>
    /// Wires the engine's callbacks to this service; until this runs, `CanCall` returns false and
    /// incoming signals take the engineless path.
    /// </summary>
    public void AttachCalls(Calls.CallEngine engine)
    {
        Calls = engine;
        CanTakeCalls = true;
        engine.Send = SendCallSignal;
        engine.Contact = CallableName;
        engine.MyId = () => MyId;
        engine.OnMissed = CallMissed;
        // Asks the internet connector for ICE servers when the server is connected; otherwise a
        // single fixed public STUN server is used.
        engine.IceServers = () => _internet is { } net && ServerConnected
            ? net.IceServersForCall()
            : Task.FromResult<IReadOnlyList<IceServer>>([new IceServer(["stun:stun.cloudflare.com:3478"], null, null)]);
    }

    public bool CanCall(ChatTarget target)
    {
        // False without an engine, without a peer, or for a call to ourselves.
        if (Calls is null || target.PeerId is not { } peer || peer == MyId) return false;

        return CallableName(peer) != null;
    }

    private string? CallableName(SoltetorId peer)
    {
        // Searches archived chats too, and yields a name only when direct chat with that peer is
        // allowed.
        var summary = Conversations.Concat(Archived).FirstOrDefault(c => c.PeerId == peer.Raw);

        return summary != null && DirectChat.Allowed(summary, IsBlocked(peer), HasLeft(peer)) ? summary.Name : null;
    }

    private void ReceiveCall(CallSignal signal, SoltetorId peer, Action<CallSignal.End> answer)
    {
        // Without an engine only offers and ends are handled, by separate handlers; other signals
        // are dropped.
        if (Calls is null)
        {
            if (signal is CallSignal.Offer offer) ReceiveCallOffer(offer, peer, answer);
            else if (signal is CallSignal.End end) ReceiveCallEnd(end, peer);

            return;
        }

        if (signal is CallSignal.Offer offered)
        {
            // A non-null decline means calls from this peer are not allowed.
            var decline = DirectChat.CallDecline(DirectChat.Allowed(_store.Conversation(peer), IsBlocked(peer), HasLeft(peer)));

            if (decline != null)
            {
                // Only fresh offers get an End reply; stale offers are declined without a reply.
                if (CallNotice.IsFresh(offered.Ts, ClockOffset.NowMs())) answer(new CallSignal.End(offered.Call, decline));

                return;
            }
        }
        Calls.Receive(peer, signal);
    }

    private void SendCallSignal(CallSignal signal, SoltetorId peer)
    {
        // No signals go to a peer who has left.
        if (HasLeft(peer)) return;

        var message = new SessionMessage.Call(signal);

        if (_sessions.TryGetValue(peer, out var sessions)
            && sessions.LastOrDefault(s => !IsOwnDevice(s) && !s.IsClosed) is { } session)
        {
            Fire(session, message);

            return;
        }

        // A connection is started so later signals can ride a session.
        Connect(peer);

        // Unreachable peers get the signal queued, and a key fetch when the server is up so a
        // later flush may reach them.
        if (!CanReachFar(peer))
        {
            _callQueue.Add(peer, signal, Rules.NowMs());
            if (ServerConnected) FetchKey(peer);

            return;
        }

        // A failed far send is also queued, timestamped with the current time.
        if (!SendFar(message, peer)) _callQueue.Add(peer, signal, Rules.NowMs());
    }

    private void FlushCallQueue()
    {
        if (_callQueue.Count == 0) return;

        // `Take` hands out the entries due at this time; each is tried on a session first, then
        // the far route.
        foreach (var queued in _callQueue.Take(Rules.NowMs()))
        {
            CoreLog.I(Tag, "Queued call signal to " + queued.Peer.Raw + " goes now");
            var message = new SessionMessage.Call(queued.Signal);
            if (_sessions.TryGetValue(queued.Peer, out var sessions)
                && sessions.LastOrDefault(s => !IsOwnDevice(s) && !s.IsClosed) is { } session)
            {
                Fire(session, message);
                continue;
            }

            if (CanReachFar(queued.Peer) && SendFar(message, queued.Peer)) continue;

            // An entry that still cannot go is re-added with its original timestamp, not the
            // current one.
            _callQueue.Add(queued.Peer, queued.Signal, queued.Ts);
        }
    }

    private void CallMissed(SoltetorId peer, string callId, CallNotice.Kind kind)
    {
        long at = ClockOffset.NowMs();
        // Old markers are pruned first; a marker already present means this missed call was
        // already shown.
        PruneCalls(at);

        var markerKey = CallNotice.MissedId(callId);
        if (_callsShown.ContainsKey(markerKey)) return;

        _callsShown[markerKey] = at;

        // Notifies listeners that the call ended before the event line and the alert are written.
        CallEnded?.Invoke(callId);

        Try(() => _store.InsertEvent(peer.Raw, "call-" + callId, CallNotice.Body(kind, true), Rules.NowMs()), "call line");

        Notify?.Invoke(new Alert(DisplayNameOf(peer), CallNotice.Body(kind, true), peer.Raw, null, false,
                                 false, new CallAlert(callId, peer.Raw, kind, false, at)));

        Reload();
    }

    // ================================ Reactions and edits ================================

    public IReadOnlyDictionary<string, List<StoredReaction>> Reactions(ChatTarget target)
    {
        // Store errors yield an empty map rather than an exception.
        try { return _store.Reactions(target.Conversation); } catch { return new Dictionary<string, List<StoredReaction>>(); }
    }

    public string? MyReaction(StoredMessage message)
    {
        if (MyId is not { } me) return null;

        try { return _store.Reactions(message.PeerId).GetValueOrDefault(message.Id)?.FirstOrDefault(r => r.Reactor == me.Raw)?.Emoji; }
        catch { return null; }
    }

    public void React(StoredMessage message, string emoji)
    {
        _loop.Run(() =>
        {
            if (_identity is not { } me || message.IsDeleted || message.IsEvent || !SessionMessage.Reaction.IsValidEmoji(emoji)) return;

            string? groupOfMessage = MessageStore.GroupIdOf(message.PeerId);
            if (groupOfMessage is not null && !IsMember(me.Id, groupOfMessage)) return;

            string? mine = _store.Reactions(message.PeerId).GetValueOrDefault(message.Id)?.FirstOrDefault(r => r.Reactor == me.Id.Raw)?.Emoji;
            // Choosing the current emoji again clears it: mine "👍", emoji "👍" gives setting "",
            // which removes the reaction.
            string setting = mine == emoji ? "" : emoji;
            // Timestamps only grow: if the stored reaction time is 1000 and now is 900, ts becomes
            // 1001.
            long ts = Math.Max(Rules.NowMs(), _store.ReactionTs(message.Id, message.PeerId, me.Id.Raw) + 1);

            bool changed = false;
            Try(() => changed = _store.SetReaction(setting, message.Id, message.PeerId, me.Id.Raw, ts), "Couldn't react");
            // An unchanged store means no reload and nothing sent.
            if (!changed) return;

            Reload();

            foreach (var recipient in ChangeRecipients(message.PeerId))
            {
                SendChange(new SessionMessage.Reaction(message.Id, setting, groupOfMessage, ts), recipient);
            }
        });
    }

    public void EditMessage(StoredMessage message, string text)
    {
        _loop.Run(() =>
        {
            string trimmed = text.Trim();
            // Length is counted in runes (Unicode scalar values), not UTF-16 chars, against
            // `MaxTextLength`.
            if (_identity is not { } me || trimmed.Length == 0 || trimmed.EnumerateRunes().Count() > SessionMessage.MaxTextLength) return;

            // The stored copy is used, and only our own outgoing messages may be edited.
            var m = _store.Messages(message.PeerId).FirstOrDefault(e => e.Id == message.Id && e.IsOutgoing);
            if (m is null || !m.IsEditable() || m.Text == trimmed) return;
            string? groupOfMessage = MessageStore.GroupIdOf(m.PeerId);
            if (groupOfMessage is not null && !IsMember(me.Id, groupOfMessage)) return;

            // An edit time of 500 with a current time of 400 gives 501, so every edit is newer
            // than the last.
            long ts = Math.Max(Rules.NowMs(), (m.EditedAt ?? 0) + 1);

            bool applied = false;
            Try(() => applied = _store.ApplyEdit(m.Id, m.PeerId, true, null, trimmed, ts), "Couldn't edit");
            if (!applied) return;

            Reload();

            foreach (var recipient in ChangeRecipients(m.PeerId))
            {
                SendChange(new SessionMessage.Edit(m.Id, trimmed, ts, groupOfMessage), recipient);
            }
        });
    }

    /// <summary>
    /// For every incoming group file offer with this hash, sends a Delivered ack to its author,
    /// skipping `except` and unparsable ids.
    /// </summary>
    private void DeliveredToAuthors(string sha256, SoltetorId except)
    {
        List<(string Group, string Id, string From)>? offers;
        // A store failure ends this silently.
        try { offers = _store.IncomingGroupFileOffers(sha256); } catch { return; }

        foreach (var (group, offerId, fromRaw) in offers)
        {
            if (SoltetorId.Parse(fromRaw) is not { } author || author == except) continue;

            var ack = new SessionMessage.Ack(offerId, SessionMessage.AckState.Delivered, group);
            if (_sessions.TryGetValue(author, out var sessions) && sessions.LastOrDefault(s => !IsOwnDevice(s)) is { } session)
            {
                Fire(session, ack);
                continue;
            }

            SendFar(ack, author);
        }
    }

    /// <summary>
    /// False without an identity or for a group with no known chain.
    /// </summary>
    private bool AcceptsGroup(GroupRules.Kind kind, string g, SoltetorId from) =>
        _identity is { } me && Groups.TryGetValue(g, out var chain) && GroupRules.Accepts(kind, chain, from, me.Id);

    // The people a change reaches: the other members of a group, or the one person of a direct chat.
    private List<SoltetorId> ChangeRecipients(string conversation) =>
        MessageStore.GroupIdOf(conversation) is { } groupId ? GroupRecipients(groupId)
            : SoltetorId.Parse(conversation) is { } peer ? [peer] : [];

    // A change rides a standing session when there is one; otherwise it stays owed until the far route has taken it.
    private void SendChange(SessionMessage change, SoltetorId peer)
    {
        // The owed key is the peer plus kind, message id and group, so a later reaction or edit to
        // the same message replaces an earlier unsent one; other message types share the key "".
        var owed = (peer, change switch
        {
            SessionMessage.Reaction r => "r " + r.Id + " " + r.Group,
            SessionMessage.Edit e => "e " + e.Id + " " + e.Group,
            _ => ""
        });

        var session = _sessions.TryGetValue(peer, out var sessions)
            ? sessions.LastOrDefault(s => !IsOwnDevice(s)) : null;
        if (session is not null)
        {
            // A change that rides a session clears any earlier owed entry under the same key.
            _owedChanges.Remove(owed);
            Fire(session, change);

            return;
        }

        _owedChanges[owed] = change;
        Connect(peer);
        SendFar(change, peer, false, false, null, () =>
        {
            // Removed only if the owed entry still equals this change, so a newer change queued
            // meanwhile stays owed.
            if (_owedChanges.TryGetValue(owed, out var sent) && sent == change) _owedChanges.Remove(owed);
        });
    }
}
