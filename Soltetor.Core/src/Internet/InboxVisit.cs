/*
 * Formats a one-line log entry for an inbox visit and computes how old the oldest packet is.
 */
using System;
using System.Collections.Generic;

namespace Soltetor.Core.Internet;

public static class InboxVisit
{
    public const string Push = "push";
    public const string Timer = "timer";
    public const string Open = "open";
    public const string Resume = "resume";
    public const string Network = "network";

    public static string Line(string trigger, int items, long? ageOldestSeconds) => $"inbox visit ({trigger}) items={items} age-oldest={ageOldestSeconds?.ToString() ?? "-"}";

    /// <summary>
    /// Divides millisecond timestamps down to whole seconds, clamped at zero; oldest 1000 and now
    /// 62500 give 61. Empty input gives null, which Line prints as "-".
    /// </summary>
    public static long? AgeOldestSeconds(IEnumerable<long> packetTs, long now)
    {
        long? oldest = null;
        foreach (var ts in packetTs)
        {
            if (!oldest.HasValue || ts < oldest.Value)
            {
                oldest = ts;
            }
        }

        return oldest is { } s ? Math.Max(0, (now - s) / 1000) : null;
    }
}
