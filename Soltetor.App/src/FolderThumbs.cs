using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;

namespace Soltetor.App;

/// <summary>Preview pictures for a shared folder's files: the picture for an image, the first frame for a video, cached on disk per data directory. Anything not cached yet is made on a background thread, since decoding someone's photo is not cheap.</summary>
public sealed class FolderThumbs {
    public const int Side = 256;
    /// <summary>
    /// One instance per data directory, shared by every group using it. Access is guarded by
    /// locking this map.
    /// </summary>
    static readonly Dictionary<string, FolderThumbs> Open = new();
    readonly FolderThumbCache _cache;
    readonly HashSet<string> _making = new();
    readonly HashSet<string> _failed = new();

    FolderThumbs(string dataDir) {
        // The cache is capped at 50 MiB. Trimming runs once per directory, in the background, so
        // opening a folder isn't held up.
        _cache = new FolderThumbCache(dataDir, 50L * 1024 * 1024);
        Task.Run(() => _cache.Trim());
    }

    /// <summary>For the thumbnails a directory keeps for itself, across every group using the same data.</summary>
    public static FolderThumbs For(string dataDir) {
        lock (Open) {
            if (!Open.TryGetValue(dataDir, out var thumbs)) { Open[dataDir] = thumbs = new FolderThumbs(dataDir); }
            return thumbs;
        }
    }

    /// <summary>Already here, synchronously — nothing is waited on, and null means there is no cached picture yet.</summary>
    public ImageSource Local(FolderFile file) {
        var path = _cache.Get(file.File.Sha256, file.File.Size);
        return path != null ? (ImageSource)Controls.Images.Load(path) : null;
    }

    /// <summary>The thumbnail carried in the file's own operation.</summary>
    public static ImageSource FromOp(FolderFile file) => Controls.Thumbnails.Load(MediaInfo.ThumbBytes(file.Op.Th));

    public static bool HasPicture(FolderFile file) => file.File.IsImage || file.File.Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Makes and caches a preview of an image or video that is stored locally, then hands it to done on the UI thread.</summary>
    public void Make(ChatService chat, FolderFile file, Action<ImageSource> done) {
        var sha = file.File.Sha256;
        // Hash and size together, the same pair the cache is looked up by.
        var key = $"{sha}-{file.File.Size}";
        var stored = HasPicture(file) ? chat.Content.File(sha) : null;
        if (stored == null) { return; }
        // Skips files that already failed this session, and files already being made. Both sets
        // are only touched under the _making lock.
        lock (_making) { if (_failed.Contains(key) || !_making.Add(key)) { return; } }
        var dispatcher = Application.Current.Dispatcher;
        Task.Run(async () => {
            byte[] jpeg = null;
            try {
                if (file.File.IsImage) {
                    jpeg = await Sta.Run(() => Encode(MediaPrep.LoadOriented(stored)));
                } else {
                    var clip = chat.OpenableFile(file.File);
                    var frame = clip != null ? await VideoFrames.FirstFrameAsync(clip, 512) : null;
                    if (frame != null) { jpeg = await Sta.Run(() => Encode(frame)); }
                }
            } catch (Exception ex) { Log.Error("FolderThumbs", "Couldn't make a thumbnail of " + file.File.Name, ex); }
            // A failed encode or a failed cache write both leave made null, and either counts as a
            // failure.
            var made = jpeg != null ? _cache.Put(sha, file.File.Size, jpeg) : null;
            lock (_making) {
                _making.Remove(key);
                // a file that couldn't be made into a thumbnail is tried once a session, not each time the folder is drawn
                if (made == null) { _failed.Add(key); }
            }
            if (made == null) { return; }
            // done runs on the UI thread, and only if the cached file loads as a picture.
            await dispatcher.BeginInvoke(() => { if (Controls.Images.Load(made) is { } picture) { done(picture); } });
        });
    }

    /// <summary>Scaled to fit within Side and saved as a JPEG.</summary>
    static byte[] Encode(BitmapSource picture) {
        var (width, height) = MediaRules.Fit(picture.PixelWidth, picture.PixelHeight, Side);
        return MediaPrep.Jpeg(MediaPrep.Scaled(picture, width, height), 80);
    }
}
