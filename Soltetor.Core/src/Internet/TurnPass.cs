using System.Net.Sockets;
using Makaretu.Dns;
using Soltetor.Core.Chat;

namespace Soltetor.Core.Internet
{
    /// <summary>
    /// The relay servers fetched, and when they were fetched.
    /// </summary>
    public sealed record TurnPass(System.Collections.Generic.IReadOnlyList<IceServer> Servers, long Fetched)
    {
        /// <summary>
        /// A pass is good for this long (50 minutes) before fetching a new one.
        /// </summary>
        public const long ReuseForMs = 50 * 60 * 1000L;

        /// <summary>
        /// A pass fetched at 0 is usable until 2,999,999 ms and stale from 3,000,000. A Fetched
        /// later than now gives a negative age and still counts as usable.
        /// </summary>
        public bool IsUsable(long? now = null)
            => (now ?? Rules.NowMs()) - Fetched < ReuseForMs;
    }
}
