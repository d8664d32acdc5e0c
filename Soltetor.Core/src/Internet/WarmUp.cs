using System;

namespace Soltetor.Core.Internet
{
    public static class WarmUp
    {
        /// <summary>
        /// These values are only listed here; ShouldStart takes no Reason.
        /// </summary>
        public enum Reason { Attach, Picker, Voice, Drop }

        /// <summary>Everything ShouldStart needs to see about the moment it is asked.</summary>
        public sealed record Conditions
        {
            public bool IsGroup { get; init; }
            public bool HasSession { get; init; }
            public bool Connecting { get; init; }
            /// <summary>
            /// A peer on this network also blocks a warm-up, alongside the conditions in the
            /// summary below.
            /// </summary>
            public bool OnThisNetwork { get; init; }
            /// <summary>
            /// These default to true so a Conditions built without them does not block a warm-up by
            /// itself.
            /// </summary>
            public bool ServerConnected { get; init; } = true;
            public bool KnowsKey { get; init; } = true;
            public bool IsContact { get; init; } = true;
            public bool FailedRecently { get; init; }
        }

        /// <summary>
        /// Whether a connection should be prepared ahead of time: only for a known contact outside
        /// a group, with the server connected and nothing already open, connecting or failed recently.
        /// </summary>
        public static bool ShouldStart(Conditions c)
            => !(c.IsGroup || c.HasSession || c.Connecting || c.OnThisNetwork
                || !c.ServerConnected || !c.KnowsKey || !c.IsContact || c.FailedRecently);

        /// <summary>Use the shorter of the home and per-chat dwell timers.</summary>
        public static bool ShouldCloseIdle(TimeSpan idle, bool busy, bool chatOnScreen, TimeSpan? sinceChatLeft)
            => !(busy || chatOnScreen)
               && (sinceChatLeft is { } t && t < idle ? t : idle) >= InternetSession.IdleLimit;
    }
}
