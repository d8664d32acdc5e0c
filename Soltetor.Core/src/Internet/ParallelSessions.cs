using System.Collections.Generic;
using System.Linq;

namespace Soltetor.Core.Internet
{
    /// <summary>
    /// One bulk over several doors at once, and never more than three.
    /// </summary>
    public static class ParallelSessions
    {
        /// <summary>
        /// The most sessions open at once.
        /// </summary>
        public const int MaxSessions = 3;

        /// <summary>
        /// How much must still be received before another session is worth opening.
        /// </summary>
        public const long ExtraThreshold = 8_000_000;

        /// <summary>
        /// How long a failed extra connection waits before it is tried again.
        /// </summary>
        public const long ExtraRetryAfterMs = 60000;

        /// <summary>
        /// Ten seconds, in milliseconds like the other limits here.
        /// </summary>
        public const long RepeatAfterMs = 10000;

        /// <summary>Whether another open door should be tried for what is still TO BE RECEIVED:
        /// a bulk, with a door already used for this file, and not while an attempt for it is in
        /// flight or has failed recently.</summary>
        public static bool ShouldOpenExtra(long bytesToReceive, int openSessions,
            bool attemptRunning, bool extraFailedRecently)
            => bytesToReceive >= ExtraThreshold && openSessions >= 1
               && openSessions < MaxSessions && !attemptRunning && !extraFailedRecently;

        /// <summary>
        /// A file waiting to be sent: whether it has started, and on which session.
        /// </summary>
        public sealed record WaitingFile(bool Started, int? On);

        /// <summary>
        /// Which open session each waiting file goes to. A started file keeps the session it is
        /// bound to; one that has sent nothing keeps its session unless the sessions changed.
        /// </summary>
        public static List<int?> Place(IReadOnlyList<WaitingFile> files, int open, bool sessionsChanged)
        {
            // With nothing open, every file gets null; the caller must not read null as a session
            // index.
            if (open <= 0) return files.Select(_ => (int?)null).ToList();
            var spread = 0;
            var where = new List<int?>(files.Count);
            foreach (var f in files)
            {
                // An On outside 0..open-1, such as a session that has since closed, counts as
                // having no door.
                var current = f.On is >= 0 and var n && n < open ? (int?)n : null;
                if (f.Started && current is not null)
                    where.Add(current); // a FILE WE HAVE SENT ON A DOOR KEEPS THAT DOOR
                else if (current is not null && !sessionsChanged)
                {
                    where.Add(current); // one that still HAS a door, and nothing has gone away
                    // Kept files still advance spread, so the next spread file skips a session as
                    // if this one had been placed there.
                    spread++;
                }
                else
                    where.Add(open - 1 - spread++ % open);
                // One with no door at all, or whose door left, IS spread across what is open
            }
            return where;
        }
    }
}
