using Soltetor.Core.Session;

using System.Linq;

using Soltetor.Core.Group;

using Soltetor.Core.Identity;

using Soltetor.Core.Internet;

using Soltetor.Core.Mesh;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService:IDisposable
{
    // A connection over the Internet is allowed to a person the user chats with, or to a
    // member of one of the user's groups whose key is the one this device knows for them.
    private Boolean MayConnectOverInternet(SoltetorId peer)
    {
        Identity.Identity? me;
        // Everything the rest relies on is checked first: the service is running, there is an
        // identity, the peer is someone else, is not blocked, has not left, and has a key this
        // device can seal to.
        if(!(_isRunning&&(me=_identity)!=null&&!peer.Equals(me.Id)&&!IsBlocked(peer)&&!HasLeft(peer)&&PeerKey(peer)!=null))return false;
        var summary=_store.Conversation(peer);
        // An accepted one-to-one conversation counts only once it holds a full 32-byte key. A
        // request, or one still awaiting acceptance, falls through to the group check.
        if(summary!=null&&!summary.IsRequest&&!summary.IsAwaitingAccept
            &&summary.PublicKey is var k&&k?.Length==32)return true;
        // For a group, both the user and the peer must be in the latest version, and the key the
        // group records for the peer must match byte for byte the one known here. A member whose
        // key differs is never reached this way.
        return Groups.Values.Any(c=>c.Latest.Member(me.Id)!=null
            &&c.Latest.Member(peer)is{}m
            &&KnownKey(peer) is var key&&key!=null
            &&m.PublicKey.AsSpan().SequenceEqual(key));
    }

    // The ids of the group messages with a file that are still queued for this person.
    private List<String>GroupFilesFor(SoltetorId peer)
    {
        try
        {
            // Deletions are left out, and so are messages whose stored copy has no file or is
            // already deleted. Only ids of file messages that are still live are returned.
            return[.._store.GroupOutbox(peer)
                .Where(i=>!i.IsDelete
                    &&_store.OutgoingGroupMessage(i.G,i.Id) is{File:not null}m
                    &&!m.IsDeleted)
                .Select(i=>i.Id)];
        }
        catch
        {
            // If the store fails, the answer is that nothing is queued, so callers carry on with
            // nothing to send rather than fail.
            return[];
        }
    }

    /// Send a call signal to a person through the server.
    private void SendRtc(RtcSignal signal,SoltetorId peer,Boolean wake)
    {
        if(_inbox is{}inbox&&ServerConnected&&_identity is{}me&&PeerKey(peer) is{}theirs)
        {
            // The device is woken only for an offer.
            wake=wake&&signal is RtcSignal.Offer;
            // Only a waking offer introduces the peer first, so that a sleeping device can be told
            // who is calling.
            if(wake)Introduce(peer,theirs);
            MeshPacket packet;
            try
            {
                // If sealing fails, the signal is dropped silently. There is nothing to queue
                // without a packet.
                packet=FarPacket.Seal(new SessionMessage.Rtc(signal),me,peer,theirs);
            }
            catch
            {
                return;
            }
            var to=Inbox.Id(theirs);
            // The send is queued and runs later, so the packet and recipient are captured now.
            EnqueueFar(async()=>await inbox.SendAsync(packet,to,wake,false));
        }
    }

    /// A channel to a person over the Internet has opened. It is kept only where no
    /// direct channel to the same person is open.
    private void InternetSessionOpened(SecureSession session)
    {
        // A direct path to the same person already exists, so this Internet channel is closed
        // before it is ever registered.
        if(_sessions.TryGetValue(session.RemoteId,out var others)
            &&others.Any(s=>s.Path==SessionPath.Local))
        {
            // WiFi wins. One of them is closed so that the other stays.
            session.Close();
            return;
        }
        Register(session);
    }

    /// Leave the peer's connection once it has nothing left to do. WiFi wins, so for as
    /// long as the peer is reached directly, this connection is not needed.
    private void CloseWhenIdle(SecureSession session)
    {
        var peer=session.RemoteId;
        _loop.Launch(async()=>
        {
            while(true)
            {
                // The check runs every five seconds. The connection stays while a folder fetch
                // involves the peer, or while an outgoing file still lists them as a pending
                // recipient.
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Already closed directly. Register notices and keeps the direct one.
                if(_sessions.TryGetValue(peer,out var others)
                    &&others.Exists(s=>!ReferenceEquals(s,session)&&s.Path==SessionPath.Local))break;
                // The peer counts whether it is the one being fetched from or the one being tried
                // next.
                if(_folderFetches.Values.Any(f=>f.From.Equals(peer)||f.Trying.Equals(peer)))continue;
                if(_outgoing.Values.Any(u=>PendingRecipientsOf(u.Id).Contains(peer)))continue;
                break;
            }
            // Closing happens on every way out of the loop, including when a direct channel
            // appears.
            session.Close();
            Publish();
        });
    }

    /// Leave the Internet channels behind once the peer's own direct channel is back.
    /// The peer keeps its connection for a while in case its half of the switch never
    /// lands, so these are found by what they are on and told apart from the channel
    /// that just replaced them.
    private void CloseInternetReplaced(SecureSession direct,String device)
    {
        // Only a direct channel replaces anything. Internet channels are matched by the peer
        // device they belong to, so channels to that person's other devices are kept.
        if(direct.Path!=SessionPath.Local
            ||!_sessions.TryGetValue(direct.RemoteId,out var sessions))return;
        var replaced=sessions.Where(s=>s.Path==SessionPath.Internet
            &&_peerDeviceOf.GetValueOrDefault(s)==device).ToList();
        if(replaced.Count==0)return;
        _loop.Launch(async()=>
        {
            // The two-second pause lets the new direct channel settle before the old ones go.
            await Task.Delay(TimeSpan.FromSeconds(2));
            foreach(var session in replaced)session.Close();
        });
    }

    // Five minutes with no sign of life ends a delivery watch.
    private const long DeliveryTimeout=300_000;
    // When each registered session last carried a message either way, on the Rules clock.
    private Dictionary<SecureSession,long>_activity=>_registered
        .ToDictionary(s=>s,s=>Rules.NowMs()-(long)s.Idle.TotalMilliseconds);

    // The deadline is refreshed by any sign of life, so a file that is still slowly
    // receiving completes. One that has stopped progressing ends instead of holding a
    // connection forever.
    private void WatchDelivery(IReadOnlySet<String>ids,SecureSession session)
    {
        // With nothing to watch, no loop is started.
        if(ids.Count==0)return;
        var peer=session.RemoteId;
        // Start from when the message was sent, so that a launch that runs late — on
        // Android one of these can sit behind the whole database migration — has not
        // already spent the five minutes.
        var sentAt=Rules.NowMs();
        _loop.Launch(async()=>
        {
            while(true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                if(!_isRunning)return;
                // Watching stops when the service stops, when this session is no longer registered
                // for the peer, when there is no activity record for it, or once five minutes,
                // taking the later of send time and last activity, pass with no sign of life. For
                // example, sent at 0 with last activity at 120000 ms, the time runs out after
                // 420000 ms.
                if(!_sessions.TryGetValue(peer,out var sessions)
                    ||!sessions.Exists(s=>ReferenceEquals(s,session))
                    ||!_activity.TryGetValue(session,out var last)
                    ||Rules.NowMs()-Math.Max(sentAt,last)>DeliveryTimeout)break;
            }
            // Each watched file is taken off this session's active set and cancelled on the other
            // side, so neither end keeps waiting.
            foreach(var id in ids)
            {
                var record=_outgoing.Values.FirstOrDefault(u=>u.Id==id);
                if(record != null)record.Active.Remove(session);
                session.Send(new SessionMessage.FileCancel(id));
            }
            // Say what is left to say, so the conversation stops reading as still
            // working. Sending says so; a receive that said nothing would sit in "will
            // continue" forever after the other device has gone home.
            Publish();
        });
    }

    /// Try again to move a file that is waiting: reconnect to whoever it waits on, or ask
    /// for it again.
    public void RetryWaitingFile(StoredMessage message)
    {
        // Everything runs on the service loop, which serialises it with the other state changes.
        _loop.Run(()=>
        {
            if(message.File is not{}file)return;
            // Past Internet failures are forgotten so that a retry by the user is not held back by
            // earlier backoff.
            _internet?.ForgetFailures();
            if(MessageStore.GroupIdOf(message.PeerId) is not null)
            {
                // Sending only wants doing where somebody still could not reach us.
                if(message.IsOutgoing)
                {
                    // Only recipients who still have this message queued, and who have no open
                    // session, get a new attempt, both directly and over the Internet.
                    foreach(var recipient in GroupRecipientsWaitingFor(message))
                        if(!_sessions.ContainsKey(recipient))
                        {
                            Connect(recipient);
                            StartInternetSession(recipient);
                        }
                }
                else if(!Content.HasFile(file.Sha256))
                {
                    // A fetch that gave up is taken up again where it stopped; otherwise
                    // the group's files are looked for afresh.
                    if(_unavailable.Remove(file.Sha256,out var earlier))
                    {
                        // A new set is assigned rather than changed in place, so anyone already
                        // holding the published set does not see it change.
                        UnavailableFiles=UnavailableFiles.Where(s=>s!=file.Sha256).ToHashSet();
                        // The earlier fetch state is restored, so the people already tried are not
                        // asked again.
                        _folderFetches[file.Sha256]=earlier;
                        RequestFolderFile(file.Sha256);
                    }
                    else FetchGroupChatFiles();
                    Publish();
                }
            }
            else if(SoltetorId.Parse(message.PeerId) is{}peer&&!_sessions.ContainsKey(peer))
            {
                Connect(peer);
                StartInternetSession(peer);
            }
        });
    }

    /// The group members still owed this message, so that retrying only asks them.
    private List<SoltetorId>GroupRecipientsWaitingFor(StoredMessage message)
    {
        // A message that is not in a group has no group recipients.
        var g=MessageStore.GroupIdOf(message.PeerId);
        if(g==null)return[];
        // What is still being sent says so better than the count does on its own: the
        // file may be fine, and what is slow is the way there.
        try
        {
            // A member counts only while their group outbox still holds a non-delete item for this
            // exact group and message id.
            return[.._store.GroupMessageRecipients(g,message.Id)
                .Where(m=>_store.GroupOutbox(m).Any(
                    i=>i.G==g&&i.Id==message.Id&&!i.IsDelete))];
        }
        catch
        {
            return[];
        }
    }

    /// What to say under a file that is waiting, or null where nothing is waiting.
    public string?WaitingNote(StoredMessage message,String name)
    {
        // There is no note where the message has no file, has been deleted, or is already showing
        // transfer progress.
        if(message.File is not{}f||message.IsDeleted||Progress(message)is not null)return null;
        if(MessageStore.GroupIdOf(message.PeerId) is{}g)
        {
            // A group file can be fetched from whoever still holds it - not only from
            // whoever sent it.
            if(message.IsOutgoing||f.Size<=0||Content.HasFile(f.Sha256))return null;
            _folderFetches.Snapshot.TryGetValue(f.Sha256,out var state);
            // Someone is being asked for the file right now, and that says so already.
            if(state?.From is not null)return null;
            // Connecting to whoever is next to be asked says so.
            if(state?.Trying is{}trying&&InternetConnecting.Contains(trying))
                return "Connecting…";
            // A message with no recorded author falls back to the conversation's name.
            return "Waiting for "+(message.Author is null?name:MemberName(message.Author,g))+"…";
        }
        // A one-to-one note shows only while the peer is not connected. A peer id that cannot be
        // parsed gives no note.
        if(SoltetorId.Parse(message.PeerId) is not{}peer||ConnectedPeers.Contains(peer))return null;
        // Outgoing files wait while they are pending or read but unacknowledged. Incoming files
        // wait while they are non-empty and not yet held.
        var waiting=message.IsOutgoing
            ?message.State==MessageState.Pending||message.State==MessageState.ReadUnacknowledged
            :f.Size>0&&!Content.HasFile(f.Sha256);
        if(!waiting)return null;
        // When relaying is limited, it is said before anything else, whichever direction the file
        // goes.
        if(_internet is{TurnLimited:true})return "Try again later";
        if(!message.IsOutgoing)
            return InternetConnecting.Contains(peer)
                ?"Connecting…":"Waiting for "+name+"…";
        return Soltetor.Core.Chat.WaitingNote.Text(InternetConnecting.Contains(peer),
            _internet?.AttemptFailed(peer)==true,
            Online.Contains(peer)||OpenApps.Contains(peer),name);
    }
    /// <summary>
    /// This excludes the user, anyone who has left, and members with no id.
    /// </summary>
    private List<SoltetorId>GroupRecipients(String g)=>Groups.TryGetValue(g,out var chain)
        ?chain.Latest.Members.Select(m=>m.SoltetorId)
            .Where(id=>id!=null&&id!=_identity?.Id&&!HasLeft(id.Value)).Select(id=>id!.Value).ToList()
        :[];
    // Every group whose latest version includes this person.
    private List<String>GroupsWith(SoltetorId peer)=>Groups.Values
        .Where(c=>c.Latest.Member(peer)!=null).Select(c=>c.GroupId).ToList();
    // Whether someone is in a group right now, by the group's own chain rather than by
    // which connections happen to be open.
    private Boolean IsMember(SoltetorId peer,String g)=>Groups.TryGetValue(g,out var chain)
        &&chain.Latest.Member(peer)!=null;

    /// The name to show for a group member: the one the user knows them by, else the
    /// latest one the group's versions give them, else their id.
    public string MemberName(String id,String g)
    {
        // The user's own entry always shows the user's own display name.
        if(id==_identity?.Id.Raw)return _displayName;
        // The name the user knows them by, where it is more than their id.
        var c=Conversations.Concat(Archived).FirstOrDefault(c=>c.PeerId==id&&!c.IsGroup);
        // A conversation name equal to the id's display form says nothing new, so the group's
        // versions are tried instead.
        if(c!=null&&c.Name!=SoltetorId.Parse(id)?.Display)return c.Name;
        if(Groups.TryGetValue(g,out var chain))
            for(var i=chain.Versions.Count-1;i>=0;i--)
                if(chain.Versions[i].Members.FirstOrDefault(m=>m.Id==id) is{}member)return member.Name;
        return SoltetorId.Parse(id)?.Display??id;
    }
    private List<SharedFolder>MakeSharedFolders()
    {
        if(_identity is not{}me)return[];
        return[..Groups.Values.Where(c=>c.Latest.Member(me.Id)!=null)
            .Select(chain=>
            {
                var operations=FolderOps(chain.GroupId);
                return new SharedFolder(chain.GroupId,chain.Latest.Name,
                    chain.Latest.IsFolderShare,chain.Latest.Members.Count,
                    Folder.Files(operations).Count,
                    operations.Count==0?null:(Int64?)operations.Max(o=>o.Ts));
            })
            .OrderByDescending(f=>f.LastActivity??0)
            .ThenBy(f=>f.Name,StringComparer.CurrentCultureIgnoreCase)];
    }
    /// Create a shared folder. Unless <paramref name="canAdd"/>, the members are made
    /// read-only, so only the creator adds.
    public Task<String?>CreateFolderShare(String name,IReadOnlyList<GroupMember>members,Boolean canAdd)
    {
        return _loop.Invoke(()=>
        {
            // A folder needs at least one member besides the creator's own setup. An empty list
            // creates nothing.
            if(_identity is not{}me||GroupChain.ValidatedName(name) is not{}g||members.Count==0)return null;
            GroupChain chain;
            try{chain=GroupChain.Create(g,me,_displayName!,members,"folder");}catch{return null;}
            // Making every member read-only is a second version on top of creation. Members are
            // ordered ordinally so that the list is the same on every device.
            if(!canAdd&&chain.Changed(me,null,null,
                members.Select(m=>m.Id).OrderBy(x=>x,StringComparer.Ordinal),null) is{}closed)chain=closed;
            return ApplyOwnGroupChange(chain)?chain.GroupId:null;
        });
    }
    /// Create a group from everything chosen up front, and return where to go.
    public Task<ChatTarget?>CreateGroup(String name,IReadOnlyList<GroupMember>members)
    {
        return _loop.Invoke<ChatTarget?>(()=>
        {
            if(_identity is not{}me||GroupChain.ValidatedName(name) is not{}g)return null;
            GroupChain chain;
            try{chain=GroupChain.Create(g,me,_displayName!,members);}catch{return null;}
            return ApplyOwnGroupChange(chain)?ChatTarget.Group(chain.GroupId,g):null;
        });
    }
    /// Change a group's name, members or read-only members.
    public Task<Boolean>UpdateGroup(String g,String?name=null,
        IReadOnlyList<GroupMember>?members=null,IReadOnlyList<String>?@readonly=null)
    {
        return _loop.Invoke(()=>
        {
            if(_identity is not{}me||!Groups.TryGetValue(g,out var chain)
                ||name!=null&&GroupChain.ValidatedName(name)==null)return false;
            var next=chain.Changed(me,
                name is null?null:GroupChain.ValidatedName(name),members,@readonly);
            return next!=null&&ApplyOwnGroupChange(next);
        });
    }
    /// The group's photo as a thumbnail, where it has one.
    public byte[]?GroupPhotoThumb(String g)=>Groups.TryGetValue(g,out var chain)
        ?chain.Latest.Photo?.Th:null;
    public String?GroupPhotoFile(String g)
    {
        if(!Groups.TryGetValue(g,out var chain)||chain.Latest.Photo is not{}photo)return null;
        return Content.File(photo.Sha256);
    }
    /// Whether the user may put a photo on this group — admins only, by the same rule
    /// that governs every other change.
    public Boolean CanSetGroupPhoto(String g)=>_identity is{}me
        &&Groups.TryGetValue(g,out var chain)
        &&chain.Latest.Member(me.Id)?.IsAdmin==true
        &&!chain.IsEnded;
    /// Set the group's photo — one already prepared as a full size copy and a thumbnail.
    public Task<Boolean>SetGroupPhoto(String g,Byte[]full,Byte[]thumb)
    {
        return _loop.Invoke(()=>
        {
            if(_identity is not{}me||!Groups.TryGetValue(g,out var chain)
                // Something to show, and no larger than a group photo may be.
                || full.Length<1||full.Length>GroupPhoto.MaxBytes||thumb.Length<1||thumb.Length>GroupPhoto.MaxThumbnailBytes)
                return false;
            String sha;
            // The full copy is stored before the chain changes, so members asked for it can be
            // served it.
            try{sha=Content.Store(full);}catch(Exception e)
            {
                CoreLog.E(Tag,"Couldn't store the group photo",e);
                return false;
            }
            var photo=new GroupPhoto(thumb,sha,full.Length);
            var previous=chain.Latest.Photo?.Sha256;
            var next=chain.Changed(me,null,null,null,new GroupPhotoChange.Set(photo));
            if(next==null||!ApplyOwnGroupChange(next))return false;
            // The new photo is offered only once the change has been applied.
            OfferGroupPhoto(next);
            // The old photo's content is removed only when it differs, because setting the same
            // picture again must not delete the file now in use.
            if(previous!=sha)RemoveIfUnused(previous);
            return true;
        });
    }
    public Task<Boolean>RemoveGroupPhoto(String g)
    {
        return _loop.Invoke(()=>
        {
            if(_identity is not{}me||!Groups.TryGetValue(g,out var chain)
                ||chain.Latest.Photo is not{}photo)return false;
            var next=chain.Changed(me,null,null,null,GroupPhotoChange.RemoveIt);
            if(next==null||!ApplyOwnGroupChange(next))return false;
            RemoveIfUnused(photo.Sha256);
            return true;
        });
    }
    // No conversation message: this is bookkeeping two devices keep between them, not
    // something worth telling the chat list about.
    private void OfferGroupPhoto(GroupChain chain)
    {
        if(chain.Latest.Photo is not{}photo)return;
        var offer=FileOffer.Create(Guid.NewGuid().ToString(),Rules.NowMs(),"group-photo.jpg",
            photo.Size,"image/jpeg",photo.Sha256,chain.GroupId,false)
            with{Kind="group-photo"};
        foreach(var recipient in GroupRecipients(chain.GroupId))
            if(_sessions.TryGetValue(recipient,out var sessions)
                // The latest channel to the person that is not one of the user's own devices.
                &&sessions.LastOrDefault(x=>!IsOwnDevice(x))is{}active)
                Fire(active,new[]{new SessionMessage.Offer(offer)});
    }
    // The size of the photo one of these groups holds, when something asks for it.
    private Int64?GroupPhotoSize(String sha256,IEnumerable<String>groups)
    {
        foreach(var g in groups)
            if(Groups.TryGetValue(g,out var chain)&&chain.Latest.Photo is{}p&&p.Sha256==sha256)
                return p.Size;
        return null;
    }
    /// Fetch the photos of the user's groups that this device does not hold yet, from
    /// whoever has them.
    private void FetchGroupPhotos()
    {
        if(!_isRunning||_identity is not{}me)return;
        foreach(var chain in Groups.Values)
        {
            if(chain.Latest.Photo is not{}photo||chain.Latest.Member(me.Id)==null)continue;
            var sha=photo.Sha256;
            // Photos are skipped when already held, already being fetched, or already known to be
            // unavailable.
            if(Content.HasFile(sha)||_folderFetches.ContainsKey(sha)||_unavailable.ContainsKey(sha))continue;
            // Somebody is sending it already: the table is theirs to keep then, and taking
            // it would only tell them a thing they have been told already.
            if(_chunkSources.TryGetValue(sha,out var source)&&_sessions.ContainsKey(source))continue;
            // The size is recorded before the request so that incoming chunks can be checked
            // against it.
            _incomingSizes[sha]=photo.Size;
            // The fetch starts with whoever made the latest version, which may be no one if that
            // id does not parse.
            _folderFetches[sha]=new(chain.GroupId,SoltetorId.Parse(chain.Latest.By),
                new ImmutableSet(),null,true,null,0);
            RequestFolderFile(sha);
        }
    }
    /// Leave a group.
    public Task<Boolean>LeaveGroup(String g)=>_loop.Invoke(()=>
        _identity is{}me&&Groups.TryGetValue(g,out var chain)
            &&chain.Leaving(me) is{}next&&ApplyOwnGroupChange(next));
    public Boolean CanLeave(String g)=>_identity is{}me
        &&Groups.TryGetValue(g,out var chain)
        &&chain.Leaving(me)!=null;
    /// End a group for everyone. The chain holds every version of it, so the history it
    /// recorded is still readable once asked for.
    public Task<Boolean>EndGroup(String g)=>_loop.Invoke(()=>
        _identity is{}me&&Groups.TryGetValue(g,out var chain)
            &&chain.Ending(me) is{}next&&ApplyOwnGroupChange(next));
    /// Whether the user may end this group.
    public Boolean CanEndGroup(String g)=>_identity is{}me
        &&Groups.TryGetValue(g,out var chain)
        &&chain.Ending(me)!=null;
    /// Whether a group has been brought to an end for everyone.
    public Boolean IsGroupEnded(String g)=>Groups.TryGetValue(g,out var chain)&&chain.IsEnded;
}
