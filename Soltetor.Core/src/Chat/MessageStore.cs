using System.Text;
using System.Text.RegularExpressions;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;
using Microsoft.Data.Sqlite;

namespace Soltetor.Core.Chat;

/// <summary>
/// Local chat history. Messages that fail to send are queued and retried on next contact.
/// </summary>
public sealed class MessageStore : IDisposable
{
    // 1: base. 2 → 3: file path → hash. 3 → 4: voice notes. 4 → 5: contact profiles. 5 → 6: editable settings. 6 → 7: replies.
    // 7 → 8: forwarded/starred. 8 → 9: peer return keys. 9 → 10: group chat. 10 → 11: edits + pins.
    // 11 → 12: conversation requests. 12 → 13: invite we declined. 13 → 14: hidden requests.
    // 14 → 15: profession columns. 15 → 16: sender-locked edits + reactions enforce authorship/LWW.
    private readonly SqliteConnection _db;
    private SqliteTransaction? _tx;

    public const int Version = 16;

    public const int MaxPins = 3; // how many messages a chat keeps pinned at once.

    private readonly object _gate = new();

    public MessageStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling is off, so Dispose really closes the file rather than parking the connection in
        // a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        // WAL lets readers on other connections keep going while this one writes. busy_timeout
        // makes a locked database wait up to 5 s instead of failing at once.
        Exec("PRAGMA journal_mode = WAL");
        Exec("PRAGMA busy_timeout = 5000");
        lock (_gate)
        {
            var version = Scalar<long>("PRAGMA user_version");
            // The whole schema upgrade commits or rolls back as one. If any ALTER fails partway,
            // the next open sees the old user_version and tries again.
            using var tx = _db.BeginTransaction();
            _tx = tx;
            try
            {
                // Databases older than version 4 get their change numbers assigned afresh.
                EnsureSchema(renumber: version > 0 && version < 4);
                // user_version is only raised here, never lowered. A database written by a newer
                // build keeps its higher number.
                if (version < Version) Exec($"PRAGMA user_version = {Version}");
                tx.Commit();
            }
            finally
            {
                _tx = null;
            }
        }
    }

    /// <summary>Schema version actually on disk.</summary>
    public int SchemaVersion => (int)Scalar<long>("PRAGMA user_version");

    /// <summary>Whether a column is on disk — for telling a genuinely old-schema row from the
    /// current schema legitimately holding NULL in that column.</summary>
    public bool HasSchemaColumn(string table, string column) => HasColumn(table, column);

    public void Dispose()
    {
        lock (_gate) _db.Dispose();
    }

    private SqliteCommand Command(string sql, object?[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // A command that does not carry the open transaction would fail while a transaction is
        // pending on this connection. So _tx must be set before any Exec inside a transaction
        // body.
        cmd.Transaction = _tx; // every command must enlist in the open transaction, if any
        for (var i = 0; i < args.Length; i++)
        {
            object? o = args[i];
            // The store passes bools, ints and MessageState as 64-bit integers, so a bool compares
            // equal to 0/1 in SQL. Null becomes DBNull, which SQLite reads as NULL.
            object value = o switch
            {
                null => DBNull.Value,
                bool b => b ? 1L : 0L,
                int n => (long)n,
                MessageState state => (long)state,
                _ => o
            };
            cmd.Parameters.AddWithValue("$" + (i + 1), value);
        }
        var index = 0;
        // Each "?" in the SQL becomes "$1", "$2", ... in order, matching the names bound above. So
        // the SQL must hold no literal "?" in a string, or it would be renumbered too and the
        // bindings would shift.
        cmd.CommandText = Regex.Replace(sql, @"\?", _ => "$" + Interlocked.Increment(ref index));
        return cmd;
    }

    private int Exec(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }
    }

    private T? Scalar<T>(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            var value = cmd.ExecuteScalar();
            // NULL or no row becomes default(T): 0 for long, null for long?. Callers that need to
            // tell "missing" from 0 ask for long?.
            return value is null or DBNull ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> row, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            var list = new List<T>();
            while (reader.Read()) list.Add(row(reader));
            return list;
        }
    }

    /// <summary>
    /// Reads every matching row just to count. Callers add LIMIT 1 where many rows could match.
    /// </summary>
    private bool Exists(string sql, params object?[] args) => Query(sql, (_) => true, args).Count > 0;

    private void InTransaction(Action body)
    {
        // The lock is held for the whole transaction, so no other thread's command can slip into
        // it. The Exec calls inside take the same lock again, which a Monitor allows on the same
        // thread.
        lock (_gate)
        {
            // A nested call runs inside the outer transaction and commits with it. A throw here
            // therefore rolls back the outer work too.
            if (_tx is not null)
            {
                body(); // already inside one
                return;
            }
            using var tx = _db.BeginTransaction();
            _tx = tx;
            try
            {
                // If body throws, Commit is skipped and disposing the uncommitted transaction
                // rolls it back. The finally then clears _tx so later commands do not enlist in a
                // dead transaction.
                body();
                tx.Commit();
            }
            finally
            {
                _tx = null;
            }
        }
    }

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static long? Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    private bool HasColumn(string table, string column) =>
        Exists("SELECT 1 FROM pragma_table_info(?) WHERE name = ?", table, column);

    private void EnsureSchema(bool renumber = false)
    {
        Exec("CREATE TABLE IF NOT EXISTS conversations (peer_id TEXT PRIMARY KEY, name TEXT NOT NULL, public_key BLOB NOT NULL)");
        Exec(
            """
            CREATE TABLE IF NOT EXISTS messages (
                id TEXT NOT NULL, peer_id TEXT NOT NULL, outgoing INTEGER NOT NULL, text TEXT NOT NULL,
                ts INTEGER NOT NULL, state INTEGER NOT NULL, PRIMARY KEY (peer_id, id)
            )
            """);
        Exec("CREATE INDEX IF NOT EXISTS messages_by_peer ON messages (peer_id, ts)");
        Exec("CREATE TABLE IF NOT EXISTS pending_deletes (peer_id TEXT NOT NULL, id TEXT NOT NULL, PRIMARY KEY (peer_id, id))");
        Exec("CREATE TABLE IF NOT EXISTS groups (g TEXT PRIMARY KEY, chain TEXT NOT NULL, changed INTEGER NOT NULL DEFAULT 0)");
        Exec("CREATE TABLE IF NOT EXISTS group_outbox (g TEXT NOT NULL, id TEXT NOT NULL, member TEXT NOT NULL, what TEXT NOT NULL, PRIMARY KEY (g, id, member, what))");
        Exec("CREATE TABLE IF NOT EXISTS group_receipts (g TEXT NOT NULL, id TEXT NOT NULL, member TEXT NOT NULL, state INTEGER NOT NULL, PRIMARY KEY (g, id, member))");
        Exec("CREATE TABLE IF NOT EXISTS folder_ops (g TEXT NOT NULL, id TEXT NOT NULL, op TEXT NOT NULL, sha TEXT, ref TEXT, ts INTEGER NOT NULL, json TEXT NOT NULL, changed INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (g, id))");
        Exec("CREATE INDEX IF NOT EXISTS folder_ops_by_ref ON folder_ops (g, ref)");
        Exec("CREATE INDEX IF NOT EXISTS folder_ops_by_sha ON folder_ops (sha)");
        Exec("CREATE TABLE IF NOT EXISTS folder_here (g TEXT NOT NULL, sha TEXT NOT NULL, PRIMARY KEY (g, sha))");
        Exec("CREATE TABLE IF NOT EXISTS peer_keys (id TEXT PRIMARY KEY, agreement_key BLOB, push_kind TEXT, push_token TEXT, push_env TEXT, updated INTEGER NOT NULL DEFAULT 0)");
        Exec("CREATE TABLE IF NOT EXISTS contact_profiles (id TEXT PRIMARY KEY, profession TEXT, company TEXT, about TEXT, photo TEXT, updated INTEGER NOT NULL DEFAULT 0)");
        Exec("CREATE TABLE IF NOT EXISTS pins (conversation TEXT NOT NULL, message_id TEXT NOT NULL, pinned_at INTEGER NOT NULL, PRIMARY KEY (conversation, message_id))");
        Exec("CREATE TABLE IF NOT EXISTS reactions (conversation TEXT NOT NULL, message_id TEXT NOT NULL, reactor TEXT NOT NULL, emoji TEXT NOT NULL, ts INTEGER NOT NULL, PRIMARY KEY (conversation, message_id, reactor))");

        // Each column is only added when missing, so reopening any older database converges on the
        // same set. New columns must be nullable or carry a DEFAULT, since ALTER TABLE ADD COLUMN
        // on a non-empty table needs one.
        foreach (var (col, def) in new[]
        {
            ("kind", "TEXT NOT NULL DEFAULT 'text'"), ("file_sha", "TEXT"), ("file_size", "INTEGER"),
            ("file_mime", "TEXT"), ("author", "TEXT"), ("reply_id", "TEXT"), ("reply_author", "TEXT"),
            ("reply_text", "TEXT"), ("forwarded", "INTEGER NOT NULL DEFAULT 0"), ("starred", "INTEGER NOT NULL DEFAULT 0"),
            ("edited_at", "INTEGER NOT NULL DEFAULT 0"), ("file_dur", "INTEGER"), ("file_wave", "BLOB"), ("link_preview", "TEXT"),
            ("file_caption", "TEXT"), ("file_w", "INTEGER"), ("file_h", "INTEGER"), ("file_thumb", "TEXT"), ("file_album", "TEXT"),
            ("attach", "TEXT")
        })
        {
            if (!HasColumn("messages", col)) Exec($"ALTER TABLE messages ADD COLUMN {col} {def}");
        }
        Exec("CREATE INDEX IF NOT EXISTS messages_by_file ON messages (file_sha)");

        // accepted: 1 = accepted; the other values mark requests in their various states.
        // Old rows keep DEFAULT 1: everyone is known already.
        if (!HasColumn("conversations", "accepted"))
            Exec("ALTER TABLE conversations ADD COLUMN accepted INTEGER NOT NULL DEFAULT 1");
        if (!HasColumn("conversations", "archived"))
            Exec("ALTER TABLE conversations ADD COLUMN archived INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("conversations", "asked_at"))
            Exec("ALTER TABLE conversations ADD COLUMN asked_at INTEGER"); // when accepted became 2 (ms)
        if (!HasColumn("conversations", "declined_at"))
            Exec("ALTER TABLE conversations ADD COLUMN declined_at INTEGER"); // when accepted became 3 (ms)

        if (!HasColumn("contact_profiles", "phone"))
            Exec("ALTER TABLE contact_profiles ADD COLUMN phone TEXT");
        if (!HasColumn("contact_profiles", "designation"))
            Exec("ALTER TABLE contact_profiles ADD COLUMN designation TEXT");
        if (!HasColumn("peer_keys", "left"))
            Exec("ALTER TABLE peer_keys ADD COLUMN left INTEGER NOT NULL DEFAULT 0");

        // The group photo, mirrored from the chain: its thumbnail inline, and the whole file's sha and size.
        if (!HasColumn("groups", "photo_th"))
            Exec("ALTER TABLE groups ADD COLUMN photo_th BLOB");
        if (!HasColumn("groups", "photo_sha"))
            Exec("ALTER TABLE groups ADD COLUMN photo_sha TEXT");
        if (!HasColumn("groups", "photo_size"))
            Exec("ALTER TABLE groups ADD COLUMN photo_size INTEGER");

        AddSyncTracking(renumber);
    }

    /// <summary>
    /// Multi-device sync. Every changed row carries the counter value of the change that last touched it.
    /// Triggers keep it filled in, so nothing that writes a row can forget to mark it. When
    /// <paramref name="renumber"/> is set, existing rows are given fresh numbers.
    /// </summary>
    private void AddSyncTracking(bool renumber)
    {
        // The changed column is added before the triggers are created, since the triggers refer to
        // it.
        string[] tracked = ["conversations", "messages", "groups", "folder_ops"];
        foreach (var table in tracked)
            if (!HasColumn(table, "changed"))
                Exec($"ALTER TABLE {table} ADD COLUMN changed INTEGER NOT NULL DEFAULT 0");

        Exec("CREATE TABLE IF NOT EXISTS sync_counter (value INTEGER NOT NULL)");
        // Seeds the single counter row only once. Every trigger reads and bumps this one row.
        Exec("INSERT INTO sync_counter SELECT 0 WHERE NOT EXISTS (SELECT 1 FROM sync_counter)");
        Exec("CREATE TABLE IF NOT EXISTS sync_received (device TEXT PRIMARY KEY, upto INTEGER NOT NULL)");
        Exec("CREATE INDEX IF NOT EXISTS messages_by_change ON messages (changed)");
        Exec("CREATE INDEX IF NOT EXISTS conversations_by_change ON conversations (changed)");

        foreach (var table in tracked)
        {
            // Stamping by rowid touches exactly this row. The update trigger skips writes that set
            // changed themselves, so an explicit number is not overwritten by the trigger it just fired.
            Exec($"""
                CREATE TRIGGER IF NOT EXISTS {table}_insert_seq AFTER INSERT ON {table} BEGIN
                    UPDATE sync_counter SET value = value + 1;
                    UPDATE {table} SET changed = (SELECT value FROM sync_counter) WHERE rowid = NEW.rowid;
                END
                """);
            Exec($"""
                CREATE TRIGGER IF NOT EXISTS {table}_update_seq AFTER UPDATE ON {table} WHEN NEW.changed = OLD.changed BEGIN
                    UPDATE sync_counter SET value = value + 1;
                    UPDATE {table} SET changed = (SELECT value FROM sync_counter) WHERE rowid = NEW.rowid;
                END
                """);

            if (renumber)
                Exec($"UPDATE {table} SET changed = changed"); // the UPDATE trigger gives each row a fresh number
        }
    }

    public void UpsertConversation(SoltetorId peer, string name, byte[] publicKey, bool request = false) =>
        Exec(
            "INSERT INTO conversations (peer_id, name, public_key, accepted) VALUES (?, ?, ?, ?) "
            + "ON CONFLICT (peer_id) DO UPDATE SET name = excluded.name, "
            + "accepted = CASE WHEN conversations.accepted = 4 AND excluded.accepted = 0 THEN 0 ELSE conversations.accepted END",
            peer.Raw, name, publicKey, request ? 0 : 1);

    /// <summary>Accepts a conversation, whatever state it was in.</summary>
    public void AcceptConversation(SoltetorId peer) =>
        Exec("UPDATE conversations SET accepted = 1 WHERE peer_id = ? AND accepted != 1", peer.Raw);

    /// <summary>Records an ask: a new row, or one already at 2 or 3, becomes 2 with a fresh asked_at.</summary>
    public void MarkRequested(SoltetorId peer, string name, byte[] publicKey, long? now = null)
    {
        long nowMs = now ?? Rules.NowMs();
        Exec(
            "INSERT INTO conversations (peer_id, name, public_key, accepted, asked_at) VALUES (?, ?, ?, 2, ?) "
            + "ON CONFLICT (peer_id) DO UPDATE SET accepted = 2, asked_at = excluded.asked_at, declined_at = NULL "
            + "WHERE conversations.accepted IN (2, 3)",
            peer.Raw, name, publicKey, nowMs);
    }

    /// <summary>Declines an ask (2 or 3 becomes 3). Returns whether there was one.
    /// <paramref name="ts"/> is when the refusal was decided.</summary>
    public bool MarkDeclined(SoltetorId peer, long ts) =>
        Exec("UPDATE conversations SET accepted = 3, declined_at = ? WHERE peer_id = ? AND accepted IN (2, 3)", ts, peer.Raw) > 0;

    /// <summary>Hides a fresh request. Returns whether there was one.</summary>
    public bool HideRequest(SoltetorId peer) =>
        Exec("UPDATE conversations SET accepted = 4 WHERE peer_id = ? AND accepted = 0", peer.Raw) > 0;

    /// <summary>Drops one conversation's bubbles, pins, reactions and row — the keys, the profile and the
    /// delete queue go with <see cref="RemoveContact"/>.</summary>
    public void DeleteConversation(string conversation)
    {
        Exec("DELETE FROM messages WHERE peer_id = ?", conversation);
        Exec("DELETE FROM pins WHERE conversation = ?", conversation);
        Exec("DELETE FROM reactions WHERE conversation = ?", conversation);
        Exec("DELETE FROM conversations WHERE peer_id = ?", conversation);
    }

    /// <summary>
    /// Clear content only, leaving the conversation row: wallpaper lives there, so clearing a chat can't wipe it.
    /// </summary>
    public List<string> ClearConversation(string conversation)
    {
        // The file list is read before the rows are deleted. Afterwards there would be nothing
        // left to report.
        var files = ConversationFiles(conversation);
        InTransaction(() =>
        {
            Exec("DELETE FROM messages WHERE peer_id = ?", conversation);
            Exec("DELETE FROM pins WHERE conversation = ?", conversation);
            Exec("DELETE FROM reactions WHERE conversation = ?", conversation);
            var g = GroupIdOf(conversation);
            if (g is not null)
            {
                // Only queued message copies are dropped. Queued 'delete' items stay, so peers are
                // still told about deletions.
                Exec("DELETE FROM group_outbox WHERE g = ? AND what = 'msg'", g);
                Exec("DELETE FROM group_receipts WHERE g = ?", g);
            }
        }); // every file this chat touched, whether or not anything else still needs it — the caller decides what to free
        return files;
    }

    /// <summary>Every distinct file this chat still references, for the caller to check against other chats.</summary>
    public List<string> ConversationFiles(string conversation) =>
        Query(
            "SELECT DISTINCT file_sha FROM messages WHERE peer_id = ? AND kind = 'file' AND file_sha IS NOT NULL",
            r => r.GetString(0), conversation);

    public string? RemoveContact(SoltetorId peer)
    {
        // The photo reference is read before the profile row is deleted, so the caller can free
        // the photo.
        var photo = ContactInfoRow(peer)?.Photo;
        InTransaction(() =>
        {
            DeleteConversation(peer.Raw);
            Exec("DELETE FROM pending_deletes WHERE peer_id = ?", peer.Raw);
            Exec("DELETE FROM peer_keys WHERE id = ?", peer.Raw);
            Exec("DELETE FROM contact_profiles WHERE id = ?", peer.Raw);
        });
        return photo;
    }

    /// <summary>Archives a conversation (1) or brings it back (0) without touching its history.</summary>
    public void SetArchived(string conversation, bool archived) =>
        Exec("UPDATE conversations SET archived = ? WHERE peer_id = ?", archived ? 1 : 0, conversation);

    public List<ConversationSummary> Conversations() => Query(
        """
        SELECT c.peer_id, c.name, c.public_key,
               (SELECT text FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT ts FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT COUNT(*) FROM messages m WHERE m.peer_id = c.peer_id AND outgoing = 0 AND state = 2
                    AND kind IN ('text', 'file')),
               (SELECT kind FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               c.accepted, c.archived,
               (SELECT file_mime FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT file_caption FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT outgoing FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT state FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               (SELECT author FROM messages m WHERE m.peer_id = c.peer_id AND kind != 'hidden' ORDER BY ts DESC LIMIT 1),
               c.asked_at, c.declined_at
        FROM conversations c ORDER BY 5 DESC
        """,
        r =>
        {
            var kind = Str(r, 6);
            // An event, deletion or empty chat is never treated as "ours". Its delivery state
            // falls back to Pending and is not shown.
            var lastOutgoing = (kind is "text" or "file") && Long(r, 11) == 1; // the last message is ours
            return new ConversationSummary(
                r.GetString(0), r.GetString(1), (byte[])r.GetValue(2), Str(r, 3), kind == "file",
                kind == "deleted", Long(r, 4), (int)r.GetInt64(5), r.GetInt64(7) == 0, r.GetInt64(7) == 2, r.GetInt64(8) != 0,
                kind == "file" ? Str(r, 9) : null, kind == "file" ? Str(r, 10) : null, lastOutgoing,
                lastOutgoing ? (MessageState)(Long(r, 12) ?? 0) : MessageState.Pending,
                ((kind is "text" or "file" or "deleted") && !lastOutgoing) ? Str(r, 13) : null, null,
                r.GetInt64(7) == 3, r.GetInt64(7) == 4, Long(r, 14), Long(r, 15));
        });

    public ConversationSummary? Conversation(SoltetorId peer) =>
        Conversations().FirstOrDefault(c => c.PeerId == peer.Raw);

    public List<StoredMessage> Messages(string conversation) =>
        QueryMessages("peer_id = ? AND kind != 'hidden'", conversation);

    /// <summary>
    /// The newest <c>limit</c> messages in time order (DESC picks the right rows; the reverse only puts them back
    /// in reading order), and whether there are older ones.
    /// </summary>
    public (List<StoredMessage>, bool) Messages(string conversation, int limit)
    {
        // A limit of 0 or less means no paging: every visible message, with no "more" flag.
        if (limit <= 0) return (Messages(conversation), false);
        var page = QueryMessages(
            "peer_id = ? AND kind != 'hidden' ORDER BY ts DESC, rowid DESC LIMIT ?",
            conversation, limit + 1);
        var more = page.Count > limit;
        if (more) page.RemoveAt(page.Count - 1); // the newest limit+1 of them — only the oldest can be trimmed off
        page.Reverse();
        return (page, more);
    }

    public void InsertOutgoing(string id, SoltetorId peer, string text, long timestamp, FileAttachment? file = null, Quote? reply = null, bool forwarded = false, LinkPreview? preview = null, MessageAttachment? attachment = null)
    {
        if (file is null)
            Exec("INSERT INTO messages (id, peer_id, outgoing, text, ts, state, reply_id, reply_author, reply_text, forwarded, link_preview, attach) VALUES (?, ?, 1, ?, ?, 0, ?, ?, ?, ?, ?, ?)",
                id, peer.Raw, text, timestamp, reply?.Id, reply?.Author, reply?.Text, forwarded, preview?.ToJson(), attachment?.ToJson());
        else
            Exec("INSERT INTO messages (id, peer_id, outgoing, text, ts, state, kind, file_sha, file_size, file_mime, forwarded, file_dur, file_wave) VALUES (?, ?, 1, ?, ?, 0, 'file', ?, ?, ?, ?, ?, ?)",
                id, peer.Raw, text, timestamp, file.Sha256, file.Size, file.Mime, forwarded, file.Voice?.Duration, file.Voice?.Wave);
        // Media details are written by a second UPDATE after the row exists. SetMedia finds the
        // row by (peer, id, outgoing) and kind 'file', so it must follow the INSERT.
        if (file is not null) SetMedia(id, peer.Raw, true, file.Mime, file.Media);
    }

    /// <summary>Fills in a file message's caption, dimensions, thumbnail and album after the row is written.</summary>
    internal void SetMedia(string id, string conversation, bool outgoing, string mime, MediaInfo? media)
    {
        // Cleaned may reject the media entirely, leaving caption, size and thumbnail NULL.
        var cleaned = media?.Cleaned(mime);
        if (cleaned is null) return;
        Exec(
            "UPDATE messages SET file_caption = ?, file_w = ?, file_h = ?, file_thumb = ?, file_album = ?, "
            + "file_dur = CASE WHEN file_wave IS NULL THEN ? ELSE file_dur END "
            + "WHERE peer_id = ? AND id = ? AND outgoing = ? AND kind = 'file'",
            cleaned.Caption, cleaned.Width, cleaned.Height, cleaned.Thumb, cleaned.Album?.ToJson(), cleaned.VideoDuration, conversation, id, outgoing ? 1 : 0);
    }

    /// <summary>Records an incoming file. IGNORE makes the offer idempotent: a resent offer must not duplicate the bubble.</summary>
    public bool InsertIncomingFile(string id, long ts, string name, long size, string mime, string sha256, SoltetorId peer,
        bool forwarded = false, VoiceNote? voice = null, MediaInfo? media = null)
    {
        var inserted = Exec(
            "INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind, file_sha, file_size, file_mime, forwarded, file_dur, file_wave) " +
            "VALUES (?, ?, 0, ?, ?, 2, 'file', ?, ?, ?, ?, ?, ?)",
            id, peer.Raw, Rules.SanitizedName(name), ts, sha256, size, mime, forwarded, voice?.Duration, voice?.Wave) > 0;
        // Media is only applied when the row was newly inserted, so a resent offer cannot
        // overwrite what the first one stored.
        if (inserted) SetMedia(id, peer.Raw, false, mime, media);
        return inserted;
    }

    /// <summary>Incoming file entries from this contact, direct or in group chats.</summary>
    public List<FileAttachment> IncomingFiles(SoltetorId peer) => Query(
        // Group messages by this contact count too.
        "SELECT DISTINCT file_sha, text, file_size, file_mime FROM messages WHERE (peer_id = ? OR author = ?) AND outgoing = 0 AND kind = 'file'",
        r => new FileAttachment(r.GetString(0), r.GetString(1), r.GetInt64(2), Str(r, 3) ?? "application/octet-stream", null, null), peer.Raw, peer.Raw);

    /// <summary>The same entries as <see cref="IncomingFiles"/>, one per file, earliest first.</summary>
    public List<FileAttachment> IncomingFilesInOrder(SoltetorId peer) => Query(
        "SELECT file_sha, MIN(text), MIN(file_size), MIN(file_mime), MIN(ts) FROM messages WHERE (peer_id = ? OR author = ?) AND outgoing = 0 AND kind = 'file' AND file_sha IS NOT NULL GROUP BY file_sha ORDER BY MIN(ts), MIN(rowid)",
        r => new FileAttachment(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? 0 : r.GetInt64(2), Str(r, 3) ?? "application/octet-stream", null, null), peer.Raw, peer.Raw);

    /// <summary>(sha, ts in ms) for this contact's incoming files, newest per sha.</summary>
    public List<(string Sha256, long Timestamp)> IncomingFileTimes(SoltetorId peer) => Query(
        "SELECT file_sha, MAX(ts) FROM messages WHERE peer_id = ? AND outgoing = 0 AND kind = 'file' AND file_sha IS NOT NULL GROUP BY file_sha",
        r => (r.GetString(0), r.GetInt64(1)), peer.Raw);

    /// <summary>Row ids already holding this sha from this contact, for stamping resend receipts.</summary>
    public List<string> IncomingFileMessageIds(string sha256, SoltetorId peer) => Query(
        "SELECT id FROM messages WHERE peer_id = ? AND outgoing = 0 AND file_sha = ?",
        r => r.GetString(0), peer.Raw, sha256);

    /// <summary>Our sends of this file to this peer are delivered. Promote-only, same as AdvanceOutgoing.</summary>
    public void MarkOutgoingFileDelivered(string sha256, SoltetorId peer) =>
        Exec("UPDATE messages SET state = 2 WHERE peer_id = ? AND outgoing = 1 AND file_sha = ? AND state < 2", peer.Raw, sha256);

    /// <summary>The size we recorded when sending this file to this peer, if we sent it.</summary>
    public long? OutgoingFileSize(string sha256, SoltetorId peer) => Query(
        "SELECT file_size FROM messages WHERE peer_id = ? AND outgoing = 1 AND file_sha = ? LIMIT 1",
        r => (long?)r.GetInt64(0), peer.Raw, sha256).FirstOrDefault();

    /// <summary>INSERT OR IGNORE on (peer_id, id): resent messages are delivered, not re-recorded.</summary>
    public bool InsertIncoming(string id, SoltetorId peer, string text, long timestamp, Quote? reply = null, bool forwarded = false, LinkPreview? preview = null, MessageAttachment? attachment = null) =>
        Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, reply_id, reply_author, reply_text, forwarded, link_preview, attach) VALUES (?, ?, 0, ?, ?, 2, ?, ?, ?, ?, ?, ?)",
            id, peer.Raw, text, timestamp, reply?.Id, reply?.Author, reply?.Text, forwarded, preview?.ToJson(), attachment?.ToJson()) > 0;

    /// <summary>
    /// Monotonic: gossip arrives in any order and receipts repeat under flaky links, so state ratchets up and never back.
    /// </summary>
    public void AdvanceOutgoing(string id, SoltetorId peer, MessageState state) =>
        Exec("UPDATE messages SET state = ? WHERE peer_id = ? AND id = ? AND outgoing = 1 AND state < ?", state, peer.Raw, id, state);

    /// <summary>
    /// Outgoing messages still waiting for delivery confirmation, oldest first.
    /// Queued rows of every kind, text and file, so every kind resumes the same way after a restart.
    /// </summary>
    public List<StoredMessage> PendingOutgoing(SoltetorId peer) =>
        QueryMessages("peer_id = ? AND outgoing = 1 AND state IN (0, 1) AND kind IN ('text', 'file')", peer.Raw);

    public HashSet<string> PeersWithPending() => Query(
            "SELECT peer_id FROM messages WHERE outgoing = 1 AND state IN (0, 1) AND kind IN ('text', 'file') "
            + "AND peer_id NOT LIKE 'g:%' UNION SELECT peer_id FROM pending_deletes UNION SELECT member FROM group_outbox",
            r => r.GetString(0))
        .ToHashSet();

    /// <summary>Tombstones our message on both sides. Returns the file to check, if it had one.</summary>
    public string? DeleteForEveryone(string id, SoltetorId peer)
    {
        // The file sha must be read before the tombstone UPDATE sets it to NULL.
        var file = FileOf(id, peer.Raw, true);
        // Every content column is cleared, so nothing of the message survives locally. State 3 and
        // starred 0 also drop it from resend queues and the starred list.
        Exec("UPDATE messages SET kind = 'deleted', text = '', file_sha = NULL, file_size = NULL, file_mime = NULL, file_dur = NULL, file_wave = NULL, file_caption = NULL, file_w = NULL, file_h = NULL, file_thumb = NULL, file_album = NULL, link_preview = NULL, attach = NULL, state = 3, starred = 0 WHERE peer_id = ? AND id = ? AND outgoing = 1", peer.Raw, id);
        Exec("INSERT OR IGNORE INTO pending_deletes (peer_id, id) VALUES (?, ?)", peer.Raw, id); // the receipt arrives when they next see us
        return file;
    }

    /// <summary>
    /// Applies their deletion. The message, if we have it, becomes a tombstone; if we don't, a hidden marker is
    /// inserted, so a copy arriving later is recognised as removed. Returns the file to check, if it had one.
    /// </summary>
    public string? ApplyDelete(string id, SoltetorId peer)
    {
        var file = FileOf(id, peer.Raw, false);
        // kind != 'hidden' keeps a marker from being turned into a visible tombstone.
        Exec("UPDATE messages SET kind = 'deleted', text = '', file_sha = NULL, file_size = NULL, file_mime = NULL, file_dur = NULL, file_wave = NULL, file_caption = NULL, file_w = NULL, file_h = NULL, file_thumb = NULL, file_album = NULL, link_preview = NULL, attach = NULL, state = 3, starred = 0 WHERE peer_id = ? AND id = ? AND outgoing = 0 AND kind != 'hidden'", peer.Raw, id);
        // If the message already exists, the (peer_id, id) key makes this a no-op. If not, the
        // hidden row holds the id so a later copy hits INSERT OR IGNORE and stays removed.
        Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind) VALUES (?, ?, 0, '', 0, 3, 'hidden')", id, peer.Raw); // the marker, when we never had the message
        return file;
    }

    /// <summary>Hides one message on this device only. Returns its file, if it had one.</summary>
    public string? DeleteForMe(string id, string conversation, bool isOutgoing)
    {
        var file = Query(
            "SELECT file_sha FROM messages WHERE peer_id = ? AND id = ? AND outgoing = ? AND kind = 'file'",
            r => Str(r, 0), conversation, id, isOutgoing ? 1 : 0).FirstOrDefault();
        // The row is kept rather than deleted, so a resend with the same id is ignored instead of
        // reappearing.
        Exec("UPDATE messages SET kind = 'hidden', text = '', file_sha = NULL, file_size = NULL, file_mime = NULL, file_dur = NULL, file_wave = NULL, file_caption = NULL, file_w = NULL, file_h = NULL, file_thumb = NULL, file_album = NULL, link_preview = NULL, attach = NULL, state = 3, starred = 0 WHERE peer_id = ? AND id = ? AND outgoing = ?", conversation, id, isOutgoing ? 1 : 0);
        // Group conversation ids are "g:" plus the group id; [2..] recovers the group id used in
        // group_outbox.
        if (isOutgoing && conversation.StartsWith("g:", StringComparison.Ordinal))
            // Copies not yet sent are dropped; copies already out cannot be reached.
            Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND what = 'msg'", conversation[2..], id);
        return file;
    }

    /// <summary>Was this message deleted either way? Lets a resend be told apart from the original.</summary>
    public bool IsRemoved(string id, SoltetorId peer) =>
        Exists("SELECT 1 FROM messages WHERE peer_id = ? AND id = ? AND outgoing = 0 AND kind IN ('deleted', 'hidden')", peer.Raw, id);

    public List<string> PendingDeletes(SoltetorId peer) =>
        Query("SELECT id FROM pending_deletes WHERE peer_id = ?", r => r.GetString(0), peer.Raw);

    public void DeleteAcknowledged(string id, SoltetorId peer) =>
        Exec("DELETE FROM pending_deletes WHERE peer_id = ? AND id = ?", peer.Raw, id);

    /// <summary>Whether any message, group folder or group photo still references this file.</summary>
    public bool IsFileInUse(string sha256) =>
        Exists("SELECT 1 FROM messages WHERE file_sha = ? AND kind = 'file' LIMIT 1", sha256) ||
        IsInAnyFolder(sha256) ||
        Exists("SELECT 1 FROM groups WHERE photo_sha = ? LIMIT 1", sha256);

    private string? FileOf(string id, string conversation, bool outgoing) =>
        Query("SELECT file_sha FROM messages WHERE peer_id = ? AND id = ? AND outgoing = ? AND kind = 'file'",
            r => Str(r, 0), conversation, id, outgoing ? 1 : 0).FirstOrDefault();

    /// <summary>We have looked at their messages.</summary>
    public void MarkIncomingRead(string conversation) =>
        Exec("UPDATE messages SET state = 1 WHERE peer_id = ? AND outgoing = 0 AND state = 2 AND kind IN ('text', 'file')", conversation);

    public List<string> UnacknowledgedReads(SoltetorId peer) =>
        Query("SELECT id FROM messages WHERE peer_id = ? AND outgoing = 0 AND state = 1", r => r.GetString(0), peer.Raw);
    public void MarkReadAcknowledged(string id, SoltetorId peer) =>
        Exec("UPDATE messages SET state = 3 WHERE peer_id = ? AND id = ? AND outgoing = 0", peer.Raw, id);

    /// <summary>Every distinct file in messages, with its recorded size (0 where none is recorded).</summary>
    public List<(string Sha256, long Size)> AllFiles() => Query(
        "SELECT DISTINCT file_sha, file_size FROM messages WHERE kind = 'file' AND file_sha IS NOT NULL",
        r => (r.GetString(0), r.IsDBNull(1) ? 0L : r.GetInt64(1)));

    public long? FileSize(string sha256) => Query(
        "SELECT file_size FROM messages WHERE kind = 'file' AND file_sha = ? LIMIT 1",
        r => (long?)r.GetInt64(0), sha256).FirstOrDefault();

    /// <summary>Messages matching <paramref name="where"/>, in time order unless it brings its own ORDER BY.</summary>
    private List<StoredMessage> QueryMessages(string where, params object?[] args) => Query(
        $"SELECT id, peer_id, outgoing, text, ts, state, kind, file_sha, file_size, file_mime, author, "
        + "reply_id, reply_author, reply_text, forwarded, starred, edited_at, file_dur, file_wave, link_preview, "
        + "file_caption, file_w, file_h, file_thumb, file_album, attach " // the ordinals below follow this order: keep in step
        + $"FROM messages WHERE {where}{(where.Contains("ORDER BY", StringComparison.Ordinal) ? "" : " ORDER BY ts, rowid")}",
        r =>
        {
            var kind = r.GetString(6);
            var voice = VoiceNote.Of(Long(r, 17), r.IsDBNull(18) ? null : (byte[])r.GetValue(18));
            // Built before the file, which carries it.
            var mime = Str(r, 9) ?? "application/octet-stream";
            // Media is only built for a non-voice file. A voice note's duration lives in the same
            // file_dur column (ordinal 17), so it must not be read as a video length.
            var media = kind == "file" && voice is null
                ? new MediaInfo(Str(r, 20), (int?)Long(r, 21), (int?)Long(r, 22), Str(r, 23), Long(r, 17), Album.FromJson(Str(r, 24)))
                    .Cleaned(mime)
                : null;
            // A file row whose sha was cleared carries no attachment, though its kind may still be
            // 'file'.
            var file = kind == "file" && !r.IsDBNull(7) ? new FileAttachment(r.GetString(7), r.GetString(3), r.IsDBNull(8) ? 0 : r.GetInt64(8), mime, voice, media) : null;
            var hasReply = kind is "text" or "file"; // only real messages carry a reply, a forward or a star
            var replyId = hasReply ? Str(r, 11) : null;
            var reply = replyId is not null
                ? new Quote(replyId, Str(r, 12) ?? "", Str(r, 13) ?? "")
                : null;
            var previewJson = kind == "text" ? Str(r, 19) : null;
            return new StoredMessage(r.GetString(0), r.GetString(1), r.GetInt64(2) == 1, r.GetString(3), r.GetInt64(4),
                (MessageState)r.GetInt64(5), file, kind == "deleted", Str(r, 10), kind == "event", reply,
                hasReply && r.GetInt64(14) != 0,
                hasReply && r.GetInt64(15) != 0,
                kind == "text" && r.GetInt64(16) > 0 ? r.GetInt64(16) : (long?)null,
                previewJson is not null ? LinkPreview.FromJson(previewJson, r.GetString(3)) : null,
                kind == "text" ? MessageAttachment.FromJson(Str(r, 25)) : null);
        }, args);

    /// <summary>The one reactor's own reaction timestamp (0 if none) — the per-reactor clock every rule is judged against.</summary>
    public long ReactionTs(string id, string conversation, string reactor) =>
        Query("SELECT ts FROM reactions WHERE conversation = ? AND message_id = ? AND reactor = ?",
            r => r.GetInt64(0), conversation, id, reactor).FirstOrDefault();

    /// <summary>Current reactions by message id, without the "" retraction rows.</summary>
    public Dictionary<string, List<StoredReaction>> Reactions(string conversation) => Query(
        "SELECT message_id, reactor, emoji, ts FROM reactions WHERE conversation = ? AND emoji != '' ORDER BY ts, rowid",
        r => new StoredReaction(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3)), conversation)
        .GroupBy(x => x.MessageId).ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>Returns whether the reaction set changed (false for echoes, duplicate retries, and stale writes).</summary>
    public bool SetReaction(string emoji, string id, string conversation, string reactor, long? at = null)
    {
        if (!SessionMessage.Reaction.IsValidEmoji(emoji)) return false;
        var changed = false;
        InTransaction(() =>
        {
            // Read and write in the same transaction, so nothing can slip in between the check and the write.
            var current = Query(
                "SELECT emoji, ts FROM reactions WHERE conversation = ? AND message_id = ? AND reactor = ?",
                r => ((string Emoji, long Ts)?)(r.GetString(0), r.GetInt64(1)), conversation, id, reactor).FirstOrDefault();
            // A repeat of the stored emoji, or a retraction ("") when none is stored, changes
            // nothing and returns false.
            if (current?.Emoji == emoji || (current is null && emoji.Length == 0)) return; // just resent

            // Without an explicit time, the new ts is at least one past the stored one. A local
            // change then always counts as newer, even if the clock went back.
            var now = at ?? Math.Max(Rules.NowMs(), (current?.Ts ?? 0) + 1);
            // Applies judges the new time against this reactor's stored time, so a late, older
            // write from another device is dropped.
            if (!SessionMessage.Reaction.Applies(current?.Ts ?? 0, now)) return;
            // A retraction is stored as an "" row rather than a delete. Its ts keeps outranking
            // older reactions that arrive later.
            Exec("INSERT INTO reactions (conversation, message_id, reactor, emoji, ts) VALUES (?, ?, ?, ?, ?) "
                + "ON CONFLICT (conversation, message_id, reactor) DO UPDATE SET emoji = excluded.emoji, ts = excluded.ts",
                conversation, id, reactor, emoji, now);
            changed = true;
        });
        return changed;
    }

    /// <summary>
    /// Changes a text message's text. Applies only to a plain text message still inside the edit window, only to
    /// one newer than its last edit, and — when <paramref name="author"/> is given — only to that author's message.
    /// Returns whether the message changed.
    /// </summary>
    public bool ApplyEdit(string id, string conversation, bool outgoing, string? author, string text, long ts)
    {
        // Empty text, more than 4096 Unicode scalars, or a timestamp that fails the session check
        // is refused before touching the row.
        if (text.Length == 0 || text.EnumerateRunes().Count() > SessionMessage.MaxTextLength || !SessionMessage.IsValidTimestamp(ts)) return false;

        // The link preview stays only while the new text still contains its link.
        return Exec(
            "UPDATE messages SET text = ?, edited_at = ?,\r\n    link_preview = CASE WHEN link_preview IS NOT NULL AND instr(?, json_extract(link_preview, '$.u')) > 0 THEN link_preview END\r\nWHERE peer_id = ? AND id = ? AND outgoing = ? AND kind = 'text' AND attach IS NULL AND (? IS NULL OR author = ?)\r\n    AND ? <= ts + ? AND ? > edited_at",
            text, ts, text, conversation, id, outgoing, author, author, ts, Edits.ReceiveLimit, ts) > 0;
    }

    public void SetStarred(string conversation, string id, bool starred) =>
        Exec("UPDATE messages SET starred = ? WHERE peer_id = ? AND id = ? AND kind IN ('text', 'file')", starred, conversation, id);

    public List<StoredMessage> StarredMessages(string? conversation = null) =>
        conversation is null
            ? QueryMessages("starred = 1 AND kind IN ('text', 'file')")
            : QueryMessages("peer_id = ? AND starred = 1 AND kind IN ('text', 'file')", conversation);

    /// <summary>
    /// Pins keep pin time as their sort key — 0 for unpinned — so state survives restarts without storing order. A
    /// fourth pin unpins the oldest.
    /// </summary>
    public void SetPinned(string conversation, string id, bool pinned, long at)
    {
        InTransaction(() =>
        {
            if (!pinned)
            {
                // Unpinning keeps the row at 0 instead of deleting it. The (conversation,
                // message_id) key then stays put for the re-pin path below.
                Exec("INSERT INTO pins (conversation, message_id, pinned_at) VALUES (?, ?, 0) "
                    + "ON CONFLICT (conversation, message_id) DO UPDATE SET pinned_at = 0", conversation, id);
                return;
            }

            // The DO UPDATE only fires on a row at 0. Re-pinning an already pinned message keeps
            // its original pin time and order.
            Exec("INSERT INTO pins (conversation, message_id, pinned_at) VALUES (?, ?, ?) "
                + "ON CONFLICT (conversation, message_id) DO UPDATE SET pinned_at = excluded.pinned_at WHERE pinned_at = 0",
                conversation, id, Math.Max(1, at)); // 0 means unpinned, so a clock at the epoch can't produce one
            // Of the pinned rows, only the newest MaxPins survive. For example, with 3 pinned at
            // 100, 200, 300 and a new one at 400, the one at 100 is set back to 0.
            Exec("UPDATE pins SET pinned_at = 0 WHERE conversation = ? AND pinned_at > 0 AND rowid NOT IN "
                + "(SELECT rowid FROM pins WHERE conversation = ? AND pinned_at > 0 ORDER BY pinned_at DESC, rowid DESC LIMIT ?)",
                conversation, conversation, MaxPins); // unpinned rows don't compete, and rowid keeps the order stable
        });
    }

    public List<string> PinnedIds(string conversation) => Query(
        "SELECT message_id FROM pins WHERE conversation = ? AND pinned_at > 0 ORDER BY pinned_at DESC, rowid DESC",
        r => r.GetString(0), conversation);

    // --- peer keys ---

    public void SavePeerAgreementKey(byte[] key, SoltetorId id)
    {
        // Only 32-byte keys are stored. Any other length is dropped silently.
        if (key.Length != 32) return;
        Exec(
            "INSERT INTO peer_keys (id, agreement_key, updated) VALUES (?, ?, ?) " +
            "ON CONFLICT (id) DO UPDATE SET agreement_key = excluded.agreement_key, updated = excluded.updated",
            id.Raw, key, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public byte[]? PeerAgreementKey(SoltetorId id) => Query(
        "SELECT agreement_key FROM peer_keys WHERE id = ? AND agreement_key IS NOT NULL",
        r => (byte[])r.GetValue(0), id.Raw).FirstOrDefault();

    public void MarkPeerLeft(SoltetorId id) =>
        Exec("INSERT INTO peer_keys (id, left, updated) VALUES (?, 1, ?) ON CONFLICT (id) DO UPDATE SET left = 1, updated = excluded.updated",
            id.Raw, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public bool PeerLeft(SoltetorId id) => Exists("SELECT 1 FROM peer_keys WHERE id = ? AND left = 1", id.Raw);

    /// <summary>Every peer marked as having left.</summary>
    public HashSet<string> LeftPeers() => Query("SELECT id FROM peer_keys WHERE left = 1", r => r.GetString(0)).ToHashSet();

    /// <summary>Copies the whole database into a file. VACUUM INTO refuses to overwrite, so the file is deleted first.</summary>
    public void Snapshot(string file)
    {
        // File.Delete does nothing when the file is missing, so a first snapshot needs no check.
        File.Delete(file);
        // The path is embedded as a SQL literal with quotes doubled, since VACUUM INTO takes a
        // literal here rather than a bound parameter.
        Exec($"VACUUM INTO '{file.Replace("'", "''")}'");
    }

    public void SavePeerPushToken(string kind, string token, string env, SoltetorId id)
    {
        Exec(
            "INSERT INTO peer_keys (id, push_kind, push_token, push_env, updated) VALUES (?, ?, ?, ?, ?) " +
            "ON CONFLICT (id) DO UPDATE SET push_kind = excluded.push_kind, push_token = excluded.push_token, " +
            "push_env = excluded.push_env, updated = excluded.updated",
            id.Raw, kind, token, env, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    // --- contact profiles ---
    // The photo column holds a reference to the photo, not its bytes.

    public void SaveContactInfo(string? designation, string? profession, string? company, string? about, string? phone, string? photo, SoltetorId id) =>
        Exec(
            "INSERT INTO contact_profiles (id, designation, profession, company, about, phone, photo, updated) VALUES (?, ?, ?, ?, ?, ?, ?, ?) " +
            "ON CONFLICT (id) DO UPDATE SET designation = excluded.designation, profession = excluded.profession, " +
            "company = excluded.company, about = excluded.about, phone = excluded.phone, photo = excluded.photo, updated = excluded.updated",
            id.Raw, designation, profession, company, about, phone, photo, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>The contact's profile, or null if none is stored.</summary>
    public (string? Designation, string? Profession, string? Company, string? About, string? Phone, string? Photo)? ContactInfoRow(SoltetorId id) =>
        Query(
            "SELECT designation, profession, company, about, phone, photo FROM contact_profiles WHERE id = ?",
            r => ((string? Designation, string? Profession, string? Company, string? About, string? Phone, string? Photo)?)
                (Str(r, 0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5)),
            id.Raw).FirstOrDefault();

    public Dictionary<string, string> ContactPhotos() => Query(
            "SELECT id, photo FROM contact_profiles WHERE photo IS NOT NULL",
            r => (r.GetString(0), r.GetString(1)))
        .ToDictionary(p => p.Item1, p => p.Item2);

    /// <summary>Puts an event bubble into a conversation; a repeated id is ignored.</summary>
    public void InsertEvent(string conversation, string id, string text, long timestamp) =>
        Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind) VALUES (?, ?, 0, ?, ?, 3, 'event')",
            id, conversation, text, timestamp);

    /// <summary>Creates the conversation row if it is missing.</summary>
    public void EnsureConversation(SoltetorId peer, string name, byte[] publicKey) =>
        Exec("INSERT OR IGNORE INTO conversations (peer_id, name, public_key) VALUES (?, ?, ?)", peer.Raw, name, publicKey);

    // --- group chats: rows live under a peer_id with a 'g:' prefix so every conversation query keeps working ---

    public static string GroupConversation(string g) => "g:" + g;
    public static string? GroupIdOf(string conversation) =>
        conversation.StartsWith("g:", StringComparison.Ordinal) ? conversation[2..] : null;

    /// <summary>How far this device's changes have been received from <paramref name="device"/>; 0 until the first merge.</summary>
    public long SyncReceived(string device) => Scalar<long?>("SELECT upto FROM sync_received WHERE device = ?", device) ?? 0;

    public void SetSyncReceived(long upto, string device) => Exec(
        "INSERT INTO sync_received (device, upto) VALUES (?, ?) ON CONFLICT (device) DO UPDATE SET upto = excluded.upto",
        device, upto);

    private long Counter() => Scalar<long?>("SELECT value FROM sync_counter") ?? 0;

    /// <summary>How far along a message state is, for outgoing and incoming messages.</summary>
    private static int StateRank(int state, bool outgoing) => outgoing
        ? state switch { 0 => 0, 2 => 1, 3 => 2, _ => 0 }
        : state switch { 2 => 0, 1 => 1, 3 => 2, _ => 0 };

    /// <summary>Every group message carrying this file that someone else sent us, with its group and author.</summary>
    public List<(string G, string MessageId, string Author)> IncomingGroupFileOffers(string sha256) => Query(
        "SELECT substr(peer_id, 3), id, author FROM messages WHERE peer_id LIKE 'g:%' AND outgoing = 0 AND kind = 'file' AND file_sha = ? AND author IS NOT NULL",
        r => (r.GetString(0), r.GetString(1), r.GetString(2)), sha256);

    public List<IncomingGroupFile> IncomingGroupFiles() => Query(
        """
        SELECT DISTINCT substr(peer_id, 3), file_sha, file_size, author FROM messages
        WHERE peer_id LIKE 'g:%' AND outgoing = 0 AND kind = 'file' AND file_sha IS NOT NULL AND author IS NOT NULL
        """,
        r => new IncomingGroupFile(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? 0 : r.GetInt64(2), r.GetString(3)));

    public List<string> GroupChainJsons() => Query("SELECT chain FROM groups", r => r.GetString(0));

    public string? GroupChainJson(string g) => Query("SELECT chain FROM groups WHERE g = ?", r => r.GetString(0), g).FirstOrDefault();

    /// <summary>Saves the chain, the photo mirror and the conversation row's name in one commit. A missing photo
    /// clears the mirror. The conversation row is created if needed, so the list row exists before anyone has spoken.</summary>
    public void SaveGroupChainJson(string g, string chainJson, string latestName, GroupPhotoRow? photo = null) =>
        InTransaction(() =>
        {
            // All photo columns are rewritten together, so a null photo clears the old mirror.
            Exec("INSERT INTO groups (g, chain, photo_th, photo_sha, photo_size) VALUES (?, ?, ?, ?, ?) ON CONFLICT (g) DO UPDATE SET chain = excluded.chain, photo_th = excluded.photo_th, photo_sha = excluded.photo_sha, photo_size = excluded.photo_size",
                g, chainJson, photo?.Th, photo?.Sha256, photo?.Size);
            // The conversation row's name follows the chain's latest name.
            var cid = GroupConversation(g);
            // Group conversation rows get an empty public key. The column is NOT NULL, and groups
            // have no single peer key.
            Exec("INSERT OR IGNORE INTO conversations (peer_id, name, public_key) VALUES (?, ?, ?)",
                cid, latestName, Array.Empty<byte>());
            // The name is only written when it differs, so an unchanged name does not fire the
            // update trigger and bump the sync counter.
            Exec("UPDATE conversations SET name = ? WHERE peer_id = ? AND name != ?", latestName, cid, latestName);
        });

    /// <summary>The group photo as stored, if all of it is there.</summary>
    public GroupPhotoRow? GroupPhoto(string g) => Query(
            "SELECT photo_th, photo_sha, photo_size FROM groups WHERE g = ? AND photo_th IS NOT NULL AND photo_sha IS NOT NULL AND photo_size IS NOT NULL",
            r => new GroupPhotoRow((byte[])r.GetValue(0), r.GetString(1), r.GetInt64(2)), g)
        .FirstOrDefault();

    /// <summary>Every group photo still referenced.</summary>
    public List<(string G, string Sha256, long Size)> GroupPhotos() => Query(
        "SELECT g, photo_sha, photo_size FROM groups WHERE photo_sha IS NOT NULL AND photo_size IS NOT NULL",
        r => (r.GetString(0), r.GetString(1), r.GetInt64(2)));

    /// <summary>The size the first of these groups that has this photo recorded for it.</summary>
    public long? GroupPhotoSize(string sha256, IEnumerable<string> groups)
    {
        foreach (var g in groups)
        {
            var size = Query("SELECT photo_size FROM groups WHERE g = ? AND photo_sha = ?", r => (long?)r.GetInt64(0), g, sha256).FirstOrDefault();
            if (size is not null) return size;
        }
        return null;
    }

    /// <summary>A group appears when its first message arrives, so the conversation row may already exist.</summary>
    public void InsertGroupEvent(string g, string id, string text, long timestamp) =>
        InsertEvent(GroupConversation(g), id, text, timestamp);

    /// <summary>
    /// The outgoing group message and one outbox item per intended recipient, in a single commit. Anything intended that
    /// the chain excludes is the caller's to filter first.
    /// </summary>
    public void InsertOutgoingGroupMessage(
        string id, string g, string text, long timestamp, FileAttachment? file, IReadOnlyList<SoltetorId> recipients, Quote? reply = null, bool forwarded = false,
        LinkPreview? preview = null, MessageAttachment? attachment = null) => InTransaction(() =>
    {
        // With no recipients there is nobody to wait for, so the bubble starts delivered.
        var state = recipients.Count == 0 ? MessageState.Delivered : MessageState.Pending;
        if (file is null)
            Exec("INSERT INTO messages (id, peer_id, outgoing, text, ts, state, reply_id, reply_author, reply_text, forwarded, link_preview, attach) "
                + "VALUES (?, ?, 1, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                id, GroupConversation(g), text, timestamp, state, reply?.Id, reply?.Author, reply?.Text, forwarded, preview?.ToJson(), attachment?.ToJson());
        else
            Exec("INSERT INTO messages (id, peer_id, outgoing, text, ts, state, kind, file_sha, file_size, file_mime, forwarded, file_dur, file_wave) "
                + "VALUES (?, ?, 1, ?, ?, ?, 'file', ?, ?, ?, ?, ?, ?)",
                id, GroupConversation(g), text, timestamp, state, file.Sha256, file.Size, file.Mime, forwarded, file.Voice?.Duration, file.Voice?.Wave);
        if (file is not null) SetMedia(id, GroupConversation(g), true, file.Mime, file.Media);

        foreach (var member in recipients)
        {
            // Each member gets one outbox item and one receipt at 0. The bubble state is later
            // computed from these receipts.
            Exec("INSERT OR IGNORE INTO group_outbox (g, id, member, what) VALUES (?, ?, ?, 'msg')", g, id, member.Raw);
            Exec("INSERT OR IGNORE INTO group_receipts (g, id, member, state) VALUES (?, ?, ?, 0)", g, id, member.Raw);
        }
    });

    public List<GroupOutboxItem> GroupOutbox(SoltetorId member) => Query(
        // Oldest message first.
        "SELECT o.g, o.id, o.what FROM group_outbox o LEFT JOIN messages m "
            + "ON m.peer_id = 'g:' || o.g AND m.id = o.id AND m.outgoing = 1 WHERE o.member = ? ORDER BY m.ts, m.rowid",
        r => new GroupOutboxItem(r.GetString(0), r.GetString(1), r.GetString(2) == "delete"), member.Raw);

    public StoredMessage? OutgoingGroupMessage(string g, string id) =>
        QueryMessages("peer_id = ? AND id = ? AND outgoing = 1", GroupConversation(g), id).FirstOrDefault();

    /// <summary>
    /// One peer's copy is confirmed (state only ever increases), then the bubble is recomputed from all copies.
    /// </summary>
    public void GroupMessageAcknowledged(string g, string id, SoltetorId member, MessageState state) => InTransaction(() =>
    {
        // "state >= 0 AND state < ?" promotes only. A receipt already at or past the new state, or
        // negative, stays as it is.
        Exec("UPDATE group_receipts SET state = ? WHERE g = ? AND id = ? AND member = ? AND state >= 0 AND state < ?",
            state, g, id, member.Raw, state);
        // Any acknowledgement ends the chase for this member's copy, even when the receipt state
        // did not move.
        Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND member = ? AND what = 'msg'", g, id, member.Raw);
        FollowMembers(g, id);
    });

    /// <summary>One peer's copy has been sent: its receipt is promoted, then the bubble is recomputed.</summary>
    public void GroupMemberSent(string g, string id, SoltetorId member) => InTransaction(() =>
    {
        // A sent copy is recorded as ReadUnacknowledged in the receipt table, the rank the bubble
        // logic reads as "sent".
        Exec("UPDATE group_receipts SET state = ? WHERE g = ? AND id = ? AND member = ? AND state >= 0 AND state < ?",
            MessageState.ReadUnacknowledged, g, id, member.Raw, MessageState.ReadUnacknowledged);
        FollowMembers(g, id);
    });

    /// <summary>
    /// Stops chasing a member who left: every queued copy bound for them is dropped, every receipt of theirs still
    /// at 0 or 1 becomes given up, and the bubbles are recomputed. Returns the (g, id) of every receipt that changed.
    /// </summary>
    public List<(string G, string Id)> DropGroupCopies(SoltetorId member)
    {
        var dropped = new List<(string G, string Id)>();
        InTransaction(() =>
        {
            // The list is read before the update, since afterwards these receipts are no longer at
            // 0 or 1.
            dropped = Query(
                "SELECT g, id FROM group_receipts WHERE member = ? AND state IN (0, 1)",
                r => (r.GetString(0), r.GetString(1)), member.Raw);
            foreach (var (g, id) in dropped)
            {
                Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND member = ? AND what = 'msg'", g, id, member.Raw);
                Exec(
                    "UPDATE group_receipts SET state = ? WHERE g = ? AND id = ? AND member = ? AND state IN (0, 1)",
                    MessageState.GivenUp, g, id, member.Raw);
                FollowMembers(g, id);
            }
        });
        return dropped;
    }

    /// <summary>
    /// Gives up on every pending copy for peers who left, and recomputes those bubbles together with every outgoing
    /// group bubble still at 0. Returns how many bubbles changed.
    /// </summary>
    public int HealGroupReceipts(IEnumerable<string> leftPeers)
    {
        var changed = 0;
        InTransaction(() =>
        {
            var touched = new HashSet<(string G, string Id)>();
            foreach (var peer in leftPeers)
            {
                foreach (var (g, id) in Query(
                    "SELECT g, id FROM group_receipts WHERE member = ? AND state IN (0, 1)",
                    r => (r.GetString(0), r.GetString(1)), peer))
                {
                    touched.Add((g, id));
                    Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND member = ? AND what = 'msg'", g, id, peer);
                }
                // Receipts at 0 or 1 are given up, so FollowMembers can let the bubble settle
                // without this member.
                Exec(
                    "UPDATE group_receipts SET state = ? WHERE member = ? AND state IN (0, 1)",
                    MessageState.GivenUp, peer);
            }
            // Outgoing group bubbles still at 0 are recomputed too, in case their receipts settled earlier.
            touched.UnionWith(Query(
                "SELECT DISTINCT r.g, r.id FROM group_receipts r JOIN messages m "
                + "ON m.peer_id = 'g:' || r.g AND m.id = r.id AND m.outgoing = 1 AND m.state = 0",
                r => (r.GetString(0), r.GetString(1))));
            foreach (var (g, id) in touched)
            {
                // The state is read before and after so only bubbles that really moved are
                // counted.
                var before = OutgoingState(g, id);
                FollowMembers(g, id);
                if (OutgoingState(g, id) != before) changed++;
            }
        });
        return changed;
    }

    private MessageState? OutgoingState(string g, string id) => Query(
        "SELECT state FROM messages WHERE peer_id = ? AND id = ? AND outgoing = 1",
        r => (MessageState?)(MessageState)r.GetInt64(0), GroupConversation(g), id).FirstOrDefault();

    private void FollowMembers(string g, string id)
    {
        // The bubble follows all receipts together; it only ever moves up.
        var all = Query(
            "SELECT state FROM group_receipts WHERE g = ? AND id = ?",
            r => (MessageState)r.GetInt64(0), g, id);
        var state = GroupTicks.BubbleState(all);
        // "state < ?" keeps the bubble from dropping even if the computed state is lower than
        // before.
        Exec(
            "UPDATE messages SET state = ? WHERE peer_id = ? AND id = ? AND outgoing = 1 AND kind IN ('text', 'file') AND state < ?",
            state, GroupConversation(g), id, state);
    }

    public List<(string MemberRaw, MessageState State)> GroupReceipts(string g, string id) => Query(
        "SELECT member, state FROM group_receipts WHERE g = ? AND id = ?",
        r => (r.GetString(0), (MessageState)r.GetInt64(1)), g, id);

    /// <summary>The members given up on, keyed by message id.</summary>
    public Dictionary<string, List<string>> GivenUpReceipts(string g)
    {
        var map = new Dictionary<string, List<string>>();
        foreach (var (id, member) in Query(
            "SELECT id, member FROM group_receipts WHERE g = ? AND state = ?", r => (r.GetString(0), r.GetString(1)), g, MessageState.GivenUp))
        {
            if (!map.TryGetValue(id, out var members)) map[id] = members = [];
            members.Add(member);
        }
        return map;
    }

    /// <summary>Every peer the receipt set was computed against.</summary>
    public List<SoltetorId> GroupMessageRecipients(string g, string id) => Query(
        "SELECT member FROM group_receipts WHERE g = ? AND id = ?", r => r.GetString(0), g, id)
        .Select(SoltetorId.Parse).Where(x => x is not null).Select(x => x!.Value).ToList();

    /// <summary>Returns the file sha256 if the message had one.</summary>
    public string? GroupDeleteForEveryone(string g, string id, IReadOnlyList<SoltetorId> recipients)
    {
        var cid = GroupConversation(g);
        var file = FileOf(id, cid, true);
        InTransaction(() =>
        {
            Exec("UPDATE messages SET kind = 'deleted', text = '', file_sha = NULL, file_size = NULL, file_mime = NULL, file_dur = NULL, file_wave = NULL, file_caption = NULL, file_w = NULL, file_h = NULL, file_thumb = NULL, file_album = NULL, link_preview = NULL, attach = NULL, state = 3, starred = 0 WHERE peer_id = ? AND id = ? AND outgoing = 1", cid, id);
            Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND what = 'msg'", g, id);
            // Queued copies of the message are replaced by queued delete notices. Members never
            // sent the copy still get a delete, which is harmless.
            foreach (var member in recipients) Exec("INSERT OR IGNORE INTO group_outbox (g, id, member, what) VALUES (?, ?, ?, 'delete')", g, id, member.Raw);
        });
        return file;
    }

    public void GroupDeleteAcknowledged(string g, string id, SoltetorId member) =>
        Exec("DELETE FROM group_outbox WHERE g = ? AND id = ? AND member = ? AND what = 'delete'", g, id, member.Raw);

    /// <summary>The size the first of these groups that holds this file recorded for it.</summary>
    public long? GroupFileSize(string sha256, IEnumerable<string> groups)
    {
        foreach (var g in groups)
            if (Query("SELECT file_size FROM messages WHERE peer_id = ? AND kind = 'file' AND file_sha = ? LIMIT 1", r => (long?)r.GetInt64(0), GroupConversation(g), sha256).FirstOrDefault() is { } size)
                return size;
        return null;
    }

    /// <summary>INSERT OR IGNORE rather than insert-first: a resend repeats the row.</summary>
    public bool InsertIncomingGroupMessage(string g, string id, SoltetorId author, string text, long timestamp, Quote? reply = null,
        bool forwarded = false, LinkPreview? preview = null, MessageAttachment? attachment = null)
    {
        // This must run before the insert. Otherwise a marker from another member's delete would
        // block the insert under INSERT OR IGNORE.
        DropForeignMarker(g, id, author);
        return Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind, author, reply_id, reply_author, reply_text, forwarded, link_preview, attach) VALUES (?, ?, 0, ?, ?, 2, 'text', ?, ?, ?, ?, ?, ?, ?)",
            id, GroupConversation(g), text, timestamp, author.Raw, reply?.Id, reply?.Author, reply?.Text, forwarded, preview?.ToJson(), attachment?.ToJson()) > 0;
    }

    public bool InsertIncomingGroupFile(string id, long ts, string name, long size, string mime, string sha256, string g, SoltetorId author,
        bool forwarded = false, VoiceNote? voice = null, MediaInfo? media = null)
    {
        DropForeignMarker(g, id, author);
        var inserted = Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind, file_sha, file_size, file_mime, author, forwarded, file_dur, file_wave) "
            + "VALUES (?, ?, 0, ?, ?, 2, 'file', ?, ?, ?, ?, ?, ?, ?)",
            id, GroupConversation(g), Rules.SanitizedName(name), ts, sha256, size, mime, author.Raw, forwarded, voice?.Duration, voice?.Wave) > 0;
        if (inserted) SetMedia(id, GroupConversation(g), false, mime, media);
        return inserted;
    }

    public bool IsGroupMessageRemoved(string g, string id, SoltetorId author) =>
        Exists("SELECT 1 FROM messages WHERE peer_id = ? AND id = ? AND outgoing = 0 AND kind IN ('deleted', 'hidden') AND author = ?",
            GroupConversation(g), id, author.Raw);

    /// <summary>Drops a hidden marker under this id that was not left by <paramref name="author"/>, so it cannot
    /// suppress the author's own message.</summary>
    private void DropForeignMarker(string g, string id, SoltetorId author) =>
        Exec("DELETE FROM messages WHERE peer_id = ? AND id = ? AND outgoing = 0 AND kind = 'hidden' AND (author IS NULL OR author != ?)",
            GroupConversation(g), id, author.Raw);

    /// <summary>Applies a delete only from the message's own author. Returns the file (so the caller can check for others), if it had one.</summary>
    public string? ApplyGroupDelete(string g, string id, SoltetorId author)
    {
        var cid = GroupConversation(g);
        var rows = Query("SELECT author, file_sha FROM messages WHERE peer_id = ? AND id = ? AND outgoing = 0", r => (Str(r, 0), Str(r, 1)), cid, id);
        // A stored message with a different author rejects the delete. If nothing is stored yet,
        // the marker below records this author as the deleter.
        if (rows.Count > 0 && rows[0].Item1 != author.Raw) return null; // their uuid, someone else's claim about it

        Exec("UPDATE messages SET kind = 'deleted', text = '', file_sha = NULL, file_size = NULL, file_mime = NULL, file_dur = NULL, file_wave = NULL, file_caption = NULL, file_w = NULL, file_h = NULL, file_thumb = NULL, file_album = NULL, link_preview = NULL, attach = NULL, state = 3, starred = 0 WHERE peer_id = ? AND id = ? AND outgoing = 0 AND kind != 'hidden'", cid, id);
        // The marker keeps the deleter as author. DropForeignMarker then lets a different author's
        // message replace it, while the deleter's own late copy stays blocked.
        Exec("INSERT OR IGNORE INTO messages (id, peer_id, outgoing, text, ts, state, kind, author) VALUES (?, ?, 0, '', 0, 3, 'hidden', ?)",
            id, cid, author.Raw); // the delete can arrive ahead of the message it removes
        return rows.Count > 0 ? rows[0].Item2 : null;
    }

    /// <summary>This author's group messages we have read, without an acknowledgement yet.</summary>
    public List<(string G, string Id)> UnacknowledgedGroupReads(SoltetorId author) => Query(
        "SELECT peer_id, id FROM messages WHERE author = ? AND outgoing = 0 AND state = 1 AND peer_id LIKE 'g:%'",
        r => (r.GetString(0)[2..], r.GetString(1)), author.Raw);

    /// <summary>Union of 1:1 and group-chat senders whose messages we read without an acknowledgement yet.</summary>
    public HashSet<string> PeersWithUnacknowledgedReads() => Query(
            "SELECT peer_id FROM messages WHERE outgoing = 0 AND state = 1 AND peer_id NOT LIKE 'g:%' "
            + "UNION SELECT author FROM messages WHERE outgoing = 0 AND state = 1 AND peer_id LIKE 'g:%' AND author IS NOT NULL",
            r => r.GetString(0))
        .ToHashSet();

    public void MarkGroupReadAcknowledged(string g, string id) =>
        Exec("UPDATE messages SET state = 3 WHERE peer_id = ? AND id = ? AND outgoing = 0", GroupConversation(g), id);

    public List<(string G, string Id)> IncomingGroupFileMessages(string sha256, SoltetorId author) => Query(
        "SELECT peer_id, id FROM messages WHERE author = ? AND outgoing = 0 AND file_sha = ? AND peer_id LIKE 'g:%'",
        r => (r.GetString(0)[2..], r.GetString(1)), author.Raw, sha256);

    // --- shared files ---

    /// <summary>One row per folder operation, keyed by its id; a repeat is ignored. Returns whether it was new.</summary>
    public bool SaveFolderOpJson(string g, string id, string op, string? sha, string? reference, long ts, string json) =>
        Exec("INSERT OR IGNORE INTO folder_ops (g, id, op, sha, ref, ts, json) VALUES (?, ?, ?, ?, ?, ?, ?)", g, id, op, sha, reference, ts, json) > 0;

    /// <summary>Oldest first — what the folder rebuilds from.</summary>
    public List<string> FolderOpJsons(string g) => Query("SELECT json FROM folder_ops WHERE g = ? ORDER BY ts, id", r => r.GetString(0), g);

    /// <summary>Ids of every op kept for this group.</summary>
    public List<string> FolderOpIds(string g) => Query("SELECT id FROM folder_ops WHERE g = ?", r => r.GetString(0), g);

    // --- group folder: the files themselves, on this device ---

    public void MarkFolderFileHere(string g, string sha256) => Exec("INSERT OR IGNORE INTO folder_here (g, sha) VALUES (?, ?)", g, sha256);
    public bool IsFolderFileHere(string g, string sha256) => Exists("SELECT 1 FROM folder_here WHERE g = ? AND sha = ?", g, sha256);

    /// <summary>The add of this file that no later op refers to, if there is one.</summary>
    public string? CurrentFolderAddJson(string g, string sha256) => Query(
        """
        SELECT json FROM folder_ops f WHERE f.g = ? AND f.sha = ? AND f.op = 'add'
        AND NOT EXISTS (SELECT 1 FROM folder_ops r WHERE r.g = f.g AND r.ref = f.id) LIMIT 1
        """, r => r.GetString(0), g, sha256).FirstOrDefault();

    /// <summary>Whether any group's folder still holds this file.</summary>
    private bool IsInAnyFolder(string sha256) => Exists(
        "SELECT 1 FROM folder_ops f WHERE f.sha = ? AND f.op = 'add' AND NOT EXISTS (SELECT 1 FROM folder_ops r WHERE r.g = f.g AND r.ref = f.id) LIMIT 1", sha256);

    public sealed record GroupOutboxItem(string G, string Id, bool IsDelete);
    public sealed record IncomingGroupFile(string G, string Sha256, long Size, string Author);

    private static readonly Dictionary<string, int> KindRank = new()
    {
        ["text"] = 0, ["file"] = 0, ["event"] = 0, ["deleted"] = 1, ["hidden"] = 2
    };

    /// <summary>A group photo as stored: the inline thumbnail and the whole file's sha and size.</summary>
    public sealed record GroupPhotoRow(byte[] Th, string Sha256, long Size);

}
