/*
 * Turns a typed place query into a Nominatim search URL, decodes the JSON reply into candidates,
 * and shapes those into at most MaxRows list rows with repeats removed. FromNominatim chains the
 * steps: NominatimCandidates reads the array, Rows walks the candidates, and RowOf builds each
 * row's title and subtitle. Debouncer keeps the only mutable state. Typed sets a pending query
 * that comes due DebounceMs later, and Fire releases it once due and records it as LastSearched,
 * so retyping the same text is not searched twice. Malformed JSON gives an empty list.
 */
using System.Text.Json;

namespace Soltetor.Core.Chat
{
    // Finding a place to pin on the map.
    public static class MapSearch
    {
        public const int MinQueryLength = 2;
        public const int DebounceMs = 400;
        public const int MaxRows = 8;
        public const int MaxTextLength = 120;

        // Nominatim's usage policy: at most one request a second.
        public const int NominatimRequestsPerSecond = 1;
        /// <summary>
        /// 1000 ms between requests is what one request a second works out to.
        /// </summary>
        public const int MinRequestGapMs = 1000;

        // Hold the place name back until the map has stopped moving, so a
        // quick drag isn't named the whole way.
        public const int PlaceNameDelayMs = 700;

        public const int PickedZoom = 16;

        public const string NominatimBase = "https://nominatim.openstreetmap.org";
        public const string NominatimSearch = "https://nominatim.openstreetmap.org/search";
        public const string NominatimReverse = "https://nominatim.openstreetmap.org/reverse";

        public const string SearchPlaceholder = "Search a place";
        public const string SearchNeedsInternet = "Search needs internet";
        public const string FindingPlaceName = "Finding the place name…";
        public const string OfflineMap = "Offline — map can't load";
        public const string SendThisLocation = "Send this location";
        public const string MyLocation = "My location";
        public const string NoResults = "No places found";

        public sealed record Candidate(
            string? Name,
            string? Locality,
            string? AdminArea,
            string? Country,
            double Lat = 0,
            double Lon = 0);

        public sealed record Row(string Title, string? Subtitle, double Lat = 0, double Lon = 0);

        // --- Choosing ---

        // Candidates in their own order, blanks passed over, at most MaxRows
        // of them, no repeats.
        public static List<Row> Rows(IEnumerable<Candidate> candidates)
        {
            var rows = new List<Row>();
            // Rows are keyed on title plus subtitle, so two places with the same name but
            // different subtitles both stay. The key uses the cut text, so two long texts that are
            // cut to the same text count as one row.
            var seen = new HashSet<(string, string?)>();
            foreach (var c in candidates)
            {
                var r = RowOf(c);
                if (r == null) continue;
                if (!seen.Add((r.Title, r.Subtitle))) continue;
                rows.Add(r);
                // Stopping here means later candidates are never converted at all.
                if (rows.Count == MaxRows) break;
            }
            return rows;
        }

        // A candidate as the list shows it. Name first, else the first of
        // locality / region / country that has text; the rest of those, without
        // repeats, make the subtitle.
        public static Row? RowOf(Candidate c)
        {
            var title = Present(c.Name);
            var details = new[] { Present(c.Locality), Present(c.AdminArea), Present(c.Country) };
            // With no name, the first detail that has text becomes the title.
            var line = title ?? details.FirstOrDefault(p => p != null);
            if (line == null) return null;

            var rest = new List<string>();
            foreach (var d in details)
                if (d != null && d != line && !rest.Contains(d)) rest.Add(d);

            // The joined subtitle is cut as a whole, in the same way as the title.
            var subtitle = rest.Count == 0 ? null : Cut(string.Join(", ", rest));
            return new Row(Cut(line), subtitle, c.Lat, c.Lon);
        }

        private static string? Present(string? s)
        {
            var t = s?.Trim();
            // A string of only whitespace counts as missing.
            return t is { Length: > 0 } ? t : null;
        }

        private static string Cut(string s) => ContactMessage.Prefix(s, MaxTextLength);

        // --- The debounce ---

        public static string Trimmed(string query) => query.Trim();

        public static bool IsSearchable(string query) => Trimmed(query).Length >= MinQueryLength;

        /// <summary>
        /// limit=MaxRows asks the server for no more results than the list can show.
        /// </summary>
        public static string SearchUrl(string query) =>
            $"{NominatimSearch}?q={Uri.EscapeDataString(Trimmed(query))}&format=jsonv2&limit={MaxRows}&addressdetails=1";

        // Holds a typed query back for DebounceMs, and skips one that was
        // just searched.
        public sealed class Debouncer
        {
            public enum Effect
            {
                Nothing,
                Clear,
                Scheduled,
            }

            public (long Due, string Query)? Pending { get; private set; }

            public string? LastSearched { get; private set; }

            public Effect Typed(long now, string query, bool online)
            {
                // A query that has already come due is recorded as LastSearched here, before the
                // new text replaces it, so the repeat check below can see it.
                Fire(now);
                // A query that is not yet due is dropped, so each keystroke starts the wait again.
                Pending = null;
                var trimmed = Trimmed(query);
                if (trimmed.Length < MinQueryLength)
                {
                    // Forgetting the last search means that typing the same query again after
                    // clearing the box searches again.
                    LastSearched = null;
                    return Effect.Clear;
                }
                // When offline, nothing is scheduled and LastSearched is kept.
                if (!online || trimmed == LastSearched)
                {
                    return Effect.Nothing;
                }
                // For example, typing at now=5000 makes the query due at 5400: Fire(5399) returns
                // null and Fire(5400) returns the query.
                Pending = (now + DebounceMs, trimmed);
                return Effect.Scheduled;
            }

            // The query that is due by now, if any.
            public string? Fire(long now)
            {
                // Pending is cleared when it fires, so each query is returned at most once.
                if (Pending is not { } pending || pending.Due > now) return null;
                Pending = null;
                LastSearched = pending.Query;
                return pending.Query;
            }

            public void Reset()
            {
                Pending = null;
                LastSearched = null;
            }
        }

        // --- Decoding ---

        // Both coords must read, or the whole candidate is skipped.
        public static List<Candidate> NominatimCandidates(string json)
        {
            var candidates = new List<Candidate>();

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return candidates;
            }

            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return candidates;
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    if (Coordinate(e, "lat") is not double lat) continue;
                    if (Coordinate(e, "lon") is not double lon) continue;

                    // When falling back to display_name, only the text before the first comma is
                    // used, so "Harbour Street, Town, Country" becomes "Harbour Street".
                    var name = Str(e, "name") ?? Str(e, "display_name")?.Split(',', 2)[0];

                    string? locality = null, region = null, country = null;
                    if (e.TryGetProperty("address", out var v) && v.ValueKind == JsonValueKind.Object)
                    {
                        // The locality is the first of these address fields that holds a non-empty
                        // string.
                        locality = Str(v, "city") ?? Str(v, "town") ?? Str(v, "village")
                                 ?? Str(v, "municipality") ?? Str(v, "hamlet");
                        region = Str(v, "state");
                        country = Str(v, "country");
                    }

                    candidates.Add(new Candidate(name, locality, region, country, lat, lon));
                }
            }
            return candidates;
        }

        public static List<Row> FromNominatim(string json) => Rows(NominatimCandidates(json));

        private static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
            v.GetString() is { Length: > 0 } s ? s : null;

        /// <summary>
        /// Reads a coordinate given either as a JSON number or as a numeric string. Strings are
        /// parsed with the invariant culture, so "48.85" reads the same whatever the device locale
        /// is. Values that are not finite, such as "NaN", give null.
        /// </summary>
        private static double? Coordinate(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return null;
            double d;
            if (v.ValueKind == JsonValueKind.Number)
            {
                if (!v.TryGetDouble(out d)) return null;
            }
            else if (v.ValueKind != JsonValueKind.String ||
                     !double.TryParse(v.GetString(),
                                      System.Globalization.NumberStyles.Float,
                                      System.Globalization.CultureInfo.InvariantCulture,
                                      out d))
            {
                return null;
            }
            return double.IsFinite(d) ? d : null;
        }
    }
}
