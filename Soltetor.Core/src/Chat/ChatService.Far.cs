using System.Text.Json;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    private void FlushFar(SoltetorId peer)
    {
        // With a session open the messages went over it, and sending them here too would post them
        // twice.
        if (_sessions.ContainsKey(peer)) return; // the reliable link carried it
        if (HasLeft(peer) || _gone.Contains(peer)) return;
        if (!CanReachFar(peer))
        {
            if (ServerConnected)
            {
                // Group copies cannot be sealed until the member's agreement key arrives; the
                // fetch below asks for it.
                if (PeerKey(peer) == null && GroupCopiesWaitFor(peer))
                    Trace("group copy to " + peer.Raw + " waits for their key");
                FetchKey(peer);
            }
            return;
        }
        try
        {
            var pending = _store.PendingOutgoing(peer);
            var now = Rules.NowMs();
            // Messages with a file are left out here; only the last one is offered, by the ring at
            // the end.
            foreach (var message in pending.Where(m => m.File == null && !IsStale(m, now)))
            {
                SendFar(Outgoing(message), peer, null, message.State == MessageState.ReadUnacknowledged);
            }
            foreach (var id in _store.UnacknowledgedReads(peer))
                SendFar(new SessionMessage.Ack(id, SessionMessage.AckState.Read), peer, null, false,
                    null, () => Try(() => _store.MarkReadAcknowledged(id, peer), "read"));
            foreach (var id in _store.PendingDeletes(peer))
                SendFar(new SessionMessage.Delete(id), peer, null, false);
            foreach (var item in _store.GroupOutbox(peer))
            {
                var g = item.G;
                if (item.IsDelete) { SendFar(new SessionMessage.Delete(item.Id, g), peer, null, false); continue; }
                var message = _store.OutgoingGroupMessage(g, item.Id);
                // A group message that has since gained a file, been deleted or vanished is
                // skipped.
                if (message is not { File: null, IsDeleted: false }) continue;
                SendFar(Outgoing(message, g), peer, null, false,
                    onStored: () => GroupCopySent(g, item.Id, peer));
            }
            foreach (var f in GroupFilesFor(peer))
                SendFar(new SessionMessage.Ring("file", null), peer, null, false,
                    $"file {f}");
            foreach (var (g, id) in _store.UnacknowledgedGroupReads(peer))
                SendFar(new SessionMessage.Ack(id, SessionMessage.AckState.Read, g), peer, null, false,
                    null, () => Try(() => _store.MarkGroupReadAcknowledged(g, id), "read"));
            // The held attachment is asked for once the words are gone, or they arrive broken.
            var file = pending.LastOrDefault(m => m.File != null);
            if (file != null)
                SendFar(new SessionMessage.Ring("file", null), peer, null, false, $"file {file.Id}");
            StartInternetSession(peer);
        }
        catch (Exception ex) { CoreLog.W(Tag, "Far send to " + peer.Raw + " failed: " + ex.Message); }
    }

    /// <summary>
    /// One file - one message - whichever link carries it: what keeps the two from both
    /// telling and leaving a side holding only the first of two revisions.
    /// </summary>
    private static string? FarKey(SessionMessage message) => message switch
    {
        SessionMessage.Text { } t => $"text {t.Id} {t.Group}",
        SessionMessage.Ack a => $"ack {a.Id} {SessionMessage.Wire(a.State)} {a.Group}",
        SessionMessage.Delete d => $"delete {d.Id} {d.Group}",
        SessionMessage.Pin p => $"pin {p.Id} {p.On} {p.Group}",
        SessionMessage.ChatRequest r => $"request {r.Ts}",
        SessionMessage.ChatAccept => "accept",
        SessionMessage.ChatDecline d => $"decline {d.Ts}",
        SessionMessage.Left => "left",
        SessionMessage.Buzz b => $"buzz {b.Ts}",
        SessionMessage.Contact c => $"contact {c.Id} {c.Group}",
        SessionMessage.Location l => $"location {l.Id} {l.Group}",
        SessionMessage.GroupState g => ChainFromWire(g.Chain) is { } chain ? $"group {chain.GroupId} {chain.Latest.V}" : null,
        SessionMessage.FolderOps o => $"ops {o.Group} {OpsFromWire(o.Ops).FirstOrDefault()?.Id} {o.Ops.GetArrayLength()}",
        _ => null,
    };

    /// <summary>
    /// What the phone is switched on for, everything else arriving with the next one. Of a
    /// call, only its offer and its end wake the far side.
    /// </summary>
    private static bool Wakes(SessionMessage message) => message switch
    {
        SessionMessage.Text or SessionMessage.ChatRequest or SessionMessage.ChatAccept
            or SessionMessage.GroupState or SessionMessage.Ring or SessionMessage.Buzz or SessionMessage.Contact or SessionMessage.Location => true,
        SessionMessage.FolderOps o => OpsFromWire(o.Ops).Any(op => op.Op == "add"),
        SessionMessage.Call { Signal: CallSignal.Offer or CallSignal.End } => true,
        _ => false,
    };

    /// <summary>
    /// What is sent ahead of whatever else waits: a buzz, and a call's offer or end.
    /// </summary>
    private static bool Urgent(SessionMessage message) => message
        is SessionMessage.Buzz
           or SessionMessage.Call { Signal: CallSignal.Offer or CallSignal.End };

    /// <summary>
    /// Seals for them and queues a post to their inbox, one at a time; true once queued, or when
    /// the same thing went out recently enough. An ack we could not deliver is remembered and
    /// tried again next time: losing one leaves the sender thinking very wrongly. Words already
    /// on the server count as sent, so they are not posted again.
    /// </summary>
    private bool SendFar(SessionMessage message, SoltetorId peer, bool? wake = null,
        bool onServer = false, string? key = null, Action? onStored = null)
    {
        var identity = _identity;
        if (identity == null || HasLeft(peer) || _gone.Contains(peer)) return false;
        var server = _inbox;
        var agreementKey = server != null && ServerConnected ? PeerKey(peer) : null;
        if (agreementKey == null)
        {
            // Only delivered-style receipts are remembered, keyed by peer, id, state and group so
            // a repeat overwrites rather than adds; read receipts are left out because
            // UnacknowledgedReads already yields them again. The cap of 1000 stops growth while a
            // key never arrives.
            if (message is SessionMessage.Ack owed && owed.State != SessionMessage.AckState.Read && _owedReceipts.Count < 1000)
                _owedReceipts[$"{peer.Raw} {owed.Id} {SessionMessage.Wire(owed.State)} {owed.Group}"] = (peer, message);
            if (ServerConnected) FetchKey(peer);
            return false;
        }
        var now = Rules.NowMs();
        var farKey = key ?? FarKey(message);
        string? sameKey = farKey != null ? peer.Raw + " " + farKey : null;
        if (sameKey != null)
        {
            // Words the caller says already sit on the server are recorded under their own
            // timestamp as confirmed, so the six-day window counts from when they were written,
            // not from now.
            if (onServer && !_farSent.ContainsKey(sameKey))
                if (message is SessionMessage.Text t) _farSent[sameKey] = (t.Ts, true);
            // A repeat of the same key is skipped while the earlier attempt is recent: 518400000
            // ms (six days) after a confirmed post, only 60000 ms (one minute) after a failed or
            // still-queued one. An entry made at 136 is (now, false), so a second identical send
            // within a minute returns true without queuing.
            if (_farSent.TryGetValue(sameKey, out var earlier)
                && now - earlier.Item1 < (earlier.Item2 ? 518400000L : 60000L))
                return true;
            _farSent[sameKey] = (now, false);
        }
        Introduce(peer, agreementKey);
        Mesh.MeshPacket packet;
        try { packet = Soltetor.Core.Internet.FarPacket.Seal(Soltetor.Core.Internet.FarPacket.ForFar(message), identity, peer, agreementKey); }
        catch (Exception ex) { CoreLog.W(Tag, "Couldn't seal for " + peer.Raw + ": " + ex.Message); return false; }
        var inbox = Soltetor.Core.Internet.Inbox.Id(agreementKey);
        var wakes = wake ?? Wakes(message);
        var ringKey = message is SessionMessage.Ring && sameKey != null ? sameKey : null;
        if (ringKey != null) { _ringsQueued.Add(ringKey); _ringsCancelled.Remove(ringKey); }
        var stored = onStored;
        // Only a one-to-one text advances to ReadUnacknowledged once posted; the caller's onStored
        // still runs after that and the reload.
        if (message is SessionMessage.Text { Group: null } text)
            stored = () =>
            {
                Try(() => _store.AdvanceOutgoing(text.Id, peer, MessageState.ReadUnacknowledged), "on server");
                Reload(); onStored?.Invoke();
            };
        EnqueueFar(async () =>
        {
            // The ring was entered in _ringsQueued before queuing; removing it here first means a
            // cancel arriving after this point no longer finds it queued.
            if (ringKey != null)
            {
                // A ring waits its turn in `EnqueueFar`; by the time its slot comes up,
                // the file may have gone out, been cancelled, or outlived the ring.
                _ringsQueued.Remove(ringKey);
                var cancelled = _ringsCancelled.Remove(ringKey);
                if (cancelled || !FileRing.SenderSends(now, Rules.NowMs()))
                {
                    CoreLog.I(Tag, $"file ring to {peer.Raw} not sent " +
                        $"({(cancelled ? "file went out or was cancelled" : "waited its lifetime")})");
                    // Dropping the dedupe entry lets a later ring for the same file be queued at
                    // once instead of waiting out the one-minute window.
                    _farSent.Remove(ringKey);
                    return;
                }
            }
            // One attempt, to them alone: our other peers don't answer for this one, and
            // the list the caller looked at is theirs and theirs only.
            var sent = await server!.SendAsync(packet, inbox, wakes, false, Urgent(message));
            if (sent?.Ok == true)
            {
                if (sameKey != null) _farSent[sameKey] = (Rules.NowMs(), true);
                _farRefused.Remove(peer);
                stored?.Invoke();
            }
            else
            {
                if (sameKey != null) _farSent[sameKey] = (Rules.NowMs(), false);
                _farRefused[peer] = sent?.Error ?? "no answer";
                if (sent?.Error == "gone") { InboxGone(peer); return; }
                // Same rule as before sealing: a failed non-read receipt is kept for the next
                // attempt, but not when the inbox is gone, since that path returns first.
                if (message is SessionMessage.Ack owed && owed.State != SessionMessage.AckState.Read)
                    _owedReceipts[$"{peer.Raw} {owed.Id} {SessionMessage.Wire(owed.State)} {owed.Group}"] = (peer, message);
            }
        });
        return true;
    }

    private void EnqueueFar(Func<Task> work)
    {
        // Each task awaits the one queued before it, so posts leave strictly in order and never
        // overlap; the work resumes on the loop, and a failure in one doesn't stop the next.
        var previous = _farQueue;
        _farInFlight++;
        _farQueue = ChainFarSendAsync(previous, work);
    }

    /// <summary>
    /// Our card to them: whom to reply to has to be known for anything of theirs to be
    /// filed, and the key to be kept so the next of theirs opens at all.
    /// </summary>
    private void Introduce(SoltetorId peer, byte[] agreementKey)
    {
        var server = _inbox;
        var identity = _identity;
        // Add returns false when already introduced, so a card goes out once per peer; it is
        // removed again on a failed make or post so the next send retries.
        if (server is null || identity is null || !_introduced.Add(peer)) return;
        Mesh.MeshPacket packet;
        try { packet = Soltetor.Core.Internet.FarCard.Make(peer, identity, _displayName); }
        catch { _introduced.Remove(peer); return; }
        var inbox = Soltetor.Core.Internet.Inbox.Id(agreementKey);
        EnqueueFar(async () =>
        {
            var sent = await server.SendAsync(packet, inbox, false, false, false);
            if (sent?.Ok != true) _introduced.Remove(peer);
        });
    }

    /// <summary>Takes in a card they made, unless it is not theirs to be believed.</summary>
    private void Learn(Soltetor.Core.Internet.FarCard.Card card)
    {
        if (IsBlocked(card.Id) || HasLeft(card.Id)) return;
        var known = KnownKey(card.Id);
        // A card naming a peer whose public key we already hold differently is ignored, so a card
        // cannot swap in a new identity for a known id.
        if (known != null && !known.AsSpan().SequenceEqual(card.PublicKey)) return;
        HeardFrom(card.Id);
        Try(() => _store.SavePeerAgreementKey(card.AgreementKey, card.Id), "save key");
        _knownNames[card.Id] = card.Name;
        var chat = _store.Conversation(card.Id);
        // The conversation is renamed only while it still shows the bare id, so a name the user
        // chose is kept.
        if (chat != null && chat.Name == card.Id.Display)
        {
            Try(() => _store.UpsertConversation(card.Id, card.Name, chat.PublicKey), "name");
            Reload();
        }
    }

    /// <summary>A peer's card inside a group: remembered for whoever reads them later.</summary>
    private void Learn(ContactCard card)
    {
        var key = card.AgreementKey;
        // Agreement keys other than exactly 32 bytes are dropped before anything is saved.
        if (key is not { Length: 32 } || IsBlocked(card.Id)) return;
        var known = KnownKey(card.Id);
        if (known != null && !known.AsSpan().SequenceEqual(card.PublicKey)) return;
        Try(() => _store.SavePeerAgreementKey(key, card.Id), "save key");
        // A group card never overwrites a name already learned, for instance from the peer's own
        // card.
        if (!_knownNames.ContainsKey(card.Id)) _knownNames[card.Id] = card.DisplayName;
    }

    /// <summary>
    /// Everything waiting in the inbox: taken in, then deleted, except what still waits to be
    /// read, which is held on the server.
    /// </summary>
    private void TakeIn(IReadOnlyList<Soltetor.Core.Internet.InboxItem> items)
    {
        if (_inbox is not { } server || _identity is not { } identity) return;
        var gone = new List<string>();
        var keep = new List<string>();
        var held = Held;
        var packets = new List<Mesh.MeshPacket>();
        foreach (var item in items)
        {

        var packet = item.Packet;
        // An item with no packet cannot be read and is deleted rather than held forever.
        if (packet == null) { gone.Add(item.Id); continue; }
        packets.Add(packet);
        var body = Soltetor.Core.Internet.FarPacket.Open(packet, identity, null, 691200000L);
        // Mail still waiting to be read is held on the server only when its conversation can be
        // named; otherwise it is deleted with the rest.
        if (Soltetor.Core.Internet.HeldMail.WaitsForRead(body) &&
            Soltetor.Core.Internet.HeldMail.Conversation(body, packet.SenderId) is { } conversation)
        {
                held.Add(item.Id, conversation);
                keep.Add(item.Id);
        }
        else gone.Add(item.Id);
        }
        VisitTookIn(packets);
        TakeInStored(packets);
        _ = server.DeleteAsync(gone);
        _ = server.HoldAsync(keep);
    }

    /// <summary>
    /// Stored mail: every card first, so what follows finds its sender's key; then each
    /// message, a connection signal only from a sender whose key we already know.
    /// </summary>
    private void TakeInStored(IReadOnlyList<Soltetor.Core.Mesh.MeshPacket> packets)
    {
        if (_identity is not { } identity) return;
        // Cards are opened in a pass of their own first, so a message earlier in the batch than
        // its sender's card still finds the key.
        foreach (var packet in packets)
        {
            if (Soltetor.Core.Internet.FarCard.Open(packet, identity, null, 691200000L) is { } card) Learn(card);
        }
        foreach (var packet in packets)
        {
            var body = Soltetor.Core.Internet.FarPacket.Open(packet, identity, null, 691200000L);
            if (body == null) continue;
            if (body is SessionMessage.Rtc rtc)
            {
                // A connection signal is acted on only when the packet's sender key equals the one
                // already known for that id; a card learned in this same batch counts as known.
                if (!IsBlocked(packet.SenderId) && !HasLeft(packet.SenderId)
                    && KnownKey(packet.SenderId) is { } known && known.AsSpan().SequenceEqual(packet.Sender))
                    _internet?.Handle(rtc.Signal, packet.SenderId);
            }
            else
            {
                HandleFar(body, packet.SenderId, packet.Sender, packet.Ts);
                LearnName(packet.SenderId);
            }
        }
    }

    private void TakeInLive(Soltetor.Core.Mesh.MeshPacket packet)
    {
        if (_identity is not { } identity) return;
        // Live mail is opened with a 900000 ms (15 minute) age limit and only typing and presence
        // are acted on; everything else arrives through stored mail.
        var body = Soltetor.Core.Internet.FarPacket.Open(packet, identity, null, 900000L);
        if (body is SessionMessage.Typing or SessionMessage.Presence)
            HandleFar(body, packet.SenderId, packet.Sender, null);
    }
}
