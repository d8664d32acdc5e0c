namespace Soltetor.Core.Chat;

/// <summary>Shared, platform-independent media rules: sizing, thumbnail fitting,
/// album assignment and album grouping for display.</summary>
public static class MediaRules
{
    public const int StandardMaxSide = 1280;
    public const int StandardJpegQuality = 80;

    /// <summary>Aspect-preserving fit (never upscales). Non-positive sizes are clamped to 1.</summary>
    public static (int W, int H) Fit(int width, int height, int maxSide)
    {
        // A non-positive side becomes 1 and is not scaled. For example, (0, 500) returns (1, 500).
        if (width <= 0 || height <= 0) return (Math.Max(width, 1), Math.Max(height, 1));
        var longer = Math.Max(width, height);
        if (longer <= maxSide) return (width, height);
        // Example: 4000×3000 with a max side of 1280 gives a scale of 0.32, so 1280×960.
        var scale = (double)maxSide / longer;
        var w = Math.Max(1, (int)Math.Round(width * scale));
        var h = Math.Max(1, (int)Math.Round(height * scale));
        // The longer side is pinned to exactly maxSide so rounding can never leave it at
        // maxSide±1. On a tie, width is the side pinned.
        if (width >= height) w = maxSide; else h = maxSide;
        return (w, h);
    }

    /// <summary>Oriented size for EXIF orientations that swap axes (5–8: rotations/transposes);
    /// upright/mirror orientations (1–4) leave the size unchanged.</summary>
    public static (int W, int H) Oriented(int width, int height, int exifOrientation) =>
        exifOrientation is >= 5 and <= 8 ? (height, width) : (width, height);

    /// <summary>The name a file's poster is kept under in the content store, beside the file.</summary>
    public static string PosterKey(string sha256) => sha256 + ".poster";

    /// <summary>Standard tier: cap the longest side at 1280, keep aspect.</summary>
    public static (int W, int H) StandardSize(int width, int height) => Fit(width, height, StandardMaxSide);

    /// <summary>Whether the standard tier re-encodes: every image type except GIF and SVG.</summary>
    public static bool ReencodesForStandard(string mime) =>
        MediaInfo.IsImageMime(mime)
        && !mime.Equals("image/gif", StringComparison.OrdinalIgnoreCase)
        && !mime.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>The name for re-encoded JPEG bytes: <c>&lt;stem&gt;.jpg</c>, or "photo.jpg"
    /// when the name has no stem.</summary>
    public static string JpegName(string name)
    {
        // A name like ".jpg" has an empty stem, so the fallback "photo.jpg" is used.
        var stem = Path.GetFileNameWithoutExtension(name);
        return string.IsNullOrEmpty(stem) ? "photo.jpg" : stem + ".jpg";
    }

    /// <summary>Tries every side in <see cref="ThumbSides"/> with every quality in
    /// <see cref="ThumbQualities"/>, in order, and returns the first non-empty encoding of at most
    /// <paramref name="maxBytes"/> bytes. <paramref name="encode"/> takes a side and a quality and
    /// returns the bytes or null; exceptions count as null. Returns null when nothing fits.</summary>
    public static byte[]? FitThumbnail(Func<int, int, byte[]?> encode, int maxBytes = MediaInfo.MaxThumbBytes)
    {
        // The loops go side by side first, then quality. Every quality is tried at 96 before the
        // side drops to 80, so a larger side is preferred over a higher quality.
        foreach (var size in ThumbSides)
            foreach (var quality in ThumbQualities)
            {
                byte[]? jpeg;
                try { jpeg = encode(size, quality); } catch { jpeg = null; }
                // An empty result is treated like a failure and the search goes on.
                if (jpeg is { Length: > 0 } && jpeg.Length <= maxBytes) return jpeg;
            }
        return null;
    }

    /// <summary>Assigns albums to the visual items of a send, in order, in chunks of at most
    /// 30. A chunk of one is no album and goes out as a single message. Non-visual items get
    /// null. Fresh ids per chunk.</summary>
    public static List<Album?> Albums(IReadOnlyList<string> mimes, Func<string>? newId = null)
    {
        // The default id is an uppercase GUID. Ids are compared without case in SameAlbum.
        newId ??= () => Guid.NewGuid().ToString().ToUpperInvariant();
        // The list is pre-sized with nulls so results line up with the mimes by index, and
        // non-visual items stay null.
        var result = new List<Album?>(new Album?[mimes.Count]);
        var idx = new List<int>();
        for (var i = 0; i < mimes.Count; i++) if (MediaInfo.IsVisual(mimes[i])) idx.Add(i);
        for (var start = 0; start < idx.Count; start += Album.MaxCount)
        {
            // Example: 61 visual items make chunks of 30, 30 and 1. The last item ships without an
            // album.
            var chunk = idx.Skip(start).Take(Album.MaxCount).ToList();
            if (chunk.Count < Album.MinCount) continue;    // a remainder of one ships solo
            // Each chunk gets its own id, so adjacent chunks never merge when grouped.
            var id = newId();
            for (var k = 0; k < chunk.Count; k++)
                result[chunk[k]] = new Album(id, k, chunk.Count);
        }
        return result;
    }

    /// <summary>Groups adjacent messages of the same album from the same sender; every other
    /// message forms a group of its own.</summary>
    public static List<IReadOnlyList<StoredMessage>> Grouped(IReadOnlyList<StoredMessage> messages)
    {
        var items = new List<IReadOnlyList<StoredMessage>>();
        List<StoredMessage>? open = null;
        foreach (var m in messages)
        {
            var a = AlbumOf(m);
            // Only the group's first message is compared. Any album break or sender change starts
            // a new group.
            if (a is not null && open is not null && AlbumOf(open[0]) is { } lead
                && lead.SameAlbum(a) && SameSender(open[0], m)) { open.Add(m); continue; }
            // A message without an album closes any open group and stands alone, so a later part
            // of the same album starts a new group.
            open = a is null ? null : [m];
            IReadOnlyList<StoredMessage>? group = open;
            items.Add(group ?? new StoredMessage[] { m });
        }
        return items;
    }

    /// <summary>The album of a live visual message (deleted/event rows and voice notes never group).</summary>
    public static Album? AlbumOf(StoredMessage m)
    {
        if (m.IsDeleted || m.IsEvent || m.File is not { } f || f.IsVoiceNote || !MediaInfo.IsVisual(f.Mime)) return null;
        return f.Media?.Album;
    }

    /// <summary>
    /// All three fields must match. Direction alone would merge different authors in a group chat.
    /// </summary>
    static bool SameSender(StoredMessage a, StoredMessage b) =>
        a.IsOutgoing == b.IsOutgoing && a.Author == b.Author && a.PeerId == b.PeerId;

    /// <summary>Tile layout: up to 4 → one tile each; more → 4 tiles plus the count of
    /// the remaining items.</summary>
    public static (int Tiles, int Extra) GridTiles(int count) =>
        count > 4 ? (4, count - 4) : (count, 0);

    /// <summary>
    /// The order is the order FitThumbnail tries them, so the first entry is the preferred side.
    /// </summary>
    public static readonly int[] ThumbSides = [MediaInfo.ThumbSide, 80, 64, 48, 32];
    public static readonly int[] ThumbQualities = [70, 55, 40, 30, 20];
}
