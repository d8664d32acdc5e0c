namespace Soltetor.Core.Internet
{
    /// <summary>
    /// HOW THIS CALL IS REACHING its peer: the kind of door on EACH END and over what, for the person
    /// in the call to see.
    /// </summary>
    public sealed record InternetRoute(InternetRoute.End Local, InternetRoute.End Remote, int? RttMs = null)
    {
        /// <summary>
        /// Type "relay" is matched exactly and case-sensitively; any other type never shows
        /// RelayProto.
        /// </summary>
        public sealed record End(string Type, string Proto, string RelayProto = null)
        {
            /// <summary>A relayed end also says over which transport it reaches the relay.</summary>
            public string Text => Type == "relay" && RelayProto != null
                ? $"{Type}/{Proto} (TURN over {RelayProto})"
                : $"{Type}/{Proto}";
        }

        /// <summary>
        /// Rtt is added only when known, for example "host/udp ↔ relay/udp (TURN over tcp), rtt 42
        /// ms".
        /// </summary>
        public string Summary =>
            $"{Local.Text} ↔ {Remote.Text}" + (RttMs is { } r ? $", rtt {r} ms" : "");
    }
}
