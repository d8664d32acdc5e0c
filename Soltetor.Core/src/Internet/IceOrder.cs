using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Makaretu.Dns;
using Soltetor.Core.Chat;
using SIPSorcery.Net;

namespace Soltetor.Core.Internet
{
    /// <summary>
    /// The sorts are stable, so a server with no urls ranks 0, like one with a plain STUN url, and
    /// equal ranks keep their input order.
    /// </summary>
    public static class IceOrder
    {
        /// <summary>
        /// Ordered by transport, server by server and url by url: each server's urls are ordered
        /// first, then the servers by their best url, keeping the original order among equals.
        /// </summary>
        public static List<IceServer> OrderedForSpeed(IEnumerable<IceServer> servers)
            => servers
                .Select((s, i) => (s: s with
                {
                    Urls = s.Urls.Select((u, i) => (u, i))
                               .OrderBy(p => Rank(p.u)).ThenBy(p => p.i)
                               .Select(p => p.u).ToList()
                }, i))
                .OrderBy(p => p.s.Urls.Count == 0 ? 0 : p.s.Urls.Min(Rank))
                .ThenBy(p => p.i)
                .Select(p => p.s)
                .ToList();

        /// <summary>Non-TURN urls first, then TURN over UDP, TURN over TCP, and TURNS last.</summary>
        public static int Rank(string url)
        {
            // Lowercased so "TURN:" and "Transport=TCP" rank the same as their lowercase forms.
            var u = url.ToLowerInvariant();
            if (u.StartsWith("turns:", StringComparison.Ordinal)) return 3;
            if (!u.StartsWith("turn:", StringComparison.Ordinal)) return 0;
            // Any turn: url without transport=tcp, including one with no transport at all, counts
            // as UDP.
            return u.Contains("transport=tcp", StringComparison.Ordinal) ? 2 : 1;
        }
    }
}
