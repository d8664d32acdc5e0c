/*
 * Handles the session side of the chat service: it decides when to dial a peer, answers incoming
 * handshakes, registers and unregisters sessions, and drains queued work over them. Every peer
 * maps to a list of sessions in _sessions; Register appends to it, and senders use the last entry.
 * Register and Unregister keep _registered, _sessions, the connected-peer sets and Revision in
 * step, and publish after each change. When a peer's last session closes, ScheduleReconnect
 * retries with a doubling delay for as long as HasUnfinishedWork reports something owed. Flush
 * sends stored outgoing items, and ResumeIncomingFiles asks for the rest of partly received files.
 */
using System.Net.Sockets;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Mesh;
using Soltetor.Core.Nearby;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

/// <summary>
/// The chat service: opens secure sessions with known peers, holds them,
/// and sends queued messages and receipts.
/// Everything runs on one event loop, so the sessions never need locking.
/// </summary>
public sealed partial class ChatService : IDisposable
{
    /// <summary>Forget ids whose last call ended, or was shown, more than ten minutes ago.</summary>
    private void PruneCalls(long now)
    {
        // 600_000 ms is ten minutes: with now = 1,000,000 a stored 300,000 is 700,000 old and is
        // removed. The keys are copied with ToList first, because removing from a dictionary while
        // enumerating it throws.
        foreach (var id in _callEnds.Where(c => now - c.Value > 600_000).Select(c => c.Key).ToList())
            _callEnds.Remove(id);
        foreach (var id in _callsShown.Where(c => now - c.Value > 600_000).Select(c => c.Key).ToList())
            _callsShown.Remove(id);
    }

    /// <summary>
    /// A saved conversation name wins, then names learned elsewhere, then the nearby advert's name,
    /// and finally the id's own display form.
    /// </summary>
    private string DisplayNameOf(SoltetorId peer) =>
        _store.Conversation(peer)?.Name
        ?? _knownNames.GetValueOrDefault(peer)
        ?? _nearbyNames.GetValueOrDefault(peer)
        ?? peer.Display;

    /// <summary>
    /// Counts for one inbox visit: VisitTookIn adds to them between VisitStarted and VisitDone.
    /// </summary>
    private void VisitStarted()
    {
        _visitItems = 0;
        _visitTimes.Clear();
    }

    private void VisitTookIn(IEnumerable<MeshPacket> packets)
    {
        foreach (var packet in packets)
        {
            _visitItems++;
            _visitTimes.Add(packet.Ts);
        }
    }

    private void VisitDone()
    {
        // The age of the oldest packet is measured against the offset-corrected clock. The trigger
        // then falls back to "resume", and the counters reset for the next visit.
        CoreLog.I(Tag, InboxVisit.Line(_visitTrigger, _visitItems, InboxVisit.AgeOldestSeconds(_visitTimes, ClockOffset.NowMs())));
        _visitTrigger = "resume";
        VisitStarted();
    }

    /// <summary>The nearby adverts changed: remember their names and connect where there's work.</summary>
    public void PeersChanged(IReadOnlyList<NearbyAdvert> peers) => _loop.Run(() =>
    {
        // The map is rebuilt from the current adverts alone, so peers that stop advertising lose
        // their nearby name. ToDictionary throws if two adverts share an id.
        _nearbyNames = peers.ToDictionary(p => p.Id, p => p.DisplayName);
        foreach (var advert in peers)
        {
            // A dial happens only without an existing session and with owed work or an unchecked
            // shared group. RetryUnavailableWith runs for every advert either way.
            if (!_sessions.ContainsKey(advert.Id) && (HasUnfinishedWork(advert.Id) || NeedsFolderCheck(advert.Id)))
                Connect(advert.Id);
            RetryUnavailableWith(advert.Id);
        }
    });

    /// <summary>Reconnects, flushes every session, retries missing files and reloads.</summary>
    public Task Refresh() => _loop.Invoke(() =>
    {
        // When the service is not running, only Reload runs.
        if (_isRunning)
        {
            ConnectKnownPeers();
            foreach (var list in _sessions.Values)
            {
                if (list.Count == 0)
                    continue;
                // Register appends, so the last entry is the most recently registered session.
                var session = list[^1];
                // Each flush is launched as its own task rather than awaited inside this loop
                // body.
                _loop.Launch(() => Flush(session));
            }
            // Each unavailable file moves back into _folderFetches and is requested again. If a
            // fetch for that sha is already running, the entry is just dropped from _unavailable.
            foreach (var sha in _unavailable.Keys.ToList())
            {
                if (_unavailable.Remove(sha, out var fetch) && !_folderFetches.ContainsKey(sha))
                {
                    _folderFetches[sha] = fetch;
                    RequestFolderFile(sha);
                }
            }
            // The public set is trimmed to the shas still present in _unavailable after the loop.
            UnavailableFiles = UnavailableFiles.Where(s => _unavailable.ContainsKey(s)).ToHashSet();
            FetchGroupChatFiles();
            // The inbox is created on the first refresh; after that it is only reconnected when
            // the server link is down.
            if (_inbox == null)
                StartInbox();
            else if (!ServerConnected)
                _inbox.Reconnect();
            _internet?.ForgetFailures();
            FlushFarAway();
            WatchOpenApps();
        }
        Reload();
    });

    private void ConnectKnownPeers()
    {
        // The candidates are nearby advertisers plus peers with a pending reconnect loop. Distinct
        // removes any overlap between the two.
        foreach (var peer in _nearbyNames.Keys.Concat(_reconnects.Keys).Distinct().ToList())
        {
            if (peer == MyId || _sessions.ContainsKey(peer))
                continue;
            // Unlike PeersChanged, a known public key alone is enough reason to dial here.
            if (KnownKey(peer) != null || HasUnfinishedWork(peer) || NeedsFolderCheck(peer))
                Connect(peer);
        }
    }

    private bool NeedsFolderCheck(SoltetorId peer)
    {
        var me = _identity;
        if (me == null)
            return false;
        // True while no non-own session with this peer has been registered yet (Register adds to
        // _foldersChecked), and both of us are members in the latest version of some group.
        return !_foldersChecked.Contains(peer)
            && Groups.Values.Any(c => c.Latest.Member(peer) != null && c.Latest.Member(me.Id) != null);
    }

    /// <summary>Answers the handshake on an incoming connection.</summary>
    public void Accept(TcpClient client) => _loop.Launch(async () =>
    {
        // Without a running service and an identity, the connection is dropped before any
        // handshake.
        var identity = _identity;
        if (!_isRunning || identity == null)
        {
            client.Dispose();
            return;
        }
        try
        {
            // No timeout is passed here, unlike the five seconds Connect gives its handshake.
            var session = await SecureSession.RespondAsync(client, identity, default);
            // The peer's id is known only once the handshake completes, so blocked peers are
            // refused at this point and never registered.
            if (IsBlocked(session.RemoteId))
            {
                session.Close();
                return;
            }
            Register(session);
        }
        catch (Exception e)
        {
            CoreLog.W(Tag, "Incoming handshake failed: " + e.Message);
            client.Dispose();
        }
    });

    private void Deliver(SoltetorId peer)
    {
        // Peers that have left get nothing.
        if (HasLeft(peer))
            return;
        // With a live session, the newest one is flushed. Otherwise a dial starts and FlushFar
        // runs at once, without waiting for the dial's result.
        if (_sessions.TryGetValue(peer, out var list) && list.Count > 0)
        {
            var session = list[^1];
            _loop.Launch(() => Flush(session));
            return;
        }
        Connect(peer);
        FlushFar(peer);
    }

    private void Connect(SoltetorId peer)
    {
        var identity = _identity;
        // A peer already in _connecting is skipped, so at most one outbound handshake per peer
        // runs at a time.
        if (identity == null || !_isRunning || _connecting.Contains(peer) || IsBlocked(peer) || HasLeft(peer))
            return;
        var address = AddressLookup(peer);
        if (address == null)
            return;
        // The mark is set before the async dial and cleared in finally, on success and on failure
        // alike.
        _connecting.Add(peer);
        _loop.Launch(async () =>
        {
            try
            {
                // The handshake must finish within five seconds; a timeout or refusal lands in the
                // catch.
                var session = await SecureSession.InitiateAsync(address, identity, peer, TimeSpan.FromSeconds(5), default);
                Register(session);
            }
            catch (Exception e)
            {
                // A failed dial is only logged here. Retries come from ScheduleReconnect when a
                // session closes, or from later refreshes and adverts.
                CoreLog.I(Tag, "No direct connection to " + peer.Raw + ": " + e.Message);
            }
            finally
            {
                _connecting.Remove(peer);
            }
        });
    }

    /// <summary>Retries a peer with unfinished work, doubling the wait up to five minutes.</summary>
    private void ScheduleReconnect(SoltetorId peer)
    {
        // There is at most one loop per peer, and one is started only while work is owed.
        if (!_isRunning || _reconnects.ContainsKey(peer) || !HasUnfinishedWork(peer))
            return;
        var cancel = new CancellationTokenSource();
        _reconnects[peer] = cancel;
        _loop.Launch(async () =>
        {
            // The delays run 2 s, 4 s, 8 s … 256 s, then stay at 300 s, since 512,000 is capped to
            // 300,000.
            var delay = 2000;
            try
            {
                while (true)
                {
                    await Task.Delay(delay, cancel.Token);
                    // The loop ends once the service stops, a session exists or nothing is owed.
                    // Cancelling the token ends the wait through the catch below.
                    if (!_isRunning || _sessions.ContainsKey(peer) || !HasUnfinishedWork(peer))
                        break;
                    CoreLog.I(Tag, "Reconnecting to " + peer.Raw);
                    Connect(peer);
                    delay = Math.Min(delay * 2, 300_000);
                }
            }
            catch (OperationCanceledException)
            {
            }
            // The entry is removed only if it still holds this loop's token source, so a newer
            // loop registered for the same peer is left alone.
            if (_reconnects.TryGetValue(peer, out var current) && ReferenceEquals(current, cancel))
                _reconnects.Remove(peer);
        });
    }

    private bool HasUnfinishedWork(SoltetorId peer)
    {
        // In-memory debts are checked first; the store is consulted last.
        if (_groupStateOwed.Contains(peer)
            || _owedPins.Keys.Any(k => k.Item1 == peer)
            || _owedChanges.Keys.Any(k => k.Item1 == peer))
            return true;
        if (DropNeedsSession(peer))
            return true;
        if (_folderFetches.Values.Any(f => f.From == peer))
            return true;
        // A store exception is treated as no work owed.
        try
        {
            if (_store.PeersWithPending().Contains(peer.Raw))
                return true;
            // An incoming file counts as unfinished until Content has the whole file.
            return _store.IncomingFiles(peer).Any(f => !Content.HasFile(f.Sha256));
        }
        catch
        {
            return false;
        }
    }

    private bool IsOwnDevice(SecureSession session)
    {
        var me = _identity;
        // The id must match and so must the exact public key bytes, so a different key under our
        // id is treated as another peer.
        return me != null
            && session.RemoteId == me.Id
            && session.RemotePublicKey.AsSpan().SequenceEqual(me.PublicKey);
    }

    /// <summary>The public key we already know for this id, from ourselves, the conversation or a group.</summary>
    private byte[]? KnownKey(SoltetorId id)
    {
        var me = _identity;
        // The order is our own key, then the conversation's key, then group membership.
        if (me != null && id == me.Id)
            return me.PublicKey;
        try
        {
            var key = _store.Conversation(id)?.PublicKey;
            // A stored conversation key is used only at 32 bytes; other lengths fall through to
            // the groups.
            if (key != null && key.Length == 32)
                return key;
        }
        catch
        {
        }
        foreach (var chain in Groups.Values)
        {
            // Versions are scanned newest first, so a member's latest key wins. The first group
            // whose history names the id ends the search.
            for (var i = chain.Versions.Count - 1; i >= 0; i--)
            {
                var key = chain.Versions[i].Member(id)?.PublicKey;
                if (key != null)
                    return key;
            }
        }
        return null;
    }

    /// <summary>Joins an open session to the service: its messages go to HandleAsync on the loop, its close to Unregister.</summary>
    private void Register(SecureSession session)
    {
        // Closed is hooked before the check, so a close that lands in between still unregisters.
        session.Closed += (s, _) => _loop.Run(() => Unregister(s));
        // _registered.Add returns false for a session already registered, so registering it again
        // does nothing.
        if (session.IsClosed || !_registered.Add(session))
            return;
        var peer = session.RemoteId;
        if (!_sessions.TryGetValue(peer, out var list))
            _sessions[peer] = list = [];
        list.Add(session);
        // The pump reads off the loop; each message is handled on it, one at a time and in order.
        _loop.Launch(() => session.RunAsync(m => _loop.InvokeAsync(() => HandleAsync(session, m))));
        var me = _identity?.Id;
        var isOwn = IsOwnDevice(session);
        // Own devices get no group state. For other peers, each group is taken as it appears to
        // that peer, and OfType drops the groups that come back null.
        var shared = isOwn ? [] : Groups.Values.Select(c => c.VisibleTo(peer)).OfType<GroupChain>().ToList();
        // For groups that both sides belong to in their latest version, Folder.Have summarizes the
        // ids of our folder operations.
        var haves = isOwn || me == null ? [] : Groups.Values
            .Where(c => c.Latest.Member(peer) != null && c.Latest.Member(me.Value) != null)
            .Select(c => (c.GroupId, Group.Folder.Have(FolderOps(c.GroupId).Select(o => o.Id))))
            .ToList();
        if (!isOwn)
            _foldersChecked.Add(peer);
        _loop.Launch(() => RunSessionSetup(session, peer, isOwn, shared, haves));
        DropSessionOpened(session);
        // Only Internet sessions get an idle watcher.
        if (session.Path == SessionPath.Internet)
            _loop.Launch(() => WatchIdleAsync(peer, session));
        UpdateConnectedPeers();
        Revision++;
        Publish();
    }

    private void Unregister(SecureSession session)
    {
        // Returning when the session is not in _registered lets several close paths call this
        // safely.
        if (!_registered.Remove(session))
            return;
        var peer = session.RemoteId;
        // Send streams running over this session are cancelled and forgotten.
        foreach (var key in _sendStreams.Where(p => ReferenceEquals(p.Value.Item1, session)).Select(p => p.Key).ToList())
        {
            if (_sendStreams.Remove(key, out var stream))
                stream.Item2.Cancel();
        }
        if (_sessions.TryGetValue(peer, out var list))
            list.Remove(session);
        DropSessionClosed(session);
        _ownDeviceOf.Remove(session);
        _peerDeviceOf.Remove(session);
        // Losing the last session removes the peer and schedules a reconnect. Folder fetches
        // sourced from it are cleared and requested again.
        if (list == null || list.Count == 0)
        {
            _sessions.Remove(peer);
            ScheduleReconnect(peer);
            if (_isRunning)
                FlushFar(peer);
            foreach (var (sha, fetch) in _folderFetches.ToList())
            {
                if (fetch.From == peer)
                {
                    _folderFetches[sha] = fetch with { From = null };
                    RequestFolderFile(sha);
                }
            }
        }
        else if (session.Path == SessionPath.Internet && _isRunning)
        {
            // Another session to the peer is still open: file requests made on the closed Internet
            // session are forgotten, and PlaceFiles places the files again.
            foreach (var sha in _askedOn.Where(p => ReferenceEquals(p.Value, session)).Select(p => p.Key).ToList())
                _askedOn.Remove(sha);
            PlaceFiles(peer, false);
        }
        UpdateConnectedPeers();
        Revision++;
        Publish();
    }

    private void UpdateConnectedPeers()
    {
        ConnectedPeers = _sessions.Keys.ToHashSet();
        // A peer counts as an Internet peer only when every session to it goes over the Internet.
        // A peer with a nearby session as well is connected but not an Internet peer.
        InternetPeers = _sessions
            .Where(p => p.Value.Count > 0 && p.Value.All(s => s.Path == SessionPath.Internet))
            .Select(p => p.Key)
            .ToHashSet();
    }

    /// <summary>Sends everything queued for the session's peer: messages, read receipts, deletes and group copies.</summary>
    private async Task Flush(SecureSession session)
    {
        var peer = session.RemoteId;
        // Nothing is flushed to our own other devices.
        if (IsOwnDevice(session))
            return;
        // Ids of plain text messages, collected so their receipts can be watched after sending.
        var texts = new HashSet<string>();
        try
        {
            foreach (var m in _store.PendingOutgoing(peer))
            {
                if (m.File == null)
                    texts.Add(m.Id);
                else
                    Trace("offer out " + Short(m.File.Sha256));
                await session.SendAsync(Outgoing(m, null), default);
                // The file ring is cancelled only after the offer is sent.
                if (m.File != null)
                    CancelFileRing(peer, m.Id);
            }
            foreach (var id in _store.UnacknowledgedReads(peer))
            {
                await session.SendAsync(new SessionMessage.Ack(id, SessionMessage.AckState.Read, null), default);
                // Each read is marked right after its own send, so a failure part-way leaves the
                // rest for the next flush.
                _store.MarkReadAcknowledged(id, peer);
            }
            foreach (var id in _store.PendingDeletes(peer))
                await session.SendAsync(new SessionMessage.Delete(id, null), default);
            foreach (var item in _store.GroupOutbox(peer))
            {
                if (item.IsDelete)
                {
                    await session.SendAsync(new SessionMessage.Delete(item.Id, item.G), default);
                }
                else
                {
                    var message = _store.OutgoingGroupMessage(item.G, item.Id);
                    // Missing or deleted group messages are skipped. GroupCopySent records a
                    // delivery per peer.
                    if (message != null && !message.IsDeleted)
                    {
                        await session.SendAsync(Outgoing(message, item.G), default);
                        GroupCopySent(item.G, item.Id, peer);
                    }
                }
            }
            foreach (var (group, id) in _store.UnacknowledgedGroupReads(peer))
            {
                await session.SendAsync(new SessionMessage.Ack(id, SessionMessage.AckState.Read, group), default);
                _store.MarkGroupReadAcknowledged(group, id);
            }
        }
        catch (Exception e)
        {
            CoreLog.W(Tag, "Send to " + peer.Raw + " failed: " + e.Message);
            // Any send failure closes the session; its Closed handler then leads to Unregister and
            // a reconnect.
            session.Close();
        }
        // An id is added before its send, so the watch also covers texts sent before a failure.
        if (texts.Count > 0) _loop.Launch(() => WatchReceiptsAsync(session, peer, texts, Rules.NowMs()));
    }

    /// <summary>Asks the peer for the rest of every file it started sending us.</summary>
    private async Task ResumeIncomingFiles(SecureSession session)
    {
        var peer = session.RemoteId;
        // On an Internet session, a true result from PlaceFiles ends the resume here.
        if (session.Path == SessionPath.Internet && PlaceFiles(peer, true))
            return;
        List<FileAttachment> files;
        try
        {
            files = _store.IncomingFiles(peer);
        }
        catch
        {
            return;
        }
        foreach (var file in files)
        {
            // Empty files and files already complete are skipped.
            if (file.Size == 0 || Content.HasFile(file.Sha256))
                continue;
            _incomingSizes[file.Sha256] = file.Size;
            _chunkSources[file.Sha256] = peer;
            // Task.Run takes the chunk count off the loop; the request then resumes from that
            // chunk.
            var fromChunk = await Task.Run(() => Content.ReceivedChunks(file.Sha256));
            Trace($"FILE_REQ out {Short(file.Sha256)} from chunk {fromChunk} (resume)");
            // The session is recorded so that Unregister can forget this request if the session
            // closes.
            _askedOn[file.Sha256] = session;
            _askedAt[file.Sha256] = Rules.NowMs();
            try
            {
                await session.SendAsync(new SessionMessage.FileRequest(file.Sha256, fromChunk), default);
            }
            catch
            {
                // A failed send stops the requests for all remaining files.
                return;
            }
        }
    }

    /// <summary>
    /// Length is counted in Unicode scalar values, not UTF-16 chars, so one emoji counts once. An
    /// empty body is rejected.
    /// </summary>
    private static bool ValidText(SessionMessage.Text m) =>
        SessionMessage.IsValidMessageId(m.Id)
        && SessionMessage.IsValidTimestamp(m.Ts)
        && m.Body.Length > 0
        && m.Body.EnumerateRunes().Count() <= SessionMessage.MaxTextLength;

    private void EnsureConversation(SecureSession session, bool isNew)
    {
        if (IsOwnDevice(session))
            return;
        var peer = session.RemoteId;
        var conversation = _store.Conversation(peer);
        if (isNew || conversation == null)
        {
            // This order prefers learned and nearby names over the stored name, the reverse of
            // DisplayNameOf.
            var name = _knownNames.GetValueOrDefault(peer)
                ?? _nearbyNames.GetValueOrDefault(peer)
                ?? conversation?.Name
                ?? peer.Display;
            // The request flag is computed only for a new conversation; an existing one passes
            // false.
            _store.UpsertConversation(peer, name, session.RemotePublicKey,
                conversation == null && DirectChat.FirstIsRequest(DirectChat.Kind.Text, SharesGroup(peer), false));
        }
        // The snapshot is taken before the upsert, so a conversation awaiting accept or declined
        // is accepted once a session to the peer is set up.
        if (conversation != null && (conversation.IsAwaitingAccept || conversation.IsDeclined))
            _store.AcceptConversation(peer);
    }

    private bool SharesGroup(SoltetorId peer)
    {
        var me = _identity;
        // Same membership test as NeedsFolderCheck, without the _foldersChecked condition.
        return me != null
            && Groups.Values.Any(c => c.Latest.Member(peer) != null && c.Latest.Member(me.Id) != null);
    }

    /// <summary>Whether the data drive keeps at least 500 MB free after a file of this size.</summary>
    private bool HasRoom(long size)
    {
        try
        {
            // With 10,000,000,000 bytes free, the limit is 9,500,000,000, so a 9,600,000,000-byte
            // file is refused. If the drive cannot be read, the answer is true.
            return size < new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dataDir))!).AvailableFreeSpace - 500_000_000;
        }
        catch
        {
            return true;
        }
    }
}
