// Stand-in for SIPSorcery.Net's RTCPeerConnection, written from Soltetor's callers alone. It links two
// peers on one machine: each description names a loopback TCP port that its peer listens on (port 0,
// picked by the system) and an ICE user fragment; once the offerer has the answer it dials the
// answerer's candidate, and the two greet each other with both fragments. That one TCP link then
// carries data-channel messages, RTP and RTCP as frames (a kind byte, a 32-bit big-endian length,
// the body), in order. No STUN, TURN, DTLS or SCTP: candidates only report the type that the
// transport policy asks for (relay under "relay", naming the configuration's TURN server; none
// when that policy has no TURN server), and only loopback addresses are ever dialled.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>
/// Unlike SIPSorcery's RTCPeerConnection, which sends RTP and RTCP as SRTP keyed by its DTLS
/// handshake over UDP, this class puts the packet bytes unencrypted into frame bodies on its one
/// TCP link. Events are raised on thread-pool tasks (gathering, dialling, accepting, reading), so
/// handlers may run on any thread and at the same time as one another. Candidates carry the
/// loopback address only, so two instances can link only on the same machine.
/// </summary>
internal enum LinkFrame : byte { Hello = 1, ChannelOpen, ChannelData, ChannelClose, Rtp, Rtcp, Bye }

public sealed class RTCPeerConnection
{
    const int MaxFrame = 64 << 20;
    static readonly TimeSpan GreetTimeout = TimeSpan.FromSeconds(10);

    readonly RTCConfiguration _config;
    readonly string _ufrag = Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 4).ToLowerInvariant();
    readonly object _lock = new();
    readonly List<RTCDataChannel> _channels = [];
    readonly List<RTCIceCandidate> _remoteCandidates = [];
    readonly RtpIceChannel _ice = new();
    readonly Channel<(byte[] Frame, RTCDataChannel? Channel, int Count)> _out =
        Channel.CreateUnbounded<(byte[], RTCDataChannel?, int)>(new() { SingleReader = true });
    MediaStreamTrack? _audioTrack;
    TcpListener? _listener;
    RTCIceCandidate? _localCandidate;
    Sdp? _remote;
    Task? _gathering;
    bool _offerer, _started, _up, _closed, _hasData;
    IPEndPoint? _peer;
    List<AudioFormat> _audioFormats = [];
    VideoFormat? _videoFormat;
    ushort _audioSeq, _videoSeq, _nextChannelId;
    uint _videoTs = (uint)Random.Shared.Next();

    public RTCSignalingState signalingState { get; private set; }
    public MediaStreamTrack? VideoLocalTrack { get; private set; }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;

    public RTCPeerConnection(RTCConfiguration configuration) => _config = configuration;

    public void addTrack(MediaStreamTrack track)
    {
        if (track.Kind == SDPMediaTypesEnum.audio) _audioTrack = track;
        else VideoLocalTrack = track;
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init)
    {
        var channel = new RTCDataChannel(this, label, RTCDataChannelState.connecting);
        bool up;
        lock (_lock)
        {
            _channels.Add(channel);
            _hasData = true;
            up = _up && !_closed;
        }
        if (up) Announce(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer() => new()
    {
        type = RTCSdpType.offer,
        sdp = Describe(_audioTrack?.AudioFormats, VideoLocalTrack?.Video, _hasData),
    };

    /// <summary>Answers with the formats that both sides offered, under the offer's payload types.</summary>
    public RTCSessionDescriptionInit createAnswer()
    {
        if (_remote == null || signalingState != RTCSignalingState.have_remote_offer)
            throw new InvalidOperationException("No remote offer to answer");
        return new()
        {
            type = RTCSdpType.answer,
            sdp = Describe(_remote.Audio != null ? _audioFormats : null, _videoFormat, _remote.Data),
        };
    }

    /// <summary>Gathers this peer's one candidate (on another thread) and, for an answer, starts checking.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        lock (_lock)
        {
            signalingState = description.type == RTCSdpType.offer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable;
            _gathering ??= Task.Run(() =>
            {
                onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
                if (Listen() is { } candidate) onicecandidate?.Invoke(candidate);
                onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
                // The answerer has both descriptions now, so its checks begin: it waits to be dialled.
                if (description.type == RTCSdpType.answer)
                    oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>Takes one offer (no renegotiation) or the answer to ours; fires the negotiated formats.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        Sdp? sdp;
        try { sdp = Sdp.Parse(description.sdp); }
        catch (FormatException) { sdp = null; }
        var isOffer = description.type == RTCSdpType.offer;
        lock (_lock)
        {
            if (sdp == null || _closed || _remote != null
                || signalingState != (isOffer ? RTCSignalingState.stable : RTCSignalingState.have_local_offer))
                return SetDescriptionResultEnum.Error;
            _remote = sdp;
            _offerer = !isOffer;
            signalingState = isOffer ? RTCSignalingState.have_remote_offer : RTCSignalingState.stable;
            _remoteCandidates.AddRange(sdp.Candidates);
            foreach (var (id, name, rate) in sdp.Audio ?? [])
                foreach (var f in _audioTrack?.AudioFormats ?? [])
                    if (string.Equals(f.FormatName, name, StringComparison.OrdinalIgnoreCase) && f.RtpClockRate == rate)
                    {
                        _audioFormats.Add(f.WithId(id));
                        break;
                    }
            if (VideoLocalTrack?.Video is { } mine && sdp.Video?.FirstOrDefault(v => string.Equals(v.Name, mine.FormatName, StringComparison.OrdinalIgnoreCase) && v.Rate == 90000) is { Name: not null } theirs)
                _videoFormat = new VideoFormat(mine.Codec, theirs.Id);
        }
        if (_audioFormats.Count > 0) OnAudioFormatsNegotiated?.Invoke(_audioFormats.ToList());
        if (_videoFormat is { } video) OnVideoFormatsNegotiated?.Invoke([video]);
        TryDial();
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Takes a trickled candidate; an empty one (end of candidates) is ignored, a bad one throws.</summary>
    public void addIceCandidate(RTCIceCandidateInit init)
    {
        if (string.IsNullOrWhiteSpace(init.candidate)) return;
        var candidate = RTCIceCandidate.Parse(init.candidate, init.sdpMid, init.sdpMLineIndex);
        lock (_lock) _remoteCandidates.Add(candidate);
        TryDial();
    }

    /// <summary>The ICE side; its pair is known once connected.</summary>
    public RtpIceChannel GetRtpChannel() => _ice;

    public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit, int payloadTypeID)
    {
        byte[] packet;
        lock (_lock)
        {
            var video = mediaType == SDPMediaTypesEnum.video;
            var ssrc = (video ? VideoLocalTrack : _audioTrack)?.Ssrc ?? 1;
            packet = RTPPacket.Write(payload, timestamp, markerBit, payloadTypeID, video ? _videoSeq++ : _audioSeq++, ssrc);
        }
        Send(LinkFrame.Rtp, [(byte)mediaType, .. packet]);
    }

    /// <summary>One whole frame in one RTP packet (the link is a stream, so no packetising), marked as a frame's end.</summary>
    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        if (_videoFormat is not { } format) return;
        SendRtpRaw(SDPMediaTypesEnum.video, sample, _videoTs += durationRtpUnits, 1, format.FormatID);
    }

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback)
        => Send(LinkFrame.Rtcp, [(byte)mediaType, .. feedback.GetBytes()]);

    /// <summary>
    /// The reason is ignored here, while SIPSorcery's Close passes it on in the RTCP goodbye it
    /// sends; this link sends only a bare Bye frame.
    /// </summary>
    public void Close(string reason) => close();

    public void close() => Shut(bye: true, failed: false);

    // ---- the link

    /// <summary>Starts the loopback listener once and gives this peer's candidate, if the policy allows one.</summary>
    RTCIceCandidate? Listen()
    {
        lock (_lock)
        {
            if (_localCandidate != null) return _localCandidate;
            var relay = _config.iceTransportPolicy == RTCIceTransportPolicy.relay;
            var server = relay ? _config.iceServers.Select(IceServer.From)
                .FirstOrDefault(s => s?.Uri.Scheme is STUNSchemesEnum.turn or STUNSchemesEnum.turns) : null;
            if (relay && server == null) return null;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _localCandidate = RTCIceCandidate.Local(((IPEndPoint)_listener.LocalEndpoint).Port,
                relay ? RTCIceCandidateType.relay : RTCIceCandidateType.host, server);
            _ = Accept(_listener);
            return _localCandidate;
        }
    }

    string Describe(IEnumerable<AudioFormat>? audio, VideoFormat? video, bool data)
    {
        var candidate = Listen();
        var sdp = new StringBuilder($"v=0\r\no=- {_ufrag} 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=ice-ufrag:{_ufrag}\r\n");
        if (audio != null)
        {
            sdp.Append("m=audio 9 TCP/RTP/AVP ").AppendJoin(' ', audio.Select(f => f.FormatID)).Append("\r\n");
            foreach (var f in audio) sdp.Append($"a=rtpmap:{f.FormatID} {f.FormatName}/{f.RtpClockRate}{(f.Codec == AudioCodecsEnum.OPUS ? "/2" : "")}\r\n");
        }
        if (video is { } v) sdp.Append($"m=video 9 TCP/RTP/AVP {v.FormatID}\r\na=rtpmap:{v.FormatID} {v.FormatName}/90000\r\n");
        if (data) sdp.Append("m=application 9 TCP webrtc-datachannel\r\n");
        return (candidate == null ? sdp : sdp.Append("a=").Append(candidate.candidate).Append("\r\n")).ToString();
    }

    /// <summary>The offerer, once it has the answer, dials the first loopback TCP candidate it knows.</summary>
    void TryDial()
    {
        RTCIceCandidate? target;
        string theirs;
        lock (_lock)
        {
            target = _remoteCandidates.FirstOrDefault(c => c.protocol == ProtocolType.Tcp
                && IPAddress.TryParse(c.address, out var a) && IPAddress.IsLoopback(a));
            if (!_offerer || _remote == null || _started || _closed || target == null) return;
            _started = true;
            theirs = _remote.Ufrag;
        }
        _ = Task.Run(async () =>
        {
            if (_gathering != null) await _gathering;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            var client = new TcpClient { NoDelay = true };
            try
            {
                using var timeout = new CancellationTokenSource(GreetTimeout);
                await client.ConnectAsync(IPAddress.Parse(target.address), target.port, timeout.Token);
                var stream = client.GetStream();
                await stream.WriteAsync(Frame(LinkFrame.Hello, Encoding.ASCII.GetBytes(theirs + " " + _ufrag)), timeout.Token);
                var (kind, body) = await ReadFrame(stream, timeout.Token);
                if (kind != LinkFrame.Hello || Encoding.ASCII.GetString(body) != _ufrag + " " + theirs)
                    throw new IOException("The answerer did not know us");
            }
            catch (Exception)
            {
                client.Dispose();
                Shut(bye: false, failed: true);
                return;
            }
            await LinkUp(client, target);
        });
    }

    /// <summary>The answerer takes the first connection that greets it with both fragments.</summary>
    async Task Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }  // stopped
            _ = Task.Run(async () =>
            {
                try
                {
                    client.NoDelay = true;
                    using var timeout = new CancellationTokenSource(GreetTimeout);
                    var stream = client.GetStream();
                    var (kind, body) = await ReadFrame(stream, timeout.Token);
                    string theirs;
                    RTCIceCandidate? remote;
                    lock (_lock)
                    {
                        theirs = _remote?.Ufrag ?? "";
                        remote = _remoteCandidates.FirstOrDefault();
                        if (_offerer || _started || _closed || theirs == "" || remote == null || kind != LinkFrame.Hello
                            || Encoding.ASCII.GetString(body) != _ufrag + " " + theirs)
                            throw new IOException("Not our peer");
                        _started = true;
                    }
                    await stream.WriteAsync(Frame(LinkFrame.Hello, Encoding.ASCII.GetBytes(theirs + " " + _ufrag)), timeout.Token);
                    await LinkUp(client, remote);
                }
                catch (Exception) { client.Dispose(); }
            });
        }
    }

    async Task LinkUp(TcpClient client, RTCIceCandidate remote)
    {
        if (_gathering != null) await _gathering;
        List<RTCDataChannel> mine;
        lock (_lock)
        {
            if (_closed) { client.Dispose(); return; }
            _up = true;
            // The endpoint given to the receive events is the far end of the TCP link. For the
            // dialler it is the answerer's listening port, and for the answerer it is the
            // dialler's ephemeral port. In SIPSorcery it is the remote RTP endpoint.
            _peer = (IPEndPoint)client.Client.RemoteEndPoint!;
            _ice.NominatedEntry = new ChecklistEntry(_localCandidate!, remote);
            _nextChannelId = (ushort)(_offerer ? 0 : 1);
            mine = _channels.ToList();
        }
        _listener?.Stop();
        var stream = client.GetStream();
        _ = Write(client, stream);
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        foreach (var channel in mine) Announce(channel);
        await Read(stream);
    }

    /// <summary>Tells the peer about a channel made here, then opens it.</summary>
    void Announce(RTCDataChannel channel)
    {
        lock (_lock) { channel.Id = _nextChannelId; _nextChannelId += 2; }
        Send(LinkFrame.ChannelOpen, [(byte)(channel.Id >> 8), (byte)channel.Id, .. Encoding.UTF8.GetBytes(channel.label)]);
        channel.Opened();
    }

    async Task Write(TcpClient client, NetworkStream stream)
    {
        try
        {
            await foreach (var (frame, channel, count) in _out.Reader.ReadAllAsync())
            {
                await stream.WriteAsync(frame);
                channel?.Written(count);
            }
        }
        catch (Exception) { }
        finally { client.Dispose(); }
    }

    async Task Read(NetworkStream stream)
    {
        try
        {
            while (true)
            {
                var (kind, body) = await ReadFrame(stream, default);
                switch (kind)
                {
                    case LinkFrame.Bye:
                        Shut(bye: false, failed: false);
                        return;
                    case LinkFrame.ChannelOpen:
                        var channel = new RTCDataChannel(this, Encoding.UTF8.GetString(body, 2, body.Length - 2), RTCDataChannelState.open)
                            { Id = (ushort)(body[0] << 8 | body[1]) };
                        lock (_lock) _channels.Add(channel);
                        ondatachannel?.Invoke(channel);
                        break;
                    case LinkFrame.ChannelData:
                        ChannelOf(body)?.Received(body[2..]);
                        break;
                    case LinkFrame.ChannelClose:
                        ChannelOf(body)?.Closed();
                        break;
                    case LinkFrame.Rtp:
                        var media = (SDPMediaTypesEnum)body[0];
                        var packet = RTPPacket.Parse(body.AsSpan(1));
                        OnRtpPacketReceived?.Invoke(_peer!, media, packet);
                        if (media == SDPMediaTypesEnum.video && _videoFormat is { } format && packet.Header.PayloadType == format.FormatID)
                            OnVideoFrameReceived?.Invoke(_peer!, packet.Header.Timestamp, packet.Payload, format);
                        break;
                    case LinkFrame.Rtcp:
                        OnReceiveReport?.Invoke(_peer!, (SDPMediaTypesEnum)body[0], RTCPCompoundPacket.Parse(body.AsSpan(1)));
                        break;
                }
            }
        }
        catch (Exception) { Shut(bye: false, failed: true); }  // cut off without a goodbye: failed
    }

    RTCDataChannel? ChannelOf(byte[] body)
    {
        var id = (ushort)(body[0] << 8 | body[1]);
        lock (_lock) return _channels.FirstOrDefault(c => c.Id == id && c.readyState == RTCDataChannelState.open);
    }

    /// <summary>Queues a frame for the link; false when the link is not up.</summary>
    internal bool Send(LinkFrame kind, byte[] body, RTCDataChannel? channel = null, int count = 0)
    {
        lock (_lock)
            return _up && !_closed && _out.Writer.TryWrite((Frame(kind, body), channel, count));
    }

    /// <summary>Closes once: the goodbye goes out first when asked, then every channel and the states close.</summary>
    void Shut(bool bye, bool failed)
    {
        List<RTCDataChannel> channels;
        lock (_lock)
        {
            if (_closed) return;
            if (bye && _up) _out.Writer.TryWrite((Frame(LinkFrame.Bye, []), null, 0));
            _closed = true;
            _out.Writer.TryComplete();
            channels = _channels.ToList();
        }
        _listener?.Stop();
        foreach (var channel in channels) channel.Closed();
        oniceconnectionstatechange?.Invoke(failed ? RTCIceConnectionState.failed : RTCIceConnectionState.closed);
        onconnectionstatechange?.Invoke(failed ? RTCPeerConnectionState.failed : RTCPeerConnectionState.closed);
    }

    static byte[] Frame(LinkFrame kind, byte[] body)
    {
        var frame = new byte[5 + body.Length];
        frame[0] = (byte)kind;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), body.Length);
        body.CopyTo(frame, 5);
        return frame;
    }

    static async Task<(LinkFrame, byte[])> ReadFrame(Stream stream, CancellationToken ct)
    {
        var head = new byte[5];
        await stream.ReadExactlyAsync(head, ct);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(1));
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("Frame too large");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return ((LinkFrame)head[0], body);
    }

    /// <summary>The little of a session description that the link needs.</summary>
    sealed class Sdp
    {
        public string Ufrag = "";
        public List<(int Id, string Name, int Rate)>? Audio, Video;
        public bool Data;
        public readonly List<RTCIceCandidate> Candidates = [];

        public static Sdp? Parse(string text)
        {
            var sdp = new Sdp();
            List<(int, string, int)>? media = null;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("a=ice-ufrag:", StringComparison.Ordinal)) sdp.Ufrag = line[12..];
                else if (line.StartsWith("m=audio ", StringComparison.Ordinal)) media = sdp.Audio = [];
                else if (line.StartsWith("m=video ", StringComparison.Ordinal)) media = sdp.Video = [];
                else if (line.StartsWith("m=application ", StringComparison.Ordinal)) { sdp.Data = true; media = null; }
                else if (line.StartsWith("a=candidate:", StringComparison.Ordinal)) sdp.Candidates.Add(RTCIceCandidate.Parse(line[2..], "0", 0));
                else if (line.StartsWith("a=rtpmap:", StringComparison.Ordinal) && media != null)
                {
                    // a=rtpmap:111 OPUS/48000/2
                    var parts = line[9..].Split(' ', '/');
                    if (parts.Length >= 3 && int.TryParse(parts[0], out var id) && int.TryParse(parts[2], out var rate))
                        media.Add((id, parts[1], rate));
                }
            }
            return sdp.Ufrag.Length > 0 ? sdp : null;
        }
    }
}
