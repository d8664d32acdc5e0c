using Soltetor.Core.Chat;
using MediaCore = Soltetor.Core.Chat.MediaInfo;

namespace Soltetor.Core.Group;

/// Folder previews: how a folder lays its files out, when a photo comes in by itself, and what a preview says.
public static class FolderPreview
{
    public enum Kind { Photo, Video, Audio, Other }

    /// A grid is a photo gallery; a list is anything else.
    public enum Layout { List, Grid }

    /// When photos download by themselves.
    public enum AutoDownloadSetting { Off, WifiOnly, WifiAndMobile }

    /// The share of photos and videos at which a folder opens as a grid.
    public const double GridShare = 0.6;
    /// A photo small enough to come in by itself, and how many come in at once.
    public const long AutoDownloadMaxBytes = 5L * 1024 * 1024;
    public const int AutoDownloadAtOnce = 3;
    /// The most disk the folder thumbnails get.
    public const long ThumbCacheMaxBytes = 50L * 1024 * 1024;

    public const string AutoDownloadKey = "folders.autoDownloadPhotos";

    /// What a file shows as, by its MIME type.
    public static Kind KindOf(string mime)
    {
        if (MediaCore.IsImageMime(mime)) return Kind.Photo;
        if (MediaCore.IsVideoMime(mime)) return Kind.Video;
        return mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? Kind.Audio : Kind.Other;
    }

    /// Whether the kind is a photo or a video.
    public static bool IsMedia(Kind kind) => kind is Kind.Photo or Kind.Video;

    /// The layout a gallery opens with: a grid once photos and videos are most of it, a list otherwise.
    public static Layout DefaultLayout(IEnumerable<Kind> kinds)
    {
        var all = kinds.ToList();
        // The test uses integers: media * 10 >= total * 6 is the 0.6 share without floating-point
        // error. For example, 3 media files out of 5 give a grid, and 2 out of 4 give a list.
        return all.Count > 0 && all.Count(IsMedia) * 10 >= all.Count * 6 ? Layout.Grid : Layout.List;
    }

    /// Whether a file comes in by itself: a photo small enough, under the member's setting.
    public static bool AutoDownload(AutoDownloadSetting setting, string mime, long size, bool onWifi)
        => MediaCore.IsImageMime(mime) && size >= 0 && size <= AutoDownloadMaxBytes
           && (setting == AutoDownloadSetting.WifiAndMobile || (setting == AutoDownloadSetting.WifiOnly && onWifi));

    /// Whether stepping between files pulls a photo's original bytes as it shows — the same photo bound the automatic download uses.
    public static bool FetchesWhenStepping(string mime, long size) => MediaCore.IsImageMime(mime) && size >= 0 && size <= AutoDownloadMaxBytes;

    /// What a row draws where a file has no thumbnail: the file name's extension, upper-cased, "FILE" when there is none (or not
    /// a short clean one).
    public static string ExtensionLabel(string name)
    {
        var dot = name.LastIndexOf('.');
        if (dot < 0) return "FILE";
        var ext = name[(dot + 1)..];
        // An extension of one to four ASCII letters or digits is shown. "x.jpeg" gives "JPEG",
        // while "x.backup" and a trailing dot both give "FILE".
        return ext is { Length: >= 1 and <= 4 } && ext.All(char.IsAsciiLetterOrDigit)
            ? ext.ToUpperInvariant() : "FILE";
    }

    /// A duration in milliseconds as whole seconds, rounded; negative or longer than a day → null.
    public static long? DurFromMs(long ms) =>
        ms >= 0 && (ms + 500) / 1000 is var secs && secs <= FolderOp.MaxPreviewDuration ? secs : null;

    /// A duration as a row shows it: M:SS under an hour, H:MM:SS from one.
    public static string Duration(long seconds)
    {
        if (seconds < 0) seconds = 0;
        var h = seconds / 3600;
        var m = seconds / 60 % 60;
        var s = seconds % 60;
        // For example, 205 gives "3:25" and 3725 gives "1:02:05". Minutes are not padded when
        // there is no hour part.
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// The row's label for VoiceOver and TalkBack: "Track, audio, 3:25". `sizeText` is the file's size as the platform
    /// words it.
    public static string AccessibilityLabel(string name, string mime, string sizeText, long? durationSeconds) =>
        KindOf(mime) switch
        {
            Kind.Photo => name + ", photo, " + sizeText,
            Kind.Video => name + ", video, " + (durationSeconds is { } v ? Duration(v) : sizeText),
            Kind.Audio => name + ", audio, " + (durationSeconds is { } a ? Duration(a) : sizeText),
            _ => name + ", " + ExtensionLabel(name) + ", " + sizeText
        };

    /// The key holding a folder's saved layout.
    public static string LayoutKey(string g) => "folders.layout." + g;

    /// The setting a saved "off"/"wifi"/"all" names, the default for anything else.
    public static AutoDownloadSetting SettingOf(string? stored) => stored switch
    {
        "off" => AutoDownloadSetting.Off,
        "all" => AutoDownloadSetting.WifiAndMobile,
        _ => AutoDownloadSetting.WifiOnly
    };

    /// <summary>
    /// This is the reverse of SettingOf. Every value round-trips, and WifiOnly is written as
    /// "wifi".
    /// </summary>
    public static string Stored(AutoDownloadSetting setting) => setting switch
    {
        AutoDownloadSetting.Off => "off",
        AutoDownloadSetting.WifiAndMobile => "all",
        _ => "wifi"
    };

    /// The setting's Settings label.
    public static string Title(AutoDownloadSetting setting) => setting switch
    {
        AutoDownloadSetting.Off => "Off",
        AutoDownloadSetting.WifiAndMobile => "Wi-Fi and mobile data",
        _ => "Wi-Fi only"
    };

    /// The files to bring in unasked: under the setting, photos that fit it and that this device neither has nor can't get
    /// (`isHere`/`isUnavailable`), one per content hash, and not already coming (`isComing`) — at most three counting the ones
    /// coming now.
    public static List<FolderFile> AutoFetch(
        IEnumerable<FolderFile> files, AutoDownloadSetting setting, bool onWifi,
        Func<string, bool> isHere, Func<string, bool> isComing, Func<string, bool> isUnavailable)
    {
        // Hashes the device already holds, or cannot obtain, are removed before grouping, so the
        // hash groups contain only candidates.
        var uniques = files.Where(f => AutoDownload(setting, f.File.Mime, f.File.Size, onWifi) && !isHere(f.File.Sha256) && !isUnavailable(f.File.Sha256))
            .GroupBy(f => f.File.Sha256).Select(g => g.First()).ToList();
        // The ones already downloading use up part of the limit of three. For example, with two
        // coming, only one more starts.
        var coming = uniques.Count(f => isComing(f.File.Sha256));
        // Math.Max keeps Take from receiving a negative count when more than three are already
        // coming.
        return uniques.Where(f => !isComing(f.File.Sha256)).Take(Math.Max(0, AutoDownloadAtOnce - coming)).ToList();
    }
}

/// Where a folder's thumbnails are kept under the app's data directory: a bounded cache keyed by the original's hash and size,
/// trimmed oldest first.
public sealed class FolderThumbCache
{
    private readonly string _dir;
    private readonly long _maxBytes;

    public FolderThumbCache(string dataDir, long maxBytes = FolderPreview.ThumbCacheMaxBytes)
    {
        // The directory is not created until the first Put, so Trim and Clear both allow it to be
        // missing.
        _dir = System.IO.Path.Combine(dataDir, "cache", "folder-thumbs");
        _maxBytes = maxBytes;
    }

    /// The cache directory, for whoever trims the whole thing.
    public string Directory => _dir;

    /// Where the original's thumbnail sits, or null when the name isn't a hash or the size is negative: the original's hash,
    /// lower-cased, and its byte count.
    public string? PathFor(string sha256, long size)
        => Rules.IsValidHash(sha256) && size >= 0 ? System.IO.Path.Combine(_dir, $"{sha256.ToLowerInvariant()}-{size}.jpg") : null;

    /// The thumbnail kept for an original, its use noted, or null.
    public string? Get(string sha256, long size)
    {
        var p = PathFor(sha256, size);
        if (p == null || !File.Exists(p)) return null;
        // The write time serves as the last-use time that Trim sorts by. A failed update only
        // makes the file look older than it is.
        try { File.SetLastWriteTimeUtc(p, DateTime.UtcNow); } catch { }
        return p;
    }

    /// Keeps a thumbnail, trimming to the limit; returns where it sits, or null.
    public string? Put(string sha256, long size, byte[] jpeg)
    {
        var p = PathFor(sha256, size);
        if (p == null || jpeg.Length == 0) return null;
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            // The file is written under a temporary name and then moved, so a reader never sees a
            // partly written thumbnail. The .tmp name is also not matched by Trim's "*.jpg".
            var tmp = p + ".tmp";
            File.WriteAllBytes(tmp, jpeg);
            File.Move(tmp, p, overwrite: true);
        }
        catch (Exception e)
        {
            CoreLog.W("FolderThumbs", "Couldn't keep a thumbnail: " + e.Message);
            return null;
        }
        Trim(keep: p);
        return p;
    }

    /// Removes the oldest beyond the limit; a fresh save is never the one removed. Files disappear most-stale first.
    public void Trim(string? keep = null)
    {
        try
        {
            if (!System.IO.Directory.Exists(_dir)) return;
            var files = new DirectoryInfo(_dir).GetFiles("*.jpg").OrderBy(f => f.LastWriteTimeUtc).ToList();
            var total = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                // Trimming stops once the total is within the limit. If a deletion fails, its size
                // stays counted and the next oldest file is tried.
                if (total <= _maxBytes) break;
                // The file just stored is skipped even when it is the oldest, so the cache can
                // stay over the limit when that file alone exceeds it.
                if (keep != null && f.FullName == System.IO.Path.GetFullPath(keep)) continue;
                var size = f.Length;
                try { f.Delete(); total -= size; } catch { }
            }
        }
        catch (Exception e) { CoreLog.W("FolderThumbs", "Couldn't trim thumbnails: " + e.Message); }
    }

    /// Clears the directory entirely.
    public void Clear()
    {
        try { if (System.IO.Directory.Exists(_dir)) System.IO.Directory.Delete(_dir, recursive: true); } catch { }
    }
}
