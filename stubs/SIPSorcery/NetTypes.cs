// Stand-in for SIPSorcery.Net's WebRTC plain types (configuration, ICE servers and candidates,
// session descriptions, states), written from Soltetor's callers alone. The candidates are the
// loopback TCP endpoints that the stand-in RTCPeerConnection listens on.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

public enum RTCIceTransportPolicy { all, relay }
public enum RTCIceGatheringState { gathering, complete }
public enum RTCIceConnectionState { checking, connected, disconnected, failed, closed }
public enum RTCPeerConnectionState { connected, failed, closed }
public enum RTCSignalingState { stable, have_local_offer, have_remote_offer }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum RTCIceCandidateType { host, srflx, prflx, relay }
public enum STUNSchemesEnum { stun, turn, turns }

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
    public RTCIceTransportPolicy iceTransportPolicy { get; set; }
}

public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string sdpMid { get; set; } = "";
    public ushort sdpMLineIndex { get; set; }
}

/// <summary>An ICE server URL: scheme, and (as a relay reached it) the transport.</summary>
public sealed class STUNUri
{
    public STUNSchemesEnum Scheme { get; }
    internal STUNUri(STUNSchemesEnum scheme) => Scheme = scheme;
}

/// <summary>The ICE server a relay candidate came through.</summary>
public sealed class IceServer
{
    public STUNUri Uri { get; }
    public ProtocolType Protocol { get; }

    IceServer(STUNUri uri, ProtocolType protocol) { Uri = uri; Protocol = protocol; }

    /// <summary>"turn:host:port?transport=tcp" and the like; null for a URL that is not one.</summary>
    internal static IceServer? From(RTCIceServer server)
    {
        var colon = server.urls.IndexOf(':');
        if (colon < 0 || !Enum.TryParse<STUNSchemesEnum>(server.urls[..colon], out var scheme)) return null;
        var tcp = scheme == STUNSchemesEnum.turns || server.urls.Contains("transport=tcp", StringComparison.OrdinalIgnoreCase);
        return new IceServer(new STUNUri(scheme), tcp ? ProtocolType.Tcp : ProtocolType.Udp);
    }
}

public sealed class RTCIceCandidate
{
    public string candidate { get; }
    public string sdpMid { get; }
    public ushort sdpMLineIndex { get; }
    public string address { get; }
    public string? relatedAddress { get; }
    public ProtocolType protocol { get; }
    public RTCIceCandidateType type { get; }
    public IceServer? IceServer { get; }
    internal int port { get; }

    RTCIceCandidate(string line, string mid, ushort index, string address, int port, ProtocolType protocol,
        RTCIceCandidateType type, string? relatedAddress, IceServer? server)
    {
        candidate = line; sdpMid = mid; sdpMLineIndex = index; this.address = address; this.port = port;
        this.protocol = protocol; this.type = type; this.relatedAddress = relatedAddress; IceServer = server;
    }

    /// <summary>This peer's loopback listener, reported as the type the transport policy allows.</summary>
    internal static RTCIceCandidate Local(int port, RTCIceCandidateType type, IceServer? server)
    {
        var related = type == RTCIceCandidateType.host ? "" : $" raddr 127.0.0.1 rport {port}";
        var priority = type == RTCIceCandidateType.host ? 2130706431 : 16777215;
        var line = $"candidate:1 1 tcp {priority} 127.0.0.1 {port} typ {type}{related} tcptype passive";
        return new(line, "0", 0, "127.0.0.1", port, ProtocolType.Tcp, type,
            type == RTCIceCandidateType.host ? null : "127.0.0.1", server);
    }

    /// <summary>"[candidate:]foundation component protocol priority address port typ type [raddr a rport p] …".</summary>
    internal static RTCIceCandidate Parse(string line, string mid, ushort index)
    {
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 8 || !f[0].StartsWith("candidate:", StringComparison.Ordinal) && f[0].Contains(':')
            || f[6] != "typ" || !IPAddress.TryParse(f[4], out _) || !int.TryParse(f[5], out var port)
            || !Enum.TryParse<ProtocolType>(f[2], true, out var protocol)
            || !Enum.TryParse<RTCIceCandidateType>(f[7], out var type))
            throw new FormatException("Not an ICE candidate: " + line);
        var raddr = Array.IndexOf(f, "raddr");
        return new(line, mid, index, f[4], port, protocol, type, raddr > 0 && raddr + 1 < f.Length ? f[raddr + 1] : null, null);
    }
}

public sealed class ChecklistEntry
{
    public RTCIceCandidate LocalCandidate { get; }
    public RTCIceCandidate RemoteCandidate { get; }
    internal ChecklistEntry(RTCIceCandidate local, RTCIceCandidate remote) { LocalCandidate = local; RemoteCandidate = remote; }
}

/// <summary>The ICE side of a connection: the pair in use once connected.</summary>
public sealed class RtpIceChannel
{
    public ChecklistEntry? NominatedEntry { get; internal set; }
}
