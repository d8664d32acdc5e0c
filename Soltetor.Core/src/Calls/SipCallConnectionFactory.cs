/*
 * Builds each SipCallConnection over the shared devices and raises Created before returning it,
 * letting a listener reach members the interface lacks, such as RemoteVideo.
 */
namespace Soltetor.Core.Calls;

public sealed class SipCallConnectionFactory : ICallConnectionFactory
{
    private readonly ICallDevices _devices;
    public event Action<SipCallConnection>? Created;

    public SipCallConnectionFactory(ICallDevices devices) { _devices = devices; }

    public ICallConnection Create(CallConnectionOptions options)
    {
        var connection = new SipCallConnection(options, _devices);
        Created?.Invoke(connection);
        return connection;
    }
}
