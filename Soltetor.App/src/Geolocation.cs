using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

using GeolocationAccessStatus = Windows.Devices.Geolocation.GeolocationAccessStatus;
using Geolocator = Windows.Devices.Geolocation.Geolocator;
using PositionAccuracy = Windows.Devices.Geolocation.PositionAccuracy;
using PositionStatus = Windows.Devices.Geolocation.PositionStatus;

namespace Soltetor.App;

/// <summary>Where this device is, for sharing a location — the WinRT geolocation API, read on demand only.</summary>
public static class Geolocation {
    /// <summary>What the OS said about being allowed to ask, so a refusal reads as such rather than as the machine having failed to find a position.</summary>
    public enum Access { Allowed, Denied, Unavailable }

    /// <summary>Accuracy in whole metres, or null when the device gave none.</summary>
    public readonly record struct Fix(double Lat, double Lon, int? AccuracyMetres);

    /// <summary>Asks for permission first; a refusal comes back as Denied rather than as a missing position.</summary>
    public static async Task<(Access Access, Fix? Fix)> CurrentAsync(TimeSpan? timeout = null) {
        try {
            var status = await Geolocator.RequestAccessAsync();
            if (status == GeolocationAccessStatus.Denied) { return (Access.Denied, null); }

            var locator = new Geolocator { DesiredAccuracy = PositionAccuracy.High };
            // Location switched off is reported as Denied, so the user can be pointed to Settings.
            // No location hardware reads as Unavailable.
            if (locator.LocationStatus is PositionStatus.Disabled or PositionStatus.NotAvailable) {
                return (locator.LocationStatus == PositionStatus.Disabled ? Access.Denied : Access.Unavailable, null);
            }

            // A position up to a minute old is accepted. Waiting stops after 20 s unless a timeout
            // is given.
            var position = await locator.GetGeopositionAsync(maximumAge: TimeSpan.FromMinutes(1), timeout: timeout ?? TimeSpan.FromSeconds(20));
            var point = position.Coordinate.Point.Position;
            var accuracy = position.Coordinate.Accuracy;
            // A NaN or infinite accuracy becomes null. Otherwise it is rounded and clamped to
            // 0–100000, so 12.6 becomes 13.
            var metres = !double.IsFinite(accuracy) ? null : (int?)Math.Clamp(Math.Round(accuracy), 0, 100000);
            // A fix that LocationMessage wouldn't accept is reported as no position rather than
            // sent on.
            return Core.Chat.LocationMessage.Valid(point.Latitude, point.Longitude, metres, null)
                ? (Access.Allowed, new Fix(point.Latitude, point.Longitude, metres))
                : (Access.Unavailable, null);
        } catch (UnauthorizedAccessException) {
            // Windows can signal a refusal by throwing, so this is also a denial.
            return (Access.Denied, null);
        } catch (Exception ex) {
            Log.Info("Location", "No fix: " + ex.Message);
            return (Access.Unavailable, null);
        }
    }

    /// <summary>The Windows Location privacy settings page.</summary>
    public static void OpenSettings() {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Location", "Couldn't open Settings", ex); }
    }

    /// <summary>
    /// A single shared client. Connecting may take 5 s and the whole request 6 s, so an offline
    /// lookup gives up quickly.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) }) { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>A short, human name for a coordinate from OpenStreetMap's reverse geocoder, or null when nothing could be resolved (offline, rate-limited).</summary>
    public static async Task<string> PlaceNameAsync(double lat, double lon, CancellationToken cancel = default) {
        try {
            var url = "https://nominatim.openstreetmap.org/reverse?format=jsonv2&zoom=16"
                + $"&lat={lat.ToString("R", CultureInfo.InvariantCulture)}&lon={lon.ToString("R", CultureInfo.InvariantCulture)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", "Soltetor/0.9 (Windows; +https://homepage.example)");
            // Place names come back in the user's UI language where the service has them.
            request.Headers.TryAddWithoutValidation("Accept-Language", CultureInfo.CurrentUICulture.Name);
            using var response = await Http.SendAsync(request, cancel);
            if (!response.IsSuccessStatusCode) { return null; }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            return PlaceName(document.RootElement);
        } catch { return null; }
    }

    internal static string PlaceName(JsonElement root) {
        // Str gives null for a property that is missing, not a string, or empty.
        string name = root.Str("name"), area = null;
        if (root.TryGetProperty("address", out var address) && address.ValueKind == JsonValueKind.Object) {
            area = address.Str("city") ?? address.Str("town") ?? address.Str("village") ?? address.Str("suburb") ?? address.Str("county");
        }
        // A POI has its own name; otherwise the first parts of the display name, kept short.
        if (name != null) return area is { } && area != name ? $"{name}, {area}" : name;
        var display = root.Str("display_name");
        return display is null ? null
            : display.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } parts ? string.Join(", ", parts.Take(2)) : null;
    }

    internal static string Str(this JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
