namespace Soltetor.Core.Chat;

using System;
using System.Collections.Generic;
using System.IO;
using Soltetor.Core.Session;

/// <summary>
/// What's attached to a message — the vocabulary navigation already uses.
/// Two cases exist because a contact card and a location are genuinely
/// different things; merging them into one record with optional fields
/// was how half the pre-rewrite messaging layer got bent out of shape.
/// </summary>
public abstract record MessageAttachment
{
    /// <summary>The attachment's own renderer checks this — a message that
    /// arrives without its payload is dropped rather than drawn empty.</summary>
    public bool IsValid => this switch
    {
        Contact c => c.Card.IsValid,
        Location l => l.Place.IsValid,
        _ => false,
    };

    /// <summary>One line for the conversation list and a pushed banner.</summary>
    public string Preview => this is Contact c ? c.Card.Preview : "📍 Location";

    /// <summary>What gets stored and sent. Unknown keys are ignored on read,
    /// which is what lets a later release add an attachment type.</summary>
    public string ToJson() => this switch
    {
        Contact c => new JsonOut().Obj("card", c.Card.Wire()).ToString(),
        Location l => new JsonOut().Obj("loc", l.Place.Wire()).ToString(),
        _ => throw new InvalidOperationException(),
    };

    /// <summary>Null when the row carries no attachment or it can't be read —
    /// an old release's messages just have none.</summary>
    public static MessageAttachment? FromJson(string? json)
    {
        // Null and empty input both mean the row has no attachment, so neither one reaches the
        // parser.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var o = JsonIn.Parse(json);
            var card = o.OptObject("card");
            // "card" is tried before "loc", so an object that carries both keys is read as a
            // contact.
            if (card != null) return new Contact(ContactMessage.FromWire(card));
            var loc = o.OptObject("loc");
            if (loc != null) return new Location(LocationMessage.FromWire(loc));
            return null;
        }
        catch
        {
            // An attachment this release can't read is the same as none.
            return null;
        }
    }

    public sealed record Contact(ContactMessage Card) : MessageAttachment;
    public sealed record Location(LocationMessage Place) : MessageAttachment;
}

/// <summary>
/// A shared contact card — every field that's already on the device, never
/// a fetch. <see cref="Id"/> is carried as a plain field because the receiver
/// re-derives it from <see cref="PublicKey"/> before saving, so a mismatched
/// pair could never become a trusted contact anyway.
/// </summary>
public sealed record ContactMessage(
    Identity.SoltetorId Id, byte[] AgreementKey, string Name,
    byte[] PublicKey, byte[]? Photo = null)
{
    public const byte Type = 24;
    public const string TypeName = "CONTACT";
    public const int MaxNameLength = 64;
    public const int MaxPhotoBytes = 1024;        // a JPEG this size is the whole budget
    public const int PhotoSide = 48;              // the avatar side the shell scales to
    public const bool Wakes = true;

    /// <summary>Arrays compare by content, so two cards with the same keys
    /// and photo are the same card.</summary>
    public bool Equals(ContactMessage? other) =>
        other is not null && Id == other.Id && Name == other.Name
        && AgreementKey.AsSpan().SequenceEqual(other.AgreementKey)
        && PublicKey.AsSpan().SequenceEqual(other.PublicKey)
        && (Photo ?? Array.Empty<byte>()).AsSpan().SequenceEqual(other.Photo ?? Array.Empty<byte>());

    /// <summary>
    /// Only Id and Name are hashed. The arrays are left out, and cards that are equal by content
    /// still hash the same, because equal cards always share Id and Name.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name);

    public string Preview => PreviewOf(Name);

    public Identity.ContactCard AsCard =>
        new(Id, PublicKey, Identity.Profile.ValidatedName(Name) ?? Id.Display, AgreementKey);

    /// <summary>Characters, not bytes — a user's "64" is what they see.</summary>
    public static bool IsValidName(string name) => name.Trim().Length > 0 && Length(name) <= MaxNameLength;

    /// <summary>1..1024 bytes AND starts with the real JPEG magic bytes — the
    /// same pin the avatar already uses for its own inline picture.</summary>
    public static bool IsValidPhoto(byte[] photo) =>
        photo.Length is >= 1 and <= MaxPhotoBytes
        && photo.Length >= 3 && photo[0] == 0xFF && photo[1] == 0xD8 && photo[2] == 0xFF;

    /// <summary>The same three tie-break rules the receiver checks — the
    /// sender must never produce something the receiver refuses.</summary>
    public bool IsValid =>
        PublicKey.Length == 32 && AgreementKey.Length == 32
        && Id.Matches(PublicKey) && IsValidName(Name)
        && (Photo == null || IsValidPhoto(Photo));

    /// <summary>Rejects a mismatched pair outright — never constructs it.</summary>
    public static ContactMessage? Of(
        Identity.SoltetorId id, byte[] publicKey, byte[]? agreementKey,
        string name, byte[]? photo = null)
    {
        // The keys are checked before the name and the photo. A card whose key is the wrong
        // length, or whose Id doesn't match its key, is refused before the name gets cut down.
        if (agreementKey == null || agreementKey.Length != 32
            || publicKey.Length != 32 || !id.Matches(publicKey)) return null;
        // A long name is cut to 64 graphemes here rather than refused. A photo that fails
        // validation is quietly dropped, so it doesn't sink the whole card.
        var m = new ContactMessage(
            id, agreementKey, Prefix(name, MaxNameLength), publicKey,
            photo != null && IsValidPhoto(photo) ? photo : null);
        // This can still fail after trimming, for example when the name is empty or only
        // whitespace.
        return m.IsValid ? m : null;
    }

    /// <summary>The `card` wire object. The photo stays base64 exactly like
    /// the avatar, whose own strict decoder this reuses.</summary>
    internal JsonOut Wire() => new JsonOut()
        .Str("id", Id.Raw)
        .Str("k", Enc.B64Url(AgreementKey))
        .Str("n", Name)
        .Str("p", Photo != null ? Convert.ToBase64String(Photo) : null)
        .Str("e", Enc.B64Url(PublicKey));

    /// <summary>Throws rather than returning null — a row that stored a card
    /// earlier is known-good, so the only way this fails is corruption.</summary>
    internal static ContactMessage FromWire(JsonIn m)
    {
        var rawId = m.Str("id");
        var key = StrictBase64.DecodeUrl(m.Str("k"));
        var name = m.Str("n");
        var edKey = StrictBase64.DecodeUrl(m.Str("e"));
        var p = m.OptStr("p");
        var photo = p == null ? null : StrictBase64.Decode(p);

        // The parsed Id is compared against the raw text as well as parsed. A string can parse and
        // still write back differently.
        var id = Identity.SoltetorId.Parse(rawId)
            ?? throw new IOException("Invalid contact id");
        // An unprefixed string parses but doesn't round-trip.
        if (id.Raw != rawId) throw new IOException("Invalid contact id");

        // The photo is the only optional field. "id", "k", "n" and "e" come through m.Str, which
        // treats them as required.
        if (key == null || key.Length != 32 || edKey == null || edKey.Length != 32)
            throw new IOException("Invalid contact keys");
        // A "p" key that is present but won't decode is corruption. It is never treated as "no
        // photo".
        if (p != null && (photo == null || !IsValidPhoto(photo)))
            throw new IOException("Invalid contact photo");

        // The key was null-checked above, so the null-forgiving operator matches what is known at
        // this point.
        var card = new ContactMessage(id, key!, name, edKey, photo);
        if (!card.IsValid) throw new IOException("Invalid contact");
        return card;
    }

    // MARK: Name helpers (shared with the shell's contact naming rules)

    /// <summary>Grapheme count, so a flag or an emoji counts as one and the
    /// limit agrees with what the user sees.</summary>
    internal static int Length(string s)
    {
        var n = 0;
        // This counts text elements, so a combined emoji sequence counts as one and "64" matches
        // what the user sees.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) n++;
        return n;
    }

    /// <summary>Longest prefix with at most <paramref name="n"/> graphemes,
    /// never splitting one.</summary>
    internal static string Prefix(string s, int n)
    {
        // Fast path: when the string already fits, it is returned as it came, without being
        // copied.
        if (Length(s) <= n) return s;
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var end = 0;
        // end is kept at the character offset just past the last whole grapheme. For example, with
        // n = 2 and "a🇫🇷b", end covers "a🇫🇷", which is 3 UTF-16 units.
        for (var i = 0; i < n && e.MoveNext(); i++)
            end = e.ElementIndex + ((string)e.Current).Length;
        return s[..end];
    }

    /// <summary>Conversation-list preview — shared here so a sent message and
    /// a received one never disagree about what they're called.</summary>
    public static string PreviewOf(string name) => "Contact: " + name;
}

/// <summary>
/// A shared location. <see cref="Accuracy"/> maps the nil-means-unknown
/// Foundation uses to an optional — <c>-1</c> isn't a number that belongs in
/// this type.
/// </summary>
public sealed record LocationMessage(
    double Lat, double Lon, int? Accuracy = null, string? Name = null)
{
    public const byte Type = 25;
    public const string TypeName = "LOCATION";
    public const int MaxNameLength = 120;
    public const int MaxAccuracy = 100_000;       // 100 km
    public const bool Wakes = true;
    public const string Preview = "📍 Location";

    /// <summary>The same check the receiver makes, so the shell never sends
    /// what this build would refuse.</summary>
    public static bool Valid(double lat, double lon, int? acc, string? name) =>
        double.IsFinite(lat) && double.IsFinite(lon)
        && lat is >= -90 and <= 90 && lon is >= -180 and <= 180
        && (acc is not { } a || a is >= 0 and <= MaxAccuracy)
        && (name == null || ContactMessage.Length(name) <= MaxNameLength);

    public bool IsValid => Valid(Lat, Lon, Accuracy, Name);

    /// <summary>Nil name falls back to the coordinates; an empty or garbage
    /// accuracy becomes "unknown" rather than failing the whole message.</summary>
    public static LocationMessage? Of(double lat, double lon, int? acc = null, string? name = null)
    {
        // An empty name or a whitespace-only name both become null, so Title falls back to the
        // coordinates.
        var trimmed = name?.Trim();
        // An accuracy outside 0..100000 becomes unknown (null) rather than failing the message.
        // Bad coordinates still fail through IsValid.
        var m = new LocationMessage(lat, lon,
            acc is >= 0 and <= MaxAccuracy ? acc : null,
            string.IsNullOrEmpty(trimmed) ? null : ContactMessage.Prefix(trimmed, MaxNameLength));
        return m.IsValid ? m : null;
    }

    /// <summary>Six decimal places — plenty for a map pin, and the same form
    /// the Android side already uses.</summary>
    public string Coordinates => CoordinatesText(Lat, Lon);

    /// <summary>
    /// InvariantCulture keeps the decimal point as '.' even on locales that use ','. With a fixed
    /// six places, 51.5 gives "51.500000".
    /// </summary>
    public static string CoordinatesText(double lat, double lon) =>
        $"{lat.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}, "
        + lon.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What a location card reads as.</summary>
    public string Title => Name ?? Coordinates;

    /// <summary>"Accurate to 25 m", or null when unknown — a place name is
    /// never passed off as an accurate fix.</summary>
    public string? AccuracyText => Accuracy is { } a ? Attachments.Accuracy(a) : null;

    /// <summary>OpenStreetMap's URL form. Coordinates only — never the
    /// reverse-geocoded name, which would add a second thing passed around.</summary>
    public string Url
    {
        get
        {
            // Here "#" drops trailing zeros, so the URL is shorter, e.g. 51.5 becomes "51.5". This
            // differs from the fixed form the Coordinates property uses.
            var lat = Lat.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            var lon = Lon.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            return $"https://www.openstreetmap.org/?mlat={lat}&mlon={lon}#map=16/{lat}/{lon}";
        }
    }

    /// <summary>
    /// The optional into lets a caller append these fields to an object that is already being
    /// built.
    /// </summary>
    internal JsonOut Wire(JsonOut? into = null) => (into ?? new JsonOut())
        .Dbl("lat", Lat).Dbl("lon", Lon)
        .Num("acc", Accuracy is { } a ? a : null)
        .Str("name", Name);

    /// <summary>
    /// Unlike Of, this does no trimming or clamping. A stored row that is out of range fails
    /// outright.
    /// </summary>
    internal static LocationMessage FromWire(JsonIn m)
    {
        // Accuracy and name are read as optional, so an older row without them still loads.
        var location = new LocationMessage(m.Double("lat"), m.Double("lon"),
            m.OptInt("acc"), m.OptStr("name"));
        // The same rules as the sender, so a tampered or corrupt row is refused rather than drawn.
        if (!location.IsValid) throw new IOException("Invalid location");
        return location;
    }
}

/// <summary>The shelf, as testable values rather than SwiftUI cells.</summary>
public static class Attachments
{
    /// <summary>
    /// Contact has a label and a wire name but is in neither list below.
    /// </summary>
    public enum Item { Gallery, Camera, Document, Location, Contact }

    /// <summary>
    /// Order here is display order on the shelf.
    /// </summary>
    public static readonly IReadOnlyList<Item> PhoneItems =
        [Item.Gallery, Item.Camera, Item.Document, Item.Location];
    /// <summary>
    /// The desktop list has no Camera.
    /// </summary>
    public static readonly IReadOnlyList<Item> DesktopItems =
        [Item.Gallery, Item.Document, Item.Location];

    /// <summary>
    /// Any item the switch doesn't name, Contact included, falls to the default label.
    /// </summary>
    public static string Label(Item item, bool desktop) => item switch
    {
        Item.Gallery => desktop ? "Photos & Videos" : "Gallery",
        Item.Camera => "Camera",
        Item.Document => desktop ? "File" : "Document",
        Item.Location => "Location",
        _ => "Contact",
    };

    /// <summary>The wire names the shells use for each item.</summary>
    public static Item ParseItem(string name) => name switch
    {
        "gallery" => Item.Gallery, "camera" => Item.Camera,
        "document" => Item.Document, "location" => Item.Location,
        "contact" => Item.Contact,
        _ => throw new ArgumentException($"Unknown item '{name}'", nameof(name)),
    };

    // Exact strings, tested against the fixture.
    public const string SendCurrent = "Send my current location";
    public const string ChooseOnMap = "Choose on map";
    public const string Locating = "Finding your location…";
    public const string LocationOff = "Location access is off";
    public const string OpenSettings = "Open Settings";
    public const string MyCard = "My card";
    public const string SearchContacts = "Search contacts";
    public const string Message = "Message";
    public const string Save = "Save";
    public const string Saved = "Saved";
    public const string CopyCoordinates = "Copy coordinates";

    /// <summary>
    /// The metre value is shown exactly as given, with no rounding or switch to km. For example, 25
    /// gives "Accurate to 25 m".
    /// </summary>
    public static string Accuracy(int metres) => $"Accurate to {metres} m";

    public const string LocationUsage =
        "Soltetor uses your location only when you open Location in a chat. "
        + "It's sent only to that chat. Place names and map search go through "
        + "OpenStreetMap, which sees the place you look up.";
    /// <summary>The picker's sentence — the user-facing wording of
    /// <see cref="LocationUsage"/>, kept distinct so the shell can show
    /// exactly what the description promised.</summary>
    public const string LocationDisclosure =
        "Soltetor uses your location only when you open Location in a chat. "
        + "It's sent only to that chat. Place names and map search go through "
        + "OpenStreetMap, which sees the place you look up.";
    /// <summary>
    /// This text is the final sentence of LocationUsage, word for word, so if one changes, the
    /// other must change with it.
    /// </summary>
    public const string MapProviderNote =
        "Place names and map search go through OpenStreetMap, which sees the place you look up.";
    /// <summary>
    /// This attribution goes with the OpenStreetMap links and map search named above.
    /// </summary>
    public const string Attribution = "© OpenStreetMap contributors";
}
