using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;

namespace Soltetor.App;

/// <summary>The map pin: a round head over a point, the point at the bottom centre of its box.</summary>
public static class MapPin
{
    private static readonly Geometry Shape = Frozen(Geometry.Parse(
        "F0 M12,0 C5.4,0 0,5.4 0,12 C0,20 12,32 12,32 C12,32 24,20 24,12 C24,5.4 18.6,0 12,0 Z " +
        "M12,7.5 A4.5,4.5 0 1 0 12,16.5 A4.5,4.5 0 1 0 12,7.5 Z"));

    public static System.Windows.Shapes.Path Create(double height) => new()
    {
        Data = Shape, Stretch = Stretch.Uniform, Height = height, Width = height * 0.75,
        Fill = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), Stroke = Brushes.White, StrokeThickness = 1.5,
        IsHitTestVisible = false,
    };

    private static Geometry Frozen(Geometry geometry) { geometry.Freeze(); return geometry; }
}

/// <summary>
/// OpenStreetMap tiles, and the still map of a shared location made from them (<see cref="MapTiles"/>). Both are kept
/// in memory and on disk under the data directory's cache. At most <see cref="MapTiles.MaxParallelTileRequests"/>
/// requests run at once; a 429 pauses them all, and a tile that failed is not asked for again for a minute, or until
/// <see cref="ForgetFailures"/>.
/// </summary>
public static class MapSnapshots
{
    private readonly record struct Entry(BitmapSource Image, DateTime FreshUntil);

    private const int MaxTilesInMemory = 256, MaxSnapshotsInMemory = 64;
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);

    private static readonly HttpClient Http = MakeClient();
    private static readonly SemaphoreSlim Slots = new(MapTiles.MaxParallelTileRequests);
    private static readonly object Gate = new();
    private static readonly Dictionary<(int Z, int X, int Y), Entry> Tiles = [];
    private static readonly HashSet<(int Z, int X, int Y)> NotOnDisk = [];
    private static readonly Dictionary<(int Z, int X, int Y), (Task<BitmapSource?> Task, HashSet<Action> Waiting)> Loading = [];
    private static readonly Dictionary<(int Z, int X, int Y), DateTime> FailedUntil = [];
    private static readonly Dictionary<string, BitmapSource> Snapshots = [];
    private static DateTime _backoffUntil;

    private static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The tile servers' policy asks every app to name itself.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Soltetor/0.9 (Windows; +https://homepage.example)");
        return client;
    }

    private static string Folder => Path.Combine(App.DataDir, "cache", "maps");
    private static string TilePath((int Z, int X, int Y) t) => Path.Combine(Folder, "tiles", $"{t.Z}_{t.X}_{t.Y}.png");
    private static string SnapshotPath(string key) => Path.Combine(Folder, key + ".png");

    /// <summary>The location's map when it is already made, from memory or disk; nothing is fetched.</summary>
    public static BitmapSource? Cached(double lat, double lon)
    {
        var key = MapTiles.CacheKey(lat, lon);
        lock (Gate) if (Snapshots.TryGetValue(key, out var known)) return known;
        var path = SnapshotPath(key);
        if (!File.Exists(path) || Images.Load(path) is not { } stored) return null;
        RememberSnapshot(key, stored);
        return stored;
    }

    /// <summary>The location's map, made from its tiles when it isn't cached; null when a tile can't be had.</summary>
    public static async Task<BitmapSource?> GetAsync(double lat, double lon)
    {
        if (Cached(lat, lon) is { } cached) return cached;
        // Laid out around the rounded point the cache is keyed by, so the stored map fits every share it is used for.
        var (roundLat, roundLon) = MapTiles.Rounded(lat, lon);
        var placements = MapTiles.Layout(roundLat, roundLon);
        var tiles = await Task.WhenAll(placements.Select(p => TileAsync((MapTiles.Zoom, p.X, p.Y))));
        if (tiles.Any(t => t == null)) return null;
        var key = MapTiles.CacheKey(lat, lon);
        var snapshot = await Sta.Run(() =>
        {
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
                for (var i = 0; i < tiles.Length; i++)
                    context.DrawImage(tiles[i], new Rect(placements[i].Left, placements[i].Top, MapTiles.TileSize, MapTiles.TileSize));
            var picture = new RenderTargetBitmap(MapTiles.SnapshotWidth, MapTiles.SnapshotHeight, 96, 96, PixelFormats.Pbgra32);
            picture.Render(drawing);
            picture.Freeze();
            try
            {
                Directory.CreateDirectory(Folder);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(picture));
                using var file = File.Create(SnapshotPath(key));
                png.Save(file);
            }
            catch (Exception e) { Log.Error("Maps", "Couldn't keep a map", e); }
            return picture;
        });
        RememberSnapshot(key, snapshot);
        return snapshot;
    }

    /// <summary>
    /// A tile for the live map: at once when it is in memory or on disk, else null while it is fetched, with
    /// <paramref name="onLoaded"/> called on the UI thread once it is here. A stale tile is shown while it is fetched again.
    /// </summary>
    public static ImageSource? Tile(int z, int x, int y, Action onLoaded)
    {
        var entry = Lookup((z, x, y));
        if (entry is not { } known || known.FreshUntil < DateTime.UtcNow) _ = Fetch((z, x, y), onLoaded);
        return entry?.Image;
    }

    /// <summary>A tile already in memory or on disk, of any age; nothing is fetched.</summary>
    public static ImageSource? CachedTile(int z, int x, int y) => Lookup((z, x, y))?.Image;

    /// <summary>Lets the tiles that failed be asked for again, as when the network comes back.</summary>
    public static void ForgetFailures()
    {
        lock (Gate) FailedUntil.Clear();
    }

    private static void RememberSnapshot(string key, BitmapSource snapshot)
    {
        lock (Gate)
        {
            if (Snapshots.Count >= MaxSnapshotsInMemory) Snapshots.Clear();
            Snapshots[key] = snapshot;
        }
    }

    private static void Remember((int Z, int X, int Y) tile, Entry entry)
    {
        if (Tiles.Count >= MaxTilesInMemory) Tiles.Clear();
        Tiles[tile] = entry;
    }

    private static Entry? Lookup((int Z, int X, int Y) tile)
    {
        lock (Gate)
        {
            if (Tiles.TryGetValue(tile, out var entry)) return entry;
            if (NotOnDisk.Contains(tile)) return null;
        }
        var path = TilePath(tile);
        var image = File.Exists(path) ? Images.Load(path) : null;
        lock (Gate)
        {
            if (image == null) { NotOnDisk.Add(tile); return null; }
            // A tile file's write time is when it goes stale (see Download).
            var found = new Entry(image, File.GetLastWriteTimeUtc(path));
            Remember(tile, found);
            return found;
        }
    }

    private static async Task<BitmapSource?> TileAsync((int Z, int X, int Y) tile)
    {
        var entry = Lookup(tile);
        if (entry is { } known && known.FreshUntil >= DateTime.UtcNow) return known.Image;
        // A stale tile is better than none.
        return await Fetch(tile, null) ?? entry?.Image;
    }

    /// <summary>The tile's download: the one under way, a new one, or null at once while the tile or the server
    /// is being left alone.</summary>
    private static Task<BitmapSource?> Fetch((int Z, int X, int Y) tile, Action? onLoaded)
    {
        lock (Gate)
        {
            if (Loading.TryGetValue(tile, out var loading))
            {
                if (onLoaded != null) loading.Waiting.Add(onLoaded);
                return loading.Task;
            }
            var now = DateTime.UtcNow;
            if (now < _backoffUntil || FailedUntil.TryGetValue(tile, out var until) && now < until)
                return Task.FromResult<BitmapSource?>(null);
            var waiting = new HashSet<Action>();
            if (onLoaded != null) waiting.Add(onLoaded);
            // Download takes the lock to finish, so it can't finish before it is listed here.
            var task = Task.Run(() => Download(tile));
            Loading[tile] = (task, waiting);
            return task;
        }
    }

    private static async Task<BitmapSource?> Download((int Z, int X, int Y) tile)
    {
        BitmapSource? image = null;
        var freshUntil = DateTime.UtcNow;
        await Slots.WaitAsync();
        try
        {
            if (DateTime.UtcNow >= _backoffUntil)
            {
                using var response = await Http.GetAsync(MapTiles.Url(tile.Z, tile.X, tile.Y));
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    _backoffUntil = DateTime.UtcNow + MapTiles.TileBackoffAfter429;
                else if (response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    image = Thumbnails.Load(bytes);
                    freshUntil = DateTime.UtcNow + MapTiles.TileFreshness(response.Headers.CacheControl?.MaxAge);
                    if (image != null)
                    {
                        var path = TilePath(tile);
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        await File.WriteAllBytesAsync(path, bytes);
                        // The file keeps when it goes stale as its write time, so the disk needs no index.
                        File.SetLastWriteTimeUtc(path, freshUntil);
                    }
                }
            }
        }
        catch (Exception e) { Log.Info("Maps", $"Tile {tile} not loaded: {e.Message}"); }
        finally { Slots.Release(); }

        HashSet<Action> waiting;
        lock (Gate)
        {
            waiting = Loading.Remove(tile, out var loading) ? loading.Waiting : [];
            if (image != null)
            {
                NotOnDisk.Remove(tile);
                Remember(tile, new Entry(image, freshUntil));
            }
            else FailedUntil[tile] = DateTime.UtcNow + RetryAfter;
        }
        if (image != null && waiting.Count > 0)
            Application.Current?.Dispatcher.BeginInvoke(() => { foreach (var done in waiting) done(); });
        return image;
    }
}

/// <summary>OpenStreetMap's Nominatim: place names for coordinates and places for a search.</summary>
public static class Nominatim
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) })
        { Timeout = TimeSpan.FromSeconds(6) };
    private static DateTime _lastSearch;

    public static Task<string?> PlaceNameAsync(double lat, double lon, CancellationToken ct) =>
        Geolocation.PlaceNameAsync(lat, lon, ct)!;

    /// <summary>The places matching <paramref name="query"/>; null when the service can't be reached.</summary>
    public static async Task<List<MapSearch.Row>?> SearchAsync(string query, CancellationToken ct)
    {
        // The service allows one request a second.
        var wait = _lastSearch.AddMilliseconds(MapSearch.MinRequestGapMs) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        _lastSearch = DateTime.UtcNow;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, MapSearch.SearchUrl(query));
            request.Headers.TryAddWithoutValidation("User-Agent", "Soltetor/0.9 (Windows; +https://homepage.example)");
            request.Headers.TryAddWithoutValidation("Accept-Language", System.Globalization.CultureInfo.CurrentUICulture.Name);
            using var response = await Http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) return null;
            return MapSearch.FromNominatim(await response.Content.ReadAsStringAsync(ct));
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }
}
