namespace Soltetor.Core.Internet;

using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;
using SIPSorcery.Net;

/// The internet rung: a WebRTC data channel to a peer, signalled through the inbox and kept open
/// as this peer's session. Started when files wait, when a chat warms up, or as an extra session
/// beside one that already works. An empty-candidate Ice signal means gathering is done.
public sealed class InternetConnector
{
  /// At most this many internet sessions to one peer, and at most this many offers of our own
  /// waiting for an answer at once.
  public const int MaxStarting = 3;

  const string Tag = "SoltetorInternet";

  readonly InternetSession.Attempts _attempts = new();
  readonly Dictionary<string, Link> _links = [];                 // keyed by Rtc, for signals and gathered candidates
  readonly Dictionary<SoltetorId, string> _pending = [];          // peer → the Rtc of their current attempt
  readonly Dictionary<string, List<RTCIceCandidateInit>> _earlyCandidates = [];
  TurnPass? _pass;
  long? _turnLimitedAt;
  readonly Dictionary<SoltetorId, long> _extraFailedAt = [];
  IReadOnlySet<SoltetorId> _unopened = new HashSet<SoltetorId>();

  Soltetor.Core.Identity.Identity _identity;
  EventLoop _loop;

  /// TURN passes are not asked for while the relay says the quota is spent.
  public bool TurnLimited => TurnLimit.IsLimited(_turnLimitedAt, Rules.NowMs());

  /// A woken attempt to this peer ended without a session.
  public bool AttemptFailed(SoltetorId peer) => _unopened.Contains(peer);

  void SetUnopened(SoltetorId peer, bool unopened)
  {
    if (_unopened.Contains(peer) == unopened) return;
    // A new set is built rather than mutated, so a caller holding the old set from AttemptFailed's
    // source never sees it change underfoot; the early return also skips the copy when nothing
    // would change.
    var next = new HashSet<SoltetorId>(_unopened);
    if (unopened) next.Add(peer); else next.Remove(peer);
    _unopened = next;
  }

  public InternetConnector(Soltetor.Core.Identity.Identity identity, EventLoop loop) { _identity = identity; _loop = loop; }

  /// Signalling out; `waking`: the recipient's device may be away.
  public Action<RtcSignal, SoltetorId, bool> Send { get; set; } = (_, _, _) => { };
  /// Fetches TURN credentials: a pass, a limit saying the quota is spent, or Unavailable.
  public Func<Task<TurnResult>> Turn { get; set; } = () => Task.FromResult<TurnResult>(new TurnResult.Unavailable());
  /// Whether an internet connection to this peer is wanted and allowed.
  public Func<SoltetorId, bool> MayConnect { get; set; } = _ => false;
  /// Any session at all.
  public Func<SoltetorId, bool> HasSession { get; set; } = _ => false;
  /// Is there already a Local or Direct session for this peer? If so an internet session would
  /// just duplicate a route that's already up.
  public Func<SoltetorId, bool> HasDirectSession { get; set; } = _ => false;
  /// A session is open: attach the sender and drain the queue.
  public Action<SecureSession> OnSession { get; set; } = _ => { };
  public Action OnChange { get; set; } = () => { };

  /// Offers and answers still exchanging — for the queued file's status line.
  public IReadOnlySet<SoltetorId> Connecting { get; private set; } = new HashSet<SoltetorId>();

  /// How a started connection was wanted.
  enum Kind
  {
    /// A file is waiting: the peer is woken and the transfer waits out a closed door.
    Files,
    /// A chat was opened: signalling goes out, but they are woken only when a file follows.
    WarmUp,
    /// A second door beside a session that already works.
    Extra,
  }

  /// One internet connection attempt or session.
  sealed class Link
  {
    public Link(string rtc, SoltetorId peer, bool isInitiator, Kind kind = Kind.Files)
    {
      Rtc = rtc;
      Peer = peer;
      IsInitiator = isInitiator;
      this.Kind = kind;
      Woken = kind == Kind.Files;
      PendingCandidates = [];
      Unsent = [];
    }

    public string Rtc { get; }
    public SoltetorId Peer { get; }
    public bool IsInitiator { get; }
    public readonly Kind Kind;
    /// Signalling sent in this link was a wake.
    public bool Woken;
    public RtcSignal.Offer? Offer;        // kept to resend as a wake
    public RTCPeerConnection? Connection;
    public RTCDataChannel? Channel;
    public ChannelTransport? Transport;

    public bool HasRemoteDescription;
    public List<RTCIceCandidateInit> PendingCandidates;
    public readonly List<RtcSignal> Unsent;      // candidates gathered before the description is sent
    public bool Described;                       // the description is out; send the candidates too
    public bool Handshaking;
    public SecureSession? Session;

    public CancellationTokenSource? Timeout;
    public bool Ended;
  }

  /// A file's door may not be open yet, so its internet attempt starts now. Fresh attempts (a new
  /// send) ignore an earlier failure's cooldown. Skips while an attempt or session already runs.
  public void Start(SoltetorId peer, bool now = false)
  {
    if (now) _attempts.ForgetFailures(peer);
    // Wake must run before Begin: Begin would refuse anyway because the peer is pending, so
    // without this the file's arrival would never restamp the warm-up's offer as a wake.
    if (Wake(peer)) return;  // the warm-up is still waiting: this is the wake, not a second attempt
    Begin(peer, Kind.Files, $"Connecting to {peer.Raw} over the internet");
  }

  /// A chat was opened: start the internet connection now, so it may well be ready before the
  /// first message or file. Signalling only — the peer's device is not woken.
  public void WarmUp(SoltetorId peer, WarmUp.Reason reason)
  {
    Begin(peer, Kind.WarmUp, $"Warming up an internet session to {peer.Raw} ({reason.ToString().ToLowerInvariant()})");
  }

  /// A second door beside an internet session that already works — worth doing while a transfer
  /// crawls over one door. Not when a direct session exists or the limit is reached.
  public void StartExtra(SoltetorId peer)
  {
    if (_pending.ContainsKey(peer) || ExtraFailedRecently(peer)) return;
    var have = InternetSessions(peer);
    // An extra needs at least one working internet session to sit beside, and stops below
    // MaxStarting; with MaxStarting 3 and two live sessions this opens the third, logged as "3 of
    // 3".
    if (have < 1 || have >= MaxStarting || HasDirectSession(peer) || !MayConnect(peer)) return;
    Begin(peer, Kind.Extra, $"Opening another internet session to {peer.Raw} ({InternetSessions(peer) + 1} of {MaxStarting})");
  }

  /// A file waits and an earlier warm-up is still waiting on the peer: the same offer, stamped
  /// as a wake, may reach a device that was asleep when the warm-up was signalled. True: nothing
  /// more to do; false: no such attempt.
  public bool Wake(SoltetorId peer)
  {
    if (!_pending.TryGetValue(peer, out var rtc)
        || !_links.TryGetValue(rtc, out var link) || link.Kind != Kind.WarmUp
        || link.Woken || !link.IsInitiator || link.HasRemoteDescription || link.Session != null)
    {
      return false;
    }

    link.Woken = true;
    CoreLog.I(Tag, "A file waits for " + peer.Raw + ": the warm-up's offer again, waking them");
    if (link.Offer is { } offer) Send(offer, peer, true);  // resend stamped as a wake — they may have been asleep
    StartTimeout(link);  // the wait is the peer's to fill now
    return true;
  }

  /// Live internet sessions to a peer (ended or closed ones excluded).
  public int InternetSessions(SoltetorId peer) =>
    _links.Values.Count(l => l.Peer == peer && l.Session is { } s && !l.Ended && !s.IsClosed);

  // A started extra that never opened is not retried within a minute.
  public bool ExtraFailedRecently(SoltetorId peer) =>
    _extraFailedAt.TryGetValue(peer, out var at) && Rules.NowMs() - at < ParallelSessions.ExtraRetryAfterMs;

  void Begin(SoltetorId peer, Kind kind, string log)
  {
    // A second door is allowed while sessions already work; an attempt already to the peer is not
    // doubled.
    if (kind != Kind.Extra && (!_attempts.CanStart(peer) || HasSession(peer))) return;
    if (_pending.ContainsKey(peer) || !MayConnect(peer)) return;

    // Own pending offer-waiters are bounded (MaxStarting).
    if (_links.Values.Count(l => l.IsInitiator && l.Session == null) >= MaxStarting) return;

    var link = new Link(RtcSignal.NewId(), peer, true, kind);
    Begin(link);
    CoreLog.I(Tag, log);

    _loop.Launch(async () =>
    {
      try
      {
        var pc = await MakeConnection(link);
        var channel = await pc.createDataChannel("soltetor",
          new RTCDataChannelInit { ordered = true });
        // The attempt may have ended while the connection or channel was being made; a stale link
        // must not attach or send anything.
        if (!IsCurrent(link)) return;
        Attach(channel, link);

        var offer = pc.createOffer();
        await pc.setLocalDescription(offer);
        if (!IsCurrent(link)) return;
        Described(link, new RtcSignal.Offer(link.Rtc, Rules.NowMs(), offer.sdp));
      }
      catch (Exception e)
      {
        Fail(link, "couldn't make an offer: " + e.Message);
      }
    });
  }

  public bool FailedRecently(SoltetorId peer) => _attempts.FailedRecently(peer);

  public bool IsConnecting(SoltetorId peer) => _pending.ContainsKey(peer);

  /// Forget every earlier failure's cooldown.
  public void ForgetFailures() => _attempts.ForgetFailures();

  /// End everything.
  public void Stop()
  {
    foreach (var link in _links.Values.ToList())
      End(link, "done");
    _earlyCandidates.Clear();
  }

  /// An Internet signal; `peer` is who the envelope names.
  public void Handle(RtcSignal signal, SoltetorId peer)
  {
    switch (signal)
    {
      case RtcSignal.Offer offer:
        Answer(offer, peer);
        break;
      case RtcSignal.Answer answer:
        if (_links.TryGetValue(answer.Rtc, out var link)
            && link.Peer == peer && link.IsInitiator && !link.HasRemoteDescription
            && link.Connection is { } pc)
        {
          if (!SetRemote(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.Sdp }, link, pc))
            Fail(link, "couldn't take the answer");
        }
        break;
      case RtcSignal.Ice ice:
        // An empty candidate is only the end-of-gathering marker and is never fed to the
        // connection.
        if (ice.Candidate.Length == 0) break;  // their ICE gathering is done
        var candidate = new RTCIceCandidateInit
          { candidate = ice.Candidate, sdpMid = ice.Mid ?? "0", sdpMLineIndex = (ushort)(ice.Index ?? 0) };
        if (_links.TryGetValue(ice.Rtc, out var match) && match.Peer == peer)
        {
          // Candidates may arrive before the remote description — held until SetRemote, not dropped.
          if (match.HasRemoteDescription && match.Connection is { } connection)
            AddCandidate(connection, candidate);
          else
            match.PendingCandidates.Add(candidate);
        }
        else if (MayConnect(peer) && _earlyCandidates.Count < MaxStarting + 1)
        {
          // before the offer arrives: hold for it (bounded by attempts, and within an attempt)
          if (!_earlyCandidates.TryGetValue(ice.Rtc, out var held))
            _earlyCandidates[ice.Rtc] = held = new List<RTCIceCandidateInit>();
          if (held.Count < 30) held.Add(candidate);
        }
        break;
      case RtcSignal.End end:
        if (!_links.TryGetValue(end.Rtc, out var doomed) || doomed.Peer != peer) break;
        CoreLog.I(Tag, peer.Raw + " ended the internet session: " + end.Why);
        doomed.Ended = true;
        // Before a session the attempt is over: their failure, or a refused extra, counts as failed.
        if (doomed.Session == null) AttemptOver(doomed, failed: end.Why == "failed" || doomed.Kind == Kind.Extra);
        TearDown(doomed);
        break;
    }
  }

  // The recipient: answer the offer — unless a live attempt of ours to the same peer wins by the
  // offer-id rule (then leave it alone: that attempt's own signals finish it), or a direct session
  // or enough internet sessions already are there; then say so (`busy`).
  void Answer(RtcSignal.Offer offer, SoltetorId peer)
  {
    // A repeated offer for a link we already have, or one too old by IsFresh, is ignored without a
    // reply.
    if (_links.ContainsKey(offer.Rtc) || !MayConnect(peer)
        || !InternetSession.IsFresh(offer.Ts))
      return;  // known/unwanted/stale signal

    if (HasDirectSession(peer) || InternetSessions(peer) >= MaxStarting)
    {
      Send(new RtcSignal.End(offer.Rtc, "busy"), peer, false);
      return;
    }

    // An attempt already to this peer: the winning offer id is answered, so both sides decide the
    // same way without coordination. An answered attempt already handshaking is left running.
    if (_pending.TryGetValue(peer, out var havePending) && _links.TryGetValue(havePending, out var mine))
    {
      // Both peers apply TheirOfferWins to the same two ids, so exactly one side answers and the
      // other keeps waiting; if ours wins we do nothing and the peer answers our offer.
      if (mine.IsInitiator && !InternetSession.TheirOfferWins(offer.Rtc, mine.Rtc))
        return;  // keep waiting for their answer
      // Our own losing offer is dropped; an answering link is replaced only before its channel
      // opened, so a handshake in progress is never abandoned.
      if (mine.IsInitiator || !mine.Handshaking)  // an opening session is never thrown away
      {
        mine.Ended = true;
        TearDown(mine);
        _attempts.Ended(peer);  // no failure cooldown
      }
    }

    var link = new Link(offer.Rtc, peer, false);
    // Candidates that beat the offer here are moved onto the new link, so SetRemote adds them once
    // the offer is set.
    if (_earlyCandidates.Remove(offer.Rtc, out var early))
      link.PendingCandidates = early;  // SetRemote feeds them in

    Begin(link);
    CoreLog.I(Tag, "Answering " + peer.Raw + "'s internet session");
    _loop.Launch(async () =>
    {
      try
      {
        var pc = await MakeConnection(link);   // early candidates are already queued above
        if (!SetRemote(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.Sdp }, link, pc))
        {
          Fail(link, "couldn't take the offer");
          return;
        }
        var answer = pc.createAnswer();
        await pc.setLocalDescription(answer);
        if (!IsCurrent(link)) return;
        Described(link, new RtcSignal.Answer(link.Rtc, answer.sdp));
      }
      catch (Exception e)
      {
        Fail(link, "couldn't answer: " + e.Message);
      }
    });
  }

  // ---- plumbing

  void Begin(Link link)
  {
    _attempts.Started(link.Peer);
    _links[link.Rtc] = link;
    // One pending attempt per peer: a later Begin overwrites the entry, which is why removals
    // check the stored Rtc first.
    _pending[link.Peer] = link.Rtc;
    UpdateConnecting();
    StartTimeout(link);
  }

  void StartTimeout(Link link)
  {
    link.Timeout?.Cancel();
    var timeout = new CancellationTokenSource();
    link.Timeout = timeout;
    _loop.Launch(async () =>
    {
      // A cancelled token means the link reached a handshake, was re-armed by a wake, or was torn
      // down; only an uncancelled delay may fail it, and then only if it is still current and has
      // no session.
      try { await Task.Delay(InternetSession.ConnectTimeout, timeout.Token); }
      catch (OperationCanceledException) { return; }
      if (IsCurrent(link) && link.Session == null)
        Fail(link, "timed out");
    });
  }

  bool IsCurrent(Link link) => _links.TryGetValue(link.Rtc, out var l) && ReferenceEquals(l, link);

  // On a loop task: ICE servers arrive, the handlers hook up. Nothing is sent until the peer
  // has our description (the candidates gathered meanwhile are held in Unsent).
  async Task<RTCPeerConnection> MakeConnection(Link link)
  {
    var servers = await IceServers();
    if (!IsCurrent(link)) throw new IOException("Attempt ended");
    var pc = new RTCPeerConnection(new RTCConfiguration
    {
      iceServers = IceOrder.OrderedForSpeed(servers).SelectMany(ToSipSorcery).ToList(),
      iceTransportPolicy = RTCIceTransportPolicy.all,
    });

    var rtc = link.Rtc;
    pc.onicecandidate += candidate =>
    {
      if (candidate is null) return;   // gathering done is signalled from the gathering state
      // Candidate lines are sent with the "candidate:" prefix whether or not the library included
      // it.
      var text = candidate.candidate.StartsWith("candidate:", StringComparison.Ordinal)
        ? candidate.candidate : "candidate:" + candidate.candidate;
      var signal = new RtcSignal.Ice(rtc, text, candidate.sdpMid, candidate.sdpMLineIndex);
      // Library events arrive on their own threads; every state change is posted to the loop so
      // the dictionaries are touched from one place.
      _loop.Run(() => Found(signal, rtc));
    };
    // The empty candidate tells the peer gathering is done.
    pc.onicegatheringstatechange += state =>
    {
      if (state == RTCIceGatheringState.complete)
        _loop.Run(() => Found(new RtcSignal.Ice(rtc, "", null, null), rtc));
    };
    pc.oniceconnectionstatechange += state =>
    {
      if (state == RTCIceConnectionState.failed)
        _loop.Run(() => IceFailed(rtc));
    };
    pc.onconnectionstatechange += state =>
    {
      if (state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed)
        _loop.Run(() => IceFailed(rtc));
    };
    pc.ondatachannel += channel =>
    {
      // Any channel other than the offerer's "soltetor" one is closed at once.
      if (channel.label != "soltetor") { channel.close(); return; }   // ours only
      ChannelTransport transport = Hook(channel, rtc);
      // Not opened here: the handshake begins from onopen.
      _loop.Run(() => ChannelArrived(channel, transport, rtc));
    };

    link.Connection = pc;
    return pc;
  }

  static IEnumerable<RTCIceServer> ToSipSorcery(IceServer server)
  {
    // stun:/turn:/turns: only; other schemes are not ICE and are skipped.
    foreach (var url in server.Urls)
    {
      if (!url.StartsWith("stun:", StringComparison.Ordinal) && !url.StartsWith("turn:", StringComparison.Ordinal)
          && !url.StartsWith("turns:", StringComparison.Ordinal))
        continue;
      yield return new RTCIceServer { urls = url, username = server.Username, credential = server.Credential };
    }
  }

  /// The ICE servers an audio call's attempts should carry: TURN passes are cached while usable,
  /// so queued messages and the call share one fetch — and a limited relay stays limited here too.
  public Task<IReadOnlyList<IceServer>> IceServersForCall() => IceServers();

  async Task<IReadOnlyList<IceServer>> IceServers()
  {
    // A cached pass serves every attempt: no fetch.
    if (_pass is { } cached && cached.IsUsable())
      return cached.Servers;
    // While the relay reports a spent quota, no fetch is made and the fallback servers are used
    // instead.
    if (TurnLimited)
      return InternetSession.FallbackServers;

    TurnResult result;
    try { result = await Turn(); }
    catch { result = new TurnResult.Unavailable(); }
    switch (result)
    {
      case TurnResult.Pass pass:
        _pass = new TurnPass(pass.Servers, Rules.NowMs());
        return pass.Servers;
      case TurnResult.Limit:
        _turnLimitedAt = Rules.NowMs();
        CoreLog.I(Tag, "TURN passes are limited for this inbox; not asking again for an hour");
        break;
    }
    CoreLog.I(Tag, "No TURN pass; trying with STUN only");
    return InternetSession.FallbackServers;
  }

  // Sets the remote description and feeds in the held candidates. False: refused.
  static bool SetRemote(RTCSessionDescriptionInit description, Link link, RTCPeerConnection connection)
  {
    var result = connection.setRemoteDescription(description);
    if (result != SetDescriptionResultEnum.OK)
    {
      CoreLog.W(Tag, $"Remote description refused: {result}");
      return false;
    }
    link.HasRemoteDescription = true;
    // Held candidates are only added after the remote description succeeds; adding them earlier
    // would be refused by the connection.
    foreach (var candidate in link.PendingCandidates)
      AddCandidate(connection, candidate);
    link.PendingCandidates = [];
    return true;
  }

  static void AddCandidate(RTCPeerConnection connection, RTCIceCandidateInit candidate)
  {
    try { connection.addIceCandidate(candidate); }
    catch (Exception e) { CoreLog.I(Tag, "Skipped a candidate: " + e.Message); }  // a bad candidate may be skipped
  }

  void Described(Link link, RtcSignal signal)
  {
    if (signal is RtcSignal.Offer) link.Offer = (RtcSignal.Offer)signal;  // kept for a later wake
    // Only an offer is ever stamped as a wake, and only for a Files link or a warm-up already
    // woken; answers and candidates never wake.
    Send(signal, link.Peer, signal is RtcSignal.Offer offer && link.Woken);
    link.Described = true;
    // Candidates gathered before the description went out are flushed right after it, so the peer
    // always gets the description first.
    foreach (var candidate in link.Unsent) Send(candidate, link.Peer, false);
    link.Unsent.Clear();
  }

  void Found(RtcSignal candidate, string rtc)
  {
    // Once a session is open, late candidates are not sent any more.
    if (!_links.TryGetValue(rtc, out var link) || link.Ended || link.Session != null) return;
    if (link.Described) Send(candidate, link.Peer, false);
    else link.Unsent.Add(candidate);
  }

  void IceFailed(string rtc)
  {
    if (!_links.TryGetValue(rtc, out var link)) return;
    // ICE can fail after the handshake too: an open session is lost, not failed.
    if (link.Session != null)
    {
      CoreLog.I(Tag, "Internet session with " + link.Peer.Raw + " lost its connection");
      link.Ended = true;
      TearDown(link);
      return;
    }
    Fail(link, "ICE failed");
  }

  // The handshake transport over the channel: frames go out through the channel, its buffered
  // amount gives backpressure, and received frames are passed on.
  ChannelTransport Hook(RTCDataChannel channel, string rtc)
  {
    ChannelTransport? transport = null;
    transport = new ChannelTransport(new ChannelTransport.Link(
      frame =>
      {
        // A frame sent while the channel is not open is refused with false rather than thrown.
        if (channel.readyState != RTCDataChannelState.open) return false;
        channel.send(frame, 0, frame.Length);
        return true;
      },
      () => channel.bufferedAmount,
      () => _loop.Run(() => TransportCancelled(rtc))));

    channel.onmessage += (_, protocol, data) =>
    {
      if (protocol == DataChannelPayloadProtocols.WebRTC_Binary)
        transport.Received(data ?? []);
      else if (protocol == DataChannelPayloadProtocols.WebRTC_Binary_Empty)
        transport.Received([]);
    };
    channel.onopen += () => _loop.Run(() => ChannelOpened(rtc));
    channel.onclose += () =>
    {
      transport.ChannelClosed();
      _loop.Run(() => ChannelClosed(rtc));
    };
    return transport;
  }

  void Attach(RTCDataChannel channel, Link link)
  {
    link.Channel = channel;
    link.Transport = Hook(channel, link.Rtc);
    // The channel may already be open before its handlers were hooked, so opening is checked here
    // as well as in onopen.
    if (channel.readyState == RTCDataChannelState.open) ChannelOpened(link.Rtc);
  }

  // An arriving channel: the offerer's ("soltetor", ordered).
  void ChannelArrived(RTCDataChannel channel, ChannelTransport transport, string rtc)
  {
    // Only an answering link without a channel takes an arriving one; extra or unexpected channels
    // are closed.
    if (!_links.TryGetValue(rtc, out var link) || link.IsInitiator || link.Channel != null)
    {
      channel.close();
      return;
    }
    link.Channel = channel;
    link.Transport = transport;
    if (channel.readyState == RTCDataChannelState.open) ChannelOpened(rtc);
  }

  void ChannelOpened(string rtc)
  {
    if (!_links.TryGetValue(rtc, out var link) || link.Transport is not { } transport
        || link.Handshaking) return;
    link.Handshaking = true;
    // Cancelling the timeout here means a slow handshake is not cut short; only its own failure
    // ends it.
    link.Timeout?.Cancel();
    _loop.Launch(async () =>
    {
      SecureSession session;
      try
      {
        session = await SecureSession.OverTransportAsync(transport, SessionPath.Internet,
          _identity, link.IsInitiator, link.Peer);
      }
      catch (Exception e)
      {
        Fail(link, "handshake failed: " + e.Message);
        return;
      }
      // An attempt torn down during the handshake gets its session closed rather than handed on.
      if (!IsCurrent(link) || link.Ended) { session.Close(); return; }

      link.Session = session;
      _attempts.Ended(link.Peer);
      SetUnopened(link.Peer, false);
      // Pending is cleared only if it still names this link; a newer attempt to the same peer
      // keeps its entry.
      if (_pending.TryGetValue(link.Peer, out var p) && p == link.Rtc)
        _pending.Remove(link.Peer);
      UpdateConnecting();
      CoreLog.I(Tag, "Internet session open with " + link.Peer.Raw + (link.Kind == Kind.Extra ? " (extra)" : ""));
      LogRoute(link);
      session.LocalAddress = LocalAddressOf(link);
      OnSession(session);
    });
  }

  void ChannelClosed(string rtc)
  {
    if (!_links.TryGetValue(rtc, out var link)) return;
    if (link.Session == null)
    {
      Fail(link, "channel closed");
      return;
    }
    link.Ended = true;
    TearDown(link);
  }

  void TransportCancelled(string rtc)
  {
    if (!_links.TryGetValue(rtc, out var link)) return;
    if (link.Session == null)
      Fail(link, "handshake ended");
    else
      End(link, "done");
  }

  void End(Link link, string why)
  {
    if (!link.Ended)
    {
      link.Ended = true;
      Send(new RtcSignal.End(link.Rtc, why), link.Peer, false);
    }

    if (link.Session == null)
      _attempts.Ended(link.Peer);
    TearDown(link);
  }

  /// The attempt is over without a session. A woken attempt marks the peer unopened; an extra
  /// never counts as a failure but is not retried for a while; a woken attempt that failed counts
  /// a failure.
  void AttemptOver(Link link, bool failed)
  {
    // Only woken attempts mark the peer unopened, so a quiet warm-up that fails does not show as a
    // failed delivery.
    if (link.Kind != Kind.Extra && link.Woken) SetUnopened(link.Peer, true);
    if (link.Kind == Kind.Extra)
    {
      _attempts.Ended(link.Peer);         // never a failure
      _extraFailedAt[link.Peer] = Rules.NowMs();
    }
    else if (failed && link.Woken)
      _attempts.Failed(link.Peer);
    else
      _attempts.Ended(link.Peer);
  }

  static void LogRoute(Link link)
  {
    try
    {
      var entry = link.Connection?.GetRtpChannel()?.NominatedEntry;
      if (entry == null) return;
      var route = new InternetRoute(WireEnd(entry.LocalCandidate), WireEnd(entry.RemoteCandidate));
      CoreLog.I(Tag, "Route to " + link.Peer.Raw + ": " + route.Summary);
    }
    catch (Exception e) { CoreLog.I(Tag, "No route to log: " + e.Message); }
  }

  internal static InternetRoute.End WireEnd(RTCIceCandidate c)
  {
    string? relayProto = null;
    if (c.type == RTCIceCandidateType.relay) relayProto = c.IceServer is { Uri.Scheme: STUNSchemesEnum.turns }
      ? "tls"
      : c.IceServer?.Protocol.ToString().ToLowerInvariant();
    return new InternetRoute.End(c.type.ToString(), c.protocol.ToString().ToLowerInvariant(), relayProto);
  }

  static System.Net.IPAddress? LocalAddressOf(Link link)
  {
    try
    {
      var candidate = link.Connection?.GetRtpChannel()?.NominatedEntry?.LocalCandidate;
      var text = candidate?.type switch
      {
        RTCIceCandidateType.host => candidate.address,
        RTCIceCandidateType.srflx or RTCIceCandidateType.prflx => candidate.relatedAddress,
        _ => null,
      };
      return text != null && System.Net.IPAddress.TryParse(text, out var address) ? address : null;
    }
    catch { return null; }
  }

  void Fail(Link link, string reason)
  {
    // Fail is called from many hooks; after the first one the link is no longer current and later
    // calls do nothing.
    if (!IsCurrent(link)) return;  // other hooks may call in after the attempt ended
    CoreLog.I(Tag, "Internet session with " + link.Peer.Raw + " failed: " + reason);
    if (!link.Ended)
    {
      link.Ended = true;
      Send(new RtcSignal.End(link.Rtc, "failed"), link.Peer, false);
    }
    AttemptOver(link, failed: true);
    TearDown(link);
  }

  void TearDown(Link link)
  {
    link.Timeout?.Cancel();
    // The link is removed only if the dictionary still holds this instance, so a replacement with
    // the same Rtc is untouched.
    if (IsCurrent(link)) _links.Remove(link.Rtc);
    if (_pending.TryGetValue(link.Peer, out var p) && p == link.Rtc)
      _pending.Remove(link.Peer);
    link.Session?.Close();
    // The transport is closed before the channel so a handshake waiting to write is released at
    // once.
    link.Transport?.ChannelClosed();  // unblocks a blocked writer (the handshake)
    var channel = link.Channel;
    var connection = link.Connection;
    link.Channel = null;
    link.Connection = null;
    // the channel and connection are closed on another task
    Task.Run(() =>
    {
      try { channel?.close(); } catch { }
      try { connection?.close(); } catch { }
    });
    UpdateConnecting();
  }

  void UpdateConnecting()
  {
    var next = _pending.Keys.ToHashSet();
    // OnChange fires only when the set of connecting peers actually changes.
    if (next.SetEquals(Connecting)) return;
    Connecting = next;
    OnChange();
  }
}
