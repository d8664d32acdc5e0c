using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltetor.Core.Chat;

namespace Soltetor.App.Controls;

/// <summary>The glyph font of the icon codes (<c>\uE7xx</c>): Windows 11's, else Windows 10's.</summary>
public static class Icons
{
    public static FontFamily Font { get; } = new("Segoe Fluent Icons, Segoe MDL2 Assets");
}

/// <summary>Picture files decoded for showing: read whole (the file isn't held open) and frozen, so any thread may use them.</summary>
public static class Images
{
    /// <summary>The picture at <paramref name="path"/>, decoded <paramref name="decodeWidth"/> pixels wide when given;
    /// null when it can't be read.</summary>
    public static BitmapSource? Load(string path, int decodeWidth = 0)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>The small JPEG previews carried inside messages, profiles and link previews.</summary>
public static class Thumbnails
{
    /// <summary>A thumbnail's bytes as a frozen picture; null when there are none or they don't decode.</summary>
    public static BitmapImage? Load(byte[]? jpeg) => Decode(jpeg, 0);

    private static BitmapImage? Decode(byte[]? bytes, int decodeWidth)
    {
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// <see cref="LinkPreviewFetcher.Thumbnailer"/>: a linked page's image made small enough for a preview, as a JPEG
    /// of at most <see cref="LinkPreview.MaxImageBytes"/>; null when it doesn't decode or nothing fits. The fetcher
    /// calls it off the UI thread, so the drawing runs on an STA thread of its own. A page's image may be large, so it
    /// is decoded no wider than twice the largest thumbnail side.
    /// </summary>
    public static byte[]? LinkThumbnail(byte[] image) => Sta.Run(() => Decode(image, 2 * MediaInfo.ThumbSide) is { } picture
        ? MediaRules.FitThumbnail((side, quality) =>
        {
            var (width, height) = MediaRules.Fit(picture.PixelWidth, picture.PixelHeight, side);
            return MediaPrep.Jpeg(MediaPrep.Scaled(picture, width, height), quality);
        }, LinkPreview.MaxImageBytes)
        : null).GetAwaiter().GetResult();
}
