// Stand-in for SIPSorcery.Net's RTCDataChannel, written from Soltetor's callers alone. A channel's
// messages go whole, reliably and in order, as frames of its RTCPeerConnection's loopback TCP link
// (no SCTP); bufferedAmount counts the bytes sent but not yet written to that link.
namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closed }
public enum DataChannelPayloadProtocols { WebRTC_Binary, WebRTC_Binary_Empty }

public sealed class RTCDataChannelInit
{
    /// <summary>The link is one ordered stream, so every channel is ordered whatever this says.</summary>
    public bool ordered { get; set; } = true;
}

public sealed class RTCDataChannel
{
    readonly RTCPeerConnection _connection;
    long _buffered;

    public string label { get; }
    public RTCDataChannelState readyState { get; private set; }
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);
    internal ushort Id { get; set; }

    public event Action? onopen;
    public event Action? onclose;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    internal RTCDataChannel(RTCPeerConnection connection, string label, RTCDataChannelState state)
    {
        _connection = connection;
        this.label = label;
        readyState = state;
    }

    /// <summary>Queues one message; throws unless the channel is open.</summary>
    public void send(byte[] data, int offset, int count)
    {
        if (readyState != RTCDataChannelState.open) throw new InvalidOperationException("The data channel is not open");
        var body = new byte[2 + count];
        body[0] = (byte)(Id >> 8); body[1] = (byte)Id;
        Buffer.BlockCopy(data, offset, body, 2, count);
        Interlocked.Add(ref _buffered, count);
        if (_connection.Send(LinkFrame.ChannelData, body, this, count)) return;
        Interlocked.Add(ref _buffered, -count);
        throw new InvalidOperationException("The connection is closed");
    }

    public void close()
    {
        if (readyState == RTCDataChannelState.open)
            _connection.Send(LinkFrame.ChannelClose, [(byte)(Id >> 8), (byte)Id]);
        Closed();
    }

    internal void Opened()
    {
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    /// <summary>Closes once: later calls do nothing.</summary>
    internal void Closed()
    {
        lock (this)
        {
            if (readyState == RTCDataChannelState.closed) return;
            readyState = RTCDataChannelState.closed;
        }
        onclose?.Invoke();
    }

    internal void Received(byte[] data) => onmessage?.Invoke(this,
        data.Length == 0 ? DataChannelPayloadProtocols.WebRTC_Binary_Empty : DataChannelPayloadProtocols.WebRTC_Binary, data);

    internal void Written(int count) => Interlocked.Add(ref _buffered, -count);
}
