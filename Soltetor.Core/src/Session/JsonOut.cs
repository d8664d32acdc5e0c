/*
 * Builds compact JSON objects for output and reads JSON request bodies through typed accessors.
 * JsonOut appends members to one StringBuilder in call order, skipping optional members whose
 * value is null, and embeds nested builders through their ToString. Write and Compact re-serialize
 * parsed JsonElement trees with the same string escaping, dropping object members whose value is
 * null. JsonIn wraps an object root; its required getters throw the same IOException whether a
 * field is absent, null or of the wrong type, while OptObject and TryStr return null instead.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Soltetor.Core.Session;

/// <summary>
/// Hand-rolled JSON object builder producing the wire's canonical key order (null
/// fields omitted).
/// </summary>
internal sealed class JsonOut
{
    /// <summary>
    /// The opening brace is written here and the closing one is never appended to _sb, so ToString
    /// can be called repeatedly and members can still be added afterwards.
    /// </summary>
    private readonly StringBuilder _sb = new("{");
    /// <summary>
    /// Set to false by the first Key call, after which each later member is preceded by a comma.
    /// </summary>
    private bool _first = true;

    /// <summary>
    /// Every member writer calls this, so the caller must append exactly one value right after it
    /// or the output is invalid.
    /// </summary>
    private JsonOut Key(string name)
    {
        if (!_first) _sb.Append(',');
        _first = false;
        Quote(_sb, name);
        _sb.Append(':');
        return this;
    }

    public JsonOut Str(string name, string? value)
    {
        // A null value writes nothing, not even the key, so the member is left out rather than
        // emitted as JSON null.
        if (value == null) return this;
        Key(name);
        Quote(_sb, value);
        return this;
    }

    public JsonOut Num(string name, long? value)
    {
        if (value == null) return this;
        // The invariant culture keeps the digits free of locale group separators or minus signs,
        // so -1234 is written as -1234.
        Key(name)._sb.Append(value.Value.ToString(CultureInfo.InvariantCulture));
        return this;
    }

    public JsonOut Bool(string name, bool value)
    {
        Key(name)._sb.Append(value ? "true" : "false");
        return this;
    }

    /// <summary>Double in round-trip ("R") form with a lower-case exponent marker.</summary>
    public JsonOut Dbl(string name, double? value)
    {
        if (value == null) return this;
        Key(name)._sb.Append(Dbl(value.Value));
        return this;
    }

    /// <summary>
    /// "R" gives text that parses back to the same double; 1e20 formats as 1E+20 and the replace
    /// turns it into 1e+20.
    /// </summary>
    public static string Dbl(double value)
        => value.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");

    /// <summary>Boolean flag member emitted only when true; omitted when false.</summary>
    public JsonOut Flag(string name, bool value) => value ? Bool(name, true) : this;

    public JsonOut Obj(string name, JsonOut? value)
    {
        if (value == null) return this;
        // The nested builder's ToString supplies its own braces, so it is embedded as a complete
        // object.
        Key(name)._sb.Append(value.ToString());
        return this;
    }

    /// <summary>Serialize a JSON element (scrollback items verbatim), recursively:
    /// object members in order with obj-member nulls omitted;
    /// a null array element serializes as JSON null.</summary>
    public JsonOut Raw(string name, JsonElement value)
    {
        Key(name);
        Write(_sb, value);
        return this;
    }

    public override string ToString() => _sb + "}";

    /// <summary>The tail envelope bytes: type byte + compact JSON.</summary>
    public byte[] Bytes(byte type) => Enc.Concat([[type], Enc.Utf8(ToString())]);

    /// <summary>Compact JSON string with the short escapes plus
    /// \u00XX for other control characters.</summary>
    public static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        // Only the quote, the backslash and characters below U+0020 are escaped; any other
        // character, including non-ASCII, is appended unchanged.
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\f': sb.Append("\\f"); break;
                case '\r': sb.Append("\\r"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    public static void Write(StringBuilder sb, JsonElement e)
    {
        // Recurses once per level of nesting, so the stack depth follows the depth of the element.
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                foreach (var p in e.EnumerateObject())
                {
                    // Nulls are dropped only as object member values; array elements keep them.
                    if (p.Value.ValueKind == JsonValueKind.Null) continue; // obj omits nulls
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, p.Name);
                    sb.Append(':');
                    Write(sb, p.Value);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var firstElement = true;
                foreach (var v in e.EnumerateArray())
                {
                    if (!firstElement) sb.Append(',');
                    firstElement = false;
                    Write(sb, v); // null element → "null"
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                Quote(sb, e.GetString()!);
                break;
            case JsonValueKind.Number:
                // The raw source text is copied without normalization, so 1.50 stays 1.50 and 1E2
                // stays 1E2.
                sb.Append(e.GetRawText());
                break;
            case JsonValueKind.True: sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            // Covers Null and any other kind not handled above.
            default: sb.Append("null"); break;
        }
    }

    public static string Compact(JsonElement e)
    {
        // A fresh builder with no leading brace, so a string element comes back just as its quoted
        // form.
        var sb = new StringBuilder();
        Write(sb, e);
        return sb.ToString();
    }
}

/// <summary>
/// Strict body reader: a value error is the same Missing signal as an absent field.
/// </summary>
internal sealed class JsonIn
{
    /// <summary>
    /// Always an Object element, because Of, Parse and OptObject only construct an instance from an
    /// object.
    /// </summary>
    private readonly JsonElement _root;

    private JsonIn(JsonElement root) => _root = root;

    public static JsonIn Of(JsonElement e)
        => e.ValueKind == JsonValueKind.Object ? new JsonIn(e) : throw new IOException("Expected a JSON object");

    public static JsonIn Parse(string body)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The clone outlives the JsonDocument, which is disposed when the using scope ends.
            root = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            // Syntax errors become IOException, the same type as the field errors, so callers need
            // to catch only one exception type.
            throw new IOException("Malformed JSON", e);
        }
        if (root.ValueKind != JsonValueKind.Object) throw new IOException("Expected a JSON object");
        return new JsonIn(root);
    }

    /// <summary>
    /// A member whose value is JSON null counts as absent, so the Opt getters return null for both
    /// cases.
    /// </summary>
    private JsonElement? Get(string name)
        => _root.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    private static IOException Missing(string name)
        => new("Missing or invalid field '" + name + "'");

    public string Str(string name) => OptStr(name) ?? throw Missing(name);

    public string? OptStr(string name)
    {
        var v = Get(name);
        if (v == null) return null;
        // A present value of the wrong kind is an error here, unlike TryStr, which returns null.
        if (v.Value.ValueKind != JsonValueKind.String) throw Missing(name);
        return v.Value.GetString();
    }

    public long Long(string name) => OptLong(name) ?? throw Missing(name);

    public long? OptLong(string name)
    {
        var v = Get(name);
        if (v == null) return null;
        // Fractions and out-of-range values fail TryGetInt64, so 1.5 or 1e30 throws.
        if (v.Value.ValueKind != JsonValueKind.Number || !v.Value.TryGetInt64(out var l))
            throw Missing(name);
        return l;
    }

    public int Int(string name) => OptInt(name) ?? throw Missing(name);

    /// <summary>Finite JSON number or missing; NaN/Infinity literals already throw at
    /// parse.</summary>
    public double Double(string name) => OptDouble(name) ?? throw Missing(name);

    public double? OptDouble(string name)
    {
        var v = Get(name);
        if (v == null) return null;
        // Any value that does not yield a finite double is rejected with the same Missing error.
        if (v.Value.ValueKind != JsonValueKind.Number || !v.Value.TryGetDouble(out var d) || !double.IsFinite(d))
            throw Missing(name);
        return d;
    }

    public int? OptInt(string name)
    {
        var v = Get(name);
        if (v == null) return null;
        // Values outside the 32-bit range, such as 3000000000, throw.
        if (v.Value.ValueKind != JsonValueKind.Number || !v.Value.TryGetInt32(out var i))
            throw Missing(name);
        return i;
    }

    public bool Bool(string name)
    {
        var v = Get(name) ?? throw Missing(name);
        // Only the JSON literals count; the string "true" or the number 1 throws.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Missing(name),
        };
    }

    public bool Flag(string name)
    {
        var v = Get(name);
        // This never throws: an absent field, false, or any non-true value such as 1 yields false.
        return v != null && v.Value.ValueKind == JsonValueKind.True;
    }

    /// <summary>Nested object or null; a non-object value also yields null.</summary>
    public JsonIn? OptObject(string name)
    {
        var v = Get(name);
        return v != null && v.Value.ValueKind == JsonValueKind.Object ? new JsonIn(v.Value) : null;
    }

    /// <summary>String only; wrong type or absent → null.</summary>
    public string? TryStr(string name)
    {
        var v = Get(name);
        return v != null && v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString() : null;
    }

    public JsonElement Array(string name)
    {
        var v = Get(name) ?? throw Missing(name);
        // The returned element is part of the cloned root, so it stays valid after parsing.
        return v.ValueKind == JsonValueKind.Array ? v : throw Missing(name);
    }

    /// <summary>The parsed document root, for the lossless value converters.</summary>
    public JsonElement Root => _root;

    /// <summary>Raw member or null (echo extraction).</summary>
    public JsonElement? OptAny(string name) => Get(name);
}
