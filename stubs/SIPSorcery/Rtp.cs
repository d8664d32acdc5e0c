// Stand-in for SIPSorcery.Net's RTP and RTCP types and media tracks, written from Soltetor's callers
// alone. Packets are laid out as RFC 3550 says (a 12-byte RTP header; an RFC 4585 payload-specific
// feedback packet) and travel over the stand-in RTCPeerConnection's loopback link.
using System.Buffers.Binary;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum : byte { audio, video }
public enum MediaStreamStatusEnum { SendRecv }
public enum RTCPReportTypesEnum : byte { PSFB = 206 }
public enum PSFBFeedbackTypesEnum : byte { PLI = 1, FIR = 4 }

public sealed class MediaStreamTrack
{
    public uint Ssrc { get; } = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
    internal SDPMediaTypesEnum Kind { get; }
    internal List<AudioFormat> AudioFormats { get; } = [];
    internal VideoFormat? Video { get; }

    public MediaStreamTrack(List<AudioFormat> formats) { Kind = SDPMediaTypesEnum.audio; AudioFormats = formats; }

    /// <summary>
    /// The status argument is ignored here, while SIPSorcery's track keeps it as its StreamStatus.
    /// </summary>
    public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum status)
    {
        Kind = SDPMediaTypesEnum.video;
        Video = format;
    }
}

public sealed class RTPHeader
{
    public uint SyncSource { get; init; }
    public int PayloadType { get; init; }
    internal uint Timestamp { get; init; }
}

public sealed class RTPPacket
{
    public RTPHeader Header { get; }
    public byte[] Payload { get; }

    RTPPacket(RTPHeader header, byte[] payload) { Header = header; Payload = payload; }

    internal static byte[] Write(byte[] payload, uint timestamp, int marker, int payloadType, ushort sequence, uint ssrc)
    {
        var b = new byte[12 + payload.Length];
        b[0] = 0x80;  // version 2, no padding, extension or CSRCs
        b[1] = (byte)((marker & 1) << 7 | payloadType & 0x7F);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), ssrc);
        payload.CopyTo(b, 12);
        return b;
    }

    internal static RTPPacket Parse(ReadOnlySpan<byte> b)
    {
        if (b.Length < 12 || b[0] >> 6 != 2) throw new InvalidDataException("Not an RTP packet");
        int start = 12 + 4 * (b[0] & 0x0F);
        if ((b[0] & 0x10) != 0) start += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(b[(start + 2)..]);
        return new(new RTPHeader
        {
            PayloadType = b[1] & 0x7F,
            Timestamp = BinaryPrimitives.ReadUInt32BigEndian(b[4..]),
            SyncSource = BinaryPrimitives.ReadUInt32BigEndian(b[8..]),
        }, b[start..].ToArray());
    }
}

public sealed class RTCPHeader
{
    public RTCPReportTypesEnum PacketType { get; init; }
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; init; }
}

/// <summary>A payload-specific feedback packet (PLI or FIR) from one SSRC about another.</summary>
public sealed class RTCPFeedback
{
    public RTCPHeader Header { get; }
    readonly uint _sender, _media;

    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum type)
    {
        Header = new RTCPHeader { PacketType = RTCPReportTypesEnum.PSFB, PayloadFeedbackMessageType = type };
        _sender = senderSsrc;
        _media = mediaSsrc;
    }

    internal byte[] GetBytes()
    {
        var b = new byte[12];
        b[0] = (byte)(0x80 | (byte)Header.PayloadFeedbackMessageType);  // version 2, FMT
        b[1] = (byte)Header.PacketType;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), 2);         // length in words, less one
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), _sender);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), _media);
        return b;
    }
}

public sealed class RTCPCompoundPacket
{
    /// <summary>The payload-specific feedback packet in the compound, if there is one.</summary>
    public RTCPFeedback? Feedback { get; }

    RTCPCompoundPacket(RTCPFeedback? feedback) => Feedback = feedback;

    internal static RTCPCompoundPacket Parse(ReadOnlySpan<byte> b)
    {
        // Only the first PSFB packet is kept and every other report in the compound is skipped,
        // whereas SIPSorcery's RTCPCompoundPacket also parses sender, receiver, SDES and BYE
        // reports.
        for (int at = 0; at + 12 <= b.Length; at += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(b[(at + 2)..]))
            if (b[at + 1] == (byte)RTCPReportTypesEnum.PSFB)
                return new(new RTCPFeedback(BinaryPrimitives.ReadUInt32BigEndian(b[(at + 4)..]),
                    BinaryPrimitives.ReadUInt32BigEndian(b[(at + 8)..]), (PSFBFeedbackTypesEnum)(b[at] & 0x1F)));
        return new(null);
    }
}
