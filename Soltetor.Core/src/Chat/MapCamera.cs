namespace Soltetor.Core.Chat
{
    // Panning and zooming a slippy map is arithmetic on two numbers — how far
    // along, and how zoomed in. Here, where it can be tested.
    //
    // Web Mercator: lat/lon ↔ x/y on a world 256 px wide at zoom 0.
    public static class MapCamera
    {
        // The range the map can be zoomed through.
        public const int MinZoom = 2;
        public const int MaxZoom = 19;

        // Where the map looks from when there is no location, and how far out.
        public const int WideZoom = 2;
        public const double WideLat = 20.0;
        public const double WideLon = 0;

        // Web Mercator stops at ±85.05113°.
        public const double MaxLat = 85.05112878;

        // World size, in px, at a zoom.
        public static double WorldSize(double zoom) => 256.0 * Math.Pow(2.0, zoom);

        public static (double, double) WorldPixel(double lat, double lon, double zoom)
        {
            var s = WorldSize(zoom);
            var x = (lon + 180.0) / 360.0 * s;
            // Clamping first keeps tan and sec finite near the poles. At ±90° the log would blow
            // up.
            var latRad = Math.Clamp(lat, -MaxLat, MaxLat) * Math.PI / 180.0;
            // At zoom 0 the equator gives y = 128, half of 256; higher latitudes give smaller y.
            var y = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * s;
            return (x, y);
        }

        public static (double Lat, double Lon) LatLon(double x, double y, double zoom)
        {
            var s = WorldSize(zoom);
            var lon = x / s * 360.0 - 180.0;
            // Wraps the longitude into [-180, 180). At zoom 0, x = 300 gives 241.875, which wraps
            // to -118.125.
            lon = ((lon + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            // Clamping y to the world's height keeps the latitude within the map, and the next
            // line clamps it again to the Mercator limit.
            var clampedY = Math.Clamp(y, 0.0, s);
            var raw = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * clampedY / s))) * 180.0 / Math.PI;
            return (Math.Clamp(raw, -MaxLat, MaxLat), lon);
        }

        // The centre of the map after a drag by (dx, dy) px.
        public static (double Lat, double Lon) Panned(
            double lat, double lon, double zoom, double dx, double dy)
        {
            var (x, y) = WorldPixel(lat, lon, zoom);
            // Dragging content right by dx moves the centre left, so the offset is subtracted.
            return LatLon(x - dx, y - dy, zoom);
        }

        // No NaN or infinite camera anywhere — a pinch can spit a non-finite
        // factor.
        public static double ClampZoom(double zoom)
        {
            // A NaN would pass through Math.Clamp unchanged, so it is caught here first.
            if (!double.IsFinite(zoom)) return MinZoom;
            return Math.Clamp(zoom, MinZoom, MaxZoom);
        }

        // The zoom the map settles on when it stops changing: clamped, then
        // rounded.
        public static int Settled(double zoom) =>
            (int)Math.Clamp(Math.Round(ClampZoom(zoom)), MinZoom, MaxZoom);

        // Which tile level covers the zoom, and the scale its tiles are drawn
        // at.
        public static (int Level, double Factor) TileLevel(double zoom)
        {
            var c = ClampZoom(zoom);
            var level = Settled(c);
            // A zoom of 3.4 gives level 3 with factor 2^0.4 ≈ 1.32; 3.6 gives level 4 with factor
            // ≈ 0.66.
            return (level, Math.Pow(2.0, c - level));
        }
    }
}
