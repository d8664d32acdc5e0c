using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;

namespace Soltetor.App;

/// <summary>Turns a message picture into something WPF can show, honouring the EXIF rotation phones record instead of the pixels.</summary>
public static class MediaPictures
{
    static readonly Dictionary<string, BitmapSource?> Upright = [];
    static readonly Dictionary<string, ObjectAnimationUsingKeyFrames?> Animations = [];

    public static BitmapImage? Thumb(MediaInfo? media) => Thumbnails.Load(media?.ThumbJpeg);

    /// <summary>Loads a picture file the right way up, or null when it can't be read.</summary>
    public static BitmapSource? Load(string path, int decodeWidth = 0)
    {
        string key = path + "|" + decodeWidth;
        // The lock is let go during the decode, so two callers may both load one path; the later
        // store simply overwrites.
        lock (Upright) { if (Upright.TryGetValue(key, out var done)) return done; }

        BitmapSource? image = null;
        var source = Images.Load(path, decodeWidth);
        if (source != null)
        {
            image = source;
            try
            {
                // Phones send PORTRAIT photos as LANDSCAPE pixels with the rotation written in the EXIF - apply it.
                var frame = BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                // The frame is created with DelayCreation, so only its metadata is read, not a
                // second full copy of the pixels.
                if (frame.Metadata is BitmapMetadata md && md.ContainsQuery("System.Photo.Orientation"))
                {
                    object? raw = md.GetQuery("System.Photo.Orientation");
                    // Values 1 and anything outside 2-8 mean upright or unknown, so the plain
                    // image is kept.
                    if (raw is ushort o && o is >= 2 and <= 8)
                    {
                        var turn = new TransformGroup();
                        // EXIF orientation: 3 is half a turn, 6 a quarter turn clockwise, 8 three
                        // quarters; 2, 4, 5 and 7 also mirror the picture.
                        if (o == 3) turn.Children.Add(new RotateTransform(180));
                        if (o is 5 or 6) turn.Children.Add(new RotateTransform(90));
                        if (o is 7 or 8) turn.Children.Add(new RotateTransform(270));
                        // The mirror is added after the rotation in the group, so 5 and 7 are
                        // rotated first and then flipped.
                        if (o is 2 or 5 or 7) turn.Children.Add(new ScaleTransform(-1, 1));
                        if (o == 4) turn.Children.Add(new ScaleTransform(1, -1));
                        var corrected = new TransformedBitmap(source, turn);
                        // Frozen so the cached bitmap can be handed to any thread.
                        corrected.Freeze();
                        image = corrected;
                    }
                }
            }
            catch { /* no EXIF rotation to read - what's on screen is right */ }
        }

        lock (Upright)
        {
            // A chat's pictures can run to hundreds, and each cached one is a decoded bitmap.
            if (Upright.Count > 300) Upright.Clear();
            // A null result is cached too, so an unreadable file isn't tried again on every call.
            Upright[key] = image;
        }
        return image;
    }

    /// <summary>Plays an animated GIF in an image; anything else is left as it is.</summary>
    public static void Animate(System.Windows.Controls.Image image, string path)
    {
        var animation = Animation(path);
        if (animation != null) image.BeginAnimation(System.Windows.Controls.Image.SourceProperty, animation);
    }

    static ObjectAnimationUsingKeyFrames? Animation(string path)
    {
        lock (Animations) { if (Animations.TryGetValue(path, out var done)) return done; }
        var made = MakeAnimation(path);
        lock (Animations)
        {
            // The cap is lower than the picture cache's because every entry holds a full bitmap
            // per frame.
            if (Animations.Count > 30) Animations.Clear();
            Animations[path] = made;
        }
        return made;
    }

    static ObjectAnimationUsingKeyFrames? MakeAnimation(string path)
    {
        try
        {
            // Every frame becomes a FULL bitmap of its own - big files and huge pictures stay still.
            if (new FileInfo(path).Length > 15_000_000L) return null;
            var gif = new GifBitmapDecoder(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // One frame is just a still picture; more than 300 frames is too many full bitmaps to
            // keep.
            if (gif.Frames.Count < 2 || gif.Frames.Count > 300) return null;
            int width = gif.Frames[0].PixelWidth, height = gif.Frames[0].PixelHeight;
            try
            {
                // The SCREEN size is whatever every frame is drawn into - the first frame's own box isn't always that box.
                if (gif.Metadata?.GetQuery("/logscrdesc/Width") is ushort w && gif.Metadata.GetQuery("/logscrdesc/Height") is ushort h) (width, height) = (w, h);
            }
            catch { /* no descriptor - the first frame is the screen */ }
            // Pixels across all frames are capped: a 500x500 GIF with 300 frames is 75,000,000,
            // which passes; 1000x1000 with 200 frames is 200,000,000 and stays still.
            if ((long)width * height * gif.Frames.Count > 120_000_000L) return null;

            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var at = TimeSpan.Zero;
            BitmapSource? composed = null;
            // What the next frame is drawn onto: a bitmap with one rectangle cleared out of it.
            BitmapSource? baseImage = null;
            Rect cleared = Rect.Empty, lastRect = Rect.Empty;
            int lastDisposal = 0;

            // Missing or unreadable metadata falls back to the given default, so a single bad tag
            // doesn't stop the animation.
            static double Number(BitmapMetadata? md, string query, double fallback)
            {
                try { return md?.GetQuery(query) is object o ? Convert.ToDouble(o) : fallback; }
                catch { return fallback; }
            }

            foreach (var raw in gif.Frames)
            {
                var md = raw.Metadata as BitmapMetadata;
                double left = Number(md, "/imgdesc/Left", 0), top = Number(md, "/imgdesc/Top", 0);
                // GIF delays are counted in hundredths of a second; the default of 10 means 100
                // ms.
                double delay = Number(md, "/grctlext/Delay", 10);
                int disposal = (int)Number(md, "/grctlext/Disposal", 0);
                var rect = new Rect(left, top, raw.PixelWidth, raw.PixelHeight);
                // The PREVIOUS frame's disposal decides what this one is drawn onto: 2 clears that
                // frame's rectangle, 3 goes back to what lay under it, anything else keeps it.
                if (lastDisposal == 2) (baseImage, cleared) = (composed, lastRect);
                else if (lastDisposal != 3) (baseImage, cleared) = (composed, Rect.Empty);

                // Each frame is COMPOSED onto what's been drawn so far - a GIF frame is a rectangle to draw on top, not a whole picture.
                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen())
                {
                    // A cleared rectangle is left out of the canvas underneath; the rest builds on it.
                    if (baseImage != null)
                    {
                        if (!cleared.IsEmpty) context.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, width, height)), new RectangleGeometry(cleared)));
                        context.DrawImage(baseImage, new Rect(0, 0, width, height));
                        if (!cleared.IsEmpty) context.Pop();
                    }
                    context.DrawImage(raw, rect);
                }
                // 96 DPI makes one device-independent unit match one pixel, so the Rects above
                // line up pixel for pixel.
                var next = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                next.Render(drawing);
                next.Freeze();
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(next, KeyTime.FromTimeSpan(at)));
                // A delay of under two hundredths is shown as a tenth of a second, as browsers do.
                at += TimeSpan.FromMilliseconds(delay < 2 ? 100 : delay * 10);
                composed = next;
                lastDisposal = disposal;
                lastRect = rect;
            }
            // Duration is set to the sum of the delays so the loop waits out the last frame before
            // starting again.
            animation.Duration = at;
            animation.Freeze();
            return animation;
        }
        catch (Exception ex) { Log.Error("Media", "Couldn't animate a GIF", ex); return null; }
    }

}

/// <summary>Runs work on a thread of its own in a single-threaded apartment, which WPF's imaging needs. RunContinuationsAsynchronously keeps the awaiter from coming back on that thread.</summary>
public static class Sta
{
    public static Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously); var thread = new Thread(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
