using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// Direct chat. One session per peer while they're on our network, held by
/// that session's link agent; lose the radio and the grace clock starts
/// while TCP is still draining.
public sealed partial class ChatService : IDisposable
{
    private void HandleFar(SessionMessage message, SoltetorId peer, byte[] key,
                           long? ts = null)
    {
        var identity = _identity;
        // Checked here, not only where the message came off the server: a
        // session may already be open from before, and a blocked contact
        // mustn't be able to message over it.
        if (identity is null || IsBlocked(peer) || peer == identity.Id)
            return;
        // The key that came with the envelope is where this was going, checked
        // against the one the app believes the peer has.
        var known = KnownKey(peer);
        // A peer with no known key is let through. Only a key that differs from the one on record
        // is rejected.
        if (known is not null && !known.AsSpan().SequenceEqual(key))
            return;
        if (HasLeft(peer))
            return;
        // Typing and presence are frequent and don't count as hearing from the peer. Everything
        // else does, even kinds that are dropped further down.
        if (message is not SessionMessage.Typing and not SessionMessage.Presence)
            HeardFrom(peer);

        try
        {
            switch (message)
            {
                case SessionMessage.Left: ReceiveLeft(peer); break;

                case SessionMessage.Text { Group: { } group } text:
                    if (!AcceptsGroup(GroupRules.Kind.Text, group, peer) || !ValidText(text))
                        return;
                    _store.InsertIncomingGroupMessage(group, text.Id, peer, text.Body, text.Ts,
                                                      text.Re, text.Forwarded, text.Preview, null);
                    SendFar(new SessionMessage.Ack(text.Id, SessionMessage.AckState.Delivered, group),
                            peer);
                    if (IsLooking(MessageStore.GroupConversation(group)))
                        ReadOnArrival(_active);
                    break;

                case SessionMessage.Text text:
                {
                    if (!ValidText(text))
                        return;
                    var inserted = _store.InsertIncoming(
                        text.Id, peer, text.Body, text.Ts, text.Re, text.Forwarded, text.Preview);
                    var existing = _store.Conversation(peer);
                    // Covers a duplicate delivery, where nothing new was inserted and no
                    // conversation exists yet, as long as the user hasn't removed the message. In
                    // that case the conversation is created anyway. A message the user has removed
                    // does not bring the conversation back.
                    if (inserted || (existing is null && !_store.IsRemoved(text.Id, peer)))
                    {
                        var name = existing?.Name
                                ?? _knownNames.GetValueOrDefault(peer)
                                ?? _nearbyNames.GetValueOrDefault(peer)
                                ?? peer.Display;
                        _store.UpsertConversation(peer, name, key,
                            request: existing is null
                                && DirectChat.FirstIsRequest(DirectChat.Kind.Text,
                                    SharesGroup(peer), false));
                    }
                    // Only a text reopens: a delete or a retry arriving for a
                    // request mustn't accept it behind the user's back.
                    if (existing?.IsAwaitingAccept == true || existing?.IsDeclined == true)
                        _store.AcceptConversation(peer);
                    SendFar(new SessionMessage.Ack(text.Id, SessionMessage.AckState.Delivered), peer);
                    // A message that arrives ends the peer's typing indicator.
                    StopTyping(peer);
                    if (IsLooking(peer.Raw))
                        ReadOnArrival(peer.Raw);
                    break;
                }

                case SessionMessage.Ack { Group: { } groupId } ack:
                    if (!AcceptsGroup(GroupRules.Kind.Ack, groupId, peer))
                        return;
                    if (ack.State == SessionMessage.AckState.Deleted)
                        _store.GroupDeleteAcknowledged(groupId, ack.Id, peer);
                    else
                        _store.GroupMessageAcknowledged(
                            groupId, ack.Id, peer,
                            ack.State == SessionMessage.AckState.Read
                                ? MessageState.Read : MessageState.Delivered);
                    break;

                case SessionMessage.Ack ack:
                    if (ack.State == SessionMessage.AckState.Deleted)
                        _store.DeleteAcknowledged(ack.Id, peer);
                    else
                        _store.AdvanceOutgoing(ack.Id, peer,
                            ack.State == SessionMessage.AckState.Read ? MessageState.Read : MessageState.Delivered);
                    break;

                case SessionMessage.Delete { Group: { } groupId } delete:
                {
                    if (!AcceptsGroup(GroupRules.Kind.Delete, groupId, peer))
                        return;
                    RemoveIfUnused(_store.ApplyGroupDelete(groupId, delete.Id, peer));
                    SendFar(new SessionMessage.Ack(delete.Id, SessionMessage.AckState.Deleted, groupId),
                            peer);
                    break;
                }

                case SessionMessage.Delete delete:
                    RemoveIfUnused(_store.ApplyDelete(delete.Id, peer));
                    SendFar(new SessionMessage.Ack(delete.Id, SessionMessage.AckState.Deleted),
                            peer);
                    break;

                case SessionMessage.Typing:
                    if (_store.Conversation(peer) is not null)
                        ShowTyping(peer);
                    return;

                case SessionMessage.Presence { Open: var open }:
                    // A presence update that says the app is open is used to retry earlier
                    // failures even when there's no conversation with that peer. Only the
                    // open-apps set needs a conversation.
                    if (open)
                        RetryUnavailableWith(peer);
                    if (_store.Conversation(peer) is null) return;
                    // Works on a copy, so the published OpenApps is replaced in a single
                    // assignment.
                    var updated = new HashSet<SoltetorId>(OpenApps);
                    // Add or Remove returns false when the set already reflects the change. In
                    // that case nothing is swapped in and nothing is published.
                    if (open ? updated.Add(peer) : updated.Remove(peer))
                    {
                        OpenApps = updated;
                        Publish();
                    }
                    return;

                case SessionMessage.Ring { Why: "file" }:
                    // The bottle's own time, not the mailbox's: the clock has
                    // moved since, and questions from that time deliver.
                    ReceiveFileRing(peer, ts ?? ClockOffset.NowMs());
                    return;

                case SessionMessage.Ring:
                    Connect(peer);
                    // A Connect that found nothing usable is all the peer can
                    // hear back, so start one from this side rather than sit
                    // there blind: worst case it's a botched attempt.
                    if (MayConnectOverInternet(peer))
                        StartInternetSession(peer, filesWaiting: true);
                    return;

                case SessionMessage.Pin pin: ReceivePin(pin, peer); break;
                case SessionMessage.Reaction reaction: ReceiveReaction(reaction, peer); break;
                case SessionMessage.Edit edit: ReceiveEdit(edit, peer); break;
                case SessionMessage.Buzz buzz: ReceiveBuzz(buzz, peer); break;
                case SessionMessage.Contact or SessionMessage.Location:
                    ReceiveAttachmentFar(message.AsChatContent!, peer, key);
                    break;
                case SessionMessage.ChatRequest or SessionMessage.ChatAccept or SessionMessage.ChatDecline:
                    HandleChatRequest(message, peer, key);
                    break;
                case SessionMessage.Call { Signal: var signal }:
                    ReceiveCall(signal, peer, end =>
                    {
                        SendFar(new SessionMessage.Call(end), peer, false);
                    });
                    break;
                case SessionMessage.GroupState { Chain: var wire }
                    when ChainFromWire(wire) is { } remote:
                    ReceiveGroupState(remote, peer, mine =>
                    {
                        var reply = new SessionMessage.GroupState(ChainToWire(mine));
                        // A reply too large for one far packet is dropped rather than split.
                        if (FarPacket.Fits(reply))
                            SendFar(reply, peer, false);               // best-effort, same as members get
                    });
                    break;
                case SessionMessage.FolderOps { Group: var group, Ops: var ops }:
                    ReceiveFolderOps(group, OpsFromWire(ops), peer);
                    break;
                // Chain data that wouldn't decode lands here and is ignored, but the message still
                // counts as heard and still reloads.
                case SessionMessage.GroupState:
                    break;
                default:
                    return;
            }
        }
        catch (Exception e)
        {
            CoreLog.E(Tag, "Couldn't handle a far-away message", e);
        }
        // Runs after every handled message, including one that threw. It does not run for typing,
        // presence, rings, rejected group messages or unknown kinds, which all return early.
        Reload();
    }

    /// Looks the peer up in the directory when its conversation has no name
    /// of its own yet.
    private void LearnName(SoltetorId peer)
    {
        if (_store.Conversation(peer)?.Name == peer.Display)
            FetchKey(peer);
    }

    /// Open conversations and requests that still show the bare id and have
    /// no key go asking the directory too.
    private void LearnNames()
    {
        foreach (var c in Conversations.Concat(Requests))
        {
            var id = SoltetorId.Parse(c.PeerId);
            // Ids that won't parse are skipped. Only conversations still named after the bare id
            // and with no key on record trigger a lookup.
            if (id is { } peer && c.Name == peer.Display && PeerKey(peer) is null)
                FetchKey(peer);
        }
    }

    /// Asks the directory for a peer's keys. Never asks twice within a
    /// minute for the same peer.
    private void FetchKey(SoltetorId peer)
    {
        var directory = _directory;
        // The window is 60,000 ms per peer. A peer never asked defaults to long.MinValue / 2, so
        // the subtraction cannot overflow and the first lookup always goes ahead.
        if (directory is null || Rules.NowMs() - _keyLookups.GetValueOrDefault(peer, long.MinValue / 2) < 60_000)
            return;
        // The time is stamped before the lookup starts, so a failed or unreachable lookup still
        // holds off the next attempt for the full minute.
        _keyLookups[peer] = Rules.NowMs();
        _loop.Launch(async () =>
        {
            SoltetorDirectory.Found? found;
            try { found = await directory.LookupAsync(peer); }
            catch (SoltetorDirectory.UnreachableException) { return; }
            // Nothing new, or a key that changed under a known conversation:
            // neither is taken.
            if (found is null || (KnownKey(peer) is { } known
                                  && !known.AsSpan().SequenceEqual(found.PublicKey)))
                return;
            Try(() => _store.SavePeerAgreementKey(found.AgreementKey, peer), "save key");
            // Outgoing items held back for lack of this peer's key can now go out.
            FlushFar(peer);
        });
    }

    /// Whether a group message is still waiting to go out to the peer.
    /// Swallowed: a hiccup on the database only ever meant one fewer retry.
    private bool GroupCopiesWaitFor(SoltetorId peer)
    {
        try { return _store.GroupOutbox(peer).Any(i => !i.IsDelete); }
        catch { return false; }
    }

    /// A minute from now, logs every group copy that is still pending and
    /// why it hasn't gone out.
    private void WatchGroupCopies(string g, string id)
    {
        _loop.Launch(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(GroupCopyWatchMs));
            List<(string Peer, MessageState State)> receipts;
            try { receipts = _store.GroupReceipts(g, id); }
            catch { return; }
            // Runs once, 60 s after it is started. Only receipts still Pending are logged, and one
            // that failed to parse shows as "not reachable".
            foreach (var (p, _) in receipts.Where(r => r.State == MessageState.Pending))
            {
                var reason = SoltetorId.Parse(p) is { } parsed
                    ? PeerKey(parsed) is null ? "no key"
                      : _farRefused.TryGetValue(parsed, out var refusal) ? "server refused (" + refusal + ")"
                      : "not reachable"
                    : "not reachable";
                CoreLog.W(Tag, "group copy to " + p + " still pending: " + reason);
            }
        });
    }

    /// The user has seen a conversation: its held messages come off the
    /// server.
    private void DeleteRead(string conversation)
    {
        var inbox = _inbox;
        if (inbox is null || !ServerConnected) return;
        // Take removes the ids from Held, so they aren't deleted a second time.
        var ids = Held.Take(conversation);
        if (ids.Count > 0) inbox.DeleteAsync(ids);
    }

    /// Held messages of conversations with nothing unread left come off the
    /// server too.
    private void DeleteReadWhileAway()
    {
        var live = Conversations.Concat(Requests).Concat(Archived)
            .Where(c => c.UnreadCount > 0).Select(c => c.PeerId).ToHashSet();
        foreach (var conversation in Held.Conversations())
            if (!live.Contains(conversation)) DeleteRead(conversation);
    }

    public void UserIsTyping(ChatTarget target)
    {
        _loop.Run(() =>
        {
            if (target.PeerId is not { } peer || IsBlocked(peer) || HasLeft(peer)
                || _identity is not { } identity)
                return;
            var now = Rules.NowMs();
            // One per interval is all the other side needs to keep its name up.
            if (now - _typingSentAt.GetValueOrDefault(peer, long.MinValue / 2) < 3000)
                return;
            _typingSentAt[peer] = now;
            // A session to the peer is preferred over the server. The latest session that isn't
            // one of our own devices is used.
            if (_sessions.TryGetValue(peer, out var sessions)
                && sessions.LastOrDefault(s => !IsOwnDevice(s)) is { } session)
                Fire(session, SessionMessage.Typing.Instance);
            else if (_inbox is { } inbox && ServerConnected && PeerKey(peer) is { } key)
            {
                // Straight onto the wire, not the outbox: a typing packet is
                // the one thing there's no point retrying once the window has
                // passed.
                try { inbox.SendAsync(FarPacket.Seal(SessionMessage.Typing.Instance, identity, peer, key),
                                      Inbox.Id(key), false, true, false); }
                catch { }
            }
        });
    }

    // Peers whose online dot was put up by typing rather than by a sighting.
    private readonly HashSet<SoltetorId> _typingOnline = new();

    private void ShowTyping(SoltetorId peer)
    {
        var until = Rules.NowMs() + 5000;
        // The dictionaries and sets are replaced rather than changed in place, so anything that
        // already holds the old instance sees a consistent snapshot.
        TypingUntil = new Dictionary<SoltetorId, long>(TypingUntil) { [peer] = until };
        // Typing is the peer being reachable; a sighting isn't what drove this.
        var wasOnline = Online.Contains(peer);
        if (!wasOnline)
        {
            Online = new HashSet<SoltetorId>(Online) { peer };
            _typingOnline.Add(peer);
        }
        Publish();
        _loop.Launch(async () =>
        {
            // Waits 50 ms past the 5000 ms window so that the expiry it set has passed by the time
            // this runs. If a newer Typing pushed TypingUntil later in the meantime, that newer
            // call owns the cleanup and this one backs off.
            await Task.Delay(5000 + 50);
            if (TypingUntil.TryGetValue(peer, out var current) && current > Rules.NowMs())
                return;
            TypingUntil = TypingUntil.Where(t => t.Key != peer)
                .ToDictionary(t => t.Key, t => t.Value);
            // Only a dot that typing added is taken away. A peer who was already online before the
            // typing stays shown as online.
            if (_typingOnline.Remove(peer)) Online = Online.Where(p => p != peer).ToHashSet();
            Publish();
        });
    }

    private void StopTyping(SoltetorId peer)
    {
        if (!TypingUntil.ContainsKey(peer)) return;
        TypingUntil = TypingUntil.Where(t => t.Key != peer)
            .ToDictionary(t => t.Key, t => t.Value);
    }

    // -- presence ---------------------------------------------------------

    /// A far conversation has no radio to hear the peer with. Ask the server
    /// instead whether the open conversation's peer is there.
    private void CheckPresence()
    {
        // Only runs while the app is in front and a conversation is open. Otherwise nothing is
        // asked.
        if (_inbox is not { } inbox || !ServerConnected || !_inFront
            || _active is not { } active
            || SoltetorId.Parse(active) is not { } peer)
            return;
        if (PeerKey(peer) is not { } key)
        {
            // A peer we've lost the key for can't be asked; a green dot
            // nobody can refresh would sit rotting.
            if (Online.Contains(peer))
            {
                Online = Online.Where(x => x != peer).ToHashSet();
                Publish();
            }
            return;
        }
        _loop.Launch(async () =>
        {
            var verdict = await inbox.PresenceAsync(Inbox.Id(key));
            // null: the server didn't know, an older one or none configured.
            // Leave the dot as it is; say nothing.
            if (verdict is not { } open) return;
            var was = Online.Contains(peer);
            Online = open ? new HashSet<SoltetorId>(Online) { peer }
                          : Online.Where(x => x != peer).ToHashSet();
            // Publishes only when the peer's online state actually changed.
            if (Online.Contains(peer) != was) Publish();
        });
    }

    /// The contacts known to have the app open, asked of the server one at a
    /// time. Capped, to keep this off the server's own rate limit.
    private void WatchOpenApps()
    {
        if (_inbox is not { } inbox || !ServerConnected) return;
        // Takes at most 30 conversations. Peers that have left or have no key are dropped before
        // any request is made.
        var chats = Conversations.Take(30)
            .Select(c => SoltetorId.Parse(c.PeerId)).OfType<SoltetorId>()
            .Where(p => !HasLeft(p))
            .Select(p => (Peer: p, Key: PeerKey(p)))
            .Where(p => p.Key is not null).ToList();
        if (chats.Count == 0) return;
        _loop.Launch(async () =>
        {
            var open = new HashSet<SoltetorId>();
            var answered = false;
            foreach (var (peer, key) in chats)
            {
                // Requests go one at a time, one after another, never in parallel.
                var verdict = await inbox.PresenceAsync(Inbox.Id(key!));
                if (verdict is not { } app) continue;
                answered = true;
                if (app) open.Add(peer);
            }
            // Nothing's been determined without an answer, and a reply from a
            // server that's just gone counts for nothing.
            if (!answered || _inbox != inbox || open.SetEquals(OpenApps)) return;
            OpenApps = open;
            Publish();
        });
    }

    /// Tells the peers of the first conversations whether the app is open.
    /// Never one for a peer whose key isn't here.
    private void AnnouncePresence(bool open)
    {
        if (_inbox is not { } inbox || !ServerConnected || _identity is not { } identity) return;
        // Announces to the same first 30 conversations that WatchOpenApps asks about. Failures to
        // send are ignored for each peer.
        foreach (var c in Conversations.Take(30))
        {
            if (SoltetorId.Parse(c.PeerId) is not { } peer || IsBlocked(peer) || HasLeft(peer)
                || PeerKey(peer) is not { } key) continue;
            try
            {
                inbox.SendAsync(
                    FarPacket.Seal(new SessionMessage.Presence(open), identity, peer, key),
                    Inbox.Id(key), false, true, false);
            }
            catch { }
        }
    }

    // -- connecting over the internet --------------------------------------

    private InternetConnector MakeInternetConnector(Identity.Identity identity) => new(identity, _loop)
    {
        Send = (signal, to, withCover) => SendRtc(signal, to, withCover),
        // No server: nothing to wait for.
        Turn = () => _inbox is { } inbox ? inbox.TurnAsync() : Task.FromResult<TurnResult>(new TurnResult.Unavailable()),
        MayConnect = MayConnectOverInternet,
        HasSession = peer => _sessions.ContainsKey(peer),
        HasDirectSession = peer => _sessions.TryGetValue(peer, out var sessions)
            && sessions.Any(s => s.Path != SessionPath.Internet && !s.IsClosed),
        OnSession = InternetSessionOpened,
        OnChange = () =>
        {
            InternetConnecting = _internet?.Connecting ?? new HashSet<SoltetorId>();
            Publish();
        }
    };

    private void StartInternetSession(SoltetorId peer, bool now = false,
                                      bool filesWaiting = false)
    {
        // Does nothing when there's already a session, a connection attempt under way, or an
        // address lookup for the peer.
        if (!_isRunning || !ServerConnected || _internet is not { } internet
            || _sessions.ContainsKey(peer) || _connecting.Contains(peer)
            || AddressLookup(peer) is not null) return;
        // A ring about files forces the start. Otherwise the session has to have internet work
        // waiting.
        if (!filesWaiting && !HasInternetWork(peer)) return;
        internet.Start(peer, now);
    }

    /// Whether anything of the peer's is waiting on an internet session:
    /// files to send, group files, folder fetches, incoming files not yet
    /// here, or an owed group state too large for the inbox.
    private bool HasInternetWork(SoltetorId peer)
    {
        try
        {
            if (_store.PendingOutgoing(peer).Any(m => m.File is not null)
                || GroupFilesFor(peer).Count > 0
                || _groupStateOwed.Contains(peer) && Groups.Values.Any(c => c.VisibleTo(peer) is { } their
                    && !FarPacket.Fits(new SessionMessage.GroupState(ChainToWire(their))))
                || _folderFetches.Values.Any(f => f.From == peer)
                || _store.IncomingFiles(peer)
                        .Any(f => f.Size > 0 && !Content.HasFile(f.Sha256)))
                return true;
        }
        catch { return false; }
        return false;
    }

}
