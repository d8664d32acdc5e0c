/*
 * Reads and writes the group types' JSON by hand: GroupChain.ToJson, for one, builds its text with
 * Obj and Array, and FromJson reads it back through Object, Field and Items. On the reading side,
 * a missing field, an explicit null or a value of the wrong kind throws JsonException instead of
 * falling back to a default.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

public static class GroupJson
{
    // Standard, and it fails loud
    public static string Encode<T>(T value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Throws rather than returning null when deserializing yields null, as it does for the JSON
    /// literal null.
    /// </summary>
    public static T Decode<T>(string json)
        => JsonSerializer.Deserialize<T>(json) ?? throw new JsonException("null");

    // Only the url-safe base64 alphabet is accepted
    internal static byte[]? FromB64Url(string? text)
        => text is not null && text.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '=')
            ? Enc.FromB64Url(text) : null;

    /// <summary>
    /// Appends pairs to one StringBuilder opened with '{'; _first puts a comma before every key but
    /// the first, so keys come out in call order, as in {"a":1,"b":"x"}. Repeated keys are not
    /// checked for.
    /// </summary>
    internal sealed class Obj
    {
        private readonly StringBuilder _sb = new("{");
        private bool _first = true;
        private Obj Key(string key)
        {
            if (!_first) _sb.Append(',');
            _first = false;
            Quote(_sb, key);
            _sb.Append(':');
            return this;
        }
        public Obj Str(string key, string? value)
        {
            // A null value drops the key entirely rather than writing null, and Optional reads
            // that absence back as null.
            if (value is null) return this;
            Key(key);
            Quote(_sb, value);
            return this;
        }

        public Obj Num(string key, long? value)
        {
            if (value is null) return this;
            // Invariant culture keeps digits and the minus sign the same on every locale.
            Key(key)._sb.Append(value.Value.ToString(CultureInfo.InvariantCulture));
            return this;
        }
        public Obj Raw(string key, string? json)
        {
            // The text goes in unescaped and unchecked, so it must already be valid JSON, such as
            // the output of Array or another Obj.
            if (json is null) return this;
            Key(key)._sb.Append(json);
            return this;
        }

        /// <summary>
        /// Returns a new closed string and leaves the builder untouched, so calling this twice
        /// gives the same text.
        /// </summary>
        public override string ToString() => _sb + "}";
    }

    /// <summary>
    /// Items are joined as given, with no quoting, so each one must already be JSON.
    /// </summary>
    internal static string Array(IEnumerable<string> jsonItems)
        => "[" + string.Join(",", jsonItems) + "]";
    internal static string Quote(string s) { var sb = new StringBuilder(); Quote(sb, s); return sb.ToString(); }
    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b");  break;
                case '\t': sb.Append("\\t");  break;
                case '\n': sb.Append("\\n");  break;
                case '\f': sb.Append("\\f");  break;
                case '\r': sb.Append("\\r");  break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        sb.Append('"');
    }

    // Reads one field, failing loudly when it is missing
    internal static JsonElement Field(JsonElement o, string name)
    {
        // An explicit null counts as missing, which matches Obj, since Obj never writes null.
        if (!o.TryGetProperty(name, out var e) || e.ValueKind is JsonValueKind.Null)
            throw new JsonException($"Missing field '{name}'");
        return e;
    }

    // A field that may be absent
    internal static JsonElement? Optional(JsonElement o, string name)
        => o.TryGetProperty(name, out var e) && e.ValueKind is not JsonValueKind.Null ? e : null;

    internal static string Text(JsonElement e)
        => e.ValueKind is JsonValueKind.String ? e.GetString()! : throw new JsonException("Expected a string");
    /// <summary>
    /// A number with a fraction or outside the int range fails TryGetInt32 and throws too, for
    /// example 1.5 or 3000000000.
    /// </summary>
    internal static int Int(JsonElement e)
        => e.ValueKind is JsonValueKind.Number && e.TryGetInt32(out var v) ? v : throw new JsonException("Expected an int");
    internal static bool Bool(JsonElement e)
        => e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : throw new JsonException("Expected a boolean");
    internal static long Long(JsonElement e)
        => e.ValueKind is JsonValueKind.Number && e.TryGetInt64(out var v) ? v : throw new JsonException("Expected a long");
    internal static JsonElement Object(JsonElement e)
        => e.ValueKind is JsonValueKind.Object ? e : throw new JsonException("Expected an object");
    internal static IEnumerable<JsonElement> Items(JsonElement e)
        => e.ValueKind is JsonValueKind.Array ? e.EnumerateArray() : throw new JsonException("Expected an array");
}
