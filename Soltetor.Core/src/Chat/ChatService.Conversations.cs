using System.Text.Json;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;
using static Soltetor.Core.Session.SessionMessage;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    // ---------- Content from the peer: a file arriving ----------

    async Task OfferReceived(FileOffer offer, SecureSession session)
    {
        // A file that is already here needs no transfer.
        bool stored = await Task.Run(() => Content.HasFile(offer.Sha256)
            || (offer.Size == 0 && Content.StoreEmpty(offer.Sha256)));
        Trace($"offer in {Short(offer.Sha256)} {offer.Size / 1024} KB");
        // Covers both a file already in the store and a zero-byte file, which is stored without
        // any chunks.
        if (stored)
        {
            await FileComplete(offer.Sha256, session);
            return;
        }
        // Nothing is recorded for a file there is no room for, so no request goes out.
        if (!HasRoom(offer.Size)) { CoreLog.W(Tag, $"Not enough free space for a {offer.Size} byte file"); return; }

        _incomingSizes[offer.Sha256] = offer.Size;
        // Over the internet, a file that was asked for recently, or is already being asked for
        // elsewhere, is not asked for again.
        if (session.Path == SessionPath.Internet)
        {
            // Returning here leaves no chunk source for this session, so chunks it sends anyway
            // are ignored.
            if (AskedRecently(offer.Sha256)) return;
            if (PlaceFiles(session.RemoteId, false) && _askedOn.ContainsKey(offer.Sha256)) return;
        }
        _chunkSources[offer.Sha256] = session.RemoteId;

        // How much of this file is already here, so the progress starts from there.
        int have = await Task.Run(() => Content.ReceivedChunks(offer.Sha256));
        // Progress starts from the chunks already stored, counted as 64000 bytes each: 10 chunks
        // of a 1,280,000-byte file start the row at 0.5. Math.Max keeps a zero size from dividing
        // by zero.
        SetTransfer(TransferKey(session.RemoteId, offer.Sha256),
            (float)((double)have * ContentStore.ChunkSize / Math.Max(1L, offer.Size)));

        // TryAdd keeps the first start time across repeated requests, so the logged rate covers
        // the whole receive.
        _receiveStarted.TryAdd(offer.Sha256, Rules.NowMs());
        _askedOn[offer.Sha256] = session;
        _askedAt[offer.Sha256] = Rules.NowMs();
        Trace($"FILE_REQ out {Short(offer.Sha256)} from chunk {have}");
        try { await session.SendAsync(new FileRequest(offer.Sha256, have)); } catch { }
    }

    async Task ChunkReceived(FileChunk chunk, SecureSession session)
    {
        // A chunk is taken only if this exact device was asked for this exact file.
        var from = session.RemoteId;
        // Chunks from any other device, or for a file nobody asked for, are dropped. This also
        // covers the internet offers that returned before a source was recorded.
        if (!_chunkSources.TryGetValue(chunk.Sha256, out var asked) || asked != from)
            return;

        if (!_lastChunkAt.ContainsKey(chunk.Sha256)) Trace($"first chunk in {Short(chunk.Sha256)} (#{chunk.Index})");
        _lastChunkAt[chunk.Sha256] = Rules.NowMs();
        long size;
        if (_incomingSizes.TryGetValue(chunk.Sha256, out var known)) size = known;
        else
        {
            // No size from an offer: take it from the attachment.
            var f = _store.IncomingFiles(from).FirstOrDefault(f => f.Sha256 == chunk.Sha256);
            if (f == null) return;
            size = f.Size;
        }
        // The size is kept, so later chunks of the same file skip the attachment lookup.
        _incomingSizes[chunk.Sha256] = size;

        string key = TransferKey(from, chunk.Sha256);
        ContentStore.AppendResult result;
        try { result = await Task.Run(() => Content.Append(chunk.Sha256, chunk.Index, chunk.Data, size)); }
        catch (Exception ex) { CoreLog.E(Tag, "Couldn't store chunk", ex); return; }

        switch (result)
        {
            case ContentStore.AppendResult.Appended a:
            {
                // Progress is rounded down to steps of 1/200, so the row and Publish only change
                // every half percent: 333,000 of 1,000,000 bytes shows 0.33.
                float f = (float)(Math.Floor(a.Bytes / (double)size * 200) / 200);
                // Publishing only when the rounded value moves keeps every small chunk from
                // redrawing the list.
                if (!_transfers.TryGetValue(key, out var shown) || shown != f)
                {
                    SetTransfer(key, f);
                    Publish();
                }
                break;
            }
            case ContentStore.AppendResult.Complete done:
                if (done.Valid)
                {
                    await FileComplete(chunk.Sha256, session);
                    Reload();
                }
                else
                {
                    SetTransfer(key, null);
                    // Ask once from the start, and give up after that rather than looping forever.
                    if (_retriedFiles.Add(chunk.Sha256))
                    {
                        CoreLog.E(Tag, $"File {chunk.Sha256} failed its check; asking again");
                        // Asking from chunk 0 starts the file over rather than resuming from the
                        // bad data.
                        try { await session.SendAsync(new FileRequest(chunk.Sha256, 0)); } catch { }
                    }
                    else CoreLog.E(Tag, $"File {chunk.Sha256} failed its check twice; giving up");
                }
                break;
        }
    }

    async Task FileComplete(string sha256, SecureSession session)
    {
        var peer = session.RemoteId;
        ClearFileRing(peer);
        SetTransfer(TransferKey(peer, sha256), null);
        // Read before the entry is removed on the next line, which the rate log needs.
        long received = _incomingSizes.GetValueOrDefault(sha256);
        _incomingSizes.Remove(sha256);
        _chunkSources.Remove(sha256);
        _lastChunkAt.Remove(sha256);
        ForgetAsked(sha256);

        if (_receiveStarted.Remove(sha256, out var t0))
        {
            if (received > 0)
            {
                // A floor of 1 ms keeps a same-moment completion from dividing by zero.
                double secs = Math.Max(0.001, (Rules.NowMs() - t0) / 1000.0);
                CoreLog.I(Tag, $"Received {Short(sha256)}: {received / 1024} KB in {secs:0.0} s, {received / 1024 / secs:0} KB/s ({session.Path.ToString().ToLowerInvariant()})");
            }
        }
        Trace($"complete {Short(sha256)}");
        if (_folderFetches.Remove(sha256, out var fetch) && !fetch.Chat)
            Try(() => _store.MarkFolderFileHere(fetch.G, sha256), "folder here");
        // Only files from other people mark the authors' messages delivered.
        if (!IsOwnDevice(session))
            DeliveredToAuthors(sha256, peer);
        try
        {
            // FileDone goes to every sender, own devices included, before the early return below.
            await session.SendAsync(new FileDone(sha256));
            // Attachments from our own devices are the same person — nobody to acknowledge.
            if (IsOwnDevice(session)) return;
            // The message is complete now, so the author can show it received.
            foreach (string id in _store.IncomingFileMessageIds(sha256, peer))
                await session.SendAsync(new Ack(id, AckState.Delivered));
            foreach (var (groupId, msgId) in _store.IncomingGroupFileMessages(sha256, peer))
                await session.SendAsync(new Ack(msgId, AckState.Delivered, groupId));
        }
        catch { }
    }

    void StartSending(string sha256, int fromChunk, SecureSession session)
    {
        // A file that belongs to nothing shared with this peer is not sent at all.
        if (SharedFileSize(sha256, session.RemoteId) is not { } fileSize) return; // no message, group, folder or group photo holds the file

        if (!Content.HasFile(sha256))
        {
            // Nothing here to send: tell the asker, so it stops waiting instead of
            // timing out on every attempt.
            Fire(session, new FileUnavailable(sha256));
            return;
        }

        string key = TransferKey(session.RemoteId, sha256);
        // Asking again for a file already being sent restarts the send rather than queueing a
        // second one, which would double the bytes.
        if (_sendStreams.Remove(key, out var previous)) previous.Item2.Cancel();
        var cancel = new CancellationTokenSource();
        _sendStreams[key] = (session, cancel);

        _loop.Launch(async () =>
        {
            try
            {
                // The chunks are read from the store one at a time as they are sent.
                Trace($"stream {Short(sha256)} start at chunk {fromChunk}{(session.Path == SessionPath.Internet ? " (internet)" : "")}");
                await FileTransfer.SendFileChunksAsync(
                    sha256, fileSize, fromChunk, session,
                    s => Content.Reader(s),
                    bytes =>
                    {
                        // The rows show how far the send has gone.
                        _loop.Run(() =>
                        {
                            // Only the stream that is still registered under this key, with this
                            // same cancellation source, may move the row. A send that was replaced
                            // or cancelled cannot overwrite the progress of the one after it.
                            if (_sendStreams.TryGetValue(key, out var entry) && entry.Item2 == cancel)
                            {
                                // Capped at 0.999, so the send progress alone never shows the file
                                // as finished.
                                SetTransfer(key, Math.Min((float)bytes / Math.Max(1L, fileSize), 0.999f));
                                Publish();
                            }
                        });
                    }, cancel.Token);
                Trace($"stream {Short(sha256)} all chunks handed to the channel");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CoreLog.W(Tag, $"Sending {sha256} stopped: {ex.Message}");
            }
            catch (OperationCanceledException) { }
        });
    }

    // The size of a file shared with this peer through a message, a group, a folder or a group
    // photo; null where nothing shared with them holds it, or the store can't be read.
    long? SharedFileSize(string sha256, SoltetorId peer)
    {
        try
        {
            return _store.OutgoingFileSize(sha256, peer)
                ?? _store.GroupFileSize(sha256, GroupsWith(peer))
                ?? FolderFileSize(sha256, GroupsWith(peer))
                ?? GroupPhotoSize(sha256, GroupsWith(peer));
        }
        catch { return null; }
    }

    /// <summary>A file sent out until its receiver says it is done, and the sessions it went out on.</summary>
    sealed record OutgoingFile(string Id, HashSet<SecureSession> Active);

    // Read off the send streams, which last from the first chunk until the receiver's FileDone.
    Dictionary<string, OutgoingFile> _outgoing => _sendStreams
        .GroupBy(p => p.Key[(p.Key.IndexOf('/') + 1)..])
        .ToDictionary(g => g.Key, g => new OutgoingFile(g.Key, g.Select(p => p.Value.session).ToHashSet()));

    IEnumerable<SoltetorId> PendingRecipientsOf(string sha256) =>
        _outgoing.TryGetValue(sha256, out var file) ? file.Active.Select(s => s.RemoteId) : [];

    // Asked on a session still open, with the ask or its last chunk inside the answer timeout.
    bool AskedRecently(string sha256) =>
        _askedOn.TryGetValue(sha256, out var session) && !session.IsClosed
        && Rules.NowMs() - Math.Max(_askedAt.GetValueOrDefault(sha256), _lastChunkAt.GetValueOrDefault(sha256))
            < Rules.ChunkAnswerTimeoutMs;

    void ForgetAsked(string sha256)
    {
        _askedOn.Remove(sha256);
        _askedAt.Remove(sha256);
    }

    /// <summary>
    /// With more than one internet session open to a person, the files still coming from them and
    /// not asked for lately are spread over those sessions, each on the one with the fewest asks.
    /// True when that was done, so the caller asks for nothing itself.
    /// </summary>
    bool PlaceFiles(SoltetorId peer, bool resume)
    {
        var open = _sessions.GetValueOrDefault(peer)?.Where(s => s.Path == SessionPath.Internet && !s.IsClosed).ToList();
        if (open is not { Count: > 1 }) return false;
        List<FileAttachment> files;
        try { files = _store.IncomingFiles(peer); } catch { return false; }
        foreach (var file in files.Where(f => f.Size > 0 && !Content.HasFile(f.Sha256) && !AskedRecently(f.Sha256)))
        {
            var session = open.MinBy(s => _askedOn.Values.Count(a => ReferenceEquals(a, s)))!;
            _incomingSizes[file.Sha256] = file.Size;
            _chunkSources[file.Sha256] = peer;
            _askedOn[file.Sha256] = session;
            _askedAt[file.Sha256] = Rules.NowMs();
            Trace($"FILE_REQ out {Short(file.Sha256)} placed{(resume ? " (resume)" : "")}");
            _loop.Launch(() => RequestFolderChunksAsync(session, peer, file.Sha256, file.Size));
        }
        return true;
    }

    void MarkRead(string conversation)
    {
        // A failed store update is logged, and the read state is still flushed below.
        Try(() => _store.MarkIncomingRead(conversation), "Couldn't mark read");
        Reload();
        DeleteRead(conversation);
        if (MessageStore.GroupIdOf(conversation) is { } groupId)
        {
            foreach (var member in GroupRecipients(groupId))
                if (_sessions.TryGetValue(member, out var sessions) && sessions.Count > 0)
                {
                    // Only the newest device needs to know where the reader has got to.
                    var s = sessions[^1];
                    _loop.Launch(() => Flush(s));
                }
                else
                    FlushFar(member);
        }
        else if (SoltetorId.Parse(conversation) is { } peer)
        {
            if (_sessions.TryGetValue(peer, out var sessions) && sessions.Count > 0)
            {
                var s = sessions[^1];
                _loop.Launch(() => Flush(s));
            }
            else
            {
                // Without a session, the read state goes the far way.
                FlushFar(peer);
            }
        }
    }

    /// <summary>
    /// Raised after a conversation whose messages arrived while the chat was open has been read.
    /// </summary>
    public event Action<string>? ReadNewMessages;

    void ReadOnArrival(string conversation)
    {
        MarkRead(conversation);
        ReadNewMessages?.Invoke(conversation);
    }

    /// <summary>
    /// Call when a conversation becomes visible while the chat is open. Always flushes, even if
    /// nothing is unread.
    /// </summary>
    public void MarkAllRead(string conversation) => _loop.Run(() => MarkRead(conversation));

    public void SetArchived(string conversation, bool archived) => _loop.Run(() =>
    {
        Try(() => _store.SetArchived(conversation, archived), "archive");
        Reload();
    });

    public void DeleteChat(string conversation) => _loop.Run(() =>
    {
        var files = new List<string>();
        // The file list is read before the conversation is deleted, so each file can then be
        // checked for other uses.
        Try(() => { files = _store.ConversationFiles(conversation); _store.DeleteConversation(conversation); }, "delete chat");
        foreach (var sha in files) RemoveIfUnused(sha);
        Reload();
    });

    /// <summary>
    /// Empty a conversation without deleting it. Any file sends still in progress for its files
    /// are cancelled too, and their progress rows removed.
    /// </summary>
    public void ClearConversation(string conversation) => _loop.Run(() =>
    {
        var files = new List<string>();
        // Clearing returns the files the conversation held, which are then checked one by one.
        Try(() => files = _store.ClearConversation(conversation), "clear chat");
        foreach (var sha in files)
        {
            // Sends are keyed by recipient device and file, not conversation, so the files this
            // conversation held have to be matched by identifier — and their progress rows go too.
            foreach (var key in _sendStreams.Keys.Where(k => k.EndsWith("/" + sha, StringComparison.Ordinal)).ToList())
                if (_sendStreams.Remove(key, out var entry)) entry.Item2.Cancel();
            foreach (var key in _transfers.Keys.Where(k => k.EndsWith("/" + sha, StringComparison.Ordinal)).ToList())
                _transfers.Remove(key);
            // The file is only removed once no other message uses it.
            RemoveIfUnused(sha);
        }
        Reload();
    });

    /// <summary>
    /// The reader may remove a contact. The chat history goes with it, and anything kept for that
    /// person alone goes too.
    /// </summary>
    public void RemoveContact(SoltetorId peer)
    {
        _loop.Run(() =>
        {
            // Leave any folder-sharing group that person started first.
            if (_identity is { } mine)
            {
                // Versions[0].By is whoever made the group's first version. Only folder shares
                // that person started, and that still list us as a member, are left.
                foreach (var chain in Groups.Values.Where(c => c.Latest.IsFolderShare && c.Versions[0].By == peer.Raw
                             && c.Latest.Member(mine.Id) != null).ToList())
                {
                    var leaving = chain.Leaving(mine);
                    if (leaving != null) ApplyOwnGroupChange(leaving);
                }
            }

            var files = new List<string>();
            string? photo = null;
            Try(() => { files = _store.ConversationFiles(peer.Raw); photo = _store.RemoveContact(peer); },
                "remove contact");
            _knownNames.Remove(peer);
            _pendingControl.Remove(peer);
            _owedAccepts.Remove(peer);
            // Pins owed to this person are keyed with them first, and they all go.
            foreach (var key in _owedPins.Keys.Where(k => k.Item1 == peer).ToList()) _owedPins.Remove(key);
            foreach (var sha in files) RemoveIfUnused(sha);
            Reload();
            // A photo still used by another contact is kept.
            if (photo != null && !ContactPhotos.Values.Contains(photo)) RemoveIfUnused(photo);
        });
    }

    /// <summary>
    /// Turns a request into a conversation and tells the other party.
    /// </summary>
    public void AcceptRequest(SoltetorId peer) => _loop.Run(() =>
    {
        Try(() => _store.AcceptConversation(peer), "accept");
        Reload();
        SendControl(ChatAccept.Instance, peer);
    });

    /// <summary>
    /// Whether the reader would be offered a direct chat with this person, given the conversation
    /// there is with them, whether they are blocked and whether they have left.
    /// </summary>
    public bool CanChat(SoltetorId peer)
        => DirectChat.Allowed(Summary(peer), IsBlocked(peer), HasLeft(peer));

    ConversationSummary? Summary(SoltetorId peer)
        => Conversations.Concat(Archived).Concat(Requests).Concat(SentRequests).Concat(HiddenRequests)
            .FirstOrDefault(c => c.PeerId == peer.Raw);

    /// <summary>
    /// Whether a request to chat with this person is already waiting for them to answer — the
    /// platform turns the button it would otherwise offer into "request sent" instead.
    /// </summary>
    public bool HasSentRequest(SoltetorId peer) => SentRequests.Any(c => c.PeerId == peer.Raw);

    /// <summary>
    /// Sends a request to chat with someone, with the name and key the target carries.
    /// </summary>
    public void SendChatRequest(ChatTarget target) => _loop.Run(() =>
    {
        if (target.PeerId is not { } peer || HasLeft(peer) || IsBlocked(peer)) return;

        // Stored before it is sent, so it is still there to be shown if the other party is not
        // reachable right now.
        Try(() => _store.MarkRequested(peer, target.Name, target.PublicKey), "request");
        Reload();
        SendControl(new ChatRequest(Rules.NowMs()), peer);
    });

    /// <summary>
    /// Starts connecting to this person.
    /// </summary>
    public void Reach(SoltetorId peer) => _loop.Run(() => Connect(peer));

    /// <summary>
    /// A request or an answer to one, to the other person: over a session if there is one,
    /// otherwise kept until one is made and sent the far way too.
    /// </summary>
    void SendControl(SessionMessage message, SoltetorId peer)
    {
        // The newest session to this peer that is not one of our own devices.
        var session = _sessions.TryGetValue(peer, out var sessions)
            ? sessions.LastOrDefault(s => !IsOwnDevice(s)) : null;
        if (session != null)
        {
            Fire(session, message);
        }
        else
        {
            Connect(peer);
            // Only requests and their answers are kept until a session exists. A newer one for the
            // same peer replaces the older.
            if (message is ChatRequest or ChatAccept or ChatDecline)
                _pendingControl[peer] = message;
            // An accept counts as owed until the far send completes, which removes it again.
            if (message is ChatAccept)
                _owedAccepts.Add(peer);

            // A fresh ask or answer goes out even when an earlier one went to them within the
            // window in which SendFar skips a repeat.
            _farSent.Remove(peer.Raw + " " + (message is ChatRequest ? "request" : message is ChatDecline ? "decline" : FarKey(message)));
            // An accept stays owed until the far send has gone.
            Action? afterSent = message is ChatAccept ? () => { _owedAccepts.Remove(peer); } : null;
            if (message is ChatRequest)
                SendFar(message, peer, null, false, "request", null);
            else if (message is ChatDecline)
                SendFar(message, peer, false, false, "decline", null);
            else
                SendFar(message, peer, null, false, null, afterSent);
        }
    }

    /// <summary>
    /// Something said about a request: best understood with the conversation beside it, which
    /// is what decides whether the request is new, already answered or already turned down.
    /// </summary>
    void HandleChatRequest(SessionMessage message, SoltetorId peer, byte[] key)
    {
        var existing = _store.Conversation(peer);
        string name = existing?.Name ?? _knownNames.GetValueOrDefault(peer)
            ?? _nearbyNames.GetValueOrDefault(peer) ?? peer.Display;

        switch (message)
        {
            case ChatRequest:
                // They asked while a conversation with them already exists: it is accepted
                // straight away instead of becoming a new request.
                if (existing is { IsRequest: false, IsHiddenRequest: false })
                {
                    _store.AcceptConversation(peer);
                    SendControl(ChatAccept.Instance, peer);
                    // Our own request started this conversation: the other party is opening
                    // it, so the chat is handed over the same way as in the became-mutual
                    // case.
                    if (existing.IsAwaitingAccept)
                        RequestAccepted?.Invoke(ChatTarget.Person(peer, name, key));
                    break;
                }
                // The final true stores it as a request.
                _store.UpsertConversation(peer, name, key, true);
                // Left as a request, waiting for the reader to answer.
                break;

            // An accept is ignored unless we are waiting for one or had been declined.
            case ChatAccept when (existing is { IsAwaitingAccept: true } or { IsDeclined: true }):
                _store.AcceptConversation(peer);
                if (!_inFront)
                    Notify?.Invoke(new Alert(name, "Accepted your chat request", peer.Raw));
                RequestAccepted?.Invoke(ChatTarget.Person(peer, name, key));
                break;

            // A decline is taken only for a request of ours that is waiting or was already
            // declined.
            case ChatDecline d when (existing is { IsAwaitingAccept: true } or { IsDeclined: true }):
                // Recorded as a no rather than removed.
                _store.MarkDeclined(peer, d.Ts);
                break;
        }
    }

    /// <summary>
    /// The reader has a request in front of them and chose to leave it for later: the request is
    /// hidden, and the person who asked is told no.
    /// </summary>
    public void NotNow(ConversationSummary request) => _loop.Run(() =>
    {
        if (SoltetorId.Parse(request.PeerId) is not { } peer) return;
        Try(() => _store.HideRequest(peer), "not now");
        Reload();
        SendControl(new ChatDecline(Rules.NowMs()), peer);
    });

    /// <summary>
    /// A request the reader has in front of them and says no to: the same notice as declining, and
    /// the person goes to the blocked list too, so they cannot just ask again through their own
    /// search. Moving them back out is the reader's decision, there.
    /// </summary>
    public void BlockRequest(ConversationSummary request) => _loop.Run(() =>
    {
        if (SoltetorId.Parse(request.PeerId) is not { } peer) return;
        // The decline goes out before the person is blocked and their conversation deleted.
        SendControl(new ChatDecline(Rules.NowMs()), peer);
        Block(peer, request.Name);
        Try(() => _store.DeleteConversation(peer.Raw), "block request");
        Reload();
    });

    /// <summary>Declining is asking for no further requests — the same as a block.</summary>
    public void Decline(ConversationSummary request) => BlockRequest(request);

    /// <summary>
    /// Asks again a person who has not answered the reader's request, or who declined it: the
    /// request is marked as sent again and a fresh one goes to them.
    /// </summary>
    public void AskAgain(SoltetorId peer) => _loop.Run(() =>
    {
        // Only a request of ours that is unanswered or declined can be asked again, and never to
        // someone blocked or gone.
        if (HasLeft(peer) || IsBlocked(peer) || _store.Conversation(peer) is not { } existing
            || !(existing.IsAwaitingAccept || existing.IsDeclined)) return;

        // Put back to awaiting in case it was a decline. Keeping its details means the request
        // shows right away.
        Try(() => _store.MarkRequested(peer, existing.Name, existing.PublicKey), "ask again");
        Reload();
        SendControl(new ChatRequest(Rules.NowMs()), peer);
    });

    /// <summary>
    /// Writes a step of making a connection into the log, under "SoltetorTrace".
    /// </summary>
    public static void Trace(string step) => CoreLog.I("SoltetorTrace", step);

    /// <summary>
    /// Hashes shorter than 8 characters are returned whole, so the slice cannot go out of range.
    /// </summary>
    internal static string Short(string sha256) => sha256.Length < 8 ? sha256 : sha256[..8];

    /// <summary>
    /// Asks the internet side to prepare a connection towards a person before it is needed.
    /// Runs on the loop, where the connector, the sessions and the contacts are used.
    /// </summary>
    public void WarmUp(ChatTarget target, WarmUp.Reason reason) => _loop.Run(() =>
    {
        if (target.PeerId is not { } peer || _internet is not { } connector) return;

        var conditions = new WarmUp.Conditions
        {
            IsGroup = target.GroupId != null,
            HasSession = _sessions.TryGetValue(peer, out var sessions) && sessions.Count > 0,
            Connecting = _connecting.Contains(peer) || connector.IsConnecting(peer),
            OnThisNetwork = AddressLookup(peer) != null,
            ServerConnected = ServerConnected,
            KnowsKey = PeerKey(peer) != null,
            IsContact = MayConnectOverInternet(peer),
            FailedRecently = connector.FailedRecently(peer),
        };
        if (!Soltetor.Core.Internet.WarmUp.ShouldStart(conditions))
        {
            // On this network, with no session yet and not a group: connect locally instead.
            if (conditions.OnThisNetwork && !conditions.HasSession && !conditions.IsGroup) Connect(peer);
            return;
        }

        connector.WarmUp(peer, reason);
    });

    /// <summary>
    /// Records when the chat moved away from a conversation.
    /// </summary>
    void ChatLeft(string? conversation)
    {
        if (conversation != null)
            _chatLeftAt[conversation] = Rules.NowMs();
    }

    bool ClosesForIdle(SecureSession session, bool busy)
    {
        string conversation = session.RemoteId.Raw;
        // The conversation counts as open only while the chat is in front and showing this peer.
        bool open = _inFront && _active == conversation;
        TimeSpan? leftAgo =
            _chatLeftAt.TryGetValue(conversation, out var left)
            ? TimeSpan.FromMilliseconds(Rules.NowMs() - left) : null;
        return Soltetor.Core.Internet.WarmUp.ShouldCloseIdle(session.Idle, busy, open, leftAgo);
    }

    public int InternetSessionCount(SoltetorId peer)
        => _sessions.TryGetValue(peer, out var sessions)
            ? sessions.Count(s => !s.IsClosed && s.Path == SessionPath.Internet)
            : 0;

    List<SecureSession> InternetSessionsWith(SoltetorId peer)
    {
        if (!_sessions.TryGetValue(peer, out var all))
            return [];
        // Sessions to our own devices and closed ones are never included.
        var open = all.Where(s => !s.IsClosed && !IsOwnDevice(s)).ToList();
        // Only while there is no local session are the open sessions the internet ones to use.
        if (!open.Any(s => s.Path != SessionPath.Internet))
            return open;
        return [];
    }
}
