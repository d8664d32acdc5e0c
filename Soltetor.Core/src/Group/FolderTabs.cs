namespace Soltetor.Core.Group;

/// <summary>The project page's feed tabs — Media, Docs, or the folder as is. Folders carry no
/// kind, so both filters are client classifications over the one immutable file list.</summary>
public static class FolderTabs
{
    /// <summary>
    /// Shown in place of a tab's feed when its filter leaves no months.
    /// </summary>
    public const string NoMedia = "No photos or videos";
    public const string NoDocs = "No documents";

    /// <summary>The tab's heading.</summary>
    public static string Title(Tab tab) => tab switch
    {
        Tab.Media => "Media",
        Tab.Docs => "Docs",
        _ => "Files"
    };

    /// <summary>A photo or video — the streams the Media tab lets you flip through.</summary>
    public static bool IsMedia(FolderFile f) => FolderPreview.IsMedia(FolderPreview.KindOf(f.File.Mime));

    /// <summary>Every media file, newest first, in section lists for the grid's year × month.</summary>
    public static IReadOnlyList<Month> Media(IEnumerable<FolderFile> files, TimeZoneInfo? zone = null)
        => ByMonth(files.Where(IsMedia), zone);

    /// <summary>Every other file, newest first.</summary>
    public static IReadOnlyList<Month> Docs(IEnumerable<FolderFile> files, TimeZoneInfo? zone = null)
        => ByMonth(files.Where(f => !IsMedia(f)), zone);

    /// <summary>A month's section title. Culture-invariant, so header text survives a locale switch
    /// without relabelling — sections are structure by (Year, MonthOfYear), the title just reads.</summary>
    public static string MonthTitle(int year, int month)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Month sections over any file set, newest first, each newest-first within itself — a
    /// time-ordered index either way. Dates render in the given zone, local by default, so a month
    /// bucket always matches the date its label says.
    /// </summary>
    public static IReadOnlyList<Month> ByMonth(IEnumerable<FolderFile> files, TimeZoneInfo? zone = null)
    {
        // Resolved once per call, so every file in one pass is bucketed in the same zone.
        zone ??= TimeZoneInfo.Local;
        var months = new List<Month>();
        List<FolderFile>? current = null;
        var currentKey = (0, 0);
        // The path tiebreak makes the order total, so files added in the same millisecond list the
        // same way on every run and every peer.
        foreach (var f in files.OrderByDescending(f => f.AddedAt).ThenBy(f => f.Path, StringComparer.Ordinal))
        {
            // AddedAt is Unix milliseconds; converting before taking year and month keeps a file
            // added just after midnight UTC on the 1st in the previous month where the zone is
            // behind UTC.
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(f.AddedAt), zone);
            var key = (local.Year, local.Month);
            // Sections open only on a key change, which works because the sort keeps each month
            // contiguous; an empty input yields an empty list.
            if (current is null || key != currentKey)
            {
                current = [];
                currentKey = key;
                months.Add(new Month(key.Year, key.Month, MonthTitle(key.Year, key.Month), current));
            }
            current.Add(f);
        }
        return months;
    }

    public enum Tab
    {
        Files,
        Media,
        Docs,
    }

    /// <summary>One month of a tab's feed.</summary>
    public sealed record Month(int Year, int MonthOfYear, string Title, IReadOnlyList<FolderFile> Files);
}
