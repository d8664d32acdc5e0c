using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    public void Stop()
    {
        _internet?.Stop();
        AnnouncePresence(false);
        _isRunning = false;
        // The pending sends only waited for a session that is going away with the rest, so they end
        // too rather than sitting out their timeout.
        foreach (var (_, cancel) in _sendStreams.Values)
            cancel.Cancel();
        _sendStreams.Clear();
        foreach (var cancel in _reconnects.Values)
            cancel.Cancel();
        _reconnects.Clear();
        // The sessions are copied to a list first, because closing one can change the collections
        // being walked.
        foreach (var session in _sessions.Values.SelectMany(l => l).ToList())
            session.Close();
        _sessions.Clear();
        _registered.Clear();
        UpdateConnectedPeers();
        // Sessions are cleared before the peer list is updated, so the update sees no one
        // connected.
        _transfers.Clear();
        StopInbox();
        Publish();
    }

    // The interface can drop and come back, and the person can move to another network while Soltetor
    // is closed. Closing the open sessions then moves each conversation on: the next one sent opens a
    // fresh session on whatever network is there, with the contact's inbox as the fallback. The
    // outgoing queue is left alone, so a message typed while offline is still there once the route
    // comes back. Losing the interface only matters when it decides where things are reachable: the
    // same adapter coming back on another network closes what it carried too.
    public void NetworkChanged(bool available = true)
    {
        _loop.Run(() =>
        {
            // A lost network counts as having no addresses at all.
            var after = available ? LocalAddresses() : new List<IPAddress>();
            // With no earlier list, the new one stands in for it, so the first call compares a
            // network with itself.
            var before = _addresses ?? after;
            _addresses = after;
            // Sessions are picked by their own local address against the address lists before and
            // after, so a change that leaves an address in place keeps the sessions on it open.
            var stale = _sessions.Values.SelectMany(l => l)
                .Where(s => SessionLoss.Closes(s.LocalAddress, available, before, after)).ToList();
            if (stale.Count > 0)
                CoreLog.I(Tag, $"Network {(available ? "changed" : "lost")}; closing {stale.Count} session(s)");
            foreach (var session in stale)
            {
                session.Close();
                Unregister(session);
            }
            // Once the network is gone nothing is retried; the inbox is only told, and
            // reconnecting waits for the next available change.
            if (!available)
            {
                _inbox?.NetworkLost();
                return;
            }
            _visitTrigger = "network";
            RetryUnavailable();
            _inbox?.Reconnect();
            _internet?.ForgetFailures();
            ConnectKnownPeers();
            FlushFarAway();
        });
    }

    // The persisted form of the chain: the wire versions array, which is what the verifier reads.
    internal static GroupChain? ChainFromStore(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return GroupChain.FromJson(doc.RootElement.Clone());
        }
        catch { return null; }
    }

    static GroupChain? ChainFromWire(JsonElement versions)
    {
        try
        {
            // Anything but an array is read as no chain; a version that cannot be read turns the
            // whole chain into null.
            if (versions.ValueKind != JsonValueKind.Array) return null;
            return new GroupChain(versions.EnumerateArray().Select(GroupVersion.FromJson).ToList());
        }
        catch { return null; }
    }

    static JsonElement ChainToWire(GroupChain chain) =>
        JsonDocument.Parse("[" + string.Join(",", chain.Versions.Select(v => v.ToJson())) + "]")
            .RootElement.Clone();

    static JsonElement OpsToWire(IEnumerable<FolderOp> ops) =>
        JsonDocument.Parse("[" + string.Join(",", ops.Select(o => o.ToJson())) + "]").RootElement.Clone();

    static List<FolderOp> OpsFromWire(JsonElement ops)
    {
        var list = new List<FolderOp>();
        // Anything that is not an array gives an empty list.
        if (ops.ValueKind != JsonValueKind.Array) return list;
        foreach (var op in ops.EnumerateArray())
        {
            try { list.Add(FolderOp.FromJson(op)); }
            catch { /* One I cannot read is skipped. */ }
        }
        return list;
    }

    bool IsLooking(string conversation) => _inFront && _active == conversation;

    bool IsLookingAtFolder(string g) => _inFront && _activeFolder == g;

    // The folder the person is reading has had everything in it seen.
    void MarkFolderSeen(string g)
    {
        if (_identity is not { } me || _folderSeen is not { } seen) return;
        seen.MarkSeen(g, Unseen.AddedFiles(FolderOps(g), me.Id.Raw));
        if (UnseenFolders.GetValueOrDefault(g) != 0)
        {
            UnseenFolders = new Dictionary<string, int>(UnseenFolders) { [g] = 0 };
            Publish();
        }
    }

    // How many files every shared folder has that were not seen on this device.
    void CountUnseenFolders()
    {
        if (_identity is not { } me || _folderSeen is not { } seen) return;
        // Each count is the number of files added to the folder by others, not by this device.
        var counts = SharedFolders.ToDictionary(f => f.G, f => Unseen.AddedFiles(FolderOps(f.G), me.Id.Raw));
        // The first count is taken as seen too, so a folder does not open already counted.
        if (seen.IsEmpty) seen.Seed(counts);
        // A folder open on screen counts as seen as soon as it is counted.
        foreach (var (g, count) in counts)
            if (IsLookingAtFolder(g)) seen.MarkSeen(g, count);
        UnseenFolders = counts.ToDictionary(a => a.Key, a => seen.Unseen(a.Key, a.Value));
    }

    // The contacts with something new, measured against the last time this was worked out. A notice
    // only comes for a conversation the person is not looking at and one that has not been put aside.
    void NotifyArrivals(List<ConversationSummary> all)
    {
        var counts = Unseen.Counts(all);
        var before = _unreadBefore;
        _unreadBefore = counts;
        // Without an earlier count every message would look new, so nothing is announced the first
        // time.
        if (before is null) return; // The first count only remembers.
        foreach (var arrival in Unseen.Arrivals(before, all))
        {
            if (IsLooking(arrival.Conversation)) continue;
            var summary = all.FirstOrDefault(c => c.PeerId == arrival.Conversation);
            if (summary is { IsArchived: true }) continue;
            // Long text is cut to 140 characters, with an ellipsis added.
            var text = arrival.Text.Length > 140 ? arrival.Text[..140] + "…" : arrival.Text;
            // A request is written differently, so it reads as something to answer rather than a reply.
            Notify?.Invoke(new Alert(arrival.IsRequest ? "Chat request from " + arrival.Name : arrival.Name,
                text, arrival.Conversation, null, false, !arrival.IsRequest));
        }
    }

    // Whether a conversation is still a request.
    public bool IsRequest(string conversation) =>
        Requests.Any(c => c.PeerId == conversation);

    List<FolderOp> FolderOps(string g)
    {
        try
        {
            // A single row that cannot be read drops every op for the folder, which gives an empty
            // list.
            return _store.FolderOpJsons(g)
                .Select(j => { using var doc = JsonDocument.Parse(j); return FolderOp.FromJson(doc.RootElement.Clone()); })
                .ToList();
        }
        catch { return new List<FolderOp>(); }
    }

    bool SaveFolderOp(FolderOp op) =>
        _store.SaveFolderOpJson(op.G, op.Id, op.Op, op.Sha256, op.Ref, op.Ts, op.ToJson());

    // A version is stored only when it wins over the chain this device has, or starts a valid chain.
    // Returns whether the stored chain changed, the chain it replaced so the caller can show the rename
    // when that left one, and whether this stored a fork rather than an edit.
    (bool Saved, GroupChain? Replaced, bool Forked) SaveGroup(GroupChain chain)
    {
        // An empty chain has no latest version, so it is never stored.
        if (chain.Versions.Count == 0) return (false, null, false);
        // What is held for the group.
        GroupChain? current = _store.GroupChainJson(chain.GroupId) is { } json ? ChainFromStore(json) : null;
        var forked = false;
        if (current is not null)
        {
            if (current.Equals(chain)) return (false, null, false);
            // Resolve picks the winner of the two chains. Only when it returns the incoming object
            // itself does that one replace what is held; a held chain that wins, or a different
            // object, leaves the store as it is.
            if (!ReferenceEquals(GroupChain.Resolve(current, chain), chain)) return (false, null, false);
            // A fork is recorded only against a chain already held; a first chain is never counted
            // as forked.
            forked = current.ForkAt(chain) is not null;
        }
        else if (!chain.IsValid) return (false, null, false);
        var latest = chain.Latest;
        var photo = latest.Photo is { } p ? new MessageStore.GroupPhotoRow(p.Th, p.Sha256, p.Size) : null;
        _store.SaveGroupChainJson(chain.GroupId, chain.ToJson(), latest.Name, photo);
        return (true, current, forked);
    }

    public event Action<DropView>? DropOffered;

    /// <summary>Sends the given files to one contact.</summary>
    public void SendDrop(IReadOnlyList<string> paths, SoltetorId peer, string? peerName) =>
        _loop.Launch(async () =>
        {
            // A file that cannot be read is left out, and the rest are still sent; each path is kept
            // to read the file from when it is asked for.
            var hashed = await Task.Run(() => HashDropPaths(paths));
            var files = hashed.Select(f => f.Drop).ToList();
            // With nothing readable there is no drop to offer.
            if (files.Count == 0) return;
            var id = Guid.NewGuid().ToString();
            DropOffered?.Invoke(new DropView
            {
                Id = id,
                PeerId = peer.Raw,
                PeerName = peerName ?? peer.ToString(),
                Files = files,
                State = DropState.Connecting,
                Direction = DropDirection.Outgoing,
            });
            await AttachDrop(new OutgoingDrop(id, peer, peerName, files,
                DropState.Connecting, new List<string>()) { Sources = hashed.ToDictionary(f => f.Drop.Sha256, f => f.Path) },
                KnownKey(peer));
        });

    /// <summary>Cancels a drop still under way, or takes a finished one off the screen.</summary>
    public void RemoveDrop(string id) => _loop.Run(() =>
    {
        var drop = _outgoingDrops.FirstOrDefault(d => d.Id == id);
        // Only a drop still under way has streams to stop; one that has finished is taken off the
        // list instead.
        if (drop is not null && IsActive(drop.State))
        {
            foreach (var f in drop.Files)
            {
                // Streams are keyed by peer and file hash, so cancelling one stops that file for
                // this contact.
                if (_dropStreams.Remove(DropKey(drop.Peer, f.Sha256), out var pending))
                    pending.cancel.Cancel();
            }
            FinishDrop(drop, DropState.Failed, "Cancelled");
        }
        else
        {
            // The active check keeps a drop that is still running on the screen, even when its id
            // matches.
            _outgoingDrops.RemoveAll(d => d.Id == id && !IsActive(d.State));
            _incomingDrops.RemoveAll(d => d.Offer.Id == id && !IsActive(d.State));
            PublishDrops();
        }
    });

    // The name a file is stored under is the bytes' own, the same for a file however many people share it.
    static DropFile Hash(string path)
    {
        using var inStream = File.OpenRead(path);
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var sha = sha256.ComputeHash(inStream);
        return DropFile.Create(Path.GetFileName(path), inStream.Length, MimeTypes.Of(path), Enc.Hex(sha));
    }

    // Offers a drop to the contact over a session.
    void OfferDrop(OutgoingDrop drop, SecureSession session)
    {
        // A drop that has got past Connecting keeps its state when it is offered again on a new
        // session.
        if (drop.State == DropState.Connecting) drop.State = DropState.Waiting;
        PublishDrops();
        Fire(session, new SessionMessage.Drop(new DropOffer(drop.Id,
            Profile.ValidatedName(_displayName) ?? "Soltetor", drop.Files)));
    }

    void FinishDrop(OutgoingDrop drop, DropState state, string? problem = null)
    {
        drop.State = state;
        drop.Problem = problem;
        PublishDrops();
    }

    public void AcceptDrop(string id) => _loop.Launch(async () =>
    {
        var drop = _incomingDrops.FirstOrDefault(d => d.Offer.Id == id);
        // A drop that failed part way may be accepted again, to carry on from what was already saved.
        if (drop is null || (drop.State != DropState.Asking && drop.State != DropState.Failed)) return;
        // What is already in the store is saved without being asked for again, so a drop that was cut
        // off continues where it was instead of starting over.
        drop.State = DropState.Moving;
        PublishDrops();
        var session = LocalSession(drop.Peer);
        // The state is already Moving, so the session-opened handler picks this drop up when the
        // peer connects.
        if (session is null) return; // The peer comes back and the files are asked for then.
        Fire(session, new SessionMessage.DropAnswer(id, true));
        await RequestNextDropFile(drop, session);
    });

    public void DeclineDrop(string id) => _loop.Run(() =>
    {
        var drop = _incomingDrops.FirstOrDefault(d => d.Offer.Id == id);
        if (drop is null || drop.State != DropState.Asking) return;
        drop.State = DropState.Declined;
        PublishDrops();
        var session = LocalSession(drop.Peer);
        if (session is not null) Fire(session, new SessionMessage.DropAnswer(id, false));
    });

    async Task RequestNextDropFile(IncomingDrop drop, SecureSession session)
    {
        // The loop stops as soon as the drop leaves Moving, for instance when a save fails.
        while (drop.State == DropState.Moving)
        {
            // Asked one at a time, in the order they were offered.
            var file = drop.Offer.Files.FirstOrDefault(f => !drop.Saved.ContainsKey(f.Sha256));
            if (file is null)
            {
                drop.State = DropState.Done;
                PublishDrops();
                if (!_inFront)
                    Notify?.Invoke(new Alert("Files received",
                        "From " + drop.Offer.From + ": saved to Downloads\\Soltetor"));
                return;
            }
            // A file already in the content store is saved straight from it, and so is an empty
            // one once its empty entry is made, without asking the peer for any bytes.
            if (await Task.Run(() => Content.HasFile(file.Sha256) || (file.Size == 0 && Content.StoreEmpty(file.Sha256))))
            {
                await SaveDropFile(drop, file);
                // The peer is told this one is here already.
                try { await session.SendAsync(new SessionMessage.FileDone(file.Sha256)); } catch { }
                continue;
            }
            // What the shelf already holds is kept, so a file being taken across a session that dropped
            // starts where it left off.
            var chunks = await Task.Run(() => Content.ReceivedChunks(file.Sha256));
            // Resumes from whole chunks already on the shelf, counted at 64,000 bytes each: 3
            // chunks held shows 192,000 bytes received and asks the peer to start at chunk 3.
            drop.Received[file.Sha256] = (long)chunks * ContentStore.ChunkSize;
            PublishDrops();
            try { await session.SendAsync(new SessionMessage.FileRequest(file.Sha256, chunks)); } catch { }
            // Only one file is asked for at a time; this method runs again when that file is done.
            return;
        }
    }

    // A received file comes out under its own name, or a free one beside it when that is taken, in the
    // drop folder, and is marked as coming from the internet.
    async Task SaveDropFile(IncomingDrop drop, DropFile file)
    {
        var folder = DropFolder;
        var saved = await Task.Run(() =>
        {
            try
            {
                var source = Content.File(file.Sha256);
                if (source is null) return null;
                Directory.CreateDirectory(folder);
                // A null path means no free name was found, and the save is reported as failed.
                var target = SafeNames.FreePathIn(folder, file.Name, File.Exists);
                if (target is null) return null;
                FileCopy.Copy(source, target);
                // The mark is set after the copy, on the file that was written.
                FileSafety.MarkFromInternet(target);
                return target;
            }
            catch (Exception exc)
            {
                CoreLog.E(Tag, "Couldn't save a dropped file", exc);
                return null;
            }
        });
        if (saved is null)
        {
            drop.State = DropState.Failed;
            drop.Problem = "Couldn't save " + file.Name;
            PublishDrops();
            return;
        }
        // A file someone's file list named keeps its copy, so what another was sent can be done without
        // sending it again; one with no such reference is not wanted once it is saved.
        bool referenced;
        // When the store cannot answer, the copy is kept, since deleting a file something still
        // names cannot be undone.
        try { referenced = _store.IsFileInUse(file.Sha256); } catch { referenced = true; }
        // Removal runs in the background and is not awaited; the saved copy in the drop folder no
        // longer depends on it.
        if (!referenced) _ = Task.Run(() => Content.Remove(file.Sha256));
        // Marking it saved is what moves the request loop on to the next file, so this only
        // happens once the copy exists.
        drop.Saved[file.Sha256] = saved;
        PublishDrops();
    }

    SecureSession? LocalSession(SoltetorId peer) =>
        _sessions.TryGetValue(peer, out var sessions)
            ? sessions.LastOrDefault(s => s.Path == SessionPath.Local && !IsOwnDevice(s) && !s.IsClosed)
            : null;

    HashSet<string> DropFilesWith(SoltetorId peer) =>
        _outgoingDrops.Where(d => d.Peer == peer && IsActive(d.State))
            .SelectMany(d => d.Files.Select(f => f.Sha256))
            .Concat(_incomingDrops.Where(d => d.Peer == peer && d.State == DropState.Moving)
                .SelectMany(d => d.Offer.Files.Select(f => f.Sha256)))
            .ToHashSet();

    // Whether anything to the contact is still moving and so needs the session kept.
    bool DropNeedsSession(SoltetorId peer) =>
        _outgoingDrops.Any(d => d.Peer == peer && d.State is DropState.Connecting or DropState.Waiting or DropState.Moving)
        || _incomingDrops.Any(d => d.Peer == peer && d.State == DropState.Moving);

    // Whether the peer has a conversation here or shares a group with this device.
    bool IsContact(SoltetorId peer)
    {
        // A store error falls back to the group check, so it does not end the lookup.
        try { if (_store.Conversation(peer) is not null) return true; }
        catch { }
        return SharesGroup(peer);
    }

    // A local session to a contact offers what is waiting for them and asks for what is still being
    // taken from them.
    void DropSessionOpened(SecureSession session)
    {
        // Drops only travel over local sessions to other people.
        if (session.Path != SessionPath.Local || IsOwnDevice(session)) return;
        var peer = session.RemoteId!;
        foreach (var drop in _outgoingDrops.Where(d => d.Peer == peer
                 && d.State is DropState.Connecting or DropState.Waiting or DropState.Moving).ToList())
            OfferDrop(drop, session);
        foreach (var drop in _incomingDrops.Where(d => d.Peer == peer && d.State == DropState.Moving).ToList())
            _loop.Launch(() => RequestNextDropFile(drop, session));
    }

    // A file being taken over a session that is gone is left for another one, instead of running out its
    // timeout and counting against the file.
    void DropSessionClosed(SecureSession session)
    {
        // The keys are listed before anything is removed, so the dictionary is not changed while
        // it is being read.
        foreach (var key in _dropStreams.Where(p => p.Value.session == session).Select(p => p.Key).ToList())
            if (_dropStreams.Remove(key, out var pending)) pending.cancel.Cancel();
    }
}
