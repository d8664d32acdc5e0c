using System.Windows.Media.Imaging;
using Soltetor.Core.Chat;

namespace Soltetor.App;

/// <summary>Makes a group photo and its small tile out of a picture file.</summary>
public static class GroupPhotoMaker
{
    public const string FileName = "group-photo.jpg", Mime = "image/jpeg";

    /// <summary>The photo and its tile come back together, or not at all.</summary>
    public static (byte[] Picture, byte[] Tile)? Make(string path)
    {
        try
        {
            var source = MediaPrep.LoadOriented(path);

            // Quality, not just size, is what fits a photo in - a busy one that won't fit at q85 is fine at q75.
            byte[]? picture = null;
            // Edges are tried largest first, and every quality at one edge is tried before
            // shrinking, so the biggest picture under 200 KB wins.
            foreach (int edge in (int[])[512, 384, 256]) {
                var (width, height) = MediaRules.Fit(source.PixelWidth, source.PixelHeight, edge);
                var scaled = MediaPrep.Scaled(source, width, height);
                foreach (int quality in (int[])[85, 75, 60, 45, 30]) {
                    var bytes = MediaPrep.Jpeg(scaled, quality);
                    if (bytes.Length <= Core.Group.GroupPhoto.MaxBytes) { picture = bytes; break; }
                }
                if (picture != null) break;
            }
            // Nothing at 256 px and quality 30 fits, so no photo is made rather than one over the
            // limit.
            if (picture == null) return null;

            byte[]? tile = Thumbnail(source);

            // A picture with no tile counts as failure too, keeping the pair all-or-nothing.
            return tile == null ? null : (picture, tile);
        }
        catch (Exception ex) { Log.Error("GroupPhoto", "Couldn't make a group photo", ex); return null; }
    }

    /// <summary>A tiny JPEG tile of the picture that fits in a kilobyte, or null when none does.</summary>
    public static byte[]? Thumbnail(BitmapSource picture)
    {
        // Both the size and the quality step down - a kilobyte is tight, and a size alone isn't always enough.
        foreach (int edge in (int[])[48, 40, 32, 24]) {
            // The tile is cut from the full oriented source, not the shrunk picture, so it gets no
            // second round of JPEG loss.
            var (width, height) = MediaRules.Fit(picture.PixelWidth, picture.PixelHeight, edge);
            var scaled = MediaPrep.Scaled(picture, width, height);
            foreach (int quality in (int[])[60, 45, 30, 20, 10]) {
                var bytes = MediaPrep.Jpeg(scaled, quality);
                if (bytes.Length <= Core.Group.GroupPhoto.MaxThumbnailBytes) return bytes;
            }
        }
        return null;
    }
}
