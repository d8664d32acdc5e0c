using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Mesh;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    // MARK: - Internet

    /// <summary>Connects to our own inbox. A consumer may set it to point at its own server.</summary>
    public Func<string, IInboxSocket>? ConnectInbox { get; set; }

    /// <summary>Whether we're signed in to our inbox.</summary>
    public bool ServerConnected { get; private set; }
    /// <summary>We're connecting, but aren't signed in yet.</summary>
    public bool ServerConnecting => _inbox != null && !ServerConnected;

    private HeldMail Held => new(Path.Combine(_dataDir, "HeldMail"));

    /// <summary>Whether someone is mid-sentence in a chat with us. Counts down on its own.</summary>
    public bool IsTyping(SoltetorId peer) =>
        TypingUntil.TryGetValue(peer, out var until) && until > Rules.NowMs();

    /// <summary>Switches on the internet side: connects to our inbox and starts the upkeep timer. Our identity and server must already be set.</summary>
    private void StartInbox()
    {
        // A second call while an inbox is open does nothing, and so does a call made before the
        // service runs or before identity and server are known.
        if (_inbox != null || !_isRunning || _identity is not { } identity || Server is not { } server) return;
        _directory ??= new SoltetorDirectory(server, null);
        _internet ??= MakeInternetConnector(identity);
        var connect = ConnectInbox;
        var connection = connect != null
            ? new InboxConnection(
                identity.AgreementPrivateKey,
                () => connect(Inbox.Id(identity.AgreementPublicKey)),
                false)
            : InboxConnection.For(server, identity.AgreementPrivateKey, false);
        // Each handler checks that this connection is still the current one, so events from a
        // connection already replaced or stopped change nothing.
        connection.OnMail = item => _loop.Run(() => { if (_inbox == connection) TakeIn([item]); });
        connection.OnLive = packet => _loop.Run(() => { if (_inbox == connection) TakeInLive(packet); });
        connection.OnConnected = () => _loop.Run(() =>
        {
            if (_inbox != connection) return;
            ServerConnected = true;
            CoreLog.I(Tag, "Signed in to our inbox");
            VisitStarted();
            DeleteReadWhileAway();
            FlushFarAway();
            LearnNames();
            CheckPresence();
            WatchOpenApps();
            AnnouncePresence(true);
            Publish();
        });
        connection.OnSynced = () => _loop.Run(() => { if (_inbox == connection) VisitDone(); });
        // Deliveries already confirmed stay in _farSent; only those still waiting on a result are
        // dropped, so they are tried again after the next sign-in.
        connection.OnDisconnected = () => _loop.Run(() =>
        {
            if (_inbox != connection) return;
            ServerConnected = false;
            Online = new HashSet<SoltetorId>();
            // Deliveries still under way are lost with the connection.
            foreach (var key in _farSent.Where(f => !f.Value.Item2).Select(f => f.Key).ToList())
                _farSent.Remove(key);
            Publish();
        });
        // The handlers above are wired before _inbox is set and Start is called, so an event can
        // only arrive once the field names this connection.
        _inbox = connection;
        _visitTrigger = "open";
        connection.Start();
        _serverTimer = new System.Threading.Timer(
            _ => _loop.Run(ServerTick),
            null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        PublishToDirectory();
        Publish();
    }

    private void StopInbox()
    {
        _serverTimer?.Dispose();
        _serverTimer = null;
        var inbox = _inbox;
        // _inbox is cleared first, so any handler already queued on the loop for the old
        // connection sees the mismatch and returns.
        _inbox = null;
        ServerConnected = false;
        Online = new HashSet<SoltetorId>();
        OpenApps = new HashSet<SoltetorId>();
        // Deliveries still under way are lost with the connection.
        foreach (var key in _farSent.Where(f => !f.Value.Item2).Select(f => f.Key).ToList())
            _farSent.Remove(key);
        if (inbox == null) return;
        // The connection stops once the far-away queue is through, or after two seconds at most.
        Task.WhenAny(_farQueue, Task.Delay(TimeSpan.FromSeconds(2)))
            .ContinueWith(_ => inbox.Stop(), TaskScheduler.Default);
    }

    /// <summary>The upkeep every fifteen seconds, for as long as the inbox is open.</summary>
    private void ServerTick()
    {
        if (_inbox == null) return;
        _serverTicks++;
        // People come and go, so we look in every fifteen seconds.
        CheckPresence();
        // With a fifteen-second timer this runs every thirty seconds: ticks 2, 4, 6 and so on.
        if (_serverTicks % 2 != 0) return;
        // Every other tick: owed deliveries, open apps and our directory entry.
        FlushFarAway();
        WatchOpenApps();
        PublishToDirectory();
    }

    private void PublishToDirectory()
    {
        if (_directory is not { } directory || _identity is not { } me) return;
        var mark = SoltetorDirectory.KeysMark(me);
        var now = Rules.NowMs();
        // Publishing is skipped while the same keys were published recently; a key change or an
        // expired interval publishes again.
        if (_settings.Get<string>("directoryPublishedKeys") == mark
            && !SoltetorDirectory.ShouldRepublish(_settings.Get<long?>("directoryPublishedAt"), now)) return;
        // Only one publish is in flight at a time. The flag is cleared in finally, so a failed or
        // throwing publish is tried again on a later tick.
        if (_publishingDirectory) return;
        _publishingDirectory = true;
        _loop.Launch(async () =>
        {
            try
            {
                // The mark and time are stored only on success, so a failed publish leaves the old
                // values and is retried.
                if (await directory.PublishAsync(me))
                {
                    _settings.Set("directoryPublishedKeys", mark);
                    _settings.Set("directoryPublishedAt", Rules.NowMs());
                }
            }
            finally { _publishingDirectory = false; }
        });
    }

    /// <summary>Sends what's owed to people we have no session with, through their inboxes.</summary>
    private void FlushFarAway()
    {
        if (!_isRunning) return;
        FlushCallQueue();
        HashSet<string> contacts;
        try
        {
            contacts = _store.PeersWithPending();
            contacts.UnionWith(_store.PeersWithUnacknowledgedReads());
        }
        catch { return; }
        // Peer ids that don't parse are dropped here rather than failing the pass.
        var peers = contacts.Select(SoltetorId.Parse).OfType<SoltetorId>().ToHashSet();
        foreach (var peer in peers)
            if (!_sessions.ContainsKey(peer)) FlushFar(peer);

        // Read receipts owed to people who can be reached now.
        foreach (var (key, owed) in _owedReceipts.ToList())
        {
            var (peer, item) = owed;
            if (_sessions.ContainsKey(peer) || !CanReachFar(peer)) continue;
            // A receipt stays owed until SendFar reports it was sent.
            if (SendFar(item, peer)) _owedReceipts.Remove(key);
        }

        foreach (var c in SentRequests)
        {
            if (c.IsDeclined) continue;
            var peer = SoltetorId.Parse(c.PeerId);
            if (peer.HasValue && !_sessions.ContainsKey(peer.Value))
                SendFar(new SessionMessage.ChatRequest(Rules.NowMs()), peer.Value, key: "request");
        }
        foreach (var peer in _owedAccepts.ToList())
            if (!_sessions.ContainsKey(peer))
                SendFar(SessionMessage.ChatAccept.Instance, peer, onStored: () => _owedAccepts.Remove(peer));
        foreach (var pair in _owedChanges.ToList())
        {
            var (peer, _) = pair.Key;
            var change = pair.Value;
            if (!_sessions.ContainsKey(peer))
                SendFar(change, peer, onServer: false, onStored: () =>
                {
                    // A change or pin is removed only if it is still the same one, so a newer
                    // value queued during delivery isn't lost.
                    if (_owedChanges.TryGetValue(pair.Key, out var cur) && cur == change)
                        _owedChanges.Remove(pair.Key);
                });
        }
        foreach (var pair in _owedPins.ToList())
        {
            var (peer, _, _) = pair.Key;
            var pin = pair.Value;
            if (!_sessions.ContainsKey(peer))
                SendFar(pin, peer, onStored: () =>
                {
                    if (_owedPins.TryGetValue(pair.Key, out var cur) && cur == pin)
                        _owedPins.Remove(pair.Key);
                });
        }
        SendGroupsFar();
        FetchGroupChatFiles();
        // Conversations with nothing pending still try to reach their peer.
        foreach (var c in Conversations)
        {
            if (SoltetorId.Parse(c.PeerId) is not { } peer) continue;
            // Peers already flushed above are skipped here, so the same peer gets no second
            // session attempt in one pass.
            if (!_sessions.ContainsKey(peer) && !peers.Contains(peer))
                StartInternetSession(peer);
        }
    }

    private bool CanReachFar(SoltetorId peer) =>
        ServerConnected && PeerKey(peer) != null;

    private byte[]? PeerKey(SoltetorId peer)
    {
        try { return _store.PeerAgreementKey(peer); }
        catch { return null; }
    }

    // MARK: - Drops

    private async Task<bool> HandleDrop(SessionMessage message, SecureSession session)
    {
        var peer = session.RemoteId;
        switch (message)
        {
            case SessionMessage.Drop offer:
                // Offers are only taken over a local session, as drops travel on this Wi-Fi, and are
                // otherwise ignored, though still counted as handled.
                if (session.Path != SessionPath.Local) return true;
                // An offer we've answered already gets the same answer again.
                var existing = _incomingDrops.FirstOrDefault(d => d.Offer.Id == offer.Request.Id);
                if (existing != null)
                {
                    // A repeated offer gets the same answer again. A drop already accepted also
                    // resumes with its next file, in case our earlier answer or request was lost.
                    if (existing.State is DropState.Moving or DropState.Done)
                    {
                        try { await session.SendAsync(new SessionMessage.DropAnswer(offer.Request.Id, true)); } catch { }
                        await RequestNextDropFile(existing, session);
                    }
                    else if (existing.State == DropState.Declined)
                    {
                        try { await session.SendAsync(new SessionMessage.DropAnswer(offer.Request.Id, false)); }
                        catch { /* gone */ }
                    }
                    return true;
                }

                // At most 20 offers wait for an answer at once; any more are dropped without
                // reply.
                if (_incomingDrops.Count(d => d.State == DropState.Asking) >= 20) return true;
                var drop = new IncomingDrop(offer.Request, peer);
                // Newest offers go first in the list.
                _incomingDrops.Insert(0, drop);
                PublishDrops();
                if (Drops.FirstOrDefault(d => d.Id == offer.Request.Id) is { } offered)
                    DropOffered?.Invoke(offered);
                if (!_inFront)
                    Notify?.Invoke(new Alert(
                        $"Files from {offer.Request.From}",
                        $"{offer.Request.From} wants to send you {DropNames.Summary(offer.Request)}"));
                return true;

            case SessionMessage.DropAnswer answer:
                if (_outgoingDrops.FirstOrDefault(d => d.Id == answer.Id && d.Peer == peer) is
                    { State: DropState.Asking or DropState.Waiting } waiting)
                    FinishDrop(waiting, answer.Ok ? DropState.Moving : DropState.Declined);
                return true;

            case SessionMessage.FileRequest fileRequest:
                // Returning false leaves file requests that didn't come over a local session to
                // other handlers.
                if (session.Path != SessionPath.Local) return false;
                // They're starting a file. From a chunk index, after a retry.
                if (_outgoingDrops.FirstOrDefault(d => d.Peer == peer && d.State == DropState.Moving
                        && d.Files.Any(f => f.Sha256 == fileRequest.Sha256)) is not { } moving)
                    return false;
                // One stream at a time per file and person; a retry cancels the one it's back for.
                StreamDropFile(moving, moving.Files.First(f => f.Sha256 == fileRequest.Sha256), fileRequest.FromChunk, session);
                return true;

            case SessionMessage.FileDone done:
                // They have a file whole; its stream stops and the drop notes it.
                var outgoing = _outgoingDrops.FirstOrDefault(d => d.Peer == peer && d.State == DropState.Moving
                    && d.Files.Any(f => f.Sha256 == done.Sha256));
                if (outgoing == null) return false;
                // The stream for this file is cancelled, so no further chunks are sent after the
                // peer has it whole.
                if (_dropStreams.Remove(DropKey(peer, done.Sha256), out var stream)) stream.Item2.Cancel();
                outgoing.Done.Add(done.Sha256);
                // The drop counts as done when every file is confirmed; Done is a set, so a file
                // confirmed twice adds no second entry.
                if (outgoing.Done.Count == outgoing.Files.Count) outgoing.State = DropState.Done;
                PublishDrops();
                return true;

            case SessionMessage.FileChunk chunk:
                // Into the content store; a damaged file is asked for once more before the drop fails.
                var accepted = _incomingDrops.FirstOrDefault(d => d.Peer == peer
                    && d.State == DropState.Moving && d.Offer.Files.Any(f => f.Sha256 == chunk.Sha256));
                if (accepted == null) return false;
                var wanted = accepted.Offer.Files.First(f => f.Sha256 == chunk.Sha256);
                ContentStore.AppendResult result;
                try
                {
                    // The write runs off the loop. A throwing store fails the whole drop instead
                    // of retrying.
                    result = await Task.Run(() => Content.Append(wanted.Sha256, chunk.Index, chunk.Data, wanted.Size));
                }
                catch
                {
                    accepted.State = DropState.Failed;
                    accepted.Problem = $"Couldn't store {wanted.Name}";
                    PublishDrops();
                    return true;
                }

                switch (result)
                {
                    case ContentStore.AppendResult.Complete { Valid: true }:
                        await SaveDropFile(accepted, wanted);
                        try { await session.SendAsync(new SessionMessage.FileDone(wanted.Sha256)); } catch { }
                        await RequestNextDropFile(accepted, session);
                        break;
                    case ContentStore.AppendResult.Complete:
                        // Retried.Add is true only the first time, so a damaged file is asked for
                        // again from chunk 0 once, and a second damaged copy fails the drop.
                        if (accepted.Retried.Add(wanted.Sha256))
                        {
                            try { await session.SendAsync(new SessionMessage.FileRequest(wanted.Sha256, 0)); }
                            catch { /* gone */ }
                        }
                        else
                        {
                            accepted.State = DropState.Failed;
                            accepted.Problem = $"{wanted.Name} arrived damaged";
                            PublishDrops();
                        }
                        break;
                    // For example, a 100 MB file publishes every 500 KB, while a 1 MB file
                    // publishes every 64 KB, since 5 KB is below that floor.
                    case ContentStore.AppendResult.Appended { Bytes: var soFar }
                        // Progress is published every half percent or 64 KB, whichever is more.
                        when soFar - accepted.Received.GetValueOrDefault(wanted.Sha256)
                            >= Math.Max(wanted.Size / 200, 64_000):
                        accepted.Received[wanted.Sha256] = soFar;
                        PublishDrops();
                        break;
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>Sends a file to someone in chunks. A new request for the same file replaces the one under way.</summary>
    private void StreamDropFile(OutgoingDrop drop, DropFile file, int fromChunk, SecureSession session)
    {
        var key = DropKey(session.RemoteId, file.Sha256);
        // A retry for the same file and peer cancels the stream still running, so two streams
        // never interleave chunks.
        if (_dropStreams.Remove(key, out var was)) was.Item2.Cancel();
        var cancel = new CancellationTokenSource();
        _dropStreams[key] = (session, cancel);
        var path = drop.Sources[file.Sha256];
        _loop.Launch(async () =>
        {
            // Sent from memory, so the drive is woken at most once per file up to here.
            drop.Active += 1;
            var bytes = Sets.Lingered.TryGetValue(path, out var kept)
                ? kept.Bytes
                : await Task.Run(() =>
                {
                    try { return System.IO.File.ReadAllBytes(path); }
                    catch { return null; }
                });
            // A file that can't be read, or whose length no longer matches the offer, is not sent
            // at all.
            if (bytes is not { } data || bytes.LongLength != file.Size || cancel.IsCancellationRequested) return;
            Sets.Linger(path, data);
            // Chunks are the store's 64,000 bytes, starting at chunk index fromChunk, as the receiving
            // store takes them. For example, a 150,000-byte file sends chunks 0, 1 and 2, and the last
            // chunk is 22,000 bytes.
            for (var s = fromChunk; (long)s * ContentStore.ChunkSize < data.Length; s++)
            {
                if (cancel.IsCancellationRequested) return;
                var chunk = data.Skip(s * ContentStore.ChunkSize).Take(ContentStore.ChunkSize).ToArray();
                try { await session.SendAsync(new SessionMessage.FileChunk(file.Sha256, s, chunk)); }
                catch { return; }
                // Sent records the end of the last chunk sent, not bytes acknowledged by the peer.
                drop.Sent[file.Sha256] = (long)s * ContentStore.ChunkSize + chunk.Length;
                PublishDrops();
            }
            // This stream's entry is removed once its last chunk is sent, unless a newer stream has
            // already replaced it, so a retry, a FileDone or a cancel can stop it until then.
            if (_dropStreams.TryGetValue(key, out var running) && ReferenceEquals(running.Item2, cancel))
                _dropStreams.Remove(key);
        });
    }


    /// <summary>A stream's key in the sending table: the peer and the file's hash.</summary>
    private static string DropKey(SoltetorId peer, string sha256) => $"{peer.Raw}/{sha256}";

    /// <summary>Whether a drop is still under way.</summary>
    private static bool IsActive(DropState state) => state is <= DropState.Moving;

    /// <summary>The drops as the chats show them, outgoing first, then incoming.</summary>
    private void PublishDrops()
    {
        var outgoing = _outgoingDrops.Select(d =>
        {
            var total = d.Files.Sum(f => f.Size);
            var sent = d.Files.Sum(f => d.Done.Contains(f.Sha256) ? f.Size : d.Sent.GetValueOrDefault(f.Sha256));
            // An empty drop shows full only once done, which avoids dividing by zero.
            var fraction = total == 0 ? (d.State == DropState.Done ? 1f : 0f) : (float)sent / total;
            return new DropView(d.Id, d.Peer, d.PeerName, true, d.State, d.Files, fraction, d.Problem,
                new Dictionary<string, string>());
        });
        var incoming = _incomingDrops.Select(d =>
        {
            var total = d.Offer.TotalSize;
            // Saved files count in full and others by bytes received. Received only moves in
            // publish steps, so the bar can lag behind what has arrived.
            var got = d.Offer.Files.Sum(f => d.Saved.ContainsKey(f.Sha256)
                ? f.Size : d.Received.GetValueOrDefault(f.Sha256));
            var fraction = total == 0 ? (d.State == DropState.Done ? 1f : 0f) : (float)got / total;
            return new DropView(d.Offer.Id, d.Peer, d.Offer.From, false, d.State, d.Offer.Files,
                fraction, d.Problem, new Dictionary<string, string>(d.Saved));
        });
        Drops = outgoing.Concat(incoming).ToList();
        Publish();
    }


}
