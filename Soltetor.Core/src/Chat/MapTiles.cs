using System.Globalization;

namespace Soltetor.Core.Chat;

/// <summary>Which OpenStreetMap tiles a snapshot needs, and where each one lands. Pure maths, so it's testable.</summary>
public static class MapTiles
{
    public const int Zoom = 15;
    public const int TileSize = 256;
    public const int SnapshotWidth = 480;
    public const int SnapshotHeight = 240;

    public const string Provider = "OpenStreetMap";
    public const string TileUrl = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";
    public const int MaxParallelTileRequests = 2;
    public const string Attribution = "© OpenStreetMap contributors";

    /// <summary>Roughly 11 metres – enough precision that nearby shares reuse one tile set.</summary>
    public const int CacheDecimals = 4;

    /// <summary>We never re-fetch sooner than this, whatever the server asks for: map data barely changes.</summary>
    public static readonly TimeSpan MinTileFreshness = TimeSpan.FromDays(7);

    /// <summary>How long to wait before asking the tile server again after it answers 429 Too Many Requests.</summary>
    public static readonly TimeSpan TileBackoffAfter429 = TimeSpan.FromSeconds(60);

    /// <summary>How fresh a tile must be to skip a network request.</summary>
    public static TimeSpan TileFreshness(TimeSpan? maxAge) => maxAge is { } age && age > MinTileFreshness ? age : MinTileFreshness;

    /// <summary>Where a point falls on the whole world map at this zoom, as continuous pixel coordinates.</summary>
    public static (double X, double Y) WorldPixel(double lat, double lon, int zoom = Zoom)
    {
        // At zoom 15 the world is 2^15 = 32,768 tiles across, so 32,768 × 256 = 8,388,608 pixels
        // wide and high.
        double world = (1 << zoom) * (double)TileSize;
        double x = (lon + 180.0) / 360.0 * world;

        // Web Mercator stops at ±85.05112878°, where the map becomes square. Nearer the poles, tan
        // and 1/cos grow without bound and y would run off the map.
        double latitude = Math.Clamp(lat, -MapCamera.MaxLat, MapCamera.MaxLat) * Math.PI / 180.0;
        double mercator = Math.Log(Math.Tan(latitude) + 1.0 / Math.Cos(latitude));
        // Latitude 0 lands at half the world height. Positive latitudes move up toward y = 0.
        double y = (1.0 - mercator / Math.PI) / 2.0 * world;
        return (x, y);
    }

    /// <summary>Which tile holds a point.</summary>
    public static (int X, int Y) Tile(double lat, double lon, int zoom = Zoom)
    {
        var (x, y) = WorldPixel(lat, lon, zoom);
        // Longitude +180 gives x equal to the world width, which would be tile 32,768 at zoom 15.
        // Clamping keeps it on the last real tile, 32,767.
        int edge = (1 << zoom) - 1;
        return (Math.Clamp((int)Math.Floor(x / TileSize), 0, edge), Math.Clamp((int)Math.Floor(y / TileSize), 0, edge));
    }

    public readonly record struct Placement(int X, int Y, int Left, int Top);

    /// <summary>The address of one tile on the tile server.</summary>
    public static string Url(int zoom, int x, int y) => TileUrl
        .Replace("{z}", zoom.ToString(CultureInfo.InvariantCulture))
        .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
        .Replace("{y}", y.ToString(CultureInfo.InvariantCulture));

    /// <summary>Every tile that appears in the snapshot, and where each one's corner lands.</summary>
    public static List<Placement> Layout(double lat, double lon, int zoom = Zoom, int width = SnapshotWidth, int height = SnapshotHeight)
    {
        var (cx, cy) = WorldPixel(lat, lon, zoom);
        // The snapshot is centred on the point, so its top-left corner sits half a width and half
        // a height back.
        double left = cx - width / 2.0;
        double top = cy - height / 2.0;
        int edge = 1 << zoom;

        int firstX = (int)Math.Floor(left / TileSize);
        int firstY = (int)Math.Floor(top / TileSize);
        // The snapshot's last pixel is at left + width − 1. For example, left = 0 and width = 512
        // gives tiles 0 and 1, not a third tile that starts exactly at the edge.
        int lastX = (int)Math.Floor((left + width - 1) / TileSize);
        int lastY = (int)Math.Floor((top + height - 1) / TileSize);

        var placements = new List<Placement>();
        for (int y = firstY; y <= lastY; y++)
        {
            if (y < 0 || y >= edge) continue; // no tile above or below the poles
            for (int x = firstX; x <= lastX; x++)
            {
                int wrappedX = ((x % edge) + edge) % edge; // the map wraps at the dateline
                // Left and Top are relative to the snapshot's corner and can be negative when a
                // tile starts above or left of it. They use the unwrapped x, so tiles past the
                // dateline still sit to the right.
                placements.Add(new Placement(wrappedX, y, (int)Math.Round(x * TileSize - left), (int)Math.Round(y * TileSize - top)));
            }
        }
        return placements;
    }

    /// <summary>The point rounded to <see cref="CacheDecimals"/> places, halves away from zero.</summary>
    public static (double Lat, double Lon) Rounded(double lat, double lon) =>
        (Math.Round(lat, CacheDecimals, MidpointRounding.AwayFromZero), Math.Round(lon, CacheDecimals, MidpointRounding.AwayFromZero));

    public static string CacheKey(double lat, double lon, int zoom = Zoom)
    {
        var (roundedLat, roundedLon) = Rounded(lat, lon);
        // The invariant culture and the fixed "0.0000" format make the key identical on every
        // locale and keep trailing zeros. For example, lat 51.5 gives "15_51.5000_…".
        return $"{zoom}_{roundedLat.ToString("0.0000", CultureInfo.InvariantCulture)}_{roundedLon.ToString("0.0000", CultureInfo.InvariantCulture)}";
    }
}
