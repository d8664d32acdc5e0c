using SIPSorceryMedia.Abstractions;

namespace Soltetor.Core.Calls;

public enum CallIceState { New, Checking, Connected, Disconnected, Failed, Closed }

/// <summary>
/// Where a call is in its life, as the screen wants to see it.
/// </summary>
public enum CallPhase { Idle, Outgoing, Incoming, Connecting, Active, Ended }

/// <summary>
/// One call's peer connection, independent of which WebRTC implementation is
/// underneath.
///
/// Candidates are applied as they arrive (trickle ICE).
/// </summary>
public interface ICallConnection : IDisposable
{
    /// <summary>
    /// The returned SDP has already been set as the local description.
    /// </summary>
    Task<string> CreateOfferAsync();
    Task<string> CreateAnswerAsync();

    /// <summary>False when the remote description was refused.</summary>
    bool SetRemote(bool isOffer, string sdp);

    void Rollback();

    /// <summary>
    /// True once this connection has sent an offer that the other side has not
    /// answered.
    /// </summary>
    bool HasLocalOffer { get; }

    /// <summary>
    /// The mid and index may be null. The receiver picks its own defaults for them.
    /// </summary>
    void AddCandidate(string candidate, string? mid, int? index);
    bool Muted { set; }

    /// <summary>Stop sending the camera without ending the call.</summary>
    bool CameraOn { set; }

    /// <summary>
    /// An empty candidate string with null mid and index signals the end of gathering.
    /// </summary>
    event Action<string, string, int?> CandidateFound;
    event Action<CallIceState> IceStateChanged;
}

/// <summary>
/// Builds a peer connection for a call.
/// </summary>
public interface ICallConnectionFactory
{
    ICallConnection Create(CallConnectionOptions options);
}

/// <summary>
/// Audio in and out of a call, at the shared 48kHz mono.
/// </summary>
public interface ICallAudio : IDisposable
{
    event Action<short[]> Captured;
    void Start();
    /// <summary>
    /// Samples are 48kHz mono, the same rate as Captured.
    /// </summary>
    void Play(short[] pcm);
}

/// <summary>
/// Camera frames as BGRA at the capture's own size and stride, which is why
/// the stride travels with the picture.
/// </summary>
public interface ICallCamera : IDisposable
{
    /// <summary>
    /// The arguments are pixels, width, height and stride, in that order.
    /// </summary>
    event Action<byte[], int, int, int> Captured;
    void Start();
    void Stop();
}

public interface ICallDevices
{
    ICallAudio OpenAudio();
    ICallCamera OpenCamera();
    IVideoEncoder OpenVideoCodec();
}
