using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltetor.Core.Chat;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Soltetor.App;

/// <summary>Prepares a file the user picked to be sent: captures its size/caption/
/// preview description and, in the app's Standard mode, makes the picture smaller. HD sends
/// the file untouched. Everything file-format related is <see cref="MediaInfo"/>, <see
/// cref="MediaRules"/>, <see cref="MimeTypes"/> and <see cref="VideoFrames"/>.</summary>
public static class MediaPrep
{
    private const string Tag = "Media";

    public static async Task<PreparedMedia> PrepareAsync(string path, string caption, bool hd)
    {
        var name = Path.GetFileName(path);
        var mime = MimeTypes.Of(path);
        // caption is trimmed again here; IsValidCaption already saw the trimmed form, so null or
        // blank captions end up as null.
        var cap = MediaInfo.IsValidCaption(caption?.Trim()) ? caption.Trim() : null;

        // A video: its real width/height + duration — and a first-frame preview — are part
        // of the description so the peer can size the bubble and show a preview from the
        // moment it lands.
        if (MediaInfo.IsVideoMime(mime))
        {
            // Any of the four values may be null; MediaInfo.Cleaned decides what is dropped.
            var (w, h, dur, frame) = await VideoInfoAsync(path);
            // Thumb reuses WIC/WPF bitmaps, so it also runs on the STA thread even for a video
            // frame.
            var thumb = frame == null ? null
                : await Sta.Run(() => Thumb(frame, maxBytes: MediaInfo.MaxThumbBytes));
            return new PreparedMedia(path, name, mime,
                new MediaInfo(cap, w, h, thumb, dur).Cleaned(mime));
        }

        // A plain file (xlsx, doc, pdf, …) needs none of the decoding the picture path below
        // does: it is sent with its caption only.
        if (!MediaInfo.IsImageMime(mime))
            return new PreparedMedia(path, name, mime,
                cap != null ? new MediaInfo(cap) : null);

        // WIC decoding runs on a dedicated STA thread
        return await Sta.Run(() =>
        {
            BitmapSource original;
            try { original = LoadOriented(path); }
            catch (Exception ex)
            {
                Log.Error(Tag, $"Couldn't read {name}", ex);
                return new PreparedMedia(path, name, mime,
                    cap != null ? new MediaInfo(cap) : null);
            }

            // Description: the on-screen size (oriented) + ~4KB preview, best-effort. In HD
            // mode the file itself is sent untouched; in Standard mode it's made smaller.
            var thumb = Thumb(original);
            // HD, or a type MediaRules won't re-encode (no recompression is attempted), keeps the
            // original file; only the description carries the upright size.
            if (hd || !MediaRules.ReencodesForStandard(mime))
                return new PreparedMedia(path, name, mime,
                    new MediaInfo(cap, original.PixelWidth, original.PixelHeight, thumb)
                        .Cleaned(mime));

            // Size is taken from the oriented bitmap, so a sideways phone photo is shrunk in its
            // upright shape.
            var (w, h) = MediaRules.StandardSize(original.PixelWidth, original.PixelHeight);
            var bytes = Jpeg(Scaled(original, w, h), MediaRules.StandardJpegQuality);
            var dir = Path.Combine(Path.GetTempPath(), "soltetor-send");
            Directory.CreateDirectory(dir);
            // A fresh GUID name per send, so two pictures with the same name, or the same file
            // sent twice, never overwrite each other's temp copy.
            var outPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllBytes(outPath, bytes);
            // the re-encoded picture is sent as a JPEG under the name MediaRules.JpegName gives it
            const string jpegMime = "image/jpeg";
            var sendName = MediaRules.JpegName(name);
            return new PreparedMedia(outPath, sendName, jpegMime,
                new MediaInfo(cap, w, h, thumb).Cleaned(jpegMime),
                reencoded: true);
        });
    }

    /// <summary>Decodes an image at its full pixel size, rotated per its own orientation flag
    /// — a phone photo stored sideways reads (and fits) upright, both when sent and when
    /// shown. BitmapDecoder + OnLoad so the file isn't held open.</summary>
    public static BitmapSource LoadOriented(string path)
    {
        var frame = BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad).Frames[0];
        var orientation = 1;
        try
        {
            if (frame.Metadata is BitmapMetadata metadata &&
                metadata.ContainsQuery("System.Photo.Orientation") &&
                metadata.GetQuery("System.Photo.Orientation") is ushort o)
                orientation = o;
        }
        catch { /* no readable orientation → shown as stored */ }
        return Oriented(frame, orientation);
    }

    /// <summary>Applies EXIF orientation (1-8): only rotations and mirrors, no resampling.</summary>
    private static BitmapSource Oriented(BitmapSource source, int orientation)
    {
        var transforms = new TransformGroup();
        switch (orientation)
        {
            case 2: transforms.Children.Add(new ScaleTransform(-1, 1)); break;
            case 3: transforms.Children.Add(new RotateTransform(180)); break;
            case 4: transforms.Children.Add(new ScaleTransform(1, -1)); break;
            // 5 and 7 are the transposed cases: a quarter turn followed by a horizontal mirror;
            // changing the order gives the other mirror.
            case 5:
                transforms.Children.Add(new RotateTransform(90));
                transforms.Children.Add(new ScaleTransform(-1, 1));
                break;
            case 6: transforms.Children.Add(new RotateTransform(90)); break;
            case 7:
                transforms.Children.Add(new RotateTransform(270));
                transforms.Children.Add(new ScaleTransform(-1, 1));
                break;
            case 8: transforms.Children.Add(new RotateTransform(270)); break;
            default: return source;
        }
        // TransformedBitmap accepts only right-angle rotations and flips, so the output keeps
        // every source pixel; with 5–8 width and height swap places. Example: a 4000×3000 frame
        // tagged 6 comes out 3000×4000.
        var oriented = new TransformedBitmap(source, transforms);
        // Frozen so the bitmap can leave the STA thread that decoded it and be drawn on the UI
        // thread.
        oriented.Freeze();
        return oriented;
    }

    /// <summary>Scales to an exact pixel size (the SHAPE comes from MediaRules.StandardSize).
    /// Cleared to WHITE, not WPF's default transparent: the JPEG that comes out of this drops
    /// alpha, and a transparent JPEG gets composited onto BLACK.</summary>
    public static BitmapSource Scaled(BitmapSource source, int width, int height)
    {
        DrawingVisual visual = new();
        using (var context = visual.RenderOpen())
        {
            var rect = new Rect(0, 0, width, height);
            // Painted before the picture so transparent pixels land on white in the JPEG.
            context.DrawRectangle(Brushes.White, null, rect);
            // Without HighQuality the default scaling mode makes heavy downscales, such as a
            // preview, look blocky.
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            context.DrawImage(source, rect);
        }
        // 96 DPI makes one device-independent unit one pixel, so rect and target are exactly
        // width×height pixels.
        RenderTargetBitmap target = new(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    public static byte[] Jpeg(BitmapSource source, int quality)
    {
        JpegBitmapEncoder encoder = new() { QualityLevel = Math.Clamp(quality, 1, 100) };
        // converted to Bgr24 first: JPEG carries no alpha channel
        encoder.Frames.Add(BitmapFrame.Create(
            new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0)));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A picture's preview within <paramref name="maxBytes"/>, as base64 JPEG.
    /// Best-effort: null on any failure — the send is untouched either way.</summary>
    public static string? Thumb(BitmapSource picture, int maxBytes = MediaInfo.MaxThumbBytes)
    {
        try
        {
            // FitThumbnail tries sides and qualities via this callback until the JPEG fits
            // maxBytes, or gives null when none does.
            var bytes = MediaRules.FitThumbnail((side, quality) =>
            {
                var (w, h) = MediaRules.Fit(picture.PixelWidth, picture.PixelHeight, side);
                return Jpeg(Scaled(picture, w, h), quality);
            }, maxBytes);
            return bytes == null ? null : Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            Log.Error(Tag, "Couldn't make a preview", ex);
            return null;
        }
    }

    /// <summary>On-screen size, duration and first frame of a video. Size and duration come
    /// from the file's video properties (best-effort); when they give no size, the first
    /// frame's size is used.</summary>
    public static async Task<(int? Width, int? Height, long? Duration, BitmapSource? Frame)> VideoInfoAsync(string path)
    {
        int? width = null, height = null;
        long? duration = null;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var properties = await file.Properties.GetVideoPropertiesAsync();
            // Zero width or height means the properties carried no size; the first frame's size is
            // used instead below.
            if (properties.Width > 0 && properties.Height > 0)
            {
                // a rotated video (a phone's, shot standing up) reports Width/Height
                // sideways; swap them so the tile is drawn upright
                if (properties.Orientation is VideoOrientation.Rotate90 or VideoOrientation.Rotate270)
                    (width, height) = ((int)properties.Height, (int)properties.Width);
                else
                    (width, height) = ((int)properties.Width, (int)properties.Height);
            }
            // Under 1 ms counts as no duration rather than a zero-length video.
            if (properties.Duration.TotalMilliseconds >= 1)
                duration = (long)properties.Duration.TotalMilliseconds;
        }
        catch (Exception ex)
        {
            Log.Error(Tag, "Couldn't read the video's details", ex);
        }

        // The first frame is fetched even when the properties failed, so a video still gets a
        // preview and, from it, a size.
        var frame = await VideoFrames.FirstFrameAsync(path, 480);
        // width and height are always set together, so checking width covers both.
        if (!width.HasValue && frame != null)
            (width, height) = (frame.PixelWidth, frame.PixelHeight);
        return (width, height, duration, frame);
    }

    /// <summary>A description (size, preview, duration) of a video, audio or picture file
    /// on disk, without a caption. Null for other files or on any failure.</summary>
    public static async Task<MediaInfo?> FolderPreviewAsync(string path)
    {
        var mime = MimeTypes.Of(path);
        try
        {
            if (MediaInfo.IsVideoMime(mime))
            {
                var (w, h, dur, _) = await VideoInfoAsync(path);
                // Folder previews use a frame one second in rather than the very first one, which
                // is often black.
                var frame = await VideoFrames.FrameAsync(path, 480, TimeSpan.FromSeconds(1));
                var thumb = frame == null ? null
                    : await Sta.Run(() => Thumb(frame, maxBytes: Core.Group.FolderOp.MaxAddThumbBytes));
                return new MediaInfo(null, w, h, thumb, dur).Cleaned(mime);
            }

            if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                var music = await file.Properties.GetMusicPropertiesAsync();
                // The duration is validated before use, so a file whose properties give no length
                // yields no description.
                var milliseconds = (long)music.Duration.TotalMilliseconds;
                return MediaInfo.IsValidDuration(milliseconds)
                    ? new MediaInfo(null, null, null, null, milliseconds)
                    : null;
            }

            if (!MediaInfo.IsImageMime(mime))
                return null;

            return await Sta.Run<MediaInfo?>(() =>
            {
                var picture = LoadOriented(path);
                return new MediaInfo(null, picture.PixelWidth, picture.PixelHeight,
                    Thumb(picture, maxBytes: Core.Group.FolderOp.MaxAddThumbBytes)).Cleaned(mime);
            });
        }
        catch (Exception ex)
        {
            Log.Error(Tag, $"No preview for {Path.GetFileName(path)}", ex);
            return null;
        }
    }

    /// <summary>Pasted image → temp PNG (caller owns the lifetime).</summary>
    public static string? SavePasted(BitmapSource image)
    {
        try
        {
            // Each paste gets its own GUID folder, so the timestamped names (to the second) can't
            // collide between two pastes in the same second.
            var dir = Path.Combine(Path.GetTempPath(), "soltetor-send", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"Pasted image {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            PngBitmapEncoder encoder = new();
            // PNG keeps the alpha channel and is lossless, so the pasted image is stored exactly
            // as it came.
            encoder.Frames.Add(BitmapFrame.Create(image));
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
        catch (Exception ex)
        {
            Log.Error(Tag, "Couldn't keep the pasted picture", ex);
            return null;
        }
    }
}
