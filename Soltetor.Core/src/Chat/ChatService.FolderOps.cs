using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;
using Soltetor.Core.Session;
using CoreLog = Soltetor.Core.Log.SoltetorLog;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
    /// <summary>Re-ask for the group's files that have no copy anywhere on this device. <paramref name="member"/> narrows
    /// it to the groups that person is in, and everyone else in the group counts as already tried, so the request goes to
    /// that person. Left unset, nobody counts as tried.</summary>
    private void RetryUnavailable(SoltetorId? member = null)
    {
        var now = Rules.NowMs();
        var moved = false;
        // The set is copied first because entries are removed from _unavailable inside the loop.
        foreach (var (sha, held) in _unavailable.ToList())
            if (!_folderFetches.ContainsKey(sha) && Groups.TryGetValue(held.G, out var chain) &&
                (member is not { } who || chain.Latest.Member(who) != null) && FolderFetch.MayRetry(
                    _unavailableRetriedAt.TryGetValue(sha, out var at) ? at : null, now))
            {
                // The retry time is stamped before the request, so MayRetry holds back the next
                // attempt for this hash.
                _unavailableRetriedAt[sha] = now;
                _unavailable.Remove(sha);
                // The public set is rebuilt without this hash rather than changed in place.
                UnavailableFiles = UnavailableFiles.Where(s => s != sha).ToHashSet();
                _folderFetches[sha] = held with
                {
                    Tried = new ImmutableSet(member is { } only
                        ? chain.Latest.Members.Select(x => x.SoltetorId).OfType<SoltetorId>().Where(id => id != only)
                        : Enumerable.Empty<SoltetorId>()),
                    Trying = null,
                };
                RequestFolderFile(sha);
                moved = true;
            }
        // Publish runs once for the whole pass, and only if at least one file went back to
        // fetching.
        if (moved)
            Publish();
    }

    /// <summary>A group's file shared in a conversation and not here, asked from its author. Files already here, already
    /// being fetched, known to be unavailable or coming from a connected source are skipped. Then the group photos are
    /// fetched too.</summary>
    private void FetchGroupChatFiles()
    {
        if (!_isRunning || _identity is not { } me) return;
        List<MessageStore.IncomingGroupFile> incoming;
        try { incoming = _store.IncomingGroupFiles(); } catch { return; }
        foreach (var file in incoming)
        {
            // Empty files are skipped, and so are folder-share groups and groups this identity is
            // not a member of.
            if (file.Size == 0 || Content.HasFile(file.Sha256) || _folderFetches.ContainsKey(file.Sha256) ||
                _unavailable.ContainsKey(file.Sha256) ||
                !Groups.TryGetValue(file.G, out var chainFor) || chainFor.Latest.IsFolderShare ||
                chainFor.Latest.Member(me.Id) == null) continue;
            // A source already known for this file with a live session is left to deliver the
            // chunks, so no second fetch is started.
            if (_chunkSources.TryGetValue(file.Sha256, out var source) && _sessions.ContainsKey(source)) continue;
            // The size from the message is recorded before the request goes out.
            _incomingSizes[file.Sha256] = file.Size;
            // The fetch starts from the file's author with an empty tried set and no current
            // source.
            _folderFetches[file.Sha256] = new FetchState(file.G, SoltetorId.Parse(file.Author), new(), null, true, null, 0);
            RequestFolderFile(file.Sha256);
        }
        FetchGroupPhotos();
    }

    /// <summary>Ask again for the files whose fetch names no source to go on.</summary>
    private void RetryFolderFetches()
    {
        // The keys are copied into a list first, so the dictionary can change during the requests
        // without breaking the loop.
        foreach (var sha in _folderFetches.Where(p => p.Value.From == null).Select(p => p.Key).ToList())
            RequestFolderFile(sha);
    }

    /// <summary>The confirmed size of a file in one of the named groups, read from its current add, or <c>null</c> where
    /// none of them holds it.</summary>
    private long? FolderFileSize(string sha256, IEnumerable<string> groups)
    {
        foreach (var g in groups)
            if (_store.IsFolderFileHere(g, sha256) && _store.CurrentFolderAddJson(g, sha256) is { } json)
                using (var doc = JsonDocument.Parse(json)) return FolderOp.FromJson(doc.RootElement.Clone()).Size;
        return null;
    }

    /// <summary>A change made here: it counts once the store has it. Then it takes effect locally and is sent to every
    /// other member, over a live session where there is one and otherwise the far way, with the group state owed.</summary>
    private void ApplyOwnFolderOp(FolderOp op)
    {
        bool saved;
        // A save that throws counts as not saved. Nothing then takes effect or is sent.
        try { saved = SaveFolderOp(op); } catch { saved = false; }
        if (!saved) return;
        if (op.Sha256 is { } sha) Try(() => _store.MarkFolderFileHere(op.G, sha), "folder here");
        FolderOpTookEffect(op);
        Reload();
        var me = _identity?.Id;
        if (!Groups.TryGetValue(op.G, out var chain)) return;
        foreach (var id in chain.Latest.Members.Select(m => m.SoltetorId).Where(id => id.HasValue && id != me).Select(id => id!.Value))
            if (_sessions.TryGetValue(id, out var local) && local.Count > 0) Fire(local[^1], new SessionMessage.FolderOps(op.G, OpsToWire([op])));
            else { _groupStateOwed.Add(id); Connect(id); SendFar(new SessionMessage.FolderOps(op.G, OpsToWire([op])), id); }
    }

    /// <summary>Take in folder ops that arrived over an encrypted link (<see cref="SendFolderOps"/>). Both the sender and
    /// we must be members; each op must belong to this group and be valid for its chain.
    /// <p>
    /// What was taken is passed on to the other members that have a live session.
    /// </summary>
    private void ReceiveFolderOps(string g, List<FolderOp> ops, SecureSession session)
        => ReceiveFolderOps(g, ops, session.RemoteId);

    private void ReceiveFolderOps(string g, List<FolderOp> ops, SoltetorId from)
    {
        if (_identity is not { } mine || !Groups.TryGetValue(g, out var chain)) return;
        if (chain.Latest.Member(from) == null || chain.Latest.Member(mine.Id) == null) return;
        var took = new List<FolderOp>();
        // Ops are applied in timestamp order, whatever order they arrived in.
        foreach (var op in ops.OrderBy(o => o.Ts))
            if (op.G == g && op.IsValid(chain) && (op.By != from.Raw || chain.Latest.IsWriter(op.By)) && SaveFolderOp(op)) took.Add(op);
        // When nothing was taken, there is no reload, no alert and no forwarding.
        if (took.Count == 0) return;
        foreach (var op in took) FolderOpTookEffect(op);
        Reload();
        DownloadAllFolderFiles();
        // Adds by others, not moves, raise one alert that says how many and names the last, unless the folder is on screen.
        var all = FolderOps(g);
        // Moves appear as adds, so they are left out using the full op list of the folder.
        var news = took.Where(o => o.Op == "add" && o.By != mine.Id.Raw && !Group.Folder.IsMove(o, all)).ToList();
        if (news.Count > 0 && !IsLookingAtFolder(g))
        {
            var last = news[^1];
            var by = MemberName(last.By, g);
            Notify?.Invoke(new Alert(chain.Latest.Name,
                news.Count == 1 ? $"{by} added {last.Name}" : $"{by} and others added {news.Count} files", null, g));
        }
        // Passed on to the members other than us and the sender.
        foreach (var id in chain.Latest.Members.Select(m => m.SoltetorId).Where(id => id.HasValue && id != mine.Id && id != from).Select(id => id!.Value))
            if (_sessions.TryGetValue(id, out var local) && local.Count > 0) Fire(local[^1], new SessionMessage.FolderOps(g, OpsToWire(took)));
    }

    /// <summary>Send a folder's ops to a member over its session, unless there are none or the member already holds the
    /// same set (<see cref="Group.Folder.Have"/>). The ops go in pages (<see cref="Group.Folder.Pages"/>), all in one send.
    /// </summary>
    private void SendFolderOps(string g, ValueTuple<int, string> theirs, SecureSession session)
    {
        if (!Groups.TryGetValue(g, out var chain) || chain.Latest.Member(session.RemoteId) == null) return;
        var ops = FolderOps(g);
        if (ops.Count == 0)
            return;
        // The digest over the op ids is compared with the pair the member sent. A match means
        // nothing is sent.
        if (Group.Folder.Have(ops.Select(o => o.Id)) == theirs)
            return;
        Fire(session, Group.Folder.Pages(ops, GroupCopyWatchMs)
            .Select(page => (SessionMessage)new SessionMessage.FolderOps(g, OpsToWire(page))).ToArray());
    }

    /// <summary>A file added to a shared folder, as a line in the conversation it covers: the group conversation with the
    /// same members where there is one, and otherwise the direct conversations with the members concerned.</summary>
    private void PostFolderShareAdd(FolderOp op, Group.GroupChain chain, string author)
    {
        var members = chain.Latest.Members.Select(m => m.Id).ToHashSet();
        var text = $"{author} {(op.Ref == null ? "added" : "updated")} {op.Name ?? "a file"} in “{chain.Latest.Name}”";
        // The line id has the form fs~group~op, which FolderFileOf splits on '~'.
        var id = "fs~" + op.G + "~" + op.Id;
        // Only a non-share group whose member set is exactly equal counts. A subset or superset
        // falls through to direct conversations.
        var group = Groups.Values.FirstOrDefault(c => !c.Latest.IsFolderShare && c.Latest.Members.Select(m => m.Id).ToHashSet().SetEquals(members));
        if (group != null)
        { Try(() => _store.InsertEvent(MessageStore.GroupConversation(group.GroupId), id, text, op.Ts), "folder line"); return; }
        var me = _identity?.Id.Raw;
        // For an add made here, a line goes to every other member. For another member's add, only
        // the conversation with its author gets one.
        foreach (var person in op.By == me ? chain.Latest.Members.Where(m => m.Id != me) : chain.Latest.Members.Where(m => m.Id == op.By))
            if (person.SoltetorId is { } peer && person.PublicKey is { } key)
                Try(() => { _store.EnsureConversation(peer, person.Name, key); _store.InsertEvent(peer.Raw, id, text, op.Ts); }, "folder line");
    }

    /// <summary>Post the line for every add, not a move, already in the shared folders.</summary>
    private void PostEarlierFolderShareAdds()
    {
        // The flag is set before posting, so it is already set even if a later step fails.
        _folderLinesPosted = true;
        var me = _identity?.Id.Raw;
        foreach (var chain in Groups.Values.Where(c => c.Latest.IsFolderShare))
        {
            var ops = FolderOps(chain.GroupId);
            foreach (var op in ops.Where(o => o.Op == "add" && !Group.Folder.IsMove(o, ops)))
                PostFolderShareAdd(op, chain, op.By == me ? "You" : MemberName(op.By, op.G));
        }
        Reload();
    }

    /// <summary>The group and the add a conversation line stands for: a share line (<c>fs~group~op</c>) or a folder event
    /// (<c>group-f-op</c>). <c>null</c> where the line is neither, or the op is not an add with a file.</summary>
    public ValueTuple<string, FolderOp>? FolderFileOf(string eventId)
    {
        if (eventId.StartsWith("fs~", StringComparison.Ordinal))
        {
            // Exactly three parts are needed. A group or op id that itself holds '~' gives more
            // parts and yields null.
            var parts = eventId.Split('~');
            if (parts.Length != 3) return null;
            var op = FolderOps(parts[1]).FirstOrDefault(o => o.Id == parts[2]);
            return op is { Op: "add", Sha256: { } } ? (parts[1], op) : null;
        }
        if (!eventId.Contains("-f-", StringComparison.Ordinal)) return null;
        // The text is cut at the first "-f-". For example, "abc-f-12" gives group "abc" and op
        // "12".
        var cut = eventId.IndexOf("-f-", StringComparison.Ordinal);
        var g = eventId[..cut];
        var add = FolderOps(g).FirstOrDefault(o => o.Id == eventId[(cut + "-f-".Length)..]);
        return add is { Op: "add", Sha256: { } } ? (g, add) : null;
    }

    private void FolderOpTookEffect(FolderOp op)
    {
        var ops = FolderOps(op.G);
        var author = op.By == _identity?.Id.Raw ? "You" : MemberName(op.By, op.G);
        Try(() => _store.InsertGroupEvent(op.G, op.G + "-f-" + op.Id, Group.Folder.Event(op, ops, author), op.Ts), "folder event");
        // A move still gets its group event, but no share line and no cleanup of the old file.
        if (Group.Folder.IsMove(op, ops))
            return;
        if (op.Op == "add" && Groups.TryGetValue(op.G, out var chain) && chain.Latest.IsFolderShare)
            PostFolderShareAdd(op, chain, author);
        // The file of the op this one refers to is no longer wanted here: its fetch and transfers end, and the file goes
        // where nothing else wants it.
        if (op.Ref is not { } reference || ops.FirstOrDefault(o => o.Id == reference)?.Sha256 is not { } gone) return;
        _folderFetches.Remove(gone);
        // A transfer key that ends in "/" plus the hash belongs to the dropped file.
        foreach (var key in _transfers.Keys.Where(k => k.EndsWith("/" + gone, StringComparison.Ordinal)).ToList())
            _transfers.Remove(key);
        RemoveIfUnused(gone);
    }

    /// <summary>Connect to the own devices heard now that are not reached yet, one attempt at a time. Runs on the loop.</summary>
    public void OwnDevicesChanged(IReadOnlyList<NearbyAdvert> adverts) => _loop.Run(() =>
    {
        if (_identity is not { } identity || !_isRunning) return;
        // Devices that already have a session are skipped.
        var reachedOwn = _ownDeviceOf.Values.ToHashSet();
        foreach (var advert in adverts)
            if (advert.Device is { } device && !reachedOwn.Contains(device) && !_connecting.Contains(identity.Id)
                && OwnDeviceAddressLookup(device) is { } to)
            {
                _connecting.Add(identity.Id);
                _loop.Launch(async () =>
                {
                    try
                    {
                        // The attempt gives up after five seconds.
                        Register(await SecureSession.InitiateAsync(to, identity, identity.Id, TimeSpan.FromSeconds(5)));
                    }
                    catch (Exception ex) { CoreLog.I(Tag, "No direct connection to own device: " + ex.Message); }
                    finally { _connecting.Remove(identity.Id); }
                });
            }
    });

    private void HintOwnDevices()
    {
    }

    /// <summary>Start a backup now; <see cref="Publish"/> runs on the loop when it is done.</summary>
    public void BackUpNow()
    {
        if (_identity is not { } identity) return;
        Backup.BackUp(identity, _store, Content, Path.Combine(_dataDir,"files"), () => _loop.Run(Publish));
    }

    /// <summary>Replace what is here with a backup.</summary>
    public void RestoreBackup(string file)
    {
        if (_identity is not { } identity) return;
        Backup.Restore(file, identity, () => _loop.Run(Publish));
    }

    /// <summary>Whether the account on the other side has left - has chosen not to be contacted.</summary>
    public bool HasLeft(SoltetorId peer) => _left.Contains(peer.Raw);
}
