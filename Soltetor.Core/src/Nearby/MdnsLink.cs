/*
 * Advertising a service returns a handle that withdraws it from the shared hub. A search listens
 * to the hub's ServiceChanged events and re-queries every three seconds until the first matching
 * service has a usable address or the token is cancelled.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Soltetor.Core.Session;
using Makaretu.Dns;

namespace Soltetor.Core.Nearby;

/// <summary>
/// Advertising and browsing of a service type over <see cref="MdnsHub"/>.
/// </summary>
public sealed class MdnsLink : IServiceAdvertiser, IServiceBrowser
{
    public IDisposable Register(string serviceName, string serviceType, int port,
                                IReadOnlyDictionary<string, string> txt)
    {
        var profile = MdnsHub.Shared.Advertise(serviceName, serviceType, (ushort)port, txt);
        return new Registration(() => MdnsHub.Shared.Unadvertise(profile));
    }

    /// <summary>
    /// Finds an advertised service matching <paramref name="match"/> until <paramref name="ct"/> is
    /// cancelled. Queries every three seconds while waiting.
    /// </summary>
    public async Task<IPEndPoint?> FindAsync(string serviceType,
        Func<IReadOnlyDictionary<string, string>, bool> match, CancellationToken ct)
    {
        // Continuations run asynchronously, so the awaiting caller does not resume on the hub
        // thread that raises ServiceChanged.
        var found = new TaskCompletionSource<IPEndPoint?>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChanged(MdnsHub.Service s)
        {
            // Withdrawal notices carry port 0 and no TXT, so they can never match.
            if (s.Gone || s.Txt is not { } txt || s.Port == 0) return;
            if (!s.Type.Equals(serviceType, StringComparison.OrdinalIgnoreCase)) return;
            if (!match(txt)) return;
            // IPv4 is preferred; with no addresses yet, a later notification for the same host can
            // still complete the search.
            var addr = s.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                     ?? s.Addresses.FirstOrDefault();
            if (addr != null) found.TrySetResult(new IPEndPoint(addr, s.Port));
        }

        MdnsHub.Shared.ServiceChanged += OnChanged;
        try
        {
            // A due time of zero sends the first query at once.
            using var ticker = new Timer(_ => MdnsHub.Shared.Browse(serviceType),
                                         null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
            // Cancellation makes the await throw rather than return null.
            using var reg = ct.Register(() => found.TrySetCanceled(ct));
            return await found.Task.ConfigureAwait(false);
        }
        finally
        {
            MdnsHub.Shared.ServiceChanged -= OnChanged;
        }
    }

    /// <summary>Withdraws the advertisement on dispose.</summary>
    private sealed class Registration(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
