using Soltetor.Core.Session;

namespace Soltetor.App;

/// <summary>Times (Unix milliseconds) and sizes as the screens show them, in local time and the user's culture.</summary>
public static class Format
{
    private static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>The clock time, "14:05".</summary>
    public static string Time(long ms) => Local(ms).ToString("t");

    /// <summary>A day header: "Today", "Yesterday", the weekday within the week, else the date (with the year
    /// when it isn't this one).</summary>
    public static string Day(long ms)
    {
        var day = Local(ms).Date;
        var ago = (DateTime.Today - day).Days;
        return ago switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 1 and < 7 => day.ToString("dddd"),
            _ => day.ToString(day.Year == DateTime.Today.Year ? "M" : "D"),
        };
    }

    /// <summary>A list's stamp: the time today, "Yesterday", the weekday within the week, else the short date;
    /// "" for no time.</summary>
    public static string Short(long ms)
    {
        if (ms <= 0) return "";
        var when = Local(ms);
        return (DateTime.Today - when.Date).Days switch
        {
            0 => when.ToString("t"),
            1 => "Yesterday",
            > 1 and < 7 => when.ToString("ddd"),
            _ => when.ToString("d"),
        };
    }

    /// <summary>Date and time in full, "Monday, 3 March 2025 14:05".</summary>
    public static string Full(long ms) => Local(ms).ToString("f");

    public static string Size(long bytes) => DropNames.HumanSize(bytes);

    /// <summary>Whether both fall on the same local day.</summary>
    public static bool SameDay(long a, long b) => Local(a).Date == Local(b).Date;
}
