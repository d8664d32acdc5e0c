using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;
using Soltetor.Core.Session;

namespace Soltetor.Core.Calls;

/// <summary>
/// Everything a call needs between the client and the media connection.
/// Signals arrive from the loop, work with the network finishes off the loop,
/// and the result comes back onto the loop - so there is exactly one thread at
/// any time, the same shape as Sessions.
/// </summary>
public sealed class CallEngine
{
    private const string Tag = "SoltetorCall";
    private const int MaxEarly = 4, MaxEarlyPerCall = 30;
    private readonly EventLoop _loop;
    private readonly ICallConnectionFactory _media;

    private CallPhase _phase;
    private string? _callId;
    private SoltetorId? _peer;
    private bool _isVideo, _isScreen, _awaitsScreen, _muted, _cameraOn, _reconnecting;
    private long? _connectedAt;
    private string? _message;
    private string _peerName = "";
    private string? _remoteOffer;
    private ICallConnection? _connection;
    private bool _hasRemoteDescription, _described;
    private Negotiation _negotiation = new(false);
    private readonly SemaphoreSlim _sdpLock = new(1, 1);
    private readonly List<CallSignal.Ice> _pendingCandidates = [];
    private readonly Dictionary<string, List<CallSignal.Ice>> _earlyCandidates = [];
    private readonly List<CallSignal.Ice> _unsent = [];
    private readonly HashSet<string> _handled = [], _missed = [];
    private CancellationTokenSource? _timeout, _reconnect;

    public CallEngine(EventLoop loop, ICallConnectionFactory media)
    {
        _loop = loop;
        _media = media;
    }

    /// <summary>Fires on the loop after the state changed.</summary>
    public event Action? Changed;
    public CallState State { get; private set; } = CallState.Idle;

    /// <summary>The media connection of the call in progress, if any.</summary>
    public ICallConnection? Connection => _connection;

    /// <summary>Wires a signal to its contact. Called from the loop.</summary>
    public Action<CallSignal, SoltetorId> Send { get; set; } = (_, _) => { };

    /// <summary>Which contact a sender is. Unpeered people get no call at all.</summary>
    public Func<SoltetorId, string?> Contact { get; set; } = _ => null;

    /// <summary>A call that never happened becomes a notice in the chat.</summary>
    public Action<SoltetorId, string, CallNotice.Kind> OnMissed { get; set; } = (_, _, _) => { };

    /// <summary>Fresh servers, on the caller's time. The default calls no one.</summary>
    public Func<Task<IReadOnlyList<IceServer>>> IceServers { get; set; } =
        () => Task.FromResult<IReadOnlyList<IceServer>>(
            [new IceServer(["stun:stun.cloudflare.com:3478"])]);

    /// <summary>Read when a call starts, so it can be glare. Called from the loop.</summary>
    public Func<SoltetorId?> MyId { get; set; } = () => null;

    /// <summary>Waits, cancellable. Tests wait the wall-clock away.</summary>
    public Func<int, CancellationToken, Task> Delay { get; set; } =
        (ms, token) => Task.Delay(ms, token);

    /// <summary>The tag the call rings with; crosses the bridge as an Int64.</summary>
    public Func<long> Now { get; set; } = ClockOffset.NowMs;

    /// <summary>Starts a call. A second one while there is one wins nothing.</summary>
    public void Start(SoltetorId peer, bool video) =>
        _loop.Run(() => StartNow(peer, video));

    private void StartNow(SoltetorId peer, bool video)
    {
        if (_phase != CallPhase.Idle || Contact(peer) is not { } name) return;

        _peer = peer;
        _peerName = name;
        _isVideo = video;
        _isScreen = false;
        _cameraOn = video;
        _muted = false;
        var call = CallSignal.NewCallId();
        _callId = call;
        _phase = CallPhase.Outgoing;
        Publish();

        _loop.Launch(async () =>
        {
            // Connection setup awaits the server fetch, so by the time it returns the call may
            // have been hung up or replaced. A null result means the call is no longer current and
            // there is nothing left to do.
            var connection = await MakeConnection(call);
            if (connection is null) return;
            try
            {
                var offer = await connection.CreateOfferAsync();
                // Creating the offer is awaited too. Without this re-check, an offer for a call
                // that has already ended or been replaced would still reach the peer and start a
                // ring timer.
                if (!IsCurrent(call, connection)) return;
                CoreLog.I(Tag, $"Calling {peer.Raw}, offer {offer.Length} bytes");
                // The offer goes out before the ring timer starts, and Described releases any
                // candidates gathered while the offer was being built.
                Described(new CallSignal.Offer(call, Now(), video, offer, false));
                RingFor(call, "missed", "No answer");
            }
            catch (Exception e)
            {
                CoreLog.E(Tag, "Couldn't make an offer", e);
                if (IsCurrent(call, connection)) Finish("Couldn't start the call");
            }
        });
    }

    /// <summary>Accepts the call that's ringing.</summary>
    public void Accept() => _loop.Run(AcceptNow);

    private void AcceptNow()
    {
        if (_phase != CallPhase.Incoming || _peer is not { } peer
            || _callId is not { } call || _remoteOffer is not { } offer) return;

        _phase = CallPhase.Connecting;
        // Cancels the 45 s ring timer so an answered call is not reported as missed.
        _timeout?.Cancel();
        // Marking the call handled keeps a relayed copy of this offer from ringing again. It also
        // stops a later End or timeout from turning it into a missed-call notice.
        _handled.Add(call);
        Publish();

        _loop.Launch(async () =>
        {
            var connection = await MakeConnection(call, failedWhy: "failed");
            if (connection is null) return;

            try
            {
                // SetRemote also flushes any candidates that arrived before the offer was applied.
                if (!SetRemote(connection, isOffer: true, offer))
                    throw new IOException("Offer refused");
                var answer = await connection.CreateAnswerAsync();
                if (!IsCurrent(call, connection)) return;
                Described(new CallSignal.Answer(call, answer));
            }
            catch (Exception e)
            {
                CoreLog.E(Tag, "Couldn't answer", e);
                if (!IsCurrent(call, connection)) return;
                Send(new CallSignal.End(call, "failed"), peer);
                Finish("Couldn't connect");
            }
        });
    }

    /// <summary>Turns the incoming call away.</summary>
    public void Decline() => _loop.Run(() =>
    {
        if (_phase != CallPhase.Incoming || _peer is not { } peer) return;
        if (_callId is not { } declined) return;

        // Handled, so a replayed offer or End for this call produces neither a ring nor a missed
        // notice.
        _handled.Add(declined);
        Send(new CallSignal.End(declined, "declined"), peer);
        Finish("Declined");
    });

    /// <summary>Ends whatever call there is, from either end.</summary>
    public void HangUp() => _loop.Run(() =>
    {
        if (_phase is CallPhase.Idle or CallPhase.Ended) return;
        if (_peer is not { } peer || _callId is not { } callId) return;

        Send(new CallSignal.End(callId, "hangup"), peer);
        Finish("Call ended");
    });

    /// <summary>Flips the microphone.</summary>
    public void ToggleMute() => _loop.Run(() =>
    {
        if (_phase == CallPhase.Idle) return;
        _muted = !_muted;
        if (_connection is not null) _connection.Muted = _muted;
        Publish();
    });

    /// <summary>Flips the camera of a video call.</summary>
    public void ToggleCamera() => _loop.Run(() =>
    {
        if (_phase == CallPhase.Idle || !_isVideo) return;
        _cameraOn = !_cameraOn;
        if (_connection is not null) _connection.CameraOn = _cameraOn;
        Publish();
    });

    /// <summary>Whether a call id is the one in progress. Synchronous - for asks
    /// that must not queue - and it may be read from off the loop.</summary>
    public bool IsCurrentCall(string callId) =>
        _callId == callId && _phase != CallPhase.Idle;

    /// <summary>Fires on the loop.</summary>
    public void Receive(SoltetorId sender, CallSignal signal)
    {
        switch (signal)
        {
            case CallSignal.Offer offer: ReceiveOffer(sender, offer); break;

            case CallSignal.Answer { Call: var call } answered
                when call == _callId && _peer == sender && _phase == CallPhase.Outgoing
                     && _connection is { } connection:
                _phase = CallPhase.Connecting;
                _timeout?.Cancel();
                Publish();
                if (!SetRemote(connection, isOffer: false, answered.Sdp))
                {
                    Send(new CallSignal.End(answered.Call, "failed"), sender);
                    Finish("Couldn't connect");
                }
                break;

            // An empty candidate never matches this case and falls through to default.
            case CallSignal.Ice { Candidate.Length: > 0 } ice:
                if (ice.Call != _callId || _peer != sender)
                {
                    // A caller's candidates can beat the offer, so a slot keeps
                    // them until the offer does.
                    if (Contact(sender) is not null && _earlyCandidates.Count < MaxEarly
                        && (!_earlyCandidates.TryGetValue(ice.Call, out var early)
                            || early.Count < MaxEarlyPerCall))
                        (_earlyCandidates.TryGetValue(ice.Call, out early)
                            ? early : _earlyCandidates[ice.Call] = [])
                        .Add(ice);
                }
                else if (_hasRemoteDescription && _connection is { } c)
                    AddCandidate(c, ice);
                else _pendingCandidates.Add(ice);
                break;

            // The phase guard keeps a late or repeated End from finishing a call that is already
            // over.
            case CallSignal.End end
                when end.Call == _callId && _peer == sender && _phase is not (CallPhase.Idle or CallPhase.Ended):
                // A call never answered, said by the person who gave up on it.
                if (_phase == CallPhase.Incoming)
                    Missed(sender, end.Call,
                        CallNotice.KindOf(_isVideo, _isScreen));
                Finish(CallRules.EndMessage(end.Why, _peerName));
                break;

            case CallSignal.Update update
                when update.Call == _callId && _peer == sender && _connection is not null:
                _loop.Launch(() => Renegotiated(update, sender));
                break;

            default: break;
        }
    }

    private void ReceiveOffer(SoltetorId sender, CallSignal.Offer offer)
    {
        // Offers from unknown senders are dropped silently: no ring, no busy reply, no notice.
        if (Contact(sender) is not { } name) return;
        if (_handled.Contains(offer.Call)) return;

        // A call that sat in the relay past the window rings for no one and
        // becomes a missed-call note.
        if (!CallRules.IsFresh(offer.Ts, Now()))
        {
            // A stale copy of the call already in progress is not reported as missed.
            if (offer.Call != _callId)
                Missed(sender, offer.Call,
                    CallNotice.KindOf(offer.Video, offer.Screen));
            return;
        }

        // This check comes after the freshness test so a stale offer for another call still gets
        // its notice.
        if (offer.Call == _callId) return; // A replayed relay message.

        if (_phase != CallPhase.Idle)
        {
            // Two people ringing each other at once is glare. The larger call
            // id wins on both sides, so they keep the same call instead of
            // tearing each other's down - and the one that loses says "busy".
            if (_phase == CallPhase.Outgoing && _peer == sender
                && _callId is { } ours && CallRules.TheirsWins(offer.Call, ours))
            {
                CoreLog.I(Tag, "Glare: their call wins");
                // Our outgoing call is torn down, and the code below then takes theirs over as the
                // incoming call.
                ResetConnection();
            }
            else
            {
                Send(new CallSignal.End(offer.Call, "busy"), sender);
                return;
            }
        }

        _peer = sender;
        _peerName = name;
        _callId = offer.Call;
        _isVideo = offer.Video;
        _isScreen = offer.Screen;
        _awaitsScreen = offer.Screen;
        _cameraOn = offer.Video;
        _muted = false;
        _remoteOffer = offer.Sdp;
        // Only the early candidates for this call carry over. Slots held for any other call id are
        // thrown away.
        _pendingCandidates.Clear();
        if (_earlyCandidates.Remove(offer.Call, out var early))
            _pendingCandidates.AddRange(early);
        _earlyCandidates.Clear();
        _phase = CallPhase.Incoming;
        Publish();

        // The incoming ring also times out after 45 s, and then it becomes a missed-call notice.
        RingFor(offer.Call, "missed", CallRules.KindText(
            CallNotice.KindOf(offer.Video, offer.Screen),
            hidden: false, missed: true));
    }

    private async Task Renegotiated(CallSignal.Update update, SoltetorId sender)
    {
        // Renegotiations run async on the loop. The lock keeps a second Update from touching the
        // connection while an earlier one is still between its awaits.
        await _sdpLock.WaitAsync();
        try
        {
            if (_connection is not { } connection || update.Call != _callId) return;

            if (update.IsAnswer)
            {
                // An answer nobody asked for is ignored; one to a renegotiation we
                // started is taken, and only once, however many copies the relay has.
                if (!_negotiation.AnswerReceived())
                {
                    CoreLog.I(Tag, "Renegotiation: stale answer ignored");
                    return;
                }
                SetRemote(connection, isOffer: false, update.Sdp);
                return;
            }

            switch (_negotiation.OfferReceived())
            {
                case Negotiation.OnOffer.RollbackAndApply:
                    // Rolling back our own pending offer lets their offer be applied. In the
                    // Ignore case below, our offer stands and theirs is dropped.
                    if (connection.HasLocalOffer) connection.Rollback();
                    break;
                case Negotiation.OnOffer.Ignore:
                    CoreLog.I(Tag, "Renegotiation: ignored (glare)");
                    return;
            }
            if (!SetRemote(connection, isOffer: true, update.Sdp)) return;
            var answer = await connection.CreateAnswerAsync();
            // The connection may have been replaced while the answer was created. An answer built
            // on a dropped connection is not sent.
            if (ReferenceEquals(connection, _connection))
                Send(new CallSignal.Update(update.Call, answer, true), sender);
        }
        catch (Exception e) { CoreLog.E(Tag, "Renegotiation failed", e); }
        finally { _sdpLock.Release(); }
    }

    /// <summary>Builds the connection unless the call has been left behind while
    /// fetching servers - a connection opened after that leak a socket list and so
    /// gather candidates that go nowhere. <paramref name="failedWhy"/> says so.</summary>
    private async Task<ICallConnection?> MakeConnection(string call, string? failedWhy = null)
    {
        IReadOnlyList<IceServer> servers;
        // If the server fetch throws, a single default STUN server is used so the call can still
        // proceed.
        try { servers = await IceServers(); }
        catch { servers = [new IceServer(["stun:stun.cloudflare.com:3478"])]; }

        // This check must come after the await. Without it, a connection would be created for a
        // call that ended while the servers were being fetched.
        if (_callId != call || (_phase is CallPhase.Idle or CallPhase.Ended)) return null;
        ICallConnection connection;
        try
        {
            connection = _media.Create(new CallConnectionOptions(_isVideo, servers));
        }
        catch (Exception e)
        {
            CoreLog.E(Tag, "Couldn't make the connection", e);
            // Only a caller that names a reason tells the peer. Accepting passes "failed", while
            // the outgoing side just finishes locally.
            if (failedWhy is not null && _peer is { } peer) Send(new CallSignal.End(call, failedWhy), peer);
            Finish(e is CallMediaException ? e.Message : "Couldn't start the call");
            return null;
        }

        _connection = connection;
        _hasRemoteDescription = false;
        _described = false;
        _unsent.Clear();
        // Politeness comes from both ids and decides who yields when both sides renegotiate at
        // once. If either id is unknown, this side is not polite.
        _negotiation = new(MyId() is { } mine && _peer is { } theirs
            && Negotiation.IsPolite(mine.Raw, theirs.Raw));
        // The media flags are copied in because the user may have toggled mute or camera before
        // the connection existed.
        connection.Muted = _muted;
        connection.CameraOn = _cameraOn;
        // Connection events can arrive off the loop, so they are marshalled onto it. Events from a
        // replaced connection or an older call are ignored.
        connection.CandidateFound += (c, mid, index) => _loop.Run(() =>
        {
            if (ReferenceEquals(connection, _connection) && _callId == call)
                Found(new CallSignal.Ice(call, c, mid, index));
        });
        connection.IceStateChanged += state => _loop.Run(() =>
        {
            if (ReferenceEquals(connection, _connection) && _callId == call)
                IceChanged(state);
        });
        return connection;
    }

    private bool IsCurrent(string call, ICallConnection connection) =>
        _callId == call && ReferenceEquals(_connection, connection);

    private bool SetRemote(ICallConnection connection, bool isOffer, string sdp)
    {
        if (!connection.SetRemote(isOffer, sdp))
        {
            CoreLog.W(Tag, "Remote " + (isOffer ? "offer" : "answer") + " refused");
            return false;
        }

        // Candidates are added straight away only after a remote description exists. Until then,
        // Receive parks them in the pending list.
        _hasRemoteDescription = true;
        foreach (var ice in _pendingCandidates) AddCandidate(connection, ice);
        _pendingCandidates.Clear();
        return true;
    }

    private static void AddCandidate(ICallConnection connection, CallSignal.Ice ice)
    {
        // A candidate the connection rejects is logged and skipped, and the others still go
        // through.
        try { connection.AddCandidate(ice.Candidate, ice.Mid, ice.Index); }
        catch (Exception e) { CoreLog.I(Tag, "Skipped a candidate: " + e.Message); }
    }

    /// <summary>Sends the first round-trip at once and holds back candidates
    /// until it has left - a candidate may not reach the wire before the offer.</summary>
    private void Described(CallSignal signal)
    {
        if (_peer is not { } peer) return;
        Send(signal, peer);
        _described = true;
        // Candidates held back while the offer or answer was built go out after it, in the order
        // they were found.
        foreach (var ice in _unsent) Send(ice, peer);
        _unsent.Clear();
    }

    /// <summary>Sends a locally gathered candidate to wherever the call is.</summary>
    private void Found(CallSignal.Ice ice)
    {
        if (_peer is not { } peer) return;
        if (_described) Send(ice, peer);
        else _unsent.Add(ice);
    }

    private void IceChanged(CallIceState state)
    {
        switch (state)
        {
            case CallIceState.Connected:
                _reconnect?.Cancel();
                if (_reconnecting)
                { _reconnecting = false; Publish(); }
                // An Idle or Ended call is not revived by a late Connected. Reconnecting is
                // cleared first, so a recovered Active call still republishes.
                if (_phase is CallPhase.Active or CallPhase.Idle or CallPhase.Ended) return;
                _phase = CallPhase.Active;
                _connectedAt = Soltetor.Core.Chat.Rules.NowMs();
                _timeout?.Cancel();
                Publish();
                break;

            case CallIceState.Disconnected:
                // Wi-Fi blips drop and recover on their own; only outlasting the
                // wait gives the call up, and either round ending first cancels it.
                if (_phase != CallPhase.Active || _reconnecting) break;
                // The flag stops a second Disconnected from starting another wait while one is
                // running.
                _reconnecting = true;
                Publish();

                var call = _callId;
                _reconnect?.Cancel();
                var wait = _reconnect = new();
                _loop.Launch(async () =>
                {
                    // The call gets 12 s to recover. A Connected in the meantime cancels the wait,
                    // and so does anything that resets the connection.
                    try { await Delay(CallRules.ReconnectWaitMs, wait.Token); }
                    catch (OperationCanceledException) { return; }
                    // These checks are repeated after the wait because the call may have ended,
                    // changed or recovered in the meantime.
                    if (wait.IsCancellationRequested || _callId != call || !_reconnecting
                        || _peer is not { } peer || call is null) return;
                    Send(new CallSignal.End(call, "failed"), peer);
                    Finish("Connection lost");
                });
                break;

            case CallIceState.Failed:
                // A call already over has nothing left to lose, and a second
                // end just stacks another subtitle.
                if (_phase is CallPhase.Idle or CallPhase.Ended) return;
                if (_peer is { } peer && _callId is { } callId)
                    Send(new CallSignal.End(callId, "failed"), peer);
                Finish(_phase == CallPhase.Active ? "Connection lost" : "Call failed");
                break;
        }
    }

    private void Missed(SoltetorId sender, string call, CallNotice.Kind kind)
    {
        // The Add check reports each call id at most once.
        if (_handled.Contains(call) || !_missed.Add(call)) return;
        // _missed grows with every call that never gets answered, and calls
        // carry no expiry. Far past anyone's backlog, the cost is one notice a
        // caller repeats if their relay queue stretches that long.
        if (_missed.Count > 500) _missed.Clear();
        OnMissed(sender, call, kind);
    }

    /// <summary>So neither side is ringing at the other forever.</summary>
    private void RingFor(string call, string reason, string message)
    {
        _timeout?.Cancel();
        var timeout = _timeout = new();
        _loop.Launch(async () =>
        {
            // 45 s of ringing before giving up. Answering or finishing cancels the wait.
            try { await Delay(CallRules.RingTimeMs, timeout.Token); }
            catch (OperationCanceledException) { return; }
            if (timeout.IsCancellationRequested || _callId != call
                || _phase is not (CallPhase.Outgoing or CallPhase.Incoming)
                || _peer is not { } peer) return;

            // Only the caller tells the other side. The callee records a missed notice instead.
            if (_phase == CallPhase.Outgoing) Send(new CallSignal.End(call, reason), peer);
            if (_phase == CallPhase.Incoming) Missed(peer, call,
                CallNotice.KindOf(_isVideo, _isScreen));
            Finish(message);
        });
    }

    private void Finish(string message)
    {
        _timeout?.Cancel();
        ResetConnection();
        _phase = CallPhase.Ended;
        _message = message;
        Publish();

        // The call id is captured now, so the delayed reset below is skipped if a new call has
        // started in the 1.5 s the Ended state is shown.
        var call = _callId;
        _loop.Launch(async () =>
        {
            // The delay is not cancellable; the re-check after it keeps it from touching a newer
            // call.
            try { await Delay(CallRules.EndedShownMs, CancellationToken.None); } catch { }
            if (_callId != call || _phase != CallPhase.Ended) return;
            _phase = CallPhase.Idle;
            _callId = null;
            _connectedAt = null;
            _muted = false;
            _isScreen = false;
            _message = null;
            Publish();
        });
    }

    private void ResetConnection()
    {
        _reconnect?.Cancel();
        _reconnecting = false;
        _awaitsScreen = false;
        // The field is cleared before Dispose so any event the connection raises while closing
        // fails the ReferenceEquals checks.
        var connection = _connection;
        _connection = null;
        try { connection?.Dispose(); }
        catch (Exception e) { CoreLog.W(Tag, "Closing the connection: " + e.Message); }
        _remoteOffer = null;
        _pendingCandidates.Clear();
        _unsent.Clear();
        _hasRemoteDescription = false;
        _described = false;
    }

    private void Publish()
    {
        // State is a fresh snapshot each time, so a reader never sees a half-updated set of
        // fields.
        State = new(_phase, _callId, _peer, _peerName, _isVideo, _isScreen, _awaitsScreen,
            _connectedAt, _muted, _cameraOn, _reconnecting, _message);
        // An exception thrown by a listener is logged and does not break the engine's own state
        // changes.
        try { Changed?.Invoke(); } catch (Exception e) { CoreLog.E(Tag, "Call state listener", e); }
    }
}
