/*
 * Runs one call over a SIPSorcery RTCPeerConnection. The constructor builds the connection from
 * ordered ICE servers, adds an audio track and, when video is asked for, a VP8 track, then hooks
 * the connection's events. Nothing is sent until ICE or the peer connection first reports
 * connected, which also starts audio capture. Incoming RTP audio is decoded by its negotiated
 * payload type and played, and incoming VP8 is decoded and raised as RemoteVideo. A timer sends
 * black frames while the camera is off or absent. Dispose sets a flag that the send and receive
 * paths check before they touch the codecs, and it releases the codecs under the same locks those
 * paths use.
 */
using Soltetor.Core.Internet;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Soltetor.Core.Calls;

public sealed class SipCallConnection : ICallConnection
{
    private const string Tag = "SoltetorCallRtc";
    private const int SampleRate = 48000;
    private const int FrameSamples = 960;
    /// <summary>
    /// SendFrame forces a key frame once this many milliseconds have passed since the last forced
    /// one, so a receiver that lost a frame recovers within about four seconds even if it never
    /// asks.
    /// </summary>
    private const int KeyFrameEveryMs = 4000;
    private const int MaxFps = 24;

    private readonly RTCPeerConnection _pc;
    private readonly ICallAudio _audio;
    /// <summary>
    /// Encoding and decoding use separate instances, each used only under a lock on itself, so
    /// sending and receiving never contend for one codec's state.
    /// </summary>
    private readonly AudioEncoder _audioCodec = new(false, true);
    private readonly AudioEncoder _audioDecoder = new(false, true);
    private readonly ICallCamera? _camera;
    private readonly IVideoEncoder? _codec;
    /// <summary>
    /// Guards the video codec for encoding, decoding, key frame requests and disposal, along with
    /// the frame timing and size fields that SendFrame writes.
    /// </summary>
    private readonly object _videoLock = new();
    /// <summary>
    /// Negotiated audio formats keyed by RTP payload type and replaced whole on each negotiation;
    /// the lock on this dictionary also guards _sendFormat.
    /// </summary>
    private readonly Dictionary<int, AudioFormat> _audioFormats = new();

    /// <summary>
    /// Null until formats are negotiated or when none of the four wanted codecs was agreed;
    /// AudioCaptured sends nothing while it is null.
    /// </summary>
    private AudioFormat? _sendFormat;
    private volatile bool _muted;
    private volatile bool _cameraOn = true;
    /// <summary>
    /// Set once by Connected and never cleared; all audio and video sending waits on it.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _disposed;
    /// <summary>
    /// Tick count of the last encoded frame, 0 before the first; it drives both the camera throttle
    /// and each frame's RTP duration.
    /// </summary>
    private long _lastFrameAt;
    private long _lastKeyAt;
    private long _lastPliAt;
    /// <summary>
    /// Taken from the latest incoming video RTP packet; while it is 0, AskForKeyFrame sends
    /// nothing.
    /// </summary>
    private uint _remoteVideoSsrc;
    private uint _audioTs = (uint)Random.Shared.Next();
    private bool _audioStarted;
    /// <summary>
    /// Size of the last frame sent, which black frames reuse so the far end's picture keeps its
    /// size; 640x480 until a camera frame has gone out.
    /// </summary>
    private int _lastWidth = 640;
    private int _lastHeight = 480;

    // A black frame keeps the video flowing while the camera is off.
    private readonly Timer? _blackTimer;

    public event Action<string, string, int?>? CandidateFound;
    public event Action<CallIceState>? IceStateChanged;
    public event Action<VideoSample>? RemoteVideo;

    public bool HasVideo => _codec != null;
    public bool HasCamera => _camera != null;

    /// <summary>
    /// The audio device is opened first and disposed if anything later throws. Failures to open the
    /// video codec or the camera only log and leave them null, and the camera is opened only when
    /// the codec opened.
    /// </summary>
    public SipCallConnection(CallConnectionOptions options, ICallDevices devices)
    {
        _audio = devices.OpenAudio();
        try
        {
            // ICE servers are ranked by IceOrder and then expanded one RTCIceServer per usable
            // URL; policy all allows host, reflexive and relay candidates.
            var config = new RTCConfiguration
            {
                iceServers = IceOrder.OrderedForSpeed(options.IceServers)
                    .SelectMany(ToSipSorcery).ToList(),
                iceTransportPolicy = RTCIceTransportPolicy.all,
            };
            _pc = new RTCPeerConnection(config);

            // Ranking the formats by Preference puts Opus first in the offered audio media
            // section.
            var audio = _audioCodec.SupportedFormats
                .Where(f => f.Codec is AudioCodecsEnum.OPUS or AudioCodecsEnum.PCMA or AudioCodecsEnum.PCMU or AudioCodecsEnum.G722)
                .OrderBy(f => Preference(f.Codec)).ToList();
            _pc.addTrack(new MediaStreamTrack(audio));

            if (options.Video)
            {
                // The ! only silences the nullable warning; SafeOpen can still return null, which
                // the checks that follow handle.
                _codec = SafeOpen(devices.OpenVideoCodec, "video codec")!;
                // The VP8 track is added even when the codec could not be opened; with _codec
                // null, video sending and decoding are then skipped.
                _pc.addTrack(new MediaStreamTrack(
                    new VideoFormat(VideoCodecsEnum.VP8, 96), MediaStreamStatusEnum.SendRecv));
                if (_codec != null)
                    _camera = SafeOpen(devices.OpenCamera, "camera")!;
            }

            Hook();
            if (_camera != null)
            {
                _camera.Captured += CameraFrame;
                _camera.Start();
            }
            // First fires after 500 ms and then every 500 ms; SendBlack decides on each tick
            // whether a black frame is needed.
            if (_codec != null)
                _blackTimer = new Timer(_ => SendBlack(), null, 500, 500);
        }
        catch
        {
            // Releases whatever was opened before the failure and rethrows, so the caller never
            // receives a half-built connection.
            _audio.Dispose();
            _camera?.Dispose();
            _codec?.Dispose();
            throw;
        }
    }

    // Opus first, then G.722, then the two G.711 laws. Opus is wideband; the
    // older codecs are what meets an end that cannot do Opus.
    private static int Preference(AudioCodecsEnum codec) => codec switch
    {
        AudioCodecsEnum.OPUS => 0,
        AudioCodecsEnum.G722 => 1,
        AudioCodecsEnum.PCMU => 2,
        _ => 3,
    };

    /// <summary>
    /// Logs and returns null on any exception, so a missing device leaves the call running without
    /// it rather than failing it.
    /// </summary>
    private static T? SafeOpen<T>(Func<T> open, string what) where T : class
    {
        try { return open(); }
        catch (Exception e)
        {
            CoreLog.W(Tag, "No " + what + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Keeps only URLs starting with stun:, turn: or turns: (case-sensitive), each sharing the
    /// server's username and credential; a server with none of these yields nothing.
    /// </summary>
    private static IEnumerable<RTCIceServer> ToSipSorcery(Soltetor.Core.Internet.IceServer server)
        => server.Urls
            .Where(u => u.StartsWith("stun:", StringComparison.Ordinal)
                     || u.StartsWith("turn:", StringComparison.Ordinal)
                     || u.StartsWith("turns:", StringComparison.Ordinal))
            .Select(u => new RTCIceServer { urls = u, username = server.Username, credential = server.Credential });

    private void Hook()
    {
        _pc.onicecandidate += candidate =>
        {
            if (candidate is null) return;
            // SIPSorcery sometimes omits the "candidate:" prefix, and a bare
            // string is refused by the other side's RTCIceCandidate.
            string text = candidate.candidate.StartsWith("candidate:", StringComparison.Ordinal)
                ? candidate.candidate : "candidate:" + candidate.candidate;
            CandidateFound?.Invoke(text, candidate.sdpMid, candidate.sdpMLineIndex);
        };

        _pc.onicegatheringstatechange += state =>
        {
            if (state != RTCIceGatheringState.complete) return;
            // An empty candidate with null mid and index tells the listener that gathering has
            // finished.
            CandidateFound?.Invoke("", null, null);
        };
        _pc.oniceconnectionstatechange += state =>
        {
            // Any state not listed, such as new, maps to New.
            var mapped = state switch
            {
                RTCIceConnectionState.connected => CallIceState.Connected,
                RTCIceConnectionState.disconnected => CallIceState.Disconnected,
                RTCIceConnectionState.failed => CallIceState.Failed,
                RTCIceConnectionState.closed => CallIceState.Closed,
                RTCIceConnectionState.checking => CallIceState.Checking,
                _ => CallIceState.New,
            };
            CoreLog.I(Tag, $"ICE {state}");
            // Connected runs before listeners hear the state, so audio is already started. Both
            // this handler and the connection-state one call it, and its flag makes the second
            // call do nothing.
            if (mapped == CallIceState.Connected) Connected();
            IceStateChanged?.Invoke(mapped);
        };
        _pc.onconnectionstatechange += state =>
        {
            CoreLog.I(Tag, $"Connection {state}");
            if (state == RTCPeerConnectionState.connected) Connected();
            // A failed peer connection is also reported as ICE Failed, so listeners hear of
            // failure from either source.
            if (state == RTCPeerConnectionState.failed)
                IceStateChanged?.Invoke(CallIceState.Failed);
        };

        _pc.OnAudioFormatsNegotiated += formats =>
        {
            lock (_audioFormats)
            {
                _audioFormats.Clear();
                foreach (var f in formats) _audioFormats[f.FormatID] = f;
                // Chooses what to send by the same ranking used in the offer, from what both ends
                // agreed to.
                _sendFormat = formats
                    .Where(f => f.Codec is AudioCodecsEnum.OPUS or AudioCodecsEnum.G722 or AudioCodecsEnum.PCMU or AudioCodecsEnum.PCMA)
                    .OrderBy(f => Preference(f.Codec)).Cast<AudioFormat?>().FirstOrDefault();
            }
            CoreLog.I(Tag, "Audio: " + string.Join(", ", formats.Select(f => $"{f.FormatName}/{f.ClockRate}")));
        };
        _pc.OnVideoFormatsNegotiated += formats =>
            CoreLog.I(Tag, "Video: " + string.Join(", ", formats.Select(f => f.FormatName)));

        _audio.Captured += AudioCaptured;
        _pc.OnRtpPacketReceived += (_, media, packet) =>
        {
            if (media == SDPMediaTypesEnum.audio) AudioReceived(packet);
            else if (media == SDPMediaTypesEnum.video)
                _remoteVideoSsrc = packet.Header.SyncSource;
        };
        _pc.OnVideoFrameReceived += (_, _, frame, format) => VideoReceived(frame, format);
        // A picture that has gone wrong is not broken for ever: the receiver
        // asks for a new one.
        _pc.OnReceiveReport += (_, media, report) =>
        {
            if (media != SDPMediaTypesEnum.video || report.Feedback is not { } fb) return;
            if (fb.Header.PacketType != RTCPReportTypesEnum.PSFB) return;
            var type = fb.Header.PayloadFeedbackMessageType;
            if (type == PSFBFeedbackTypesEnum.PLI
                || type == PSFBFeedbackTypesEnum.FIR)
                ForceKeyFrame();
        };
    }

    /// <summary>
    /// Runs its body once: it starts audio capture and forces a key frame, so the first video the
    /// far end decodes can be complete.
    /// </summary>
    private void Connected()
    {
        if (_connected) return;
        _connected = true;
        _audio.Start();
        ForceKeyFrame();
    }

    public async Task<string> CreateOfferAsync()
    {
        // Setting the offer as local description puts the connection in have-local-offer, which
        // HasLocalOffer reads.
        var offer = _pc.createOffer();
        await _pc.setLocalDescription(offer);
        return offer.sdp;
    }

    public async Task<string> CreateAnswerAsync()
    {
        var answer = _pc.createAnswer();
        await _pc.setLocalDescription(answer);
        return answer.sdp;
    }

    public bool SetRemote(bool isOffer, string sdp)
    {
        // Any result other than OK is logged and reported as false.
        var result = _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = isOffer ? RTCSdpType.offer : RTCSdpType.answer,
            sdp = sdp,
        });
        if (result != SetDescriptionResultEnum.OK)
            CoreLog.W(Tag, $"Remote description refused: {result}");
        return result == SetDescriptionResultEnum.OK;
    }

    public void Rollback()
    {
        CoreLog.W(Tag, "Rollback asked for; not supported here");
    }

    public bool HasLocalOffer =>
        _pc.signalingState == RTCSignalingState.have_local_offer;

    /// <summary>
    /// A missing mid defaults to "0" and a missing index to 0, the first media section.
    /// </summary>
    public void AddCandidate(string candidate, string? mid, int? index)
        => _pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = mid ?? "0",
            sdpMLineIndex = (ushort)(index ?? 0),
        });

    /// <summary>
    /// Muting drops captured frames before encoding, so neither packets nor the RTP timestamp
    /// advance while muted.
    /// </summary>
    public bool Muted { set => _muted = value; }

    public bool CameraOn
    {
        set
        {
            // Stored before the camera is touched, so CameraFrame and SendBlack switch over even
            // if Start or Stop throws.
            _cameraOn = value;
            if (_camera is null) return;
            try
            {
                if (value) _camera.Start();
                else _camera.Stop();
            }
            catch (Exception e) { CoreLog.W(Tag, "Camera: " + e.Message); }
            // The far end picks the camera picture up again from a full frame.
            if (value) ForceKeyFrame();
        }
    }

    private void AudioCaptured(short[] pcm)
    {
        // Nothing is sent before the call has connected, so what is said
        // before then plays to no one.
        if (_muted || !_connected || _disposed) return;
        AudioFormat fmt;
        lock (_audioFormats)
        {
            if (_sendFormat is not { } f) return;
            fmt = f;
        }
        try
        {
            byte[] payload;
            lock (_audioCodec)
            {
                // The capture runs at 48kHz; some of the codecs we negotiate are
                // narrower and want that rate rather than ours handed them
                // unchanged.
                var frame = fmt.ClockRate == SampleRate
                    ? pcm : PcmResampler.Resample(pcm, SampleRate, fmt.ClockRate);
                payload = _audioCodec.EncodeAudio(frame, fmt);
            }
            if (payload.Length > 0)
            {
                // The marker bit is 1 only on the first packet sent.
                _pc.SendRtpRaw(
                    SDPMediaTypesEnum.audio, payload,
                    _audioTs, _audioStarted ? 0 : 1, fmt.FormatID);
                _audioStarted = true;
            }
            // Advances by one fiftieth of the RTP clock per captured frame, 20 ms: a 48000 clock
            // gives 960 ticks. It also advances when the encoder returns no payload, keeping later
            // packets on time.
            _audioTs += (uint)(fmt.RtpClockRate / 50);
        }
        catch (Exception e) when (!_disposed) { CoreLog.W(Tag, "Audio send: " + e.Message); }
    }

    /// <summary>
    /// Packets whose payload type was not negotiated, or whose codec is Unknown, are dropped;
    /// decoded PCM is resampled to 48kHz before playing, so 8000 Hz G.711 audio is upsampled.
    /// </summary>
    private void AudioReceived(RTPPacket packet)
    {
        if (_disposed) return;
        AudioFormat fmt;
        lock (_audioFormats)
        {
            if (!_audioFormats.TryGetValue(packet.Header.PayloadType, out fmt)) return;
        }
        if (fmt.Codec == AudioCodecsEnum.Unknown || packet.Payload.Length == 0) return;
        try
        {
            short[] pcm;
            lock (_audioDecoder)
            {
                pcm = _audioDecoder.DecodeAudio(packet.Payload, fmt);
                if (pcm.Length == 0) return;
                if (fmt.ClockRate != SampleRate)
                    pcm = PcmResampler.Resample(pcm, fmt.ClockRate, SampleRate);
            }
            _audio.Play(pcm);
        }
        catch (Exception e) when (!_disposed) { CoreLog.W(Tag, "Audio receive: " + e.Message); }
    }

    private void ForceKeyFrame()
    {
        // Does nothing when no video codec was opened.
        lock (_videoLock) _codec?.ForceKeyFrame();
    }

    private void CameraFrame(byte[] bgra, int width, int height, int stride)
    {
        if (!_cameraOn || !_connected || _disposed || _codec == null) return;
        var now = Environment.TickCount64;
        // Frames less than 36 ms after the last encoded one are dropped, capping the camera near
        // 27 frames per second (1000 / 36).
        if (now - _lastFrameAt < 36) return;
        try
        {
            // The stride is passed so padded capture rows convert correctly.
            var i420 = PixelConverter.ToI420(
                width, height, stride, bgra, VideoPixelFormatsEnum.Bgra);
            SendFrame(i420, width, height, now);
        }
        catch (Exception e) when (!_disposed) { CoreLog.W(Tag, "Video send: " + e.Message); }
    }

    private void SendBlack()
    {
        // The camera produces frames while it is on. Only when it is not does
        // this paint one.
        if (_cameraOn && _camera != null) return;
        if (!_connected || _disposed || _codec == null) return;
        try
        {
            var width = _lastWidth;
            var height = _lastHeight;
            // I420 holds a full luma plane plus two quarter-size chroma planes, 3/2 bytes per
            // pixel: 640x480 gives 460800 bytes. Luma 16 with chroma 128 is video-range black.
            var i420 = new byte[width * height * 3 / 2];
            Array.Fill(i420, (byte)16, 0, width * height);
            Array.Fill(i420, (byte)128, width * height, i420.Length - width * height);
            SendFrame(i420, width, height, Environment.TickCount64);
        }
        catch (Exception e) when (!_disposed) { CoreLog.W(Tag, "Video send: " + e.Message); }
    }

    private void SendFrame(byte[] i420, int width, int height, long now)
    {
        lock (_videoLock)
        {
            if (_disposed || _codec == null) return;
            // Key frames are forced here on a fixed schedule, on top of those requested elsewhere.
            if (now - _lastKeyAt >= KeyFrameEveryMs)
            {
                _codec.ForceKeyFrame();
                _lastKeyAt = now;
            }
            var payload = _codec.EncodeVideo(width, height, i420,
                VideoPixelFormatsEnum.I420, VideoCodecsEnum.VP8);
            // The frame's duration in milliseconds: 41 for the first frame, otherwise the gap
            // since the last, clamped to 1..1000. Times 90 gives 90 kHz RTP ticks, so a 40 ms gap
            // becomes 3600.
            var elapsed = _lastFrameAt is 0 ? 41 : Math.Clamp(now - _lastFrameAt, 1, 1000);
            _lastFrameAt = now;
            _lastWidth = width;
            _lastHeight = height;
            if (payload is { Length: > 0 })
                _pc.SendVideo((uint)(elapsed * 90), payload);
        }
    }

    private void VideoReceived(byte[] frame, VideoFormat format)
    {
        // Decodes to BGR under _videoLock; a decode error counts as empty output and leads to a
        // key frame request.
        if (_disposed || _codec == null || format.Codec != VideoCodecsEnum.VP8) return;
        List<VideoSample> samples;
        lock (_videoLock)
        {
            // A frame can land as the call is being dropped, once the codec is gone.
            if (_disposed) return;
            try { samples = _codec.DecodeVideo(frame, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8)?.ToList() ?? new(); }
            catch (Exception e) { CoreLog.W(Tag, "Video decode: " + e.Message); samples = new(); }
        }
        if (samples.Count == 0)
        {
            // We joined in the middle of the stream and cannot start anywhere but
            // at a full frame. Say so rather than sit on black for the next ones.
            AskForKeyFrame();
            return;
        }
        foreach (var sample in samples) RemoteVideo?.Invoke(sample);
    }

    /// <summary>
    /// Sends at most one PLI per second, only once the remote video SSRC is known, using the local
    /// video track's SSRC, or 0 when it has none.
    /// </summary>
    private void AskForKeyFrame()
    {
        var now = Environment.TickCount64;
        if (now - _lastPliAt < 1000 || _remoteVideoSsrc == 0) return;
        _lastPliAt = now;
        try
        {
            var local = _pc.VideoLocalTrack?.Ssrc ?? 0;
            _pc.SendRtcpFeedback(SDPMediaTypesEnum.video,
                new RTCPFeedback(local, _remoteVideoSsrc, PSFBFeedbackTypesEnum.PLI));
        }
        catch (Exception e) { CoreLog.W(Tag, "PLI: " + e.Message); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes callbacks already in flight return early; each later step
        // swallows its own error so the rest still get released, and the codecs are disposed under
        // the locks their users hold.
        _disposed = true;
        _blackTimer?.Dispose();
        try { _pc.Close("call ended"); } catch { }
        try { _audio.Dispose(); } catch { }
        try { _camera?.Dispose(); } catch { }
        lock (_videoLock) try { _codec?.Dispose(); } catch { }
        lock (_audioCodec) _audioCodec.Dispose();
        lock (_audioDecoder) _audioDecoder.Dispose();
    }
}
