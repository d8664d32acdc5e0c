/*
 * Converts the messages sent over a session to bytes and back. Each message is a type byte
 * followed, in most cases, by a UTF-8 JSON object; file chunks use a fixed binary layout instead,
 * and a few messages are the type byte alone. Encode picks the fields and type byte from the
 * record's subtype. Decode switches on the first byte, parses and checks the fields, and throws
 * IOException on malformed input. A type byte it does not know becomes an Unknown message instead
 * of an error. The nested records are the message shapes, and several of them define equality by
 * content because they hold byte arrays or JSON elements.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;

namespace Soltetor.Core.Session;

/// <summary>
/// A message that can be sent over an established session.
/// </summary>
public abstract record SessionMessage
{
    /// <summary>
    /// Named type bytes are used by both Encode and Decode; the other types appear as literals in
    /// each switch. Each value is what goes on the wire, so both sides must use the same number for
    /// the same message.
    /// </summary>
    public const byte LeftType = 21;
    public const byte ChatDeclineType = 22;
    public const byte BuzzType = 23;
    public const byte ContactType = 24;
    public const byte LocationType = 25;
    public const byte FileCancelType = 26;
    public const byte WantType = 82;
    public const byte PutsType = 83;
    /// <summary>
    /// Counted in Unicode code points by CodePointCount, not in UTF-16 chars, so a surrogate-pair
    /// emoji counts once toward the 4096.
    /// </summary>
    public const int MaxTextLength = 4096;
    /// <summary>
    /// Upper bound used by IsValidTimestamp and by the Updated field of a decoded profile.
    /// </summary>
    public const long MaxTimestamp = 100000000000000L;
    public const long MaxFileSize = 100000000000L;

    /// <summary>
    /// Accepts only the hyphenated 8-4-4-4-12 hex form, in either letter case; CultureInvariant
    /// keeps the hex ranges independent of the current culture.
    /// </summary>
    private static readonly Regex UuidPattern = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.CultureInvariant);

    /// <summary>Views text and contact deliveries as one chat row.</summary>
    public ChatContent? AsChatContent => this switch
    {
        Text t => new ChatContent(t.Id, t.Ts, t.Body, t.Group, t.Re, t.Forwarded, t.Preview, null),
        Contact c => new ChatContent(c.Id, c.Ts, c.Card.Preview, c.Group, null, c.Forwarded, null, new MessageAttachment.Contact(c.Card)),
        Location l => new ChatContent(l.Id, l.Ts, "📍 Location", l.Group, null, l.Forwarded, null, new MessageAttachment.Location(l.Place)),
        _ => null,
    };

    /// <summary>
    /// Produces the strings that Decode's type 2 case maps back. Any value other than Delivered or
    /// Read goes out as "deleted", including an out-of-range enum value.
    /// </summary>
    public static string Wire(AckState state) => state switch
    {
        AckState.Delivered => "delivered",
        AckState.Read => "read",
        _ => "deleted",
    };

    /// <summary>
    /// The Length check matters because `$` also matches just before a trailing newline. A valid
    /// UUID followed by "\n" is 37 chars long, so it matches the pattern but is rejected here.
    /// </summary>
    public static bool IsValidMessageId(string id) => UuidPattern.IsMatch(id) && id.Length == 36;

    /// <summary>
    /// Inclusive on both ends, so 0 and MaxTimestamp pass and any negative value fails.
    /// </summary>
    public static bool IsValidTimestamp(long ts) => ts >= 0 && ts <= MaxTimestamp;

    /// <summary>
    /// A null group means the message is not tied to a group and passes. A non-null id must satisfy
    /// GroupChain.IsValidGroupId, otherwise Decode rejects the whole message.
    /// </summary>
    private static void CheckGroup(string? g)
    {
        // IOException matches the exception type Decode uses for every other invalid input, so
        // callers catch one kind.
        if (g is not null && !GroupChain.IsValidGroupId(g)) throw new IOException("Invalid group");
    }

    /// <summary>Performs validation and returns byte array.</summary>
    public static byte[] Encode(SessionMessage message) => message switch
    {
        Text t => new JsonOut()
            .Str("id", t.Id)
            .Num("ts", t.Ts)
            .Str("kind", "text")
            .Str("text", t.Body)
            .Str("g", t.Group)
            .Obj("re", t.Re is { } re
                ? new JsonOut().Str("id", re.Id).Str("a", re.Author).Str("t", re.Text)
                : null)
            .Flag("fwd", t.Forwarded)
            .Obj("lp", t.Preview?.Wire())
            .Bytes(1),
        Ack a => new JsonOut().Str("id", a.Id).Str("state", Wire(a.State)).Str("g", a.Group).Bytes(2),
        Offer o => new JsonOut().Str("id", o.File.Id).Num("ts", o.File.Ts).Str("name", o.File.Name).Num("size", o.File.Size)
            .Str("mime", o.File.Mime).Str("sha256", o.File.Sha256).Num("chunk_size", o.File.ChunkSize)
            .Str("g", o.File.G).Flag("fwd", o.File.Fwd)
            .Num("dur", o.File.Voice is { } voice ? voice.Duration : o.File.Media?.VideoDuration)
            .Str("wave", o.File.Voice is { } wave ? Convert.ToBase64String(wave.Wave) : null)
            .Str("cap", o.File.Media?.Caption)
            .Num("w", o.File.Media?.Width)
            .Num("h", o.File.Media?.Height)
            .Str("th", o.File.Media?.Thumb)
            .Obj("alb", o.File.Media?.Album is { } album
                ? new JsonOut().Str("id", album.Id).Num("i", album.Index).Num("n", album.Count)
                : null)
            .Str("kind", o.File.Kind)
            .Bytes(16),
        FileRequest r => new JsonOut().Str("sha256", r.Sha256).Num("from_chunk", r.FromChunk)
            .Bytes(17),
        FileChunk c => EncodeChunk(c),
        Ping => new byte[] { 5 },
        Info i => new JsonOut().Str("r", i.Details.Designation).Str("j", i.Details.Profession).Str("c", i.Details.Company)
            .Str("a", i.Details.About).Str("t", i.Details.Phone).Str("p", i.Details.Photo).Num("u", i.Details.Updated)
            .Bytes(8),
        PhotoRequest r => new JsonOut().Str("sha256", r.Sha256).Bytes(6),
        Photo p => new JsonOut().Str("sha256", p.Sha256).Str("data", Convert.ToBase64String(p.Data)).Bytes(7),
        Push p => new JsonOut().Str("p", p.Token.P).Str("t", p.Token.T).Str("env", p.Token.Env).Bytes(97),
        Call c => CallSignal.Encode(c.Signal),
        Ring r => new JsonOut().Str("why", r.Why).Str("g", r.Group).Bytes(98),
        ChatRequest r => new JsonOut().Num("ts", r.Ts).Bytes(9),
        ChatAccept => Enc.Concat(new byte[] { 10 }, Enc.Utf8("{}")),
        ChatDecline d => new JsonOut().Num("ts", d.Ts).Bytes(ChatDeclineType),
        Typing => Enc.Concat(new byte[] { 11 }, Enc.Utf8("{}")),
        Drop x => x.Request.Encode(),
        DropAnswer a => new JsonOut().Str("id", a.Id).Bool("ok", a.Ok).Bytes(50),
        Reaction r => new JsonOut().Str("id", r.Id).Str("e", r.Emoji).Num("ts", r.Ts).Str("g", r.Group)
            .Bytes(14),
        Edit e => new JsonOut().Str("id", e.Id).Str("text", e.Body).Num("ts", e.Ts).Str("g", e.Group).Bytes(15),
        Presence p => new JsonOut().Bool("open", p.Open).Bytes(12),
        Rtc r => RtcSignal.Encode(r.Signal),
        Left l => new JsonOut().Num("ts", l.Ts).Bytes(LeftType),
        Buzz b => new JsonOut().Num("ts", b.Ts).Bytes(BuzzType),
        Contact c => new JsonOut().Str("id", c.Id).Num("ts", c.Ts).Str("g", c.Group).Flag("fwd", c.Forwarded)
            .Obj("card", c.Card.Wire()).Bytes(ContactType),
        Location l => l.Place.Wire(new JsonOut().Str("id", l.Id).Num("ts", l.Ts).Str("g", l.Group).Flag("fwd", l.Forwarded))
            .Bytes(LocationType),
        Delete d => new JsonOut().Str("id", d.Id).Str("g", d.Group).Bytes(3),
        Pin p => new JsonOut().Str("id", p.Id).Bool("on", p.On).Str("g", p.Group).Bytes(13),
        GroupState g => new JsonOut().Raw("chain", g.Chain).Bytes(64),
        Profile p => new JsonOut().Str("n", p.Name).Str("d", p.Device?.Id).Str("dn", p.Device?.Name).Num("ab", (long)p.Can).Bytes(4),
        SyncRequest r => new JsonOut().Num("since", r.Since).Bytes(32),
        SyncRows s => Enc.Concat(new byte[] { 33 }, Enc.Utf8(JsonOut.Compact(s.Batch))),
        SyncHint => new byte[] { 34 },
        FileDone d => new JsonOut().Str("sha256", d.Sha256).Bytes(19),
        FileUnavailable u => new JsonOut().Str("sha256", u.Sha256).Bytes(20),
        FolderHave h => new JsonOut().Str("g", h.Group).Num("n", h.Count).Str("h", h.Hash).Bytes(80),
        FolderOps f => new JsonOut().Str("g", f.Group).Raw("ops", f.Ops).Bytes(81),
        FileCancel c => new JsonOut().Str("sha256", c.Sha256).Bytes(FileCancelType),
        Want w => new JsonOut().Raw("sha256", JsonSerializer.SerializeToElement(w.Sha256s)).Bytes(WantType),
        Puts p => new JsonOut().Raw("want", JsonSerializer.SerializeToElement(p.Wanted))
            .Raw("have", JsonSerializer.SerializeToElement(p.Have)).Bytes(PutsType),
        DeviceLink.Message k => k.Encode(),
        Unknown => throw new ArgumentException("Can't send an unknown message"),
        _ => throw new ArgumentException("Unsupported message"),
    };

    /// <summary>
    /// Writes the binary chunk layout that Decode reads back: type 18, 32 raw hash bytes, a 4-byte
    /// big-endian index, then the data. For example, 100 data bytes give a 137-byte array.
    /// </summary>
    private static byte[] EncodeChunk(FileChunk c)
    {
        // Checked before allocating, because the layout reserves exactly 32 bytes for the hash at
        // offset 1.
        if (!Soltetor.Core.Chat.Rules.IsValidHash(c.Sha256)) throw new ArgumentException("Invalid sha256");
        // The header is 37 bytes: 1 type byte, 32 hash bytes and 4 index bytes.
        var bytes = new byte[1 + 32 + 4 + c.Data.Length];
        bytes[0] = 18;
        // Converts the hex digest to raw bytes, which halves its length so it fits the fixed
        // 32-byte slot.
        HexToBytes(c.Sha256).CopyTo(bytes, 1);
        // The index goes at offset 33 in big-endian order, which is what ReadInt32BigEndian in
        // Decode expects.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(33), c.Index);
        // Data starts right after the header at offset 37.
        c.Data.CopyTo(bytes, 1 + 32 + 4);
        return bytes;
    }

    /// <summary>Decodes message bytes; throws IOException if invalid.</summary>
    public static SessionMessage Decode(byte[] plaintext)
    {
        // Without this check, reading plaintext[0] below would throw IndexOutOfRangeException
        // instead of IOException.
        if (plaintext.Length == 0) throw new IOException("Empty message");

        // The chunk message is binary: [1-byte type][32-byte SHA-256][4-byte BE index]
        // [CHUNK bytes]. Parsing it as JSON would throw, and as an unknown type it
        // would be silently dropped.
        if (plaintext[0] == 18)
        {
            // A chunk of exactly 37 bytes is accepted and yields an empty Data array. The 32 hash
            // bytes are turned back into hex text, so Sha256 has the same form as the other file
            // messages.
            if (plaintext.Length < 1 + 32 + 4) throw new IOException("Invalid chunk");
            return new FileChunk(
                Enc.Hex(plaintext[1..33]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(plaintext.AsSpan(33, 4)),
                plaintext[(1 + 32 + 4)..]);
        }

        // Every message type below is chosen by this one byte; the rest of the buffer is its body.
        var kind = plaintext[0];
        // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so bad bytes surface
        // later as JSON or field errors. For messages that are just the type byte, this is an
        // empty string that is never parsed.
        var text = Encoding.UTF8.GetString(plaintext, 1, plaintext.Length - 1);
        switch (kind)
        {
            // A text must carry kind "text", a non-empty body of at most MaxTextLength code
            // points, a UUID id and an in-range timestamp. The group is checked afterwards.
            case 1:
                var tm = JsonIn.Parse(text);
                var tmId = tm.Str("id"); var tmTs = tm.Long("ts"); var tmKind = tm.Str("kind");
                var tmBody = tm.Str("text"); var tmGroup = tm.OptStr("g");
                if (tmKind != "text" || tmBody.Length == 0 || CodePointCount(tmBody) > MaxTextLength
                    || !IsValidMessageId(tmId) || !IsValidTimestamp(tmTs))
                    throw new IOException("Invalid text");
                CheckGroup(tmGroup);
                // A reply quote that is missing or invalid becomes null in ReplyQuote, so a bad
                // quote drops only the quote and keeps the text. The link preview is built with
                // the body passed in.
                return new Text(tmId, tmTs, tmBody, tmGroup, ReplyQuote(tm), tm.Flag("fwd"),
                    tm.OptAny("lp") is { } tmLp ? LinkPreview.FromWire(tmLp, tmBody) : null);
            // Field checks are delegated to FileOffer.IsValid. A missing chunk_size falls back to
            // FileOffer.DefaultChunkSize.
            case 16:
                var om = JsonIn.Parse(text);
                var omMime = om.Str("mime");
                // The voice part is read first because MediaOf takes it, together with the mime
                // type, to decide how to read the media fields.
                var omVoice = FileOffer.VoiceOf(om);
                var offer = new FileOffer(om.Str("id"), om.Long("ts"), om.Str("name"), om.Long("size"), omMime, om.Str("sha256"),
                    om.OptInt("chunk_size") ?? FileOffer.DefaultChunkSize, om.OptStr("g"), om.Flag("fwd"), omVoice,
                    FileOffer.MediaOf(om, omMime, omVoice), om.OptStr("kind"));
                if (!offer.IsValid) throw new IOException("Invalid offer");
                CheckGroup(offer.G);
                return new Offer(offer);
            case 17:
                // The resume point from_chunk must be zero or more; the hash must pass the shared
                // hash rule.
                var r = JsonIn.Parse(text); var rh = r.Str("sha256"); var from = r.Int("from_chunk");
                if (!Soltetor.Core.Chat.Rules.IsValidHash(rh) || from < 0) throw new IOException("Invalid request");
                return new FileRequest(rh, from);
            case 19:
                var d = JsonIn.Parse(text); var sha = d.Str("sha256");
                if (!Soltetor.Core.Chat.Rules.IsValidHash(sha)) throw new IOException("Invalid done");
                return new FileDone(sha);
            case 20:
                var ua = JsonIn.Parse(text); var uaSha = ua.Str("sha256");
                if (!Soltetor.Core.Chat.Rules.IsValidHash(uaSha)) throw new IOException("Invalid unavailable");
                return new FileUnavailable(uaSha);
            // Only the group and the state string are checked here; the id is kept as sent.
            case 2:
                var a = JsonIn.Parse(text);
                var ackId = a.Str("id");
                var ackState = a.Str("state");
                var ackGroup = a.OptStr("g");
                CheckGroup(ackGroup);
                // This is the reverse of Wire. Any other state string rejects the message.
                var ackValue = ackState switch
                {
                    "delivered" => AckState.Delivered,
                    "read" => AckState.Read,
                    "deleted" => AckState.Deleted,
                    _ => throw new IOException("Invalid ack"),
                };
                return new Ack(ackId, ackValue, ackGroup);
            // Ping ignores any bytes after its type byte.
            case 5: return Ping.Instance;
            // Every profile field is optional. Note that ProfileInfo.Of takes its arguments in a
            // different order from the wire keys.
            case 8:
                var pr = JsonIn.Parse(text);
                var pDesignation = pr.OptStr("r");
                var pProfession = pr.OptStr("j");
                var pCompany = pr.OptStr("c");
                var pAbout = pr.OptStr("a");
                var pPhone = pr.OptStr("t");
                var pPhoto = pr.OptStr("p");
                var pUpdated = pr.OptLong("u");
                // An Updated value outside 0..MaxTimestamp is dropped to null instead of rejecting
                // the whole profile.
                var profile = ProfileInfo.Of(pProfession, pCompany, pAbout, pPhoto, pPhone, pDesignation) with
                {
                    Updated = pUpdated is >= 0 and <= MaxTimestamp ? pUpdated : null,
                };
                return new Info(profile);
            case 4:
                // The name must pass ValidatedName or the message is rejected. A device is kept
                // only when its id is valid; an invalid id silently drops the device.
                var pf = JsonIn.Parse(text);
                var pfName = pf.Str("n"); var pfDevice = pf.OptStr("d"); var pfDeviceName = pf.OptStr("dn");
                return new Profile(
                    Soltetor.Core.Identity.Profile.ValidatedName(pfName) ?? throw new IOException("Invalid name"),
                    pfDevice is not null && DeviceInfo.IsValidId(pfDevice)
                        ? new DeviceInfo(pfDevice, Take(pfDeviceName ?? "", 64))
                        : null,
                    // A peer that announces nothing can do nothing beyond the base protocol.
                    (Abilities)(pf.OptInt("ab") ?? 0));
            case 6:
                var pq = JsonIn.Parse(text);
                var pqSha = pq.Str("sha256");
                // The result of reading "data" is discarded; only the hash is kept.
                _ = pq.OptStr("data");
                if (!Soltetor.Core.Chat.Rules.IsValidHash(pqSha)) throw new IOException("Invalid photo request");
                return new PhotoRequest(pqSha);
            // A photo must carry data that decodes with StrictBase64, is non-empty and at most
            // ProfileInfo.MaxPhotoBytes long. Its SHA-256, as hex text, must equal the claimed
            // sha256 string, so the hash always names the bytes delivered.
            case 7:
                var pp = JsonIn.Parse(text);
                var ppSha = pp.Str("sha256");
                var ppData = pp.OptStr("data");
                byte[]? raw = ppData is null ? null : StrictBase64.Decode(ppData);
                if (!Soltetor.Core.Chat.Rules.IsValidHash(ppSha) || raw is null || raw.Length == 0
                    || raw.Length > ProfileInfo.MaxPhotoBytes || Enc.Hex(Crypto.Sha256(raw)) != ppSha)
                    throw new IOException("Invalid photo");
                return new Photo(ppSha, raw);
            // Whether the three token fields make a usable token is decided by PushToken.IsValid.
            case 97:
                var pt = JsonIn.Parse(text);
                var token = new PushToken(pt.Str("p"), pt.Str("t"), pt.Str("env"));
                if (!token.IsValid) throw new IOException("Invalid push token");
                return new Push(token);
            // A chat request carries only its timestamp, which must be in range.
            case 9:
                var requestedAt = JsonIn.Parse(text).Long("ts");
                if (!IsValidTimestamp(requestedAt)) throw new IOException("Invalid chat request");
                return new ChatRequest(requestedAt);
            case 10:
                return ChatAccept.Instance;
            case 11:
                return Typing.Instance;
            // Parsing and checking are left to DropOffer.Decode. The send side likewise uses the
            // offer's own Encode.
            case 49:
                return new Drop(DropOffer.Decode(text));
            case 50:
                // The answer's id must be a UUID; ok is required.
                var da = JsonIn.Parse(text);
                var daId = da.Str("id");
                var daOk = da.Bool("ok");
                if (!IsValidMessageId(daId)) throw new IOException("Invalid drop answer");
                return new DropAnswer(daId, daOk);
            // The timestamp is optional and defaults to 0. Reaction.Applies treats a kept
            // timestamp of 0 as always replaceable. The emoji is limited by UTF-8 byte count, not
            // by chars.
            case 14:
                var rx = JsonIn.Parse(text);
                var rxId = rx.Str("id"); var rxEmoji = rx.Str("e"); var rxGroup = rx.OptStr("g");
                var rxTs = rx.OptLong("ts") ?? 0;
                if (!IsValidMessageId(rxId) || !Reaction.IsValidEmoji(rxEmoji) || !IsValidTimestamp(rxTs))
                    throw new IOException("Invalid reaction");
                CheckGroup(rxGroup);
                return new Reaction(rxId, rxEmoji, rxGroup, rxTs);
            // Uses the same body and timestamp rules as a text, so an edit cannot produce a body a
            // text could not have.
            case 15:
                var ed = JsonIn.Parse(text);
                var edId = ed.Str("id"); var edText = ed.Str("text"); var edTs = ed.Long("ts"); var edGroup = ed.OptStr("g");
                if (!IsValidMessageId(edId) || edText.Length == 0 || CodePointCount(edText) > MaxTextLength
                    || !IsValidTimestamp(edTs))
                    throw new IOException("Invalid edit");
                CheckGroup(edGroup);
                return new Edit(edId, edText, edTs, edGroup);
            case 12:
                // Presence needs only a boolean "open".
                return new Presence(JsonIn.Parse(text).Bool("open"));
            // Both ranges pass the exact type byte on, so CallSignal and RtcSignal can tell their
            // sub-messages apart. Encode also delegates these messages entirely to them.
            case >= 112 and <= 116:
                return new Call(CallSignal.Decode(kind, text));
            case >= 120 and <= 123:
                return new Rtc(RtcSignal.Decode(kind, text));
            // Left, ChatDecline and Buzz share one shape: a single timestamp that must be in
            // range.
            case LeftType:
                var left = JsonIn.Parse(text).Long("ts");
                if (!IsValidTimestamp(left)) throw new IOException("Invalid left");
                return new Left(left);
            case ChatDeclineType:
                var declined = JsonIn.Parse(text).Long("ts");
                if (!IsValidTimestamp(declined)) throw new IOException("Invalid chat decline");
                return new ChatDecline(declined);
            case BuzzType:
                var buzz = JsonIn.Parse(text).Long("ts");
                if (!IsValidTimestamp(buzz)) throw new IOException("Invalid buzz");
                return new Buzz(buzz);
            // Why must be "msg", "file" or "folder", and a group must be present exactly when why
            // is "folder". For example, {"why":"folder"} without g fails, and so does
            // {"why":"msg"} with a g.
            case 98:
                var ring = JsonIn.Parse(text);
                var why = ring.Str("why"); var rg = ring.OptStr("g");
                if (!(why is "msg" or "file" or "folder") || (why == "folder") != (rg is not null))
                    throw new IOException("Invalid ring");
                CheckGroup(rg);
                return new Ring(why, rg);
            // Delete and Pin both require a UUID id and a valid or absent group.
            case 3:
                var del = JsonIn.Parse(text);
                var delId = del.Str("id"); var delGroup = del.OptStr("g");
                if (!IsValidMessageId(delId)) throw new IOException("Invalid delete");
                CheckGroup(delGroup);
                return new Delete(delId, delGroup);
            case 13:
                var pin = JsonIn.Parse(text);
                var pinId = pin.Str("id"); var pinOn = pin.Bool("on"); var pinGroup = pin.OptStr("g");
                if (!IsValidMessageId(pinId)) throw new IOException("Invalid pin");
                CheckGroup(pinGroup);
                return new Pin(pinId, pinOn, pinGroup);
            // The chain must be a non-empty array whose items are all objects. Its contents are
            // kept as a JsonElement and not interpreted here.
            case 64:
                var gsChain = JsonIn.Parse(text).Array("chain");
                if (gsChain.GetArrayLength() == 0) throw new IOException("Invalid group state");
                if (gsChain.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Object))
                    throw new IOException("Invalid group state");
                return new GroupState(gsChain);
            // The since value is taken as sent, with no range check.
            case 32:
                return new SyncRequest(JsonIn.Parse(text).Long("since"));
            // The values of "upto" and "done" are read and discarded. Each row must be an object
            // with string "t" and "peer" fields. The whole root is kept, and Encode writes it back
            // compacted under type 33.
            case 33:
                var sr = JsonIn.Parse(text); var rows = sr.Array("rows"); sr.Long("upto"); sr.Bool("done");
                if (rows.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Object
                    || !v.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String
                    || !v.TryGetProperty("peer", out var p) || p.ValueKind != JsonValueKind.String))
                    throw new IOException("Invalid sync rows");
                return new SyncRows(sr.Root);
            case 34:
                return SyncHint.Instance;
            // The card object is required; a missing card throws the same error as a bad id or
            // timestamp.
            case ContactType:
                var cm = JsonIn.Parse(text);
                var cmId = cm.Str("id");
                var cmTs = cm.Long("ts");
                var cmGroup = cm.OptStr("g");
                if (!IsValidMessageId(cmId) || !IsValidTimestamp(cmTs))
                    throw new IOException("Invalid contact message");
                CheckGroup(cmGroup);
                var card = ContactMessage.FromWire(cm.OptObject("card") ?? throw new IOException("Invalid contact message"));
                return new Contact(cmId, cmTs, card, cmGroup, cm.Flag("fwd"));
            // FromWire reads the location fields from the top-level object, because Place.Wire in
            // Encode writes them next to id, ts, g and fwd.
            case LocationType:
                var lm = JsonIn.Parse(text);
                var lmId = lm.Str("id");
                var lmTs = lm.Long("ts");
                var lmGr = lm.OptStr("g");
                if (!IsValidMessageId(lmId) || !IsValidTimestamp(lmTs))
                    throw new IOException("Invalid location message");
                CheckGroup(lmGr);
                return new Location(lmId, lmTs, LocationMessage.FromWire(lm), lmGr, lm.Flag("fwd"));
            // The group is required here, unlike the optional g of chat messages. The count must
            // not be negative; the hash string is kept as sent.
            case 80:
                var fh = JsonIn.Parse(text);
                var fhGroup = fh.Str("g"); var fhCount = fh.Int("n"); var fhHash = fh.Str("h");
                CheckGroup(fhGroup);
                if (fhCount < 0) throw new IOException("Invalid folder have");
                return new FolderHave(fhGroup, fhCount, fhHash);
            // Every op must be a JSON object; the list itself may be empty.
            case 81:
                var fo = JsonIn.Parse(text); var foGroup = fo.Str("g"); var foOps = fo.Array("ops");
                CheckGroup(foGroup);
                if (foOps.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Object))
                    throw new IOException("Invalid folder ops");
                return new FolderOps(foGroup, foOps);
            // The type constant and the decoding both belong to DeviceLink.Message.
            case DeviceLink.Message.Type: return DeviceLink.Message.Decode(text);
            case FileCancelType:
                var fc = JsonIn.Parse(text).Str("sha256");
                if (!Soltetor.Core.Chat.Rules.IsValidHash(fc)) throw new IOException("Invalid cancel");
                return new FileCancel(fc);
            case WantType:
                // Want and Puts lists go through Hashes, which rejects any bad entry and caps the
                // length.
                return new Want(Hashes(JsonIn.Parse(text).Array("sha256")));
            case PutsType:
                var pu = JsonIn.Parse(text);
                return new Puts(Hashes(pu.Array("want")), Hashes(pu.Array("have")));
            default:
                // Types this code does not know become Unknown instead of an error, and Encode
                // refuses to send one.
                return new Unknown(kind); // Forward compatibility
        }
    }

    // A list of file hashes, each valid, and not so long that one message asks for the world.
    private static List<string> Hashes(JsonElement array)
    {
        // Elements that are not strings are mapped to an empty string, so they go through the same
        // hash check instead of making GetString throw.
        var hashes = array.EnumerateArray()
            .Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "").ToList();
        // At most 1000 entries are allowed, so 1001 throws. An empty array passes.
        if (hashes.Count > 1000 || !hashes.All(Soltetor.Core.Chat.Rules.IsValidHash)) throw new IOException("Invalid hashes");
        return hashes;
    }

    // One mapping back to the reply target, shared by every message that can quote.
    private static Quote? ReplyQuote(JsonIn m)
    {
        // Each failure here returns null rather than throwing, so the quote is dropped and the
        // message still decodes.
        var rj = m.OptObject("re");
        if (rj is null) return null;
        var rId = rj.TryStr("id"); var rAuthor = rj.TryStr("a"); var rText = rj.TryStr("t");
        if (rId is null || rAuthor is null || rText is null) return null;
        // The author must parse as a SoltetorId whose Raw form is exactly the string sent, which
        // rejects any spelling that does not round-trip. The quoted text is limited in code
        // points.
        return IsValidMessageId(rId) && SoltetorId.Parse(rAuthor)?.Raw == rAuthor && CodePointCount(rText) <= Quote.MaxPreviewLength
            ? new Quote(rId, rAuthor, rText) : null;
    }

    /// <summary>
    /// Counts a well-formed high-plus-low surrogate pair as one and any other char as one,
    /// including a lone surrogate. For example, "a😀" has Length 3 but counts 2.
    /// </summary>
    private static int CodePointCount(string s)
    {
        var n = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            n++;
        }

        return n;
    }

    /// <summary>
    /// Truncates by UTF-16 chars, not code points.
    /// </summary>
    internal static string Take(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Convert.FromHexString throws FormatException on odd length or non-hex chars.
    /// </summary>
    internal static byte[] HexToBytes(string hex)
        => Convert.FromHexString(hex);

    public sealed record Text(string Id, long Ts, string Body, string? Group = null, Quote? Re = null, bool Forwarded = false, LinkPreview? Preview = null) : SessionMessage;
    public sealed record Ack(string Id, AckState State, string? Group = null) : SessionMessage;
    public sealed record Delete(string Id, string? Group = null) : SessionMessage;
    public sealed record Pin(string Id, bool On, string? Group = null) : SessionMessage;
    /// <summary>
    /// Equality compares the compacted JSON text, so two chains with the same content are equal.
    /// The hash code uses the same text to stay consistent with equality.
    /// </summary>
    public sealed record GroupState(JsonElement Chain) : SessionMessage
    {
        public bool Equals(GroupState? other) => other is not null
            && JsonOut.Compact(Chain) == JsonOut.Compact(other.Chain);
        public override int GetHashCode() => JsonOut.Compact(Chain).GetHashCode();
    }

    public sealed record Offer(FileOffer File) : SessionMessage;
    public sealed record FileRequest(string Sha256, int FromChunk) : SessionMessage;
    /// <summary>
    /// The byte arrays are compared by content. The hash code leaves Data out, which still agrees
    /// with equality because equal chunks share Sha256 and Index.
    /// </summary>
    public sealed record FileChunk(string Sha256, int Index, byte[] Data) : SessionMessage
    {
        public bool Equals(FileChunk? other) => other is not null
            && Sha256 == other.Sha256 && Index == other.Index && Data.AsSpan().SequenceEqual(other.Data);
        public override int GetHashCode() => HashCode.Combine(Sha256, Index);
    }

    public sealed record FileDone(string Sha256) : SessionMessage;
    public sealed record FileUnavailable(string Sha256) : SessionMessage;
    /// <summary>The sender stopped sending this file on the session.</summary>
    public sealed record FileCancel(string Sha256) : SessionMessage;
    /// <summary>Asks which of these files the peer holds; answered with <see cref="Puts"/>.</summary>
    public sealed record Want(IReadOnlyList<string> Sha256s) : SessionMessage;
    /// <summary>The answer to a <see cref="Want"/>: the files asked for, and those of them the peer
    /// holds and will send on a <see cref="FileRequest"/>.</summary>
    public sealed record Puts(IReadOnlyList<string> Wanted, IReadOnlyList<string> Have) : SessionMessage;
    /// <summary>
    /// Ping carries no data, so one shared instance is enough; ChatAccept, Typing and SyncHint do
    /// the same.
    /// </summary>
    public sealed record Ping : SessionMessage { public static readonly Ping Instance = new(); }
    /// <summary><paramref name="Can"/> is what the sender's software can do; by default what this build can.</summary>
    public sealed record Profile(string Name, DeviceInfo? Device = null, Abilities Can = Abilities.Chunked) : SessionMessage;
    public sealed record Info(ProfileInfo Details) : SessionMessage;
    public sealed record PhotoRequest(string Sha256) : SessionMessage;
    /// <summary>
    /// Like FileChunk, Data is compared by content and the hash code uses only the Sha256 string.
    /// </summary>
    public sealed record Photo(string Sha256, byte[] Data) : SessionMessage
    {
        public bool Equals(Photo? other) => other is not null
            && Sha256 == other.Sha256 && Data.AsSpan().SequenceEqual(other.Data);
        public override int GetHashCode() => Sha256.GetHashCode();
    }
    public sealed record Push(PushToken Token) : SessionMessage;
    public sealed record Call(CallSignal Signal) : SessionMessage;
    public sealed record Ring(string Why, string? Group = null) : SessionMessage;
    public sealed record ChatRequest(long Ts) : SessionMessage;
    public sealed record ChatAccept : SessionMessage { public static readonly ChatAccept Instance = new(); }
    public sealed record ChatDecline(long Ts) : SessionMessage;
    /// <summary>
    /// A reaction targets a message id. Its timestamp decides, through Applies, whether it replaces
    /// a reaction already kept.
    /// </summary>
    public sealed record Reaction(string Id, string Emoji, string? Group = null, long Ts = 0) : SessionMessage
    {
        public const int MaxEmojiBytes = 16;
        /// <summary>
        /// A kept timestamp of 0 always gives way. Otherwise only a strictly newer ts applies: with
        /// kept 100, an incoming 100 returns false and 101 returns true.
        /// </summary>
        public static bool Applies(long keptTs, long ts) => keptTs == 0 || ts > keptTs;

        /// <summary>
        /// Measures UTF-8 bytes, so a multi-code-point emoji can hit the 16-byte limit while being
        /// one visible symbol.
        /// </summary>
        public static bool IsValidEmoji(string emoji) => Encoding.UTF8.GetByteCount(emoji) <= MaxEmojiBytes;

        public static readonly IReadOnlyList<string> QuickPicks = ["👍", "❤\uFE0F", "😂", "😮", "😢", "🙏"];
    }
    public sealed record Edit(string Id, string Body, long Ts, string? Group = null) : SessionMessage;
    public sealed record Drop(DropOffer Request) : SessionMessage;
    public sealed record DropAnswer(string Id, bool Ok) : SessionMessage;
    public sealed record Typing : SessionMessage { public static readonly Typing Instance = new(); }
    public sealed record Presence(bool Open) : SessionMessage;
    public sealed record Rtc(RtcSignal Signal) : SessionMessage;
    public sealed record Left(long Ts) : SessionMessage;
    public sealed record Buzz(long Ts) : SessionMessage;
    public sealed record Contact(string Id, long Ts, ContactMessage Card, string? Group = null, bool Forwarded = false) : SessionMessage;
    public sealed record Location(string Id, long Ts, LocationMessage Place, string? Group = null, bool Forwarded = false) : SessionMessage;
    public sealed record SyncRequest(long Since) : SessionMessage;
    /// <summary>
    /// Same content-based equality as GroupState, using the compacted JSON of the batch.
    /// </summary>
    public sealed record SyncRows(JsonElement Batch) : SessionMessage
    {
        public bool Equals(SyncRows? other) => other is not null
            && JsonOut.Compact(Batch) == JsonOut.Compact(other.Batch);
        public override int GetHashCode() => JsonOut.Compact(Batch).GetHashCode();
    }

    public sealed record SyncHint : SessionMessage
    { public static readonly SyncHint Instance = new(); }

    public sealed record FolderHave(string Group, int Count, string Hash) : SessionMessage;
    /// <summary>
    /// Equal when the groups match and the compacted ops text matches; the hash code combines the
    /// same two values.
    /// </summary>
    public sealed record FolderOps(string Group, JsonElement Ops) : SessionMessage
    {
        public bool Equals(FolderOps? other) => other is not null && Group == other.Group
            && JsonOut.Compact(Ops) == JsonOut.Compact(other.Ops);
        public override int GetHashCode() => HashCode.Combine(Group, JsonOut.Compact(Ops));
    }

    /// <summary>
    /// Type holds the byte that Decode did not recognise.
    /// </summary>
    public sealed record Unknown(int Type) : SessionMessage;

    /// <summary>The chat content of a text, contact or location message.</summary>
    public sealed record ChatContent(string Id, long Ts, string? Text, string? Group, Quote? Reply, bool Forwarded, LinkPreview? Preview,
        MessageAttachment? Attachment);

    /// <summary>
    /// The names are written as strings by Wire and read back in Decode, so the numbers below are
    /// not what goes on the wire.
    /// </summary>
    public enum AckState
    {
        Delivered = 0,
        Read = 1,
        Deleted = 2,
    }
}
