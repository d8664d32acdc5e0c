using System.Collections.Generic;
using System.Linq;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Soltetor's chat engine: everything about people talking to people.
/// </summary>
public sealed partial class ChatService : IDisposable
{
    /// <summary>Sends a text message of our own.</summary>
    public void Send(string text, ChatTarget target, StoredMessage? replyTo = null)
    {
        string trimmed = text.Trim();
        // Rejects blank or whitespace-only text, and text over 4096 runes. Counting runes means an
        // emoji made of a surrogate pair counts once, so the limit can't be reached early by such
        // characters.
        if (trimmed.Length == 0 || trimmed.EnumerateRunes().Count() > SessionMessage.MaxTextLength) return;
        _loop.Run(() =>
        {
            // The link preview is sent once, with the message.
            var url = LinkPreviewsEnabled ? LinkPreviewFetcher.FirstLink(trimmed) : null;
            LinkPreview? preview = null;
            // Only a preview that has already finished loading is sent. The send never waits on a
            // slow site, so a message typed quickly goes out without one.
            if (url != null && _previews.TryGetValue(url, out var loaded) && loaded.IsCompleted)
                preview = loaded.Result;
            // The quote of the message we're replying to travels with the
            // message itself.
            var reply = replyTo != null ? QuoteOf(replyTo) : null;
            Save(target, Guid.NewGuid().ToString(), trimmed, null, reply, preview: preview);
        });
    }

    // "Send link previews" makes the sender read the page and send it with the
    // message.
    public bool LinkPreviewsEnabled { get; private set; }

    public void UseLinkPreviews(bool on)
    {
        _loop.Run(() =>
        {
            LinkPreviewsEnabled = on;
            _settings.Set("linkPreviews", on);
            Publish();
        });
    }

    // Reads the preview a moment after the user stops typing, so a message
    // stays fast even when the link's site doesn't.
    public void PrepareLinkPreview(string draft)
    {
        _loop.Run(() =>
        {
            if (!LinkPreviewsEnabled || LinkPreviewFetcher.FirstLink(draft) is not { } url) return;
            // Each keystroke bumps the turn. Only the last draft, still current after 1500 ms of
            // quiet, starts a fetch; earlier delayed callbacks see a newer turn and do nothing.
            int turn = ++_previewTurn;
            Task.Delay(1500).ContinueWith(_ => _loop.Run(() =>
            {
                // Checked again on the loop because the user may have turned previews off during
                // the delay.
                if (turn == _previewTurn && LinkPreviewsEnabled) PreviewTask(url);
            }));
        });
    }

    private Task<LinkPreview?> PreviewTask(string url)
    {
        // One fetch per URL: a second call for the same link returns the task already running or
        // done.
        if (_previews.TryGetValue(url, out var existing)) return existing;
        // Keeps the cache bounded. Once it holds more than 50 links it is emptied whole rather
        // than trimmed, and any fetch still in flight is simply forgotten.
        if (_previews.Count > 50) _previews.Clear();
        return _previews[url] = Task.Run(() => LinkPreviewFetcher.PreviewAsync(url));
    }

    // The quote a reply travels with. Deleted messages and events aren't quoted.
    private Quote? QuoteOf(StoredMessage m)
    {
        if (m.IsDeleted || m.IsEvent || _identity is not { } identity) return null;
        // For a message of ours the quote names our own id. For an incoming one it names the
        // author, falling back to the conversation's peer id when there is no author (a one-to-one
        // chat).
        string author = m.IsOutgoing ? identity.Id.Raw : m.Author ?? m.PeerId;
        return new Quote(m.Id, author, Quote.Preview(m.Text, m.File));
    }

    /// <summary>
    /// Sends the same messages to several conversations at once. Each copy
    /// is its own message, with its own place in each history and its own
    /// delivery: a forward is never one message shared between people.
    /// </summary>
    public void Forward(IReadOnlyList<StoredMessage> messages, IReadOnlyList<ChatTarget> targets)
    {
        _loop.Run(() =>
        {
            // In the order they were sent in, so a group forwarded whole lands
            // the way it was read.
            foreach (ChatTarget target in targets) foreach (StoredMessage m in messages.OrderBy(x => x.Timestamp))
            {
                // Deleted messages and events are skipped, so forwarding a selection that holds
                // them sends only the rest.
                if (m.IsDeleted || m.IsEvent) continue;
                if (m.File is { } file)
                {
                    // The bytes are here already - forwarding never asks for
                    // them again. Without the bytes the copy would come out
                    // empty on the other end.
                    if (Content.HasFile(file.Sha256))
                        Save(target, Guid.NewGuid().ToString(), file.Name, file with { Media = file.Media?.Forwarded }, forwarded: true);
                }
                else Save(target, Guid.NewGuid().ToString(), m.Text, null, reply: null, forwarded: true,
                    preview: m.Preview, attachment: m.Attachment);
            }
        });
    }

    /// <summary>Stars or unstars a message for us alone - nothing is said to anyone.</summary>
    public void SetStarred(StoredMessage message, bool starred)
    {
        _loop.Run(() =>
        {
            // Stored locally only; unlike pins, nothing is sent to the peer.
            Try(() => _store.SetStarred(message.PeerId, message.Id, starred), "Couldn't star");
            Reload();
        });
    }

    /// <summary>The starred messages, one conversation's or all of them.</summary>
    public IReadOnlyList<StoredMessage> Starred(string? conversation = null)
    {
        // Any store failure yields an empty list, so the UI shows no stars instead of an error.
        try { return _store.StarredMessages(conversation); }
        catch { return Array.Empty<StoredMessage>(); }
    }

    /// <summary>The messages a conversation has pinned, the newest first - ours and theirs.</summary>
    public IReadOnlyList<StoredMessage> Pinned(ChatTarget target)
    {
        try
        {
            var ids = _store.PinnedIds(target.Conversation);
            if (ids.Count == 0) return Array.Empty<StoredMessage>();
            // Deleted messages and events are left out, so a pin on one of them simply disappears
            // from the list.
            var messages = _store.Messages(target.Conversation).Where(m => !m.IsDeleted && !m.IsEvent).ToDictionary(m => m.Id);
            // Keeps the order of the pinned ids, newest first; ids whose message is gone are
            // dropped.
            return ids.Select(id => messages.GetValueOrDefault(id)).Where(m => m != null).Select(m => m!).ToList();
        }
        catch { return Array.Empty<StoredMessage>(); }
    }

    /// <summary>Pins or unpins a message for everyone - ours or theirs.</summary>
    public void SetPinned(StoredMessage message, bool pinned)
    {
        _loop.Run(() =>
        {
            if (message.IsDeleted || message.IsEvent || _identity is not { } identity) return;
            string? group = MessageStore.GroupIdOf(message.PeerId);
            // A group we're no longer a member of can't be pinned in, neither locally nor for
            // others.
            if (group != null && !IsMember(identity.Id, group)) return;
            // The local pin is saved and the list reloaded before anything goes out, so the UI
            // changes even when every recipient is offline.
            Try(() => _store.SetPinned(message.PeerId, message.Id, pinned, Rules.NowMs()), "Couldn't pin");
            Reload();
            List<SoltetorId> recipients = group != null ? GroupRecipients(group)
                : SoltetorId.Parse(message.PeerId) is { } p ? [p] : [];
            foreach (SoltetorId r in recipients) SendPin(new SessionMessage.Pin(message.Id, pinned, group), r);
        });
    }

    private void SendPin(SessionMessage.Pin pin, SoltetorId peer)
    {
        // Keyed by peer, message and group, so a newer pin or unpin of the same message replaces
        // one still owed.
        var key = (peer, pin.Id, pin.Group);
        SecureSession? session = _sessions.TryGetValue(peer, out var conns)
            ? conns.LastOrDefault(s => !IsOwnDevice(s)) : null;
        if (session != null)
        {
            // Sent live now, so any owed copy from earlier is outdated.
            _owedPins.Remove(key);
            Fire(session, pin);
            return;
        }
        _owedPins[key] = pin;
        Connect(peer);
        // The owed entry is cleared on far delivery only if it is still this same pin. A later
        // toggle that replaced it stays owed.
        SendFar(pin, peer, null, false, null, () => { if (_owedPins.TryGetValue(key, out var p) && p == pin) _owedPins.Remove(key); });
    }

    private void ReceivePin(SessionMessage.Pin m, SoltetorId peer)
    {
        string conversation;
        if (m.Group is { } gid)
        {
            // Group pins are accepted only where the group's rules let this peer pin.
            if (!AcceptsGroup(GroupRules.Kind.Pin, gid, peer)) return;
            conversation = MessageStore.GroupConversation(gid);
        }
        else
        {
            // A request stays a request until the user answers it. A pin
            // slipped in ahead of the offer must not reveal a contact either.
            ConversationSummary? contact = _store.Conversation(peer);
            if (contact is null || contact.IsRequest) return;
            conversation = peer.Raw;
        }
        // The time is stamped on arrival, not by the sender, so the newest-first order follows
        // when we learned of each pin.
        _store.SetPinned(conversation, m.Id, m.On, Rules.NowMs());
    }

    // Records that a group message's copy went out to one member, so every
    // delivery and read from it can be keyed to that member.
    private void GroupCopySent(string g, string id, SoltetorId member)
    {
        Try(() => _store.GroupMemberSent(g, id, member), "group sent");
        Reload();
    }

    /// <summary>Who has this message and when - opening an info panel reads only this.</summary>
    public IReadOnlyList<(string Member, MessageState State)> Receipts(StoredMessage message)
    {
        // Only our own group messages have per-member receipts; anything else returns empty.
        if (!message.IsOutgoing || MessageStore.GroupIdOf(message.PeerId) is not { } g)
            return Array.Empty<(string, MessageState)>();
        try { return _store.GroupReceipts(g, message.Id); }
        catch { return Array.Empty<(string, MessageState)>(); }
    }

    /// <summary>
    /// Sends a file to a conversation. The bytes are copied into content
    /// addressed storage before anything is saved, so the attachment never
    /// points at a path that won't survive a restart.
    /// </summary>
    public void SendFile(string path, ChatTarget target) => _loop.Launch(async () =>
    {
        FileAttachment file;
        try { file = await Task.Run(() => ImportFile(path)); }
        catch (Exception e) { CoreLog.E(Tag, "Couldn't send file", e); return; }
        Save(target, Guid.NewGuid().ToString(), file.Name, file);
    });

    /// <summary>One photo, clip or file to send: where it is, its name and type, and its media hints.</summary>
    public sealed record MediaItem(string Path, string Name, string Mime, MediaInfo? Media);

    /// <summary>
    /// Sends photos and clips, planned into albums by their types; every item
    /// goes to the same place.
    /// </summary>
    public void SendMedia(IReadOnlyList<MediaItem> items, ChatTarget target, IReadOnlyCollection<string>? deleteAfter = null)
    {
        // One album per item, by index; the plan is assumed to line up with items one-to-one.
        IReadOnlyList<Album> albums = PlanAlbums(items.Select(i => i.Mime).ToList());
        for (int i = 0; i < items.Count; i++)
            SendMediaItem(items[i], albums[i], target, i == items.Count - 1 ? deleteAfter : null);
    }

    /// <summary>How a set of files, by their types, falls into albums.</summary>
    public IReadOnlyList<Album> PlanAlbums(IReadOnlyList<string> mimes) => MediaRules.Albums(mimes, null);

    /// <summary>Sends one album item to one conversation.</summary>
    public void SendMediaItem(MediaItem item, Album album, ChatTarget target, IReadOnlyCollection<string>? deleteAfter = null) => _loop.Run(() => _loop.Launch(async () =>
    {
        FileAttachment file;
        var media = item.Media;
        try
        {
            file = await Task.Run(() =>
            {
                using FileStream f = File.OpenRead(item.Path);
                var (sha, size) = Content.Import(f);
                MediaInfo? info = media != null
                    ? media.With(Content.Stage(MediaRules.PosterKey(sha), media.Poster))
                    : null;
                // The album the item was planned into travels with it.
                if (album != null) info = (info ?? new MediaInfo()) with { Album = album };
                return new FileAttachment(sha, item.Name, size, item.Mime, Media: info);
            });
        }
        catch (Exception e) { CoreLog.E(Tag, "Couldn't send media", e); return; }
        finally { foreach (string done in deleteAfter ?? []) try { File.Delete(done); } catch { } }
        Save(target, Guid.NewGuid().ToString(), file.Name, file);
    }));

    /// <summary>Sends a recorded voice note: a tiny audio file, with its own flag.</summary>
    public void SendVoiceNote(string path, long durationMs, byte[] wave, ChatTarget target) => _loop.Launch(async () =>
    {
        // Notes shorter than one second, or whose wave can't form a voice note, are dropped
        // silently.
        if (durationMs < VoiceNotes.MinDuration || VoiceNote.Of(durationMs, wave) is not { } voice) return;
        FileAttachment file;
        try
        {
            file = await Task.Run(() =>
            {
                using FileStream f = File.OpenRead(path);
                (string sha, long size) = Content.Import(f);
                return new FileAttachment(sha, VoiceNotes.FileName(), size, "audio/mp4", voice);
            });
        }
        catch (Exception e) { CoreLog.E(Tag, "Couldn't add voice note", e); return; }
        Save(target, Guid.NewGuid().ToString(), file.Name, file);
    });

    private FileAttachment ImportFile(string path)
    {
        using FileStream f = File.OpenRead(path);
        (string sha, long size) = Content.Import(f);
        return new FileAttachment(sha, FileOffer.SanitizedName(Path.GetFileName(path)), size, MimeTypes.Of(path));
    }

    // Saves one outgoing message, to a conversation or a group, and pushes it.
    // For a group every member is delivered to.
    private void Save(ChatTarget target, string id, string text, FileAttachment? file,
                      Quote? reply = null, bool forwarded = false, LinkPreview? preview = null,
                      MessageAttachment? attachment = null)
    {
        long now = Rules.NowMs();
        if (target.GroupId is { } groupId)
        {
            // A group we can't send in stores nothing, so no half-sent copy appears.
            if (!CanSend(target)) return;
            List<SoltetorId> recipients = GroupRecipients(groupId);
            Try(() => _store.InsertOutgoingGroupMessage(id, groupId, text, now, file, recipients, reply,
                forwarded, preview, attachment), "Couldn't save message");
            Reload();
            foreach (SoltetorId recipient in recipients) Deliver(recipient);
            // Delivery is started for every member before the copies are watched for their
            // per-member receipts.
            WatchGroupCopies(groupId, id);
            return;
        }
        // A peer id that is missing, or a peer who left, gets nothing stored.
        if (target.PeerId is not { } peer || HasLeft(peer)) return;
        // Messaging someone who once left starts the conversation over.
        if (_gone.Remove(peer))
        {
            // Drops the record of far sends to this peer that aren't done, so the restarted
            // conversation sends them afresh. Keys are the peer id followed by a space.
            foreach (string key in _farSent
                .Where(f => !f.Value.Item2 && f.Key.StartsWith(peer.Raw + " ", StringComparison.Ordinal))
                .Select(f => f.Key).ToList()) _farSent.Remove(key);
        }
        Try(() =>
        {
            _store.UpsertConversation(peer, target.Name, target.PublicKey, request: false);
            // Sending to someone makes the chat a contact. A pending request from them is accepted
            // by our writing to them.
            _store.AcceptConversation(peer);
            _store.InsertOutgoing(id, peer, text, now, file, reply, forwarded, preview, attachment);
        }, "Couldn't save message");
        Reload();
        Deliver(peer);
    }

    /// <summary>Removes one of our messages from every device - theirs and our own - and marks it deleted here.</summary>
    public void DeleteForEveryone(StoredMessage message)
    {
        _loop.Run(() =>
        {
            // Only our own messages can be deleted for everyone.
            if (!message.IsOutgoing) return;
            if (MessageStore.GroupIdOf(message.PeerId) is { } g)
            {
                // Recipients are read before the delete so their transfers can still be stopped
                // and each be told.
                var recipients = _store.GroupMessageRecipients(g, message.Id);
                Try(() =>
                {
                    string? sha = _store.GroupDeleteForEveryone(g, message.Id, recipients);
                    if (sha != null) foreach (SoltetorId r in recipients) StopSending(sha, r);
                    // The file bytes are removed only when no other message still refers to them.
                    RemoveIfUnused(sha);
                }, "Couldn't delete");
                Reload();
                foreach (SoltetorId r in recipients) Deliver(r);
                return;
            }
            if (SoltetorId.Parse(message.PeerId) is not { } peer) return;
            Try(() =>
            {
                string? sha = _store.DeleteForEveryone(message.Id, peer);
                // Stops the outgoing stream as well as any pending file ring for that message.
                if (sha != null) { StopSending(sha, peer); CancelFileRing(peer, message.Id); }
                RemoveIfUnused(sha);
            }, "Couldn't delete");
            Reload();
            Deliver(peer);
        });
    }

    /// <summary>Hides a message from our own history only - nothing is sent to anyone.</summary>
    public void DeleteForMe(StoredMessage message)
    {
        _loop.Run(() =>
        {
            Try(() =>
            {
                string? sha = _store.DeleteForMe(message.Id, message.PeerId, message.IsOutgoing);
                if (sha != null && !message.IsOutgoing)
                {
                    // An incoming file's transfer is keyed by who sent it.
                    SoltetorId? peer = SoltetorId.Parse(message.Author ?? message.PeerId);
                    // Incoming transfers are keyed by the sender, not by the group conversation,
                    // hence the author first.
                    if (peer != null) _transfers.Remove(TransferKey(peer.Value, sha));
                }
                RemoveIfUnused(sha);
            }, "Couldn't delete");
            Reload();
        });
    }

    /// <summary>
    /// The file bytes for opening with the OS. The content store has no file
    /// extension and keeps its files read-only, so a copy under the real name
    /// goes to its own small folder; it's what a viewer can open.
    /// </summary>
    public string? OpenableFile(FileAttachment file)
    {
        string? stored = Content.File(file.Sha256);
        if (stored == null) return null;
        string folder = Path.Combine(OpenFolder(file.Sha256), "copy");
        Directory.CreateDirectory(folder);
        string? target = SafeNames.PathIn(folder, file.Name);
        if (target == null) return null;
        var source = new FileInfo(stored);
        var copy = new FileInfo(target);
        // The same size and modified time as the stored bytes means the copy is still good, so it
        // isn't copied again.
        if (copy.Exists && copy.Length == source.Length && copy.LastWriteTimeUtc == source.LastWriteTimeUtc)
            return target;
        try
        {
            // An earlier copy may have kept the store's read-only flag, which would make the
            // overwrite fail.
            if (copy.Exists) File.SetAttributes(target, FileAttributes.Normal);
            File.Copy(stored, target, overwrite: true);
            // The source's time is copied over so the check above finds the copy current next
            // time.
            File.SetLastWriteTimeUtc(target, source.LastWriteTimeUtc);
        }
        catch (Exception e)
        {
            CoreLog.E(Tag, "Couldn't make a copy for opening", e);
            // A failed copy that left an older file in place still returns that file, rather than
            // nothing.
            if (!File.Exists(target)) return null;
        }
        return target;
    }

    /// <summary>
    /// Exports a file a chat holds into Downloads, in Soltetor's own folder
    /// there. <paramref name="progress"/> is reported from the thread the copy
    /// runs on as a <c>0…1</c> fraction.
    /// </summary>
    public Task<string?> SaveToDownloadsAsync(FileAttachment file, Action<double>? progress = null, CancellationToken ct = default)
        => Task.Run(() =>
        {
            string? stored = Content.File(file.Sha256);
            if (stored == null) return null;
            try
            {
                string folder = Path.Combine(KnownFolders.Downloads, "Soltetor");
                Directory.CreateDirectory(folder);
                // Picks a name not yet taken, so an earlier save is never overwritten.
                string? target = SafeNames.FreePathIn(folder, file.Name, File.Exists);
                if (target == null) return null;
                FileCopy.Copy(stored, target, progress, ct);
                // Everything Soltetor writes out comes back marked, so
                // opening a saved copy later still gets the warning.
                FileSafety.MarkFromInternet(target);
                return target;
            }
            catch (Exception e) { CoreLog.E(Tag, "Couldn't save to Downloads", e); return null; }
        }, ct);

    // Blocks until the copy is done.
    public string? SaveToDownloads(FileAttachment file) => SaveToDownloadsAsync(file).GetAwaiter().GetResult();

    // Two copies of a file live on disk: the bytes in the content store, and -
    // once it's been opened - the named copy the OS opens. Both go once
    // nothing in the app still holds the file.
    private string OpenFolder(string sha256) => Path.Combine(_dataDir, "cache", "open", sha256);

    private void RemoveIfUnused(string? sha256)
    {
        if (sha256 == null) return;
        bool held;
        try { held = _store.IsFileInUse(sha256); }
        catch { return; } // if it can't be asked, keep a file that might be someone's
        if (held) return;
        // The size entry is dropped on the loop, while the disk deletion runs off it.
        _incomingSizes.Remove(sha256);
        Task.Run(() =>
        {
            try { Directory.Delete(OpenFolder(sha256), true); } catch { }
            Content.Remove(sha256);
        });
    }

    // Stops sending one file to one peer.
    private void StopSending(string sha256, SoltetorId peer)
    {
        string key = TransferKey(peer, sha256);
        // The stream is cancelled and its entry removed in one step, so no second stop cancels it
        // twice.
        if (_sendStreams.Remove(key, out var stream)) stream.Item2.Cancel();
        _transfers.Remove(key);
    }

    // Tells every contact we're talking to, and everyone we share a group
    // with, our name, device and profile.
    private void SendProfileToContacts()
    {
        foreach (var (peer, sessions) in _sessions)
        {
            // Skips ourselves and anyone who left; other peers need a chat or a shared group.
            if (peer == _identity?.Id || HasLeft(peer)) continue;
            if (!CanChat(peer) && !SharesGroup(peer)) continue;
            foreach (SecureSession session in sessions.ToList())
            {
                // Our own other devices aren't sent the profile.
                if (!IsOwnDevice(session))
                    Fire(session, new SessionMessage.Profile(_displayName, _device), new SessionMessage.Info(_profileInfo));
            }
        }
    }

    /// <summary>The stored photo of a contact, if we have one.</summary>
    public string? PhotoFile(string peerId) =>
        ContactPhotos.TryGetValue(peerId, out var sha) ? Content.File(sha) : null;

    /// <summary>What a contact has told us about themselves.</summary>
    public ProfileInfo? ContactInfo(SoltetorId peer)
    {
        try
        {
            if (_store.ContactInfoRow(peer) is not { } row) return null;
            // The row's fields are passed in a different order than they are stored.
            return ProfileInfo.Of(row.Item2, row.Item3, row.Item4, row.Item6, row.Item5, row.Item1);
        }
        catch { return null; }
    }

    public ConversationSummary? Contact(SoltetorId peer) =>
        Conversations.FirstOrDefault(c => c.PeerId == peer.Raw);

    // The session message a stored message goes out as: a file offer, a
    // contact card, a place, or plain text.
    private static SessionMessage Outgoing(StoredMessage m, string? group = null) => m switch
    {
        { File: { } file } => new SessionMessage.Offer(FileOffer.Create(m.Id, m.Timestamp, file.Name, file.Size,
            file.Mime, file.Sha256, group, m.IsForwarded, file.Voice, file.Media)),
        { Attachment: MessageAttachment.Contact contact } =>
            new SessionMessage.Contact(m.Id, m.Timestamp, contact.Card, group, m.IsForwarded),
        { Attachment: MessageAttachment.Location location } =>
            new SessionMessage.Location(m.Id, m.Timestamp, location.Place, group, m.IsForwarded),
        _ => new SessionMessage.Text(m.Id, m.Timestamp, m.Text, group, m.Reply, m.IsForwarded, m.Preview),
    };

    private static void Try(Action action, string what)
    {
        try { action(); }
        catch (Exception e) { CoreLog.E(Tag, what, e); }
    }

    // Sends the messages in order; the first one that fails stops the rest.
    private void Fire(SecureSession session, params SessionMessage[] messages) => _loop.Launch(async () =>
    {
        foreach (SessionMessage message in messages)
        {
            // A failure stops the rest, so a later message in the batch never arrives without the
            // one before it.
            try { await session.SendAsync(message, CancellationToken.None); }
            catch { break; }
        }
    });

    private void SetTransfer(string key, float? value)
    {
        if (value is { } v) _transfers[key] = v;
        else _transfers.Remove(key);
        // A new copy is published each time, so readers never see the dictionary while it is being
        // changed.
        Transfers = new Dictionary<string, float>(_transfers);
    }

    private void Publish()
    {
        Transfers = new Dictionary<string, float>(_transfers);
        Changed?.Invoke();
    }

    // Reads groups and conversations back from the store and sorts them into
    // the lists the app shows.
    private void Reload()
    {
        Dictionary<string, GroupChain> groups;
        try
        {
            groups = _store.GroupChainJsons()
                .Select(j => ChainFromStore(j))
                .Where(c => c != null && c.Versions.Count > 0)
                .ToDictionary(c => c!.GroupId, c => c!);
        }
        catch { groups = new Dictionary<string, GroupChain>(); }
        Groups = groups;

        List<ConversationSummary> all;
        try { all = _store.Conversations(); }
        catch { all = new List<ConversationSummary>(); }
        // Folder shares are groups too, but they don't show as chats.
        all = all.Where(c => c.GroupId is not { } g || !groups.TryGetValue(g, out var chain) || !chain.Latest.IsFolderShare).ToList();
        all = all.Select(c => c is { GroupId: { } g, LastAuthor: { } author }
            ? c with { LastSenderName = MemberName(author, g) } : c).ToList();

        Conversations = all.Where(c => !c.IsRequest && !c.IsAwaitingAccept && !c.IsDeclined && !c.IsHiddenRequest && !c.IsArchived).ToList();
        SentRequests = all.Where(c => c.IsAwaitingAccept || c.IsDeclined).ToList();
        Requests = all.Where(c => c.IsRequest).ToList();
        HiddenRequests = all.Where(c => c.IsHiddenRequest).ToList();
        // The lists are disjoint: requests, sent requests and hidden ones never show as archived
        // or active.
        Archived = all.Where(c => !c.IsRequest && !c.IsAwaitingAccept && !c.IsDeclined && !c.IsHiddenRequest && c.IsArchived).ToList();

        try { _left = _store.LeftPeers(); }
        catch { }
        SharedFolders = MakeSharedFolders();
        CountUnseenFolders();
        NotifyArrivals(all);
        try { ContactPhotos = _store.ContactPhotos(); }
        catch { }
        // Bumped on every reload, so watchers can tell the lists changed even when they compare
        // equal.
        Revision++;
        HintOwnDevices();
        Publish();
    }

    public void Start()
    {
        _loop.Run(() =>
        {
            _isRunning = true;
            // Addresses are read once; later starts reuse them.
            if (_addresses == null) _addresses = LocalAddresses();
            if (!_folderLinesPosted) PostEarlierFolderShareAdds();
            DownloadAllFolderFiles();
            if (_identity != null && Backup.IsDue()) BackUpNow();
            _foldersChecked.Clear();
            HealGroupReceipts();
            StartInbox();
            FlushFarAway();
        });
    }
}
