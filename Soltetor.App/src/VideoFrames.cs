using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Storage.FileProperties;

namespace Soltetor.App;

/// <summary>A single still out of a video clip, decoded off the UI thread.</summary>
public static class VideoFrames
{
    // Windows' own media pipeline draws the frames, so no video codecs ship with the app.
    static readonly Dictionary<string, Task<BitmapSource?>> Cache = [];

    public static Task<BitmapSource?> FirstFrameAsync(string path, int width = 480) => FrameAsync(path, width, TimeSpan.Zero);

    /// <summary>A frame at a moment in a clip.</summary>
    public static Task<BitmapSource?> FrameAsync(string path, int width, TimeSpan at)
    {
        // Decoding a clip is slow, and a chat shows the same clip over and over - each frame is fetched once.
        string key = path + "|" + width + "|" + at.TotalMilliseconds;
        // The cached value is the Task itself, so callers asking for the same key while it's still
        // decoding share one decode instead of starting another.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out Task<BitmapSource?>? done)) return done;
            // A chat can have plenty of videos in it, and they're decoded frames - let the ones nobody's looking at go.
            if (Cache.Count > 200) Cache.Clear();
            // A Grab that failed stays cached as a null result, so a broken clip isn't decoded
            // again until the cache is cleared.
            return Cache[key] = Grab(path, width, at);
        }
    }

    async static Task<BitmapSource?> Grab(string path, int width, TimeSpan at)
    {
        try
        {
            // The frame crosses over as BYTES, which no apartment is bound to; the bitmap is made from them on a thread of its own.
            byte[]? bytes = null;
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            try
            {
                // Straight out of Media Foundation - a composition holding just this clip.
                var clip = await MediaClip.CreateFromFileAsync(file);
                var composition = new MediaComposition();
                composition.Clips.Add(clip);
                var properties = clip.GetVideoEncodingProperties();
                // Height keeps the clip's aspect ratio; a 1920x1080 clip at width 480 gives 270.
                // With no width reported, 16:9 is assumed.
                int height = properties.Width > 0 ? (int)((double)width * properties.Height / properties.Width) : width * 9 / 16;
                // A moment past the end of the clip falls back to its first frame.
                var moment = at < clip.OriginalDuration ? at : TimeSpan.Zero;
                // Math.Max keeps the height at least 1 when a very wide clip rounds it down to 0.
                using var stream = await composition.GetThumbnailAsync(moment, width, Math.Max(1, height), VideoFramePrecision.NearestFrame);
                bytes = await ReadAll(stream.AsStreamForRead());
            }
            catch (Exception ex) { Log.Error("Media", "No first frame from Media Foundation; trying the shell", ex); }
            // Bytes stay null whenever Media Foundation threw, so only then is the shell's
            // thumbnail asked for.
            if (bytes == null)
            {
                using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)width, ThumbnailOptions.ResizeThumbnail);
                // The shell hands back an icon when there's no picture to be had - that is no frame.
                if (thumb == null || thumb.Type != ThumbnailType.Image) return null;
                bytes = await ReadAll(thumb.AsStreamForRead());
            }

            // The decode runs on a new STA thread rather than the caller's, because WPF imaging
            // needs that apartment.
            return await Sta.Run(() =>
            {
                // Decoded in full and frozen, so the chat's own thread can use it.
                var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                frame.Freeze();
                return (BitmapSource)frame;
            });
        }
        catch (Exception ex) { Log.Error("Media", "Couldn't get a video's first frame", ex); return null; }
    }

    static async Task<byte[]> ReadAll(Stream input)
    {
        using var output = new MemoryStream();
        await input.CopyToAsync(output);
        return output.ToArray();
    }
}
