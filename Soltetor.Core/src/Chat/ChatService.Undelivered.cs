using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Chat;

public sealed partial class ChatService : IDisposable
{
  /// <summary>
  /// Does nothing for a peer already marked as left, or one with neither a direct chat nor a shared
  /// group. Otherwise it writes a "left" line into each of those chats and clears every piece of
  /// per-peer state that is still owed.
  /// </summary>
  private void ReceiveLeft(SoltetorId peer)
  {
    if (HasLeft(peer))
    {
      return;
    }
    var chat = _store.Conversation(peer);
    var groups = GroupsWith(peer);
    if (chat == null && groups.Count == 0)
    {
      return;
    }
    // The name falls back in order: the direct chat's name, then the first group member name that
    // differs from the bare ID display, then a name remembered earlier, then the display form of
    // the ID itself.
    var name = chat?.Name
      ?? groups.Select(g => MemberName(peer.Raw, g)).FirstOrDefault(n => n != peer.Display)
      ?? _knownNames.GetValueOrDefault(peer)
      ?? peer.Display;
    var now = Rules.NowMs();
    Try(() =>
    {
      _store.MarkPeerLeft(peer);
      if (chat != null)
      {
        _store.InsertEvent(peer.Raw, $"left-{peer.Raw}", Leaving.SystemLine(name), now);
      }
      foreach (var g in groups)
      {
        _store.InsertGroupEvent(g, $"left-{peer.Raw}-{g}", Leaving.SystemLine(name), now);
      }
    }, "left");
    // Builds a new set instead of adding in place, so any reference to the previous set stays
    // unchanged. This must come before DropGroupCopies, so that its log line reports "they left".
    _left = new HashSet<string>(_left) { peer.Raw };
    DropGroupCopies(peer);
    _owedAccepts.Remove(peer);
    _pendingControl.Remove(peer);
    _groupStateOwed.Remove(peer);
    _gone.Remove(peer);
    foreach (var key in _owedPins.Keys.Where(k => k.Item1 == peer).ToList())
    {
      _owedPins.Remove(key);
    }
    foreach (var key in _owedChanges.Keys.Where(k => k.Item1 == peer).ToList())
    {
      _owedChanges.Remove(key);
    }
    foreach (var key in _owedReceipts.Where(o => o.Value.Item1 == peer).Select(o => o.Key).ToList())
    {
      _owedReceipts.Remove(key);
    }
    // The trailing space in the prefix keeps keys of a different peer whose raw ID merely starts
    // with this one from matching: for peer "ab", the key "ab x" is removed but "abc x" is not.
    foreach (var key in _farSent.Keys.Where(k => k.StartsWith(peer.Raw + " ", StringComparison.Ordinal)).ToList())
    {
      _farSent.Remove(key);
    }
    if (_sessions.TryGetValue(peer, out var sessions))
    {
      // Iterates a snapshot, so a change to the session list during Close cannot break the
      // enumeration.
      foreach (var session in sessions.ToList())
      {
        session.Close();
      }
    }
    StopTyping(peer);
    if (Online.Contains(peer))
    {
      Online = Online.Where(p => p != peer).ToHashSet();
    }
    if (OpenApps.Contains(peer))
    {
      OpenApps = OpenApps.Where(p => p != peer).ToHashSet();
    }
    CoreLog.I(Tag, $"{peer.Raw} has deleted their Soltetor ID");
  }

  /// <summary>
  /// Returns null for incoming, file, deleted or event messages and for an unparsable peer ID.
  /// Otherwise it returns the "left" note for an unread message to a departed peer, or the general
  /// note when Undelivered.ShowsNote agrees.
  /// </summary>
  public string? UndeliveredNote(StoredMessage message, string name)
  {
    if (!message.IsOutgoing || message.File != null || message.IsDeleted || message.IsEvent
      || SoltetorId.Parse(message.PeerId) is not { } peer)
    {
      return null;
    }

    // Relies on the enum ordering: every state at or above Read counts as read.
    var read = message.State >= MessageState.Read;
    var gone = _gone.Contains(peer);
    // For a read-but-unacknowledged message, or a peer whose inbox is gone, the age is measured up
    // to now rather than stopping at the send time.
    var latest = message.State == MessageState.ReadUnacknowledged || gone
      ? Rules.NowMs()
      : message.Timestamp;

    if (HasLeft(peer) && !read)
    {
      return Undelivered.LeftNote(name);
    }
    return Undelivered.ShowsNote(
        message.Timestamp,
        latest,
        read,
        gone,
        _heardFrom.TryGetValue(peer, out var heard) ? heard : null)
      ? Undelivered.Note(name)
      : null;
  }

  /// <summary>
  /// True only for non-file messages still waiting on an acknowledgement that Undelivered.Stale
  /// judges too old.
  /// </summary>
  private static bool IsStale(StoredMessage m, long now)
  {
    return m.State == MessageState.ReadUnacknowledged && m.File == null
      && Undelivered.Stale(m.Timestamp, now, false);
  }

  private void InboxGone(SoltetorId peer)
  {
    // HashSet.Add returns false for a peer already marked, so repeated reports neither log nor
    // reload again.
    if (!_gone.Add(peer))
    {
      return;
    }
    CoreLog.I(Tag, $"{peer.Raw}'s inbox is gone");
    DropGroupCopies(peer);
    Reload();
  }

  private void DropGroupCopies(SoltetorId peer)
  {
    // Starts empty so that a store failure caught by Try leaves the count at zero and nothing is
    // logged.
    var dropped = new List<(string GroupId, string MessageId)>();
    Try(() => dropped = _store.DropGroupCopies(peer), "drop group copies");
    if (dropped.Count > 0)
    {
      CoreLog.I(Tag,
          $"{dropped.Count} group {(dropped.Count == 1 ? "copy" : "copies")} to {peer.Raw} given up: {(HasLeft(peer) ? "they left" : "inbox gone")}");
    }
  }

  private void HealGroupReceipts()
  {
    // The flag is set before the work runs, so this runs at most once per service, even when the
    // store call fails.
    if (_groupReceiptsHealed)
    {
      return;
    }
    _groupReceiptsHealed = true;
    var changed = 0;
    Try(() => changed = _store.HealGroupReceipts(_store.LeftPeers()), "heal group receipts");
    if (changed > 0)
    {
      CoreLog.I(Tag,
          $"group receipts healed: {changed} message{(changed == 1 ? "" : "s")} no longer pending");
      Reload();
    }
  }

  public string? GroupUndeliveredNote(StoredMessage message)
  {
    // Covers a single message. A store failure yields no note rather than an exception.
    if (!IsGroupNoteCandidate(message, out var group))
    {
      return null;
    }
    List<(string Peer, MessageState State)> receipts;
    try
    {
      receipts = _store.GroupReceipts(group, message.Id);
    }
    catch
    {
      return null;
    }
    return GroupUndeliveredNote(
        message,
        group,
        [.. from r in receipts where r.State == MessageState.GivenUp select r.Peer]);
  }

  /// <summary>
  /// The batch form makes one store query for the whole group, keyed by message ID. Messages with
  /// no given-up receipts, or belonging to another conversation, get no entry. The result is empty
  /// when the query fails or finds nothing.
  /// </summary>
  public Dictionary<string, string> GroupUndeliveredNotes(
    string g,
    IEnumerable<StoredMessage> messages)
  {
    var result = new Dictionary<string, string>();
    Dictionary<string, List<string>> receipts;
    try
    {
      receipts = _store.GivenUpReceipts(g);
    }
    catch
    {
      return result;
    }
    if (receipts.Count == 0)
    {
      return result;
    }
    foreach (var message in messages)
    {
      if (receipts.TryGetValue(message.Id, out var people)
          && IsGroupNoteCandidate(message, out var group) && group == g
          && GroupUndeliveredNote(message, g, people) is { } note)
      {
        result[message.Id] = note;
      }
    }
    return result;
  }

  private static bool IsGroupNoteCandidate(StoredMessage message, out string group)
  {
    // The out value must be assigned on every path. It stays "" when the message is not a
    // candidate.
    group = "";
    return message.IsOutgoing && !message.IsDeleted && !message.IsEvent
      && MessageStore.GroupIdOf(message.PeerId) is { } g
      && (group = g) != null;
  }

  private string? GroupUndeliveredNote(
    StoredMessage message,
    string g,
    IEnumerable<string> givenUp)
  {
    // Keeps a member when it is unparsable, has left, or has not been heard from since the message
    // was sent. For a message at 1000, a member last heard at 1500 is dropped, and one heard at
    // 900 is kept.
    var considered = InMemberOrder(g, givenUp)
      .Where(m => SoltetorId.Parse(m) is not { } id || HasLeft(id)
          || !_heardFrom.TryGetValue(id, out var at) || at < message.Timestamp)
      .ToList();
    if (considered.Count == 0)
    {
      return null;
    }
    var names = KnownMemberNames([.. considered], g);
    // The count is passed separately because names omits members who have no known name.
    return GroupTicks.CouldntDeliver(considered.Count, names);
  }

  private List<string> InMemberOrder(string g, IEnumerable<string> members)
  {
    // Sorts members by their position in the group's latest member list. Members missing from it
    // get int.MaxValue and go last; OrderBy is stable, so they keep their input order.
    var order = Groups.TryGetValue(g, out var chain)
      ? [.. chain.Latest.Members.Select(x => x.Id)]
      : new List<string>();
    return [.. members.OrderBy(m =>
    {
      var i = order.IndexOf(m);
      return i < 0 ? int.MaxValue : i;
    })];
  }

  public List<string> KnownMemberNames(IEnumerable<string> members, string g)
  {
    var names = new List<string>();
    foreach (var m in members)
    {
      var name = MemberName(m, g);
      // A name equal to the fallback display (or to the raw string, when it does not parse) means
      // no real name is known, so that member is left out.
      if (name != (SoltetorId.Parse(m)?.Display ?? m))
      {
        names.Add(name);
      }
    }
    return names;
  }

  private void HeardFrom(SoltetorId peer)
  {
    _heardFrom[peer] = Rules.NowMs();
    // A message from a peer marked as gone clears the mark, and a reload then recomputes the notes
    // that depended on it.
    if (_gone.Remove(peer))
    {
      Reload();
    }
  }

  public async Task LeaveSoltetorAsync()
  {
    Task sends;
    try
    {
      // Invoke runs SendLeftToEveryone on the service loop. Awaiting it yields the inner task that
      // covers the actual sends.
      sends = await _loop.Invoke(SendLeftToEveryone);
    }
    catch (Exception e)
    {
      CoreLog.W(Tag, $"Couldn't send LEFT: {e.Message}");
      return;
    }
    // Waits for the sends or for Leaving.SendCapMs, whichever comes first. Sends still running are
    // not cancelled.
    await Task.WhenAny(sends, Task.Delay(Leaving.SendCapMs));
    if (_directory is not { } directory || _identity is not { } me)
    {
      return;
    }
    try
    {
      // Removing our directory record gets up to five seconds before leaving proceeds without it.
      await Task.WhenAny(directory.ForgetAsync(me), Task.Delay(5000));
    }
    catch (Exception e)
    {
      CoreLog.W(Tag, $"Couldn't forget our directory record: {e.Message}");
    }
  }

  private Task SendLeftToEveryone()
  {
    if (_identity is not { } me)
    {
      return Task.CompletedTask;
    }
    var left = new SessionMessage.Left(Rules.NowMs());
    var people = new HashSet<SoltetorId>();
    // The recipients are everyone in active, archived or requested chats, plus every member of
    // each group that has not ended and that we still belong to. The set removes duplicates.
    foreach (var c in Conversations.Concat(Archived).Concat(SentRequests))
    {
      if (SoltetorId.Parse(c.PeerId) is { } p)
      {
        people.Add(p);
      }
    }
    foreach (var chain in Groups.Values.Where(c => !c.IsEnded && c.Latest.Member(me.Id) != null))
    {
      foreach (var m in chain.Latest.Members)
      {
        if (m.SoltetorId is { } p)
        {
          people.Add(p);
        }
      }
    }
    people.Remove(me.Id);
    var work = new List<Task>();
    foreach (var peer in people)
    {
      if (HasLeft(peer) || IsBlocked(peer))
      {
        continue;
      }
      // Prefers the most recent open session that is not one of our own devices. Otherwise the
      // message is queued for far delivery without waking the peer.
      if (_sessions.TryGetValue(peer, out var sessions) && sessions
        .LastOrDefault(s => !IsOwnDevice(s) && !s.IsClosed) is { } session)
      {
        work.Add(SendSessionAsync(session, left));
      }
      else
      {
        SendFar(left, peer, wake: false, false, "left", null);
      }
    }
    // The count includes peers that were skipped as left or blocked.
    CoreLog.I(Tag, $"LEFT to {people.Count} people");
    // Adding the far queue's task makes the returned task also wait for the queued far sends.
    work.Add(_farQueue!);
    return Task.WhenAll(work);
  }

  private void ReceiveFileRing(SoltetorId peer, long ringTs)
  {
    var now = ClockOffset.NowMs();
    // Forgets shown-ring IDs older than 600000 ms, which is ten minutes.
    foreach (var key in _fileRingsShown.Where(s => now - s.Value >= 600000)
      .Select(s => s.Key).ToList())
    {
      _fileRingsShown.Remove(key);
    }
    var id = FileRing.ShownId(peer.Raw, ringTs);
    long? newestInbound = null;
    var chunking = _chunkSources.Values.Contains(peer);
    try
    {
      // Finds the newest incoming file time. A store failure leaves it null, and the ring is then
      // judged with no inbound history.
      foreach (var (_, at) in _store.IncomingFileTimes(peer))
      {
        if (newestInbound is not { } n || at > n)
        {
          newestInbound = at;
        }
      }
    }
    catch
    {
    }
    var blocked = IsBlocked(peer);
    var showsAlert = DirectChat.Allowed(_store.Conversation(peer), blocked, HasLeft(peer));
    var connects = !HasLeft(peer) && FileRing.Connects(
        ringTs,
        now,
        showsAlert,
        SharesGroup(peer),
        blocked);
    // FileRing.Dropped gives a reason to suppress the alert, or null. Only when the result is null
    // is the ring recorded as shown, and only then is a notification raised, unless the user is
    // already viewing this peer.
    if (FileRing.Dropped(
        ringTs,
        now,
        showsAlert,
        _fileRingsShown.ContainsKey(id),
        newestInbound,
        chunking,
        blocked) is { } reason)
    {
      CoreLog.I(Tag, FileRing.LogLine(peer.Raw, reason));
    }
    else
    {
      _fileRingsShown[id] = now;
      if (!IsLooking(peer.Raw))
      {
        Notify?.Invoke(new Alert(DisplayNameOf(peer), "Sent you a file", peer.Raw));
      }
    }
    if (FileRing.Row(ringTs, now, showsAlert, newestInbound, chunking, blocked))
    {
      _fileRingsShown[id] = now;
      FileRings = new Dictionary<SoltetorId, long>(FileRings) { [peer] = ringTs };
      Publish();
      // The timer clears the row only if the stored timestamp still matches. If a newer ring
      // replaced ring 100 with ring 200, the timer for 100 leaves it alone.
      _loop.Launch(async () =>
      {
        await Task.Delay(TimeSpan.FromMilliseconds(FileRing.Remaining(ringTs, now) + 50));
        if (FileRings.TryGetValue(peer, out var at) && at == ringTs)
        {
          ClearFileRing(peer);
        }
      });
    }
    if (connects)
    {
      Connect(peer);
      if (MayConnectOverInternet(peer))
      {
        StartInternetSession(peer, false, true);
      }
    }
  }

  private void ClearFileRing(SoltetorId peer)
  {
    if (!FileRings.ContainsKey(peer))
    {
      return;
    }
    // Builds a new dictionary instead of removing in place, matching how FileRings is replaced
    // elsewhere.
    FileRings = FileRings.Where(r => r.Key != peer).ToDictionary(r => r.Key, r => r.Value);
    Publish();
  }

  private static string RingKey(SoltetorId peer, string fileId) => $"{peer.Raw} file {fileId}";

  /// <summary>
  /// Only a ring still queued under this key is marked cancelled. Otherwise nothing happens.
  /// </summary>
  private void CancelFileRing(SoltetorId peer, string fileId)
  {
    var key = RingKey(peer, fileId);
    if (_ringsQueued.Contains(key))
    {
      _ringsCancelled.Add(key);
    }
  }

  public bool CanTakeCalls { get; set; }

  public event Action<string>? CallEnded;
  public event Action<string>? Notice;

  private void ReceiveCallOffer(
    CallSignal.Offer offer,
    SoltetorId peer,
    Action<CallSignal.End> answer)
  {
    var now = ClockOffset.NowMs();
    PruneCalls(now);
    // A blocked or disallowed caller gets an End with the reason, but only while the offer is
    // fresh. Stale offers get no reply.
    if (DirectChat.CallDecline(DirectChat.Allowed(
        _store.Conversation(peer),
        IsBlocked(peer),
        HasLeft(peer))) is { } why)
    {
      if (CallNotice.IsFresh(offer.Ts, now))
      {
        answer(new CallSignal.End(offer.Call, why));
      }
      return;
    }
    var ringId = CallNotice.RingId(offer.Call);
    var decision = CallNotice.Decide(
        offer.Ts,
        now,
        _callEnds.ContainsKey(offer.Call),
        _callsShown.ContainsKey(ringId),
        _callsShown.ContainsKey(CallNotice.MissedId(offer.Call)));
    var kind = CallNotice.KindOf(offer.Video, offer.Screen);
    switch (decision)
    {
      case CallNotice.Decision.Ring:
        // Without call support, the call is marked as having rung, the caller is told it is
        // unsupported, and a missed-call alert is shown instead of a ringing one.
        if (!CanTakeCalls)
        {
          _callsShown[ringId] = now;
          answer(CallSignal.UnsupportedEnd(offer.Call));
          Try(
              () => _store.InsertEvent(
                  peer.Raw,
                  $"call-{offer.Call}",
                  "Missed voice call (not supported on Windows yet)",
                  Rules.NowMs()),
              "call line");
          ShowCall(peer, offer, kind, false, now);
          break;
        }
        // The answer callback is kept so that a later decline can reply on the same channel.
        _ringing[offer.Call] = (peer, offer, answer);
        ShowCall(peer, offer, kind, true, now);
        // If the call is still ringing once the offer's remaining time plus 50 ms has passed, it
        // becomes missed. Calls already accepted or declined have left _ringing.
        _loop.Launch(async () =>
        {
          await Task.Delay(TimeSpan.FromMilliseconds(
            CallNotice.Remaining(offer.Ts, now) + 50));
          if (_ringing.ContainsKey(offer.Call))
          {
            MissCall(offer.Call);
          }
        });
        break;
      case CallNotice.Decision.Missed:
        CallEnded?.Invoke(offer.Call);
        Try(() => _store.InsertEvent(
            peer.Raw,
            $"call-{offer.Call}",
            CallNotice.Body(kind, true),
            Rules.NowMs()), "call line");
        ShowCall(peer, offer, kind, false, now);
        break;
    }
  }

  private void ReceiveCallEnd(CallSignal.End end, SoltetorId peer)
  {
    var now = ClockOffset.NowMs();
    PruneCalls(now);
    // The end time is recorded so that an offer for this call arriving afterwards is decided as
    // already ended.
    _callEnds[end.Call] = now;
    // Only an end from the peer who made the offer stops the ringing.
    if (_ringing.TryGetValue(end.Call, out var call) && call.Peer == peer)
    {
      MissCall(end.Call);
    }
  }

  private void MissCall(string callId)
  {
    // Remove fails for a call that was already accepted, declined or missed, so each call is
    // missed at most once.
    if (!_ringing.Remove(callId, out var call))
    {
      return;
    }
    var kind = CallNotice.KindOf(call.Offer.Video, call.Offer.Screen);
    CallEnded?.Invoke(callId);
    Try(() => _store.InsertEvent(
        call.Peer.Raw,
        $"call-{callId}",
        CallNotice.Body(kind, true),
        Rules.NowMs()), "call line");
    if (!_callsShown.ContainsKey(CallNotice.MissedId(callId)))
    {
      ShowCall(call.Peer, call.Offer, kind, false, ClockOffset.NowMs());
    }
    Reload();
  }

  private void ShowCall(
    SoltetorId peer,
    CallSignal.Offer offer,
    CallNotice.Kind kind,
    bool ringing,
    long now)
  {
    // The shown time is kept under the ring ID or the missed ID. Later offers and misses check
    // those IDs, so neither alert is raised twice.
    _callsShown[ringing ? CallNotice.RingId(offer.Call) : CallNotice.MissedId(offer.Call)] = now;
    var name = DisplayNameOf(peer);
    Notify?.Invoke(new Alert(
        name,
        CallNotice.Body(kind, !ringing),
        peer.Raw,
        Call: new CallAlert(offer.Call, peer.Raw, kind, ringing, offer.Ts)));
  }

  /// <summary>Sends one message on a session; a failure is logged, not thrown.</summary>
  private async Task SendSessionAsync(SecureSession session, SessionMessage message)
  {
    try { await session.SendAsync(message); }
    catch (Exception e) { CoreLog.W(Tag, "Send to " + session.RemoteId.Raw + " failed: " + e.Message); }
  }

  public event Action<SoltetorId, CallSignal.Offer>? CallAccepted;

  public void AcceptCall(string callId)
  {
    _loop.Run(() =>
    {
      // Accepts only a call that is still ringing and fresh, and only if a handler is subscribed
      // to CallAccepted.
      if (_ringing.TryGetValue(callId, out var call)
          && CallNotice.IsFresh(call.Offer.Ts, ClockOffset.NowMs())
          && CallAccepted != null)
      {
        _ringing.Remove(callId);
        CallEnded?.Invoke(callId);
        CallAccepted(call.Peer, call.Offer);
        return;
      }
      // A call that is stale or has no handler is treated as missed. In every case except a
      // successful accept, the user is told the call ended.
      if (_ringing.ContainsKey(callId))
      {
        MissCall(callId);
      }
      Notice?.Invoke("The call ended");
    });
  }

  public void DeclineCall(string callId) => _loop.Run(() =>
  {
    if (!_ringing.Remove(callId, out var call))
    {
      return;
    }
    CallEnded?.Invoke(callId);
    // The caller hears "declined" through the stored callback, while the local log records the
    // call with the same line a missed call gets.
    call.Answer(new CallSignal.End(callId, "declined"));
    Try(() => _store.InsertEvent(
        call.Peer.Raw,
        $"call-{callId}",
        CallNotice.Body(CallNotice.KindOf(call.Offer.Video, call.Offer.Screen), true),
        Rules.NowMs()), "call line");
    Reload();
  });

}
