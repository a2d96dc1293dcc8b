/*
 * Keeps a whole mail archive in one SQLite database, optionally SQLCipher-encrypted with a key
 * that KeyVault unlocks from a keyring file. The static factories first finish any interrupted
 * re-encryption, then unlock the key and construct the archive; the constructor opens the
 * connection, migrates the schema and caches the folder table. Storing a message indexes it, then
 * splits and compresses it via MessageStorage outside the lock. The message row, deduplicated
 * parts, compressed skeleton and full-text row are then written in one transaction under _sync.
 * Reading rebuilds the original from the skeleton and parts looked up by hash, while the cached
 * folder map and the current zstd dictionary are shared state that ReEncrypt reloads after
 * swapping files.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MailVault.Core.Localization;
using MimeKit;
using Microsoft.Data.Sqlite;

namespace MailVault.Core;

/// <summary>
/// The complete archive: exactly ONE SQLite file with the entire folder structure (folders with
/// unlimited nesting), the header data of the e-mails and the compressed original
/// messages - plus the full-text index.
///
/// Encryption: optionally the file is SQLCipher-encrypted; the database key is kept
/// protected in the keyring (<see cref="KeyFileName"/>, see <see cref="KeyVault"/>).
///
/// Thread safety: all methods synchronize internally (lock).
/// </summary>
public sealed class MailArchive : IDisposable
{
    /// <summary>
    /// Every sibling path the class handles is derived from these two names: the ".new" and ".bak"
    /// database copies, "-wal" and "-shm", and the ".pending" keyring used during re-encryption.
    /// </summary>
    public const string DbFileName = "archive.db";
    public const string KeyFileName = "archive.keys.json";

    /// <summary>
    /// Schema version (table meta, key schema_version). This program version does not open an
    /// archive with a higher version.
    /// </summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the script runs on each open and again on the empty
    /// target file in ReEncrypt. message_parts has no foreign keys, so the second trigger releases
    /// a deleted message's parts itself. Example: a part shared by two messages has refs = 2;
    /// deleting one message leaves refs = 1 and keeps the row, and deleting the other drops it to 0
    /// and removes the row.
    /// </summary>
    private const string SchemaSql = @"CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS folders(
    id INTEGER PRIMARY KEY,
    parent_id INTEGER REFERENCES folders(id) ON DELETE CASCADE,
    name TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_folders_parent ON folders(parent_id);
CREATE TABLE IF NOT EXISTS messages(
    id INTEGER PRIMARY KEY,
    folder_id INTEGER NOT NULL REFERENCES folders(id) ON DELETE CASCADE,
    message_id TEXT,
    header_hash TEXT NOT NULL,
    date_utc INTEGER NOT NULL,
    arc_date_utc INTEGER NOT NULL,
    size INTEGER NOT NULL,
    priority INTEGER NOT NULL DEFAULT 3,
    has_attachments INTEGER NOT NULL DEFAULT 0,
    from_addr TEXT NOT NULL DEFAULT '',
    to_addr TEXT NOT NULL DEFAULT '',
    cc_addr TEXT NOT NULL DEFAULT '',
    subject TEXT NOT NULL DEFAULT '');
CREATE UNIQUE INDEX IF NOT EXISTS ux_messages_hash ON messages(header_hash);
CREATE INDEX IF NOT EXISTS ix_messages_folder_date ON messages(folder_id, date_utc);
CREATE INDEX IF NOT EXISTS ix_messages_date ON messages(date_utc);
CREATE TABLE IF NOT EXISTS blobs(
    message_id INTEGER PRIMARY KEY REFERENCES messages(id) ON DELETE CASCADE,
    data BLOB NOT NULL,
    format INTEGER NOT NULL DEFAULT 1,
    dict INTEGER NOT NULL DEFAULT 0);
-- zstd dictionary trained per archive for the message skeletons
CREATE TABLE IF NOT EXISTS dicts(
    id INTEGER PRIMARY KEY,
    trained_on INTEGER NOT NULL,
    created_utc TEXT NOT NULL,
    data BLOB NOT NULL);
-- Single-instance storage: each large MIME part (attachment, image) only once, refs = number of messages
CREATE TABLE IF NOT EXISTS parts(
    id INTEGER PRIMARY KEY,
    hash BLOB NOT NULL UNIQUE,
    refs INTEGER NOT NULL,
    compressed INTEGER NOT NULL,
    size INTEGER NOT NULL,
    data BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS message_parts(
    message_id INTEGER NOT NULL,
    part_id INTEGER NOT NULL,
    PRIMARY KEY (message_id, part_id)) WITHOUT ROWID;
CREATE TRIGGER IF NOT EXISTS trg_messages_delete AFTER DELETE ON messages BEGIN
    DELETE FROM fts WHERE rowid = old.id;
END;
CREATE TRIGGER IF NOT EXISTS trg_messages_delete_parts AFTER DELETE ON messages BEGIN
    UPDATE parts SET refs = refs - 1 WHERE id IN (SELECT part_id FROM message_parts WHERE message_id = old.id);
    DELETE FROM parts WHERE refs <= 0 AND id IN (SELECT part_id FROM message_parts WHERE message_id = old.id);
    DELETE FROM message_parts WHERE message_id = old.id;
END;";

    /// <summary>
    /// Contentless (content = '') means the index keeps no copy of the text, and rowid is set to
    /// messages.id. contentless_delete = 1 is what lets the messages delete trigger remove a row by
    /// rowid; EnsureSchema drops an fts table created without it.
    /// </summary>
    private const string FtsSql = @"CREATE VIRTUAL TABLE IF NOT EXISTS fts USING fts5(
    subject, fromto, body, att_names, att_content,
    content = '', contentless_delete = 1,
    tokenize = 'unicode61 remove_diacritics 2');";

    /// <summary>A dictionary is trained once there are this many messages.</summary>
    internal static int DictionaryTrainThreshold = 200;

    public string DataDirectory { get; }

    /// <summary>
    /// The single connection every query goes through, always under _sync; ReEncrypt disposes it
    /// and assigns a new one opened on the swapped file.
    /// </summary>
    private SqliteConnection _cn;
    /// <summary>
    /// The SQLCipher key of the open database, or null for a plain file; IsProtected is derived
    /// from it and ReEncrypt replaces it.
    /// </summary>
    private string? _dbKey;
    private readonly object _sync = new();
    /// <summary>
    /// In-memory copy of the folders table (id to parent and name). Path building, descendant
    /// lookup and name checks read only this map, so every write to the folders table also updates
    /// it. LoadFolders replaces it wholesale at open and after ReEncrypt.
    /// </summary>
    private Dictionary<long, (long? Parent, string Name)> _folders = new();
    /// <summary>
    /// Dictionaries already loaded for decompression, keyed by dicts.id; cleared whenever the
    /// current dictionary is reloaded or unused dictionaries are deleted.
    /// </summary>
    private readonly Dictionary<int, byte[]> _dictCache = new();
    /// <summary>
    /// The dictionary with the highest id, which compresses all new skeletons; null until one has
    /// been trained.
    /// </summary>
    private (int Id, byte[] Data)? _dict;
    private string DbPath => Path.Combine(DataDirectory, DbFileName);
    private string KeyPath => Path.Combine(DataDirectory, KeyFileName);

    /// <summary>Whether the archive is password-protected.</summary>
    public bool IsProtected => _dbKey != null;

    /// <summary>
    /// Initialises the SQLitePCL native provider once per process, before the first connection is
    /// created.
    /// </summary>
    static MailArchive()
    {
        SQLitePCL.Batteries_V2.Init();
    }

    /// <summary>
    /// Opening with a wrong key already throws inside OpenConnection. A failing migration or folder
    /// load disposes the connection here, so the file is not left open, and then rethrows the
    /// original exception.
    /// </summary>
    private MailArchive(string dir, string? dbKey)
    {
        DataDirectory = dir;
        _dbKey = dbKey;
        _cn = OpenConnection(DbPath, dbKey);
        try
        {
            EnsureSchema();
            LoadFolders();
        }
        catch
        {
            _cn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Whether the directory contains a keyring (or its backup). First completes an
    /// interrupted re-encryption.
    /// </summary>
    public static bool IsProtectedArchive(string dir)
    {
        // Recovery runs first so the keyring check below sees the state after a completed or
        // undone re-encryption, not the intermediate files.
        RecoverInterruptedOperation(dir);
        var keyPath = Path.Combine(dir, KeyFileName);
        // A keyring backup counts as well, so an archive that has lost only the primary keyring
        // file is still treated as protected.
        return File.Exists(keyPath) || File.Exists(keyPath + KeyVault.BackupSuffix);
    }

    /// <summary>Whether the database is encrypted but the keyring is missing.</summary>
    public static bool IsKeyFileMissing(string dir)
    {
        // A protected archive never counts as missing its keyring. Otherwise a database of at
        // least 16 bytes whose header is not the plain SQLite header is taken as encrypted without
        // a keyring; a smaller or absent file is not.
        if (IsProtectedArchive(dir)) return false;
        var dbPath = Path.Combine(dir, DbFileName);
        return File.Exists(dbPath) && new FileInfo(dbPath).Length >= 16 && !LooksPlain(dbPath);
    }

    /// <summary>Whether the file starts with the header of an unencrypted SQLite database.</summary>
    private static bool LooksPlain(string path)
    {
        // Reads the first 16 bytes and compares them with the fixed SQLite header. A short read
        // returns false, so a file under 16 bytes does not count as plain.
        var header = new byte[16];
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return fs.Read(header) == 16 && header.AsSpan().SequenceEqual("SQLite format 3\0"u8);
    }

    /// <summary>
    /// Cleans up after an abort during re-encryption: restores the database file,
    /// adopts a pending keyring and removes intermediate files.
    /// </summary>
    internal static void RecoverInterruptedOperation(string dir)
    {
        // ReEncrypt renames the database to ".bak" and then ".new" to the database name. If an
        // abort hits between the two renames, the database name is free: ".new" is preferred
        // because it is renamed only after the copy has committed, and ".bak" restores the old
        // file otherwise.
        var dbPath = Path.Combine(dir, DbFileName);
        if (!File.Exists(dbPath))
        {
            if (File.Exists(dbPath + ".new"))
                File.Move(dbPath + ".new", dbPath);
            else if (File.Exists(dbPath + ".bak"))
                File.Move(dbPath + ".bak", dbPath);
        }
        // A directory without any database has nothing to recover.
        if (!File.Exists(dbPath)) return;

        var keyPath = Path.Combine(dir, KeyFileName);
        var pending = keyPath + ".pending";
        // A ".pending" keyring exists only while EnableProtection runs. If the database is already
        // encrypted and no keyring was saved, the pending file holds its key and is adopted; in
        // every case the pending file is then deleted.
        if (File.Exists(pending))
        {
            if (!File.Exists(keyPath) && !LooksPlain(dbPath))
                KeyVault.Save(KeyVault.Load(pending), keyPath);
            KeyVault.Delete(pending);
        }
        // A ".new" that still exists next to a database is an unfinished copy and is simply
        // discarded.
        if (File.Exists(dbPath + ".new")) File.Delete(dbPath + ".new");
        // A remaining ".bak" means the swap happened. A plain database next to a keyring is a
        // DisableProtection that stopped before deleting the keyring, so the keyring goes. The old
        // copy is then zero-filled and deleted.
        if (File.Exists(dbPath + ".bak"))
        {
            if ((File.Exists(keyPath) || File.Exists(keyPath + KeyVault.BackupSuffix)) && LooksPlain(dbPath))
                KeyVault.Delete(keyPath);
            WipeAndDelete(dbPath + ".bak");
        }
    }

    /// <summary>Overwrites the file with zeros and deletes it; errors are ignored.</summary>
    private static void WipeAndDelete(string path)
    {
        try
        {
            // Writes zeros in 80 KiB blocks up to the original length, with the last block
            // shortened. Example: 100000 bytes are written as 81920 and then 18080. Flush(true)
            // pushes the zeros to disk before the delete; I/O and access errors leave the file in
            // place without an exception.
            var length = new FileInfo(path).Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                var zeros = new byte[81920];
                for (long written = 0; written < length; written += zeros.Length)
                    fs.Write(zeros, 0, (int)Math.Min(zeros.Length, length - written));
                fs.Flush(true);
            }
            File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static MailArchive Open(string dir, string? password = null)
    {
        // Creating the directory lets a new archive start in an empty location. An unprotected
        // directory opens without a key, unless its database looks encrypted without a keyring.
        Directory.CreateDirectory(dir);
        if (!IsProtectedArchive(dir))
        {
            if (IsKeyFileMissing(dir))
                throw new KeyFileMissingException(CoreText.T("Key_Missing"));
            return new MailArchive(dir, null);
        }
        if (password == null)
            throw new CryptographicException(CoreText.T("Archive_PasswordRequired"));
        // Only the primary keyring path is loaded here. The unlocked database key goes to the
        // constructor, where a key that does not fit the file makes OpenConnection's probe query
        // fail.
        var kf = KeyVault.Load(Path.Combine(dir, KeyFileName));
        return new MailArchive(dir, KeyVault.UnlockWithPassword(kf, password));
    }

    /// <summary>
    /// Opens the archive after a forgotten password using the recovery key and sets a
    /// new password in the keyring.
    /// </summary>
    public static MailArchive OpenWithRecoveryKey(string dir, string recoveryKey, string newPassword)
    {
        // The archive is opened before the keyring is rewritten, so a recovery key that yields a
        // key not fitting the database leaves the keyring untouched.
        var kfPath = Path.Combine(dir, KeyFileName);
        var kf = KeyVault.Load(kfPath);
        var dbKey = KeyVault.UnlockWithRecoveryKey(kf, recoveryKey);
        var archive = new MailArchive(dir, dbKey);
        KeyVault.SetPassword(kf, dbKey, newPassword);
        KeyVault.Save(kf, kfPath);
        return archive;
    }

    /// <summary>
    /// Restores a lost keyring: unlocks it with the recovery key, checks by opening that it
    /// belongs to this archive, sets a new password and saves it.
    /// </summary>
    public static MailArchive RestoreKeyFile(string dir, KeyVault.KeyFile kf, string recoveryKey, string newPassword)
    {
        // A SqliteException while opening with this key means the keyring belongs to another
        // database. It is reported as such, and the keyring is only saved after the open
        // succeeded.
        var dbKey = KeyVault.UnlockWithRecoveryKey(kf, recoveryKey);
        MailArchive archive;
        try
        {
            archive = new MailArchive(dir, dbKey);
        }
        catch (SqliteException ex)
        {
            throw new CryptographicException(CoreText.T("Key_OtherArchive"), ex);
        }
        KeyVault.SetPassword(kf, dbKey, newPassword);
        KeyVault.Save(kf, Path.Combine(dir, KeyFileName));
        return archive;
    }

    /// <summary>
    /// Opens another archive to take over its messages. It is unlocked via the key of an
    /// emergency sheet, the recovery key or the password.
    /// </summary>
    internal static MailArchive OpenCopyForImport(string dir, string? password, string? recoveryKey, KeyVault.KeyFile? sheetKeyFile)
    {
        // Order of precedence: an emergency-sheet keyring, which always needs the recovery key.
        // Then the directory's own keyring, unlocked by the recovery key if one is given,
        // otherwise by the password. Otherwise the archive opens plain, unless its keyring is
        // missing.
        string? dbKey = null;
        if (sheetKeyFile != null)
        {
            if (string.IsNullOrWhiteSpace(recoveryKey)) throw new CryptographicException(CoreText.T("Archive_PasswordRequired"));
            dbKey = KeyVault.UnlockWithRecoveryKey(sheetKeyFile, recoveryKey);
        }
        else if (IsProtectedArchive(dir))
        {
            var kf = KeyVault.Load(Path.Combine(dir, KeyFileName));
            dbKey = !string.IsNullOrWhiteSpace(recoveryKey)
                ? KeyVault.UnlockWithRecoveryKey(kf, recoveryKey)
                : (password is { Length: > 0 } ? KeyVault.UnlockWithPassword(kf, password)
                   : throw new CryptographicException(CoreText.T("Archive_PasswordRequired")));
        }
        else if (IsKeyFileMissing(dir))
        {
            throw new KeyFileMissingException(CoreText.T("Key_Missing"));
        }
        try
        {
            return new MailArchive(dir, dbKey);
        }
        catch (SqliteException ex) when (dbKey != null)
        {
            throw new CryptographicException(CoreText.T("Key_OtherArchive"), ex);
        }
    }

    /// <summary>
    /// Id, folder and header hash of all messages, sorted by folder and date.
    /// </summary>
    internal List<(long Id, long FolderId, string HeaderHash)> ListMessageHashes()
    {
        lock (_sync)
        {
            var list = new List<(long, long, string)>();
            using var cmd = _cn.CreateCommand();
            // id breaks ties between messages of the same folder and date, so the order is the
            // same on every call.
            cmd.CommandText = "SELECT id, folder_id, header_hash FROM messages ORDER BY folder_id, date_utc, id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetInt64(0), r.GetInt64(1), r.GetString(2)));
            return list;
        }
    }

    // --- Connection, Schema ---

    private static SqliteConnection OpenConnection(string path, string? key)
    {
        // A new file is created when none exists (ReadWriteCreate); ReEncrypt relies on this for
        // the ".new" target.
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false, // the file must really be closed when re-encrypting
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString());
        cn.Open();
        if (key != null)
        {
            // PRAGMA must come first; SQLCipher in format 4 mode.
            Exec(cn, $"PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key='{Quote(key)}';");
            // A wrong key is only noticed by this query.
            try { Exec(cn, "SELECT COUNT(*) FROM sqlite_master;"); }
            catch { cn.Dispose(); throw; }
        }
        Exec(cn, "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON; PRAGMA temp_store=MEMORY;");
        return cn;
    }

    /// <summary>
    /// Doubles single quotes for use inside a SQL string literal, e.g. ab'c becomes ab''c.
    /// </summary>
    private static string Quote(string s) => s.Replace("'", "''");

    /// <summary>
    /// Wraps a name in double quotes and doubles embedded ones, e.g. my"t becomes "my""t".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Builds a file: URI with forward slashes and percent-encodes %, ?, # and spaces so they are
    /// not read as URI syntax. Single quotes are doubled because the result is placed in a quoted
    /// SQL literal, and the query part makes SQLCipher use format 4 for the attached file. Example:
    /// C:\a b\x.db becomes file:C:/a%20b/x.db?cipher=sqlcipher&amp;legacy=4.
    /// </summary>
    private static string AttachUri(string path) =>
        "file:" + string.Concat(path.Replace('\\', '/').Select(c => c switch { '%' => "%25", '?' => "%3f", '#' => "%23", ' ' => "%20", '\'' => "''", _ => c.ToString() })) +
        "?cipher=sqlcipher&legacy=4";

    private void EnsureSchema()
    {
        lock (_sync)
        {
            // Set when an old fts table is dropped, so the index is refilled after the new table
            // exists.
            var ftsBefore = false;
            // null for a new database without a meta table or for an unreadable value; neither
            // case triggers a backup.
            var stored = StoredSchemaVersionUnlocked();
            if (stored > SchemaVersion)
                throw new InvalidOperationException(CoreText.F("Archive_NewerFormat", stored, SchemaVersion));
            if (stored is > 0 and < SchemaVersion)
            {
                BackupBeforeMigrationUnlocked(stored.Value);
            }
            using (var cmd = _cn.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE name = 'fts'";
                if (cmd.ExecuteScalar() is string ftsDef && !ftsDef.Contains("contentless_delete", StringComparison.OrdinalIgnoreCase))
                {
                    // Migration: recreate the FTS table of older versions without contentless_delete
                    Exec(_cn, "DROP TABLE fts;");
                    ftsBefore = true;
                }
                // The blobs column checks only run when the table exists; on a new database
                // SchemaSql creates it with both columns.
                cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('blobs') WHERE name = 'format'";
                var hasBlobs = TableExists("blobs");
                if (hasBlobs && Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) // Migration: blob format for older databases
                    Exec(_cn, "ALTER TABLE blobs ADD COLUMN format INTEGER NOT NULL DEFAULT 1;");
                cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('blobs') WHERE name = 'dict'";
                if (hasBlobs && Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) // Migration: dictionary id
                    Exec(_cn, "ALTER TABLE blobs ADD COLUMN dict INTEGER NOT NULL DEFAULT 0;");
            }
            // fts is created before SchemaSql, whose delete trigger writes into it.
            Exec(_cn, FtsSql);
            Exec(_cn, SchemaSql);
            // The version is written only after all migration steps. INSERT OR IGNORE keeps the
            // first creation time on later opens.
            Exec(_cn, $"INSERT OR REPLACE INTO meta(key, value) VALUES ('schema_version', '{SchemaVersion}');");
            Exec(_cn, $"INSERT OR IGNORE INTO meta(key, value) VALUES ('created_utc', '{DateTime.UtcNow:O}');");
            // RebuildIndex takes _sync again from this thread; Monitor locks are reentrant, so
            // this does not block.
            LoadDictionaryUnlocked();
            if (ftsBefore)
                RebuildIndex();
        }
    }

    public static int CurrentSchemaVersion => SchemaVersion;

    /// <summary>Schema version of the database, or <c>null</c> if none is known.</summary>
    private int? StoredSchemaVersionUnlocked()
    {
        // Returns null when there is no meta table, that is, for a database this class has not yet
        // set up.
        if (!TableExists("meta")) return null;
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'schema_version'";
        return int.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : null;
    }

    /// <summary>
    /// Backs up the database before the format migration ("archive.db.vor-update-format1.bak" next to the
    /// database); if a keyring lies next to it, it is backed up as well. WAL contents are first
    /// merged into the database.
    /// </summary>
    private void BackupBeforeMigrationUnlocked(int fromVersion)
    {
        // The backup name carries the old version, e.g. ".vor-update-format1.bak" for version 1.
        // An existing backup is kept as it is. The TRUNCATE checkpoint first moves WAL contents
        // into the main file, so the copied file is complete.
        var backup = DbPath + $".vor-update-format{fromVersion}.bak";
        if (File.Exists(backup)) return;
        Exec(_cn, "PRAGMA wal_checkpoint(TRUNCATE);");
        File.Copy(DbPath, backup);
        var keyring = Path.Combine(DataDirectory, KeyFileName);
        if (File.Exists(keyring))
            File.Copy(keyring, keyring + $".vor-update-format{fromVersion}.bak", true);
    }

    private bool TableExists(string name)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $n";
        cmd.Parameters.AddWithValue("$n", name);
        // ExecuteScalar yields null when no row matches, which reports a missing table.
        return cmd.ExecuteScalar() != null;
    }

    private void LoadFolders()
    {
        // A new map is built and then swapped in, replacing any entries from a previous
        // connection.
        var map = new Dictionary<long, (long?, string)>();
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT id, parent_id, name FROM folders";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt64(0)] = (r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2));
        _folders = map;
    }

    // --- Folders ---

    /// <summary>Creates the given folder path (existing folders are reused) and returns the id of the innermost folder.</summary>
    public long EnsureFolderPath(IReadOnlyList<string> path)
    {
        if (path.Count == 0) throw new ArgumentException(CoreText.T("Archive_EmptyPath"), nameof(path));
        lock (_sync)
        {
            long? parent = null;
            foreach (var raw in path)
            {
                // Blank names get a fixed placeholder name, other names are trimmed. Matching is
                // case-insensitive under the same parent, so "Inbox" and "INBOX" resolve to one
                // folder.
                var name = string.IsNullOrWhiteSpace(raw) ? "(ohne Namen)" : raw.Trim();
                var hit = _folders.FirstOrDefault(kv => kv.Value.Parent == parent &&
                    string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase));
                // With no match, FirstOrDefault returns a default pair whose Name is null, which
                // marks the miss.
                if (hit.Value.Name != null)
                {
                    parent = hit.Key;
                    continue;
                }
                using var cmd = _cn.CreateCommand();
                cmd.CommandText = "INSERT INTO folders(parent_id, name) VALUES ($p, $n) RETURNING id";
                cmd.Parameters.AddWithValue("$p", (object?)parent ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$n", name);
                // The map is updated at once, so the next segment finds the new folder as its
                // parent. Example ["A","B"] with A present as id 3: A reuses 3, and B is inserted
                // with parent_id 3.
                var id = (long)cmd.ExecuteScalar()!;
                _folders[id] = (parent, name);
                parent = id;
            }
            // The path has at least one segment, so parent is set by the time the loop ends.
            return parent!.Value;
        }
    }

    /// <summary>The folder path of an id, separated by "/", e.g. "Archive/Account/Inbox".</summary>
    public string GetFolderPath(long folderId)
    {
        lock (_sync) return FolderPathUnlocked(folderId);
    }

    /// <summary>
    /// Walks parent links upward and pushes each name, so the stack yields root first. The walk
    /// stops at a root, at an id not in the map, or after 256 steps; an unknown folderId gives an
    /// empty string.
    /// </summary>
    private string FolderPathUnlocked(long folderId)
    {
        var parts = new Stack<string>();
        long? current = folderId;
        var guard = 0;
        while (current != null && _folders.TryGetValue(current.Value, out var f) && guard++ < 256)
        {
            parts.Push(f.Name);
            current = f.Parent;
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Splitting an empty path yields one empty element, not an empty list.
    /// </summary>
    public IReadOnlyList<string> GetFolderPathParts(long folderId)
        => GetFolderPath(folderId).Split('/');

    /// <summary>Folder tree with message counts (TotalCount = including subfolders).</summary>
    public List<ArchiveFolder> GetFolderTree()
    {
        lock (_sync)
        {
            // Counts only messages directly in each folder; ComputeTotals adds the subfolders.
            var counts = new Dictionary<long, long>();
            using (var cmd = _cn.CreateCommand())
            {
                cmd.CommandText = "SELECT folder_id, COUNT(*) FROM messages GROUP BY folder_id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) counts[r.GetInt64(0)] = r.GetInt64(1);
            }

            var nodes = _folders.ToDictionary(kv => kv.Key, kv => new ArchiveFolder
            {
                Id = kv.Key,
                ParentId = kv.Value.Parent,
                Name = kv.Value.Name,
                MessageCount = counts.GetValueOrDefault(kv.Key),
            });
            var roots = new List<ArchiveFolder>();
            foreach (var f in nodes.Values)
            {
                // A folder whose parent is not in the map is listed as a root rather than dropped.
                if (f.ParentId is { } pid && nodes.TryGetValue(pid, out var parent))
                    parent.Children.Add(f);
                else
                    roots.Add(f);
            }
            foreach (var r in roots) ComputeTotals(r);
            roots.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return roots;
        }
    }

    /// <summary>
    /// Recursive: sorts the children by name, then sets TotalCount to the folder's own count plus
    /// each child's total. Example: 2 own messages and children with totals 3 and 0 give 5.
    /// </summary>
    internal static long ComputeTotals(ArchiveFolder f)
    {
        f.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        f.TotalCount = f.MessageCount + f.Children.Sum(ComputeTotals);
        return f.TotalCount;
    }

    public void RenameFolder(long folderId, string newName)
    {
        newName = newName.Trim();
        // '/' is refused because paths are joined with '/' and split on it again in
        // GetFolderPathParts.
        if (newName.Length == 0 || newName.Contains('/')) throw new ArgumentException(CoreText.T("Archive_InvalidFolderName"));
        lock (_sync)
        {
            // An unknown id throws KeyNotFoundException from the dictionary indexer before
            // anything is written.
            var parent = _folders[folderId].Parent;
            // The check skips the folder itself, so changing only the case of its own name is
            // allowed.
            if (_folders.Any(kv => kv.Key != folderId && kv.Value.Parent == parent && string.Equals(kv.Value.Name, newName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(CoreText.F("Archive_FolderExists", newName));
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "UPDATE folders SET name = $n WHERE id = $id";
            cmd.Parameters.AddWithValue("$n", newName);
            cmd.Parameters.AddWithValue("$id", folderId);
            cmd.ExecuteNonQuery();
            _folders[folderId] = (parent, newName);
        }
    }

    /// <summary>Deletes the folder including subfolders and all messages; returns the number of deleted messages.</summary>
    public int DeleteFolder(long folderId)
    {
        lock (_sync)
        {
            // The list starts with the folder itself and contains only numeric ids, which are then
            // joined into the IN lists below.
            var ids = DescendantsUnlocked(folderId);
            using var tx = _cn.BeginTransaction();
            using var cmd = _cn.CreateCommand();
            cmd.Transaction = tx;
            // Messages first: triggers clean up FTS and the part pool
            cmd.CommandText = $"DELETE FROM messages WHERE folder_id IN ({string.Join(",", ids)})";
            // The returned count covers messages only; folders are removed by the second
            // statement.
            var deleted = cmd.ExecuteNonQuery();
            cmd.CommandText = $"DELETE FROM folders WHERE id IN ({string.Join(",", ids)})";
            cmd.ExecuteNonQuery();
            tx.Commit();
            // The map changes only after the commit, so a failed transaction leaves it matching
            // the database.
            foreach (var id in ids) _folders.Remove(id);
            return deleted;
        }
    }

    /// <summary>
    /// Breadth-first: the list grows while it is walked, and each entry scans the whole map for its
    /// children. Example: 1 with children 2 and 3, and 2 with child 4, gives [1, 2, 3, 4].
    /// </summary>
    private List<long> DescendantsUnlocked(long folderId)
    {
        var result = new List<long> { folderId };
        for (var i = 0; i < result.Count; i++)
            result.AddRange(_folders.Where(kv => kv.Value.Parent == result[i]).Select(kv => kv.Key));
        return result;
    }

    // --- Messages ---

    /// <summary>Whether the header hash is already in the archive.</summary>
    public bool ContainsHash(string headerHash)
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM messages WHERE header_hash = $h LIMIT 1";
            cmd.Parameters.AddWithValue("$h", headerHash);
            return cmd.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// Inserts a message into the folder. Returns the message id, or <c>null</c> if the header hash already exists.
    /// Header data, content and full-text index are written in one transaction.
    /// </summary>
    public long? StoreMessage(long folderId, byte[] raw, MimeMessage? parsed = null, string? headerHash = null)
    {
        // Parsing and indexing happen before any lock is taken, so these slow steps do not block
        // other callers.
        var msg = parsed ?? MimeMessage.Load(new MemoryStream(raw, false));
        headerHash ??= MessageIndexer.ComputeHeaderHash(msg.Headers, raw.Length);
        var idx = MessageIndexer.Index(msg);
        // This early check only saves the compression work; the unique index on header_hash
        // decides in the INSERT below.
        if (ContainsHash(headerHash)) return null;
        var blob = PrepareBlob(raw); // splitting, pooling and compression run without the lock
        long id;
        lock (_sync)
        {
            using var tx = _cn.BeginTransaction();
            using var cmd = _cn.CreateCommand();
            cmd.Transaction = tx;
            // With OR IGNORE, a duplicate hash produces no RETURNING row, so ExecuteScalar returns
            // null.
            cmd.CommandText = @"INSERT OR IGNORE INTO messages(folder_id, message_id, header_hash, date_utc, arc_date_utc, size,
    priority, has_attachments, from_addr, to_addr, cc_addr, subject)
VALUES ($f, $mid, $h, $d, $a, $s, $p, $att, $from, $to, $cc, $subj)
RETURNING id";
            cmd.Parameters.AddWithValue("$f", folderId);
            cmd.Parameters.AddWithValue("$mid", (object?)idx.MessageId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$h", headerHash);
            // Dates are stored as Unix seconds: date_utc is the message date, arc_date_utc the
            // moment of archiving.
            cmd.Parameters.AddWithValue("$d", ToUnix(idx.DateUtc));
            cmd.Parameters.AddWithValue("$a", ToUnix(DateTime.UtcNow));
            cmd.Parameters.AddWithValue("$s", raw.LongLength);
            cmd.Parameters.AddWithValue("$p", idx.Priority);
            cmd.Parameters.AddWithValue("$att", idx.HasAttachments ? 1 : 0);
            cmd.Parameters.AddWithValue("$from", idx.From);
            cmd.Parameters.AddWithValue("$to", idx.To);
            cmd.Parameters.AddWithValue("$cc", idx.Cc);
            cmd.Parameters.AddWithValue("$subj", idx.Subject);
            if (cmd.ExecuteScalar() is not long newId) // hash exists by now (race)
            {
                tx.Rollback();
                return null;
            }
            // Parts, skeleton and the fts row share the message id. An exception before Commit
            // disposes the transaction uncommitted, so no half-written message remains.
            SaveBlobUnlocked(tx, newId, blob);
            InsertFts(cmd, newId, idx);
            tx.Commit();
            id = newId;
        }
        // It runs after the commit, so the message just stored counts toward the training
        // threshold.
        MaybeTrainDictionary(); // outside the lock: training needs access itself
        return id;
    }

    // --- Dictionary for the message skeletons ---

    private void LoadDictionaryUnlocked()
    {
        // The highest id is the most recently trained dictionary.
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT id, data FROM dicts ORDER BY id DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        _dict = r.Read()
            ? (r.GetInt32(0), (byte[])r.GetValue(1))
            : null;
        // Cached dictionaries belong to the previous state and are dropped.
        _dictCache.Clear();
    }

    /// <summary>
    /// A blob that names a dictionary id without a dicts row cannot be decompressed and raises
    /// InvalidDataException.
    /// </summary>
    private byte[] GetDictUnlocked(int id)
    {
        if (_dictCache.TryGetValue(id, out var dict)) return dict;
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT data FROM dicts WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        dict = cmd.ExecuteScalar() as byte[]
               ?? throw new InvalidDataException(CoreText.F("Archive_DictionaryMissing", id));
        _dictCache[id] = dict;
        return dict;
    }

    /// <summary>Splits and compresses a message - the computationally heavy stage, deliberately outside the archive lock.</summary>
    private PreparedBlob PrepareBlob(byte[] raw)
    {
        // A part that occurs twice in one message, compared by hex hash, is kept once.
        var encoded = MessageStorage.Encode(raw);
        // identical parts that occur several times in one message are handled only once
        var parts = encoded.Parts.DistinctBy(p => Convert.ToHexString(p.Hash)).ToList();
        HashSet<string> existing;
        (int Id, byte[] Data)? dict;
        // Only the lookup of stored hashes and the snapshot of the current dictionary happen under
        // the lock. Compression then runs unlocked against that snapshot.
        lock (_sync)
        {
            existing = ExistingPartHashesUnlocked(parts.Select(p => p.Hash));
            dict = _dict;
        }
        var prepared = new List<PreparedPart>();
        foreach (var part in parts)
        {
            if (existing.Contains(Convert.ToHexString(part.Hash)))
            {
                // A part already in the pool is not packed again: Data stays null and
                // SaveBlobUnlocked only raises its reference count.
                prepared.Add(new PreparedPart(part.Hash, part.Decoded, null, 0));
            }
            else
            {
                var (data, codec) = MessageStorage.PackPart(part.Decoded);
                prepared.Add(new PreparedPart(part.Hash, part.Decoded, data, codec));
            }
        }
        // Without a dictionary the skeleton is compressed with id 0 and no data. The same id goes
        // into blobs.dict, so reading finds the matching dictionary.
        var skeleton = MessageStorage.CompressSkeleton(encoded.Skeleton, dict?.Id ?? 0, dict?.Data);
        return new PreparedBlob(skeleton, dict?.Id ?? 0, prepared);
    }

    private HashSet<string> ExistingPartHashesUnlocked(IEnumerable<byte[]> hashes)
    {
        var found = new HashSet<string>();
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM parts WHERE hash = $h";
        var p = cmd.Parameters.Add("$h", SqliteType.Blob);
        foreach (var h in hashes)
        {
            p.Value = h;
            if (cmd.ExecuteScalar() != null) found.Add(Convert.ToHexString(h));
        }
        return found;
    }

    /// <summary>
    /// First releases the parts this message already references, as the delete trigger does. For a
    /// new message nothing matches; Compact depends on this when it re-stores an existing message.
    /// </summary>
    private void SaveBlobUnlocked(SqliteTransaction tx, long messageId, PreparedBlob blob)
    {
        using var cmd = _cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"UPDATE parts SET refs = refs - 1 WHERE id IN (SELECT part_id FROM message_parts WHERE message_id = $m);
DELETE FROM parts WHERE refs <= 0 AND id IN (SELECT part_id FROM message_parts WHERE message_id = $m);
DELETE FROM message_parts WHERE message_id = $m;";
        cmd.Parameters.AddWithValue("$m", messageId);
        cmd.ExecuteNonQuery();
        foreach (var (hash, decoded, data, codec) in blob.Parts)
        {
            long? partId = null;
            // Data null means the part existed when the blob was prepared, so only its count is
            // raised. If the row was deleted since, RETURNING yields nothing, partId stays null
            // and the part is inserted below.
            if (data == null)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE parts SET refs = refs + 1 WHERE hash = $h RETURNING id";
                cmd.Parameters.AddWithValue("$h", hash);
                partId = cmd.ExecuteScalar() as long?;
            }
            if (partId == null)
            {
                byte[] packed;
                int packedCodec;
                if (data == null)
                {
                    (packed, packedCodec) = MessageStorage.PackPart(decoded); // part was removed in the meantime: pack again
                }
                else
                {
                    packed = data;
                    packedCodec = codec;
                }
                cmd.Parameters.Clear();
                // The upsert covers a store that inserted the same hash after preparation: on
                // conflict the existing row gains a reference instead. size records the decoded
                // length, not the packed one.
                cmd.CommandText = @"INSERT INTO parts(hash, refs, compressed, size, data) VALUES ($h, 1, $c, $s, $d)
ON CONFLICT(hash) DO UPDATE SET refs = refs + 1
RETURNING id";
                cmd.Parameters.AddWithValue("$h", hash);
                cmd.Parameters.AddWithValue("$c", packedCodec);
                cmd.Parameters.AddWithValue("$s", decoded.Length);
                cmd.Parameters.AddWithValue("$d", packed);
                partId = (long)cmd.ExecuteScalar()!;
            }
            cmd.Parameters.Clear();
            // OR IGNORE keeps a repeated pair from failing the transaction.
            cmd.CommandText = "INSERT OR IGNORE INTO message_parts(message_id, part_id) VALUES ($m, $p)";
            cmd.Parameters.AddWithValue("$m", messageId);
            cmd.Parameters.AddWithValue("$p", partId);
            cmd.ExecuteNonQuery();
        }
        cmd.Parameters.Clear();
        // OR REPLACE overwrites an existing skeleton, such as the legacy row Compact converts.
        cmd.CommandText = "INSERT OR REPLACE INTO blobs(message_id, data, format, dict) VALUES ($id, $data, $fmt, $dict)";
        cmd.Parameters.AddWithValue("$id", messageId);
        cmd.Parameters.AddWithValue("$data", blob.Skeleton);
        cmd.Parameters.AddWithValue("$fmt", MessageStorage.FormatZstdSkeleton);
        cmd.Parameters.AddWithValue("$dict", blob.DictId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads both skeleton formats. The zstd path asks GetDictUnlocked for the dictionary named in
    /// the data, and any other format code throws. The legacy whole-message format is handled by
    /// GetRawMessage before this method is reached.
    /// </summary>
    private byte[] ReadSkeletonUnlocked(byte[] data, int format) => format switch
    {
        MessageStorage.FormatBrotliSkeleton => MessageStorage.Unbrotli(data),
        MessageStorage.FormatZstdSkeleton => MessageStorage.DecompressSkeleton(data, GetDictUnlocked),
        _ => throw new InvalidDataException(CoreText.F("Archive_UnknownFormat", format)),
    };

    /// <summary>
    /// Samples up to 3000 random skeletons in formats 2 and 3, decompressed. If MessageStorage
    /// returns no dictionary, nothing is stored and false is returned. Otherwise the message count
    /// is recorded as trained_on, the new row becomes _dict, and every skeleton is repacked with
    /// it.
    /// </summary>
    private bool TrainDictionaryUnlocked()
    {
        var samples = new List<byte[]>();
        using (var cmd = _cn.CreateCommand())
        {
            // Format 1 rows are excluded because they hold whole legacy messages, not skeletons.
            cmd.CommandText = "SELECT data, format FROM blobs WHERE format IN (2, 3) ORDER BY RANDOM() LIMIT 3000";
            using var r = cmd.ExecuteReader();
            while (r.Read()) samples.Add(ReadSkeletonUnlocked((byte[])r.GetValue(0), r.GetInt32(1)));
        }
        var dict = MessageStorage.TrainDictionary(samples);
        if (dict == null) return false;
        using (var cmd = _cn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM messages";
            var count = (long)cmd.ExecuteScalar()!;
            cmd.CommandText = "INSERT INTO dicts(trained_on, created_utc, data) VALUES ($n, $c, $d) RETURNING id";
            cmd.Parameters.AddWithValue("$n", count);
            cmd.Parameters.AddWithValue("$c", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$d", dict);
            // The returned rowid is narrowed to int, matching the id type of _dict and the
            // dictionary cache.
            _dict = ((int)(long)cmd.ExecuteScalar()!, dict);
        }
        RecompressSkeletonsUnlocked();
        return true;
    }

    /// <summary>
    /// Repacks all skeletons stored without a dictionary or with an older one using the current
    /// dictionary, then removes dictionaries that are no longer used.
    /// </summary>
    private void RecompressSkeletonsUnlocked()
    {
        // All rows to repack are read into memory first, so no reader is open on blobs while the
        // updates run.
        if (_dict is not { } current) return;
        var (dictId, dictData) = current;
        var pending = new List<(long Id, byte[] Data, int Format)>();
        using (var read = _cn.CreateCommand())
        {
            read.CommandText = "SELECT message_id, data, format FROM blobs WHERE format = 2 OR (format = 3 AND dict <> $d)";
            read.Parameters.AddWithValue("$d", dictId);
            using var r = read.ExecuteReader();
            while (r.Read()) pending.Add((r.GetInt64(0), (byte[])r.GetValue(1), r.GetInt32(2)));
        }
        // Each chunk of 500 is its own transaction. Example: 1200 rows commit as 500, 500 and 200,
        // and an abort keeps the chunks already committed.
        foreach (var chunk in pending.Chunk(500))
        {
            using var tx = _cn.BeginTransaction();
            using var write = _cn.CreateCommand();
            write.Transaction = tx;
            write.CommandText = "UPDATE blobs SET data = $data, format = 3, dict = $d WHERE message_id = $id";
            var pData = write.Parameters.Add("$data", SqliteType.Blob);
            write.Parameters.AddWithValue("$d", dictId);
            var pId = write.Parameters.Add("$id", SqliteType.Integer);
            foreach (var (id, data, format) in chunk)
            {
                pData.Value = MessageStorage.CompressSkeleton(ReadSkeletonUnlocked(data, format), dictId, dictData);
                pId.Value = id;
                write.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // remove dictionaries that are no longer used
        Exec(_cn, $"DELETE FROM dicts WHERE id <> {dictId} AND id NOT IN (SELECT DISTINCT dict FROM blobs);");
        // Deleted dictionaries may still be in the cache, so it is emptied.
        _dictCache.Clear();
    }

    /// <summary>
    /// Once a dictionary exists, the check outside the lock returns at once; only skeleton formats
    /// 2 and 3 count toward the threshold.
    /// </summary>
    private void MaybeTrainDictionary()
    {
        if (_dict != null) return;
        lock (_sync)
        {
            // check again: another call may have trained in the meantime
            if (_dict != null) return;
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM blobs WHERE format IN (2, 3)";
            if ((long)cmd.ExecuteScalar()! < DictionaryTrainThreshold) return;
            if (!TrainDictionaryUnlocked()) DictionaryTrainThreshold *= 2; // too little variety for a dictionary: postpone training
        }
    }

    /// <summary>
    /// Reuses the caller's command and clears its parameters. fromto joins From, To, Cc and Bcc
    /// with spaces, so Bcc is searchable although messages has no column for it.
    /// </summary>
    private static void InsertFts(SqliteCommand cmd, long id, IndexedMessage idx)
    {
        cmd.Parameters.Clear();
        cmd.CommandText = "INSERT INTO fts(rowid, subject, fromto, body, att_names, att_content) VALUES ($id, $s, $ft, $b, $an, $ac)";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$s", idx.Subject);
        cmd.Parameters.AddWithValue("$ft", string.Join(" ", idx.From, idx.To, idx.Cc, idx.Bcc));
        cmd.Parameters.AddWithValue("$b", idx.Body);
        cmd.Parameters.AddWithValue("$an", idx.AttachmentNames);
        cmd.Parameters.AddWithValue("$ac", idx.AttachmentContent);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Original message as a byte array, assembled from the skeleton and the stored parts.</summary>
    public byte[] GetRawMessage(long messageId)
    {
        // The lock is held for the whole reassembly because LoadPartUnlocked queries the shared
        // connection for each part. Legacy rows hold the complete message, compressed with Brotli.
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT data, format FROM blobs WHERE message_id = $id";
            cmd.Parameters.AddWithValue("$id", messageId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new KeyNotFoundException(CoreText.F("Archive_MessageNotFound", messageId));
            var data = (byte[])r.GetValue(0);
            var format = r.GetInt32(1);
            if (format == MessageStorage.FormatLegacy) return MessageStorage.Unbrotli(data);
            return MessageStorage.Assemble(ReadSkeletonUnlocked(data, format), LoadPartUnlocked);
        }
    }

    /// <summary>A stored part, loaded by its hash.</summary>
    private byte[] LoadPartUnlocked(byte[] hash)
    {
        // The error names only the first 12 hex digits of the missing part's hash.
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT compressed, data FROM parts WHERE hash = $h";
        cmd.Parameters.AddWithValue("$h", hash);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidDataException(CoreText.F("Archive_AttachmentMissing", Convert.ToHexString(hash)[..12]));
        return MessageStorage.UnpackPart((byte[])r.GetValue(1), r.GetInt32(0));
    }

    /// <summary>
    /// Parses the reassembled bytes with MimeKit; unknown ids throw from GetRawMessage.
    /// </summary>
    public MimeMessage LoadMessage(long messageId) => MimeMessage.Load(new MemoryStream(GetRawMessage(messageId)));

    /// <summary>Deletes the messages; returns the number of deleted messages.</summary>
    public int DeleteMessages(IEnumerable<long> ids)
    {
        // Duplicates are removed and an empty input returns 0 without locking. Deletes run in IN
        // lists of 500 ids inside one transaction, and the triggers and cascades remove fts rows,
        // part references and blobs.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return 0;
        lock (_sync)
        {
            using var tx = _cn.BeginTransaction();
            var deleted = 0;
            foreach (var chunk in list.Chunk(500))
            {
                using var cmd = _cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"DELETE FROM messages WHERE id IN ({string.Join(",", chunk)})";
                deleted += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return deleted;
        }
    }

    // --- Search and query ---

    private const string SummaryColumns =
        "m.id, m.folder_id, m.date_utc, m.arc_date_utc, m.from_addr, m.to_addr, m.subject, m.size, m.has_attachments, m.priority";

    /// <summary>Message list of a folder, optionally with subfolders, newest first.</summary>
    public List<MessageSummary> GetMessages(long folderId, bool recursive = false, int limit = 100_000)
    {
        lock (_sync)
        {
            // Non-recursive calls use a one-element list, so both cases share the same IN query.
            var ids = recursive ? DescendantsUnlocked(folderId) : [folderId];
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = $"SELECT {SummaryColumns} FROM messages m " +
                              $"WHERE m.folder_id IN ({string.Join(",", ids)}) " +
                              "ORDER BY m.date_utc DESC LIMIT $lim";
            // The limit applies after sorting, so the newest messages are returned when there are
            // more than limit.
            cmd.Parameters.AddWithValue("$lim", limit);
            return ReadSummaries(cmd);
        }
    }

    /// <summary>Message IDs of a folder (optionally with subfolders), chronological.</summary>
    public List<long> GetMessageIds(long folderId, bool recursive)
    {
        lock (_sync)
        {
            var ids = recursive ? DescendantsUnlocked(folderId) : [folderId];
            using var cmd = _cn.CreateCommand();
            // Unlike GetMessages, this list has no limit and is sorted oldest first.
            cmd.CommandText = $"SELECT id FROM messages WHERE folder_id IN ({string.Join(",", ids)}) ORDER BY date_utc";
            var list = new List<long>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetInt64(0));
            return list;
        }
    }

    /// <summary>
    /// All folder ids of the given folders including their subfolders (folders that are not
    /// found are silently ignored).
    /// </summary>
    public HashSet<long> GetFolderIdsWithDescendants(IEnumerable<long> roots)
    {
        lock (_sync)
        {
            // Unknown roots are dropped first, and overlapping subtrees collapse into the HashSet.
            return roots.Where(_folders.ContainsKey).SelectMany(DescendantsUnlocked).ToHashSet();
        }
    }

    /// <summary>
    /// Header records (without message content) of all messages, chronological; reads metadata only.
    /// <paramref name="folderIds"/> restricts to certain folders; null = all.
    /// </summary>
    public List<HeaderRow> GetHeaderRows(IReadOnlyCollection<long>? folderIds = null)
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            // An empty folder collection becomes IN (-1), which matches none of the positive
            // rowids SQLite assigns, so the result is empty instead of invalid SQL.
            cmd.CommandText = "SELECT id, folder_id, date_utc, from_addr, to_addr, cc_addr, subject, message_id, has_attachments FROM messages" + (folderIds == null ? "" : $" WHERE folder_id IN ({string.Join(",", folderIds.DefaultIfEmpty(-1))})") + " ORDER BY date_utc";
            var rows = new List<HeaderRow>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(new HeaderRow(r.GetInt64(0), r.GetInt64(1), FromUnix(r.GetInt64(2)), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7), r.GetInt64(8) != 0));
            return rows;
        }
    }

    public List<long> FindByMessageIds(IEnumerable<string> messageIds)
    {
        // Ids are trimmed, stripped of angle brackets and lower-cased, and at most 500 distinct
        // ones are used. Example: " <ABC@x> " becomes "abc@x". Each id is bound as its own
        // parameter $m0, $m1 and so on.
        var ids = messageIds.Select(i => i.Trim().Trim('<', '>').ToLowerInvariant()).Where(i => i.Length > 0).Distinct().Take(500).ToList();
        if (ids.Count == 0) return [];
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT id FROM messages WHERE message_id IN (" + string.Join(",", ids.Select((_, i) => "$m" + i)) + ")";
            for (var i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("$m" + i, ids[i]);
            var list = new List<long>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetInt64(0));
            return list;
        }
    }

    /// <summary>Summary of a message (null for an unknown id).</summary>
    public MessageSummary? GetSummary(long messageId)
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = $"SELECT {SummaryColumns} FROM messages m WHERE m.id = $id";
            cmd.Parameters.AddWithValue("$id", messageId);
            return ReadSummaries(cmd).FirstOrDefault();
        }
    }

    /// <summary>Searches by criteria; sorted by date, or by relevance with FTS text and SortByRelevance.</summary>
    public List<MessageSummary> Search(SearchCriteria c, int limit = 10_000)
    {
        // WHERE parts and parameters are collected before taking the lock; folder filters are
        // added inside it because they read the folder map.
        var where = new List<string>();
        var parms = new List<(string, object)>();
        var from = "messages m";

        var scopes = new List<string>();
        if (c.InSubject) scopes.Add("subject");
        if (c.InFromToCcBcc) scopes.Add("fromto");
        if (c.InBody) scopes.Add("body");
        if (c.InAttachmentNames) scopes.Add("att_names");
        if (c.InAttachmentContents) scopes.Add("att_content");
        // A query text that yields no FTS expression returns an empty list, rather than ignoring
        // the text and matching everything.
        var ftsExpr = SearchQueryBuilder.BuildFtsQuery(c.Query, scopes);
        if (ftsExpr != null)
        {
            // The join maps each fts rowid to the messages row with the same id.
            from = "fts JOIN messages m ON m.id = fts.rowid";
            where.Add("fts MATCH $q");
            parms.Add(("$q", ftsExpr));
        }
        else if (!string.IsNullOrWhiteSpace(c.Query))
        {
            return [];
        }

        if (!string.IsNullOrWhiteSpace(c.From)) { where.Add("m.from_addr LIKE $from"); parms.Add(("$from", Like(c.From))); }
        if (!string.IsNullOrWhiteSpace(c.To)) { where.Add("(m.to_addr LIKE $to OR m.cc_addr LIKE $to)"); parms.Add(("$to", Like(c.To))); }
        if (!string.IsNullOrWhiteSpace(c.Subject)) { where.Add("m.subject LIKE $subj"); parms.Add(("$subj", Like(c.Subject))); }
        // The range is computed in local time and converted to UTC seconds. The lower bound is
        // inclusive and the upper bound exclusive.
        var (dateFrom, dateTo) = ResolveDateRange(c, DateTime.Now);
        if (dateFrom is { } df) { where.Add("m.date_utc >= $df"); parms.Add(("$df", ToUnix(df.ToUniversalTime()))); }
        if (dateTo is { } dt) { where.Add("m.date_utc < $dt"); parms.Add(("$dt", ToUnix(dt.ToUniversalTime()))); }
        if (c.HasAttachments is { } ha) where.Add(ha ? "m.has_attachments = 1" : "m.has_attachments = 0");
        if (c.SizeMinBytes is { } smin) { where.Add("m.size >= $smin"); parms.Add(("$smin", smin)); }
        if (c.SizeMaxBytes is { } smax) { where.Add("m.size <= $smax"); parms.Add(("$smax", smax)); }
        if (c.Priority is { } prio) { where.Add("m.priority = $prio"); parms.Add(("$prio", prio)); }

        lock (_sync)
        {
            if (c.FolderId is { } folderId)
            {
                // An unknown folder gives an empty result rather than searching all folders.
                if (!_folders.ContainsKey(folderId)) return [];
                var ids = c.FolderRecurse ? DescendantsUnlocked(folderId) : [folderId];
                where.Add("m.folder_id IN (" + string.Join(",", ids) + ")");
            }

            if (c.AllowedFolderIds is { } allowed)
            {
                // Allowed roots are expanded to their subtrees; if none of them exists, nothing
                // may be shown and the result is empty.
                var permitted = allowed.Where(_folders.ContainsKey).SelectMany(DescendantsUnlocked).Distinct().ToList();
                if (permitted.Count == 0) return [];
                where.Add("m.folder_id IN (" + string.Join(",", permitted) + ")");
            }

            using var cmd = _cn.CreateCommand();
            cmd.CommandText = $"SELECT {SummaryColumns} FROM " + from +
                              (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") +
                              (ftsExpr != null && c.SortByRelevance ? " ORDER BY bm25(fts), m.date_utc DESC" : " ORDER BY m.date_utc DESC") +
                              " LIMIT $lim";
            foreach (var (name, value) in parms) cmd.Parameters.AddWithValue(name, value);
            cmd.Parameters.AddWithValue("$lim", limit);
            try
            {
                return ReadSummaries(cmd);
            }
            catch (SqliteException ex) when (ftsExpr != null)
            {
                throw new ArgumentException(CoreText.F("Archive_InvalidQuery", ex.Message), ex);
            }
        }
    }

    /// <summary>
    /// Removes '[' and '%' and wraps the rest in wildcards. Example: " 50% off " becomes "%50
    /// off%".
    /// </summary>
    private static string Like(string s) => "%" + s.Trim().Replace("[", "").Replace("%", "") + "%"; // "_" stays: as a wildcard it still matches itself

    /// <summary>Date range (local time, like the display) from a search criterion.</summary>
    public static (DateTime? From, DateTime? To) ResolveDateRange(SearchCriteria c, DateTime now)
    {
        // Week arithmetic: DayOfWeek counts from Sunday = 0, so +6 mod 7 gives the days since
        // Monday. Sunday gives 6 and Monday 0. Every range ends at the exclusive start of the
        // following period.
        var today = now.Date;
        // the week starts on Monday
        var mondayOffset = ((int)today.DayOfWeek + 6) % 7;
        var week = today.AddDays(-mondayOffset);
        var month = new DateTime(today.Year, today.Month, 1);
        var year = new DateTime(today.Year, 1, 1);
        return c.DateRange switch
        {
            DateRangeType.Today => (today, today.AddDays(1)),
            DateRangeType.Yesterday => (today.AddDays(-1), today),
            DateRangeType.ThisWeek => (week, week.AddDays(7)),
            DateRangeType.LastWeek => (week.AddDays(-7), week),
            DateRangeType.ThisMonth => (month, month.AddMonths(1)),
            DateRangeType.LastMonth => (month.AddMonths(-1), month),
            DateRangeType.ThisYear => (year, year.AddYears(1)),
            DateRangeType.LastYear => (year.AddYears(-1), year),
            DateRangeType.OlderThanDays => (null, today.AddDays(-c.Days.GetValueOrDefault())),
            DateRangeType.NotOlderThanDays => (today.AddDays(-c.Days.GetValueOrDefault()), null),
            DateRangeType.Custom => (c.DateFrom?.Date, c.DateTo?.Date.AddDays(1)),
            _ => (null, null),
        };
    }

    /// <summary>
    /// Callers hold _sync, since FolderPathUnlocked reads the folder map; each folder's path is
    /// built once per call.
    /// </summary>
    private List<MessageSummary> ReadSummaries(SqliteCommand cmd)
    {
        var result = new List<MessageSummary>();
        var paths = new Dictionary<long, string>(); // folder path cache for several messages in the same folder
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var fid = r.GetInt64(1);
            if (!paths.TryGetValue(fid, out var path)) paths[fid] = path = FolderPathUnlocked(fid);
            result.Add(new MessageSummary(
                r.GetInt64(0), fid, path, FromUnix(r.GetInt64(2)), FromUnix(r.GetInt64(3)),
                r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7),
                r.GetInt64(8) != 0, r.GetInt32(9)));
        }
        return result;
    }

    // --- Statistics, index maintenance ---

    /// <summary>Key figures of the archive: count, size, file size, time span and protection status.</summary>
    public ArchiveStats GetStats()
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            // IFNULL gives 0 bytes for an empty table, where MIN and MAX are NULL and D turns them
            // into null.
            cmd.CommandText = "SELECT COUNT(*), IFNULL(SUM(size),0), MIN(date_utc), MAX(date_utc), MAX(arc_date_utc) FROM messages";
            using var r = cmd.ExecuteReader();
            r.Read();
            DateTime? D(int i) => r.IsDBNull(i) ? null : FromUnix(r.GetInt64(i));
            long du = 0;
            // The disk size covers the database file and its WAL file, but not the "-shm" file.
            foreach (var f in new[] { DbPath, DbPath + "-wal" })
                if (File.Exists(f)) du += new FileInfo(f).Length;
            return new ArchiveStats(r.GetInt64(0), r.GetInt64(1), du, D(2), D(3), D(4), IsProtected);
        }
    }

    /// <summary>
    /// Rebuilds the full-text index completely from the stored original e-mails.
    /// </summary>
    public void RebuildIndex(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        // The id list is taken and the index emptied under one lock; then each message is loaded,
        // indexed and inserted separately. A message that fails is reported through progress and
        // keeps no fts row. Progress is reported on every 50th message and on the last one.
        List<long> ids;
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT id FROM messages ORDER BY id";
            ids = [];
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));

            // 'delete-all' is the FTS5 command that empties a contentless index in one step.
            Exec(_cn, "INSERT INTO fts(fts) VALUES('delete-all');");
        }
        for (var i = 0; i < ids.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            IndexedMessage idx;
            try
            {
                idx = MessageIndexer.Index(LoadMessage(ids[i])); // deliberately outside the lock: loading and indexing take time, other access should not be blocked
            }
            catch (Exception ex)
            {
                progress?.Report(new ProgressInfo(null, i + 1, ids.Count, CoreText.F("Archive_MessageError", ids[i], ex.Message)));
                continue;
            }
            lock (_sync)
            {
                using var cmd = _cn.CreateCommand();
                // A fresh command without a transaction, so each fts row commits on its own.
                InsertFts(cmd, ids[i], idx);
            }
            if (i % 50 == 0 || i == ids.Count - 1)
                progress?.Report(new ProgressInfo(CoreText.T("Archive_Reindexing"), i + 1, ids.Count, null));
        }
    }

    /// <summary>Diagnostics: page count, page size and free pages of the database file.</summary>
    internal string PageStats()
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            // Joins page_count, page_size and freelist_count into one line of text.
            cmd.CommandText = "SELECT (SELECT page_count FROM pragma_page_count) || ' pages, ' || (SELECT page_size FROM pragma_page_size) || ' B/page, free ' || (SELECT freelist_count FROM pragma_freelist_count)";
            return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>Diagnostics: sum of the data lengths per table (without virtual tables).</summary>
    internal Dictionary<string, long> StorageBreakdown()
    {
        lock (_sync)
        {
            var tables = new List<string>();
            using (var cmd = _cn.CreateCommand())
            {
                // Virtual tables are skipped, but FTS5 stores its data in ordinary shadow tables,
                // which are counted.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND sql NOT LIKE 'CREATE VIRTUAL%'";
                using var r = cmd.ExecuteReader();
                while (r.Read()) tables.Add(r.GetString(0));
            }
            var result = new Dictionary<string, long>();
            foreach (var t in tables)
            {
                var columns = new List<string>();
                using (var cmd = _cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM pragma_table_info($t)";
                    cmd.Parameters.AddWithValue("$t", t);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) columns.Add(r.GetString(0));
                }
                if (columns.Count == 0) continue;
                using var cmd2 = _cn.CreateCommand();
                // Sums LENGTH over every column; blobs count in bytes, text in characters and
                // numbers by the length of their text form, so the figure is an estimate.
                var expr = string.Join(" + ", columns.Select(c => $"IFNULL(LENGTH({QuoteIdentifier(c)}),0)"));
                cmd2.CommandText = $"SELECT IFNULL(SUM({expr}),0) FROM {QuoteIdentifier(t)}";
                result[t] = Convert.ToInt64(cmd2.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            return result;
        }
    }

    /// <summary>
    /// Repacks messages in the old format into the current one, retrains the dictionary if needed,
    /// optimizes the full-text index and shrinks the file.
    /// </summary>
    public void Compact(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        // Three phases: legacy format-1 messages are converted one at a time, each in its own
        // transaction; then the dictionary is trained or skeletons are repacked; finally the index
        // is optimised and the file shrunk. Cancellation between messages keeps the conversions
        // already committed.
        List<long> ids;
        lock (_sync)
        {
            ids = [];
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT message_id FROM blobs WHERE format = 1";
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        for (var i = 0; i < ids.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var blob = PrepareBlob(GetRawMessage(ids[i]));
            lock (_sync)
            {
                using var tx = _cn.BeginTransaction();
                SaveBlobUnlocked(tx, ids[i], blob);
                tx.Commit();
            }
            if (i % 50 == 0 || i == ids.Count - 1)
                progress?.Report(new ProgressInfo(CoreText.T("Archive_Converting"), i + 1, ids.Count, null));
        }
        lock (_sync)
        {
            progress?.Report(new ProgressInfo(CoreText.T("Archive_OptimizingCompression"), 0, 0, null));
            using (var c = _cn.CreateCommand())
            {
                // no dictionary yet, or the existing one was trained on far fewer messages: retrain
                c.CommandText = "SELECT (SELECT COUNT(*) FROM messages), IFNULL((SELECT trained_on FROM dicts ORDER BY id DESC LIMIT 1), 0)";
                using var r = c.ExecuteReader();
                r.Read();
                long n = r.GetInt64(0), trained = r.GetInt64(1);
                r.Close();
                // Without a dictionary, training needs the threshold count. With one, retraining
                // needs at least 1000 messages and five times trained_on; e.g. trained on 200, it
                // retrains once there are more than 1000. If training is skipped or finds too
                // little variety, the remaining skeletons are repacked with the current
                // dictionary; with none, that call returns at once.
                if (!((_dict == null ? n >= DictionaryTrainThreshold : n >= 1000 && trained * 5 < n) && TrainDictionaryUnlocked()))
                    RecompressSkeletonsUnlocked(); // after successful training the repacking is already done
            }
            progress?.Report(new ProgressInfo(CoreText.T("Archive_Shrinking"), 0, 0, null));
            // 'optimize' merges the FTS5 index segments into one.
            Exec(_cn, "INSERT INTO fts(fts) VALUES('optimize');");
            // VACUUM rewrites the file without free pages, and the TRUNCATE checkpoint empties the
            // WAL so the shrink shows on disk.
            Exec(_cn, "VACUUM;");
            Exec(_cn, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
    }

    /// <summary>Checks the file structure, all messages and all stored parts.</summary>
    public ArchiveCheckResult CheckArchive(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        var problems = new List<string>();
        // report at most 20 problems, after that only an ellipsis marker
        void Problem(string text) { if (problems.Count < 20) problems.Add(text); else if (problems.Count == 20) problems.Add("…"); }

        progress?.Report(new ProgressInfo(CoreText.T("Check_Structure"), 0, null, null));
        if (!VerifyIntegrity(out var structureReport))
            Problem(CoreText.F("Check_StructureProblem", structureReport));

        List<(long Id, long Size)> messages;
        List<byte[]> parts;
        // Ids, sizes and part hashes are copied under one lock. The checks then lock per item, so
        // other work can continue between them.
        lock (_sync)
        {
            messages = [];
            using (var c = _cn.CreateCommand())
            {
                c.CommandText = "SELECT id, size FROM messages ORDER BY id";
                using var r = c.ExecuteReader();
                while (r.Read()) messages.Add((r.GetInt64(0), r.GetInt64(1)));
            }
            parts = [];
            using (var c = _cn.CreateCommand())
            {
                c.CommandText = "SELECT hash FROM parts";
                using var r = c.ExecuteReader();
                while (r.Read()) parts.Add((byte[])r.GetValue(0));
            }
        }
        var total = messages.Count + parts.Count;
        var done = 0;
        foreach (var (id, size) in messages)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var raw = GetRawMessage(id);
                // The stored size is the raw length recorded at import, so the rebuilt message
                // must match it byte for byte in length.
                if (raw.Length != size) Problem(CoreText.F("Check_SizeMismatch", id, (long)raw.Length, size));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Problem(CoreText.F("Check_MessageUnreadable", id, ex.Message)); }
            if (++done % 50 == 0) progress?.Report(new ProgressInfo(CoreText.F("Check_Messages", done, messages.Count), done, total, null));
        }
        foreach (var hash in parts)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                byte[] data;
                lock (_sync) data = LoadPartUnlocked(hash);
                // Each part is keyed by the SHA-256 of its unpacked content; recomputing the hash
                // over the loaded data detects damage.
                if (!SHA256.HashData(data).AsSpan().SequenceEqual(hash)) Problem(CoreText.F("Check_PartDamaged", Convert.ToHexString(hash)[..12]));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Problem(CoreText.F("Check_PartDamaged", Convert.ToHexString(hash)[..12]) + " – " + ex.Message); }
            if (++done % 50 == 0) progress?.Report(new ProgressInfo(CoreText.T("Check_Parts"), done, total, null));
        }
        // A final report with done equal to total closes the progress display.
        progress?.Report(new ProgressInfo(null, total, total, null));
        return new ArchiveCheckResult(DateTime.UtcNow, messages.Count, parts.Count, problems);
    }

    /// <summary>Integrity check of the database file (PRAGMA integrity_check).</summary>
    public bool VerifyIntegrity(out string details)
    {
        lock (_sync)
        {
            using var cmd = _cn.CreateCommand();
            // A healthy file yields a single "ok" row. ExecuteScalar reads only the first row, so
            // otherwise details holds the first reported problem.
            cmd.CommandText = "PRAGMA integrity_check";
            details = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
            return details == "ok";
        }
    }

    // --- Password protection ---

    /// <summary>
    /// Enables password protection: creates the database key, recovery key and
    /// keyring and re-encrypts the database. Returns the recovery key.
    /// The keyring is first stored as ".pending" so that an abort can be recovered.
    /// </summary>
    public string EnableProtection(string password)
    {
        // Order: keyring saved as ".pending", database re-encrypted, keyring saved under its real
        // name, pending copy removed. If an abort hits after the swap, RecoverInterruptedOperation
        // adopts the pending keyring because the database no longer looks plain.
        if (IsProtected) throw new InvalidOperationException(CoreText.T("Archive_AlreadyProtected"));
        var dbKey = KeyVault.NewDatabaseKey();
        var recovery = KeyVault.NewRecoveryKey();
        var keyFile = KeyVault.Create(dbKey, password, recovery);
        var pendingPath = KeyPath + ".pending";
        lock (_sync)
        {
            KeyVault.Save(keyFile, pendingPath);
            ReEncrypt(dbKey);
            KeyVault.Save(keyFile, KeyPath);
            KeyVault.Delete(pendingPath);
        }
        return recovery;
    }

    public void ChangePassword(string currentPassword, string newPassword)
    {
        if (!IsProtected) throw new InvalidOperationException(CoreText.T("Archive_NotProtected"));
        // Only the keyring is rewritten; the database key stays the same, so no re-encryption
        // takes place. Unlocking with the current password verifies it first.
        var ring = KeyVault.Load(KeyPath);
        var dbKey = KeyVault.UnlockWithPassword(ring, currentPassword);
        KeyVault.SetPassword(ring, dbKey, newPassword);
        KeyVault.Save(ring, KeyPath);
    }

    /// <summary>Records in the keyring that the recovery key has been backed up.</summary>
    public void MarkRecoveryKeyExported()
    {
        // Unprotected archives have no keyring, so the call does nothing.
        if (!IsProtected) return;
        var ring = KeyVault.Load(KeyPath);
        ring.RecoveryKeyExported = true;
        KeyVault.Save(ring, KeyPath);
    }

    /// <summary>
    /// Reports true for an unprotected archive; otherwise the flag is read from the keyring file on
    /// each access.
    /// </summary>
    public bool RecoveryKeyExported => !IsProtected || KeyVault.Load(KeyPath).RecoveryKeyExported;

    /// <summary>Creates a new recovery key (the old one becomes invalid) and returns it.</summary>
    public string CreateNewRecoveryKey(string currentPassword)
    {
        if (!IsProtected) throw new InvalidOperationException(CoreText.T("Archive_NotProtected"));
        var ring = KeyVault.Load(KeyPath);
        var dbKey = KeyVault.UnlockWithPassword(ring, currentPassword);
        var recovery = KeyVault.NewRecoveryKey();
        // The database key stays the same, and the new recovery key replaces the old one in the
        // keyring.
        KeyVault.SetRecoveryKey(ring, dbKey, recovery);
        KeyVault.Save(ring, KeyPath);
        return recovery;
    }

    /// <summary>Whether the recovery key matches the archive's keyring.</summary>
    public bool CheckRecoveryKey(string recoveryKey)
        => IsProtected && KeyVault.CheckRecoveryKey(KeyVault.Load(KeyPath), recoveryKey);

    /// <summary>Whether the password unlocks the archive's keyring.</summary>
    public bool CheckPassword(string password)
    {
        if (!IsProtected) return false;
        // A wrong password surfaces as CryptographicException and gives false; any other exception
        // propagates.
        try { KeyVault.UnlockWithPassword(KeyVault.Load(KeyPath), password); return true; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The archive's keyring, or <c>null</c> if it is not protected.</summary>
    public KeyVault.KeyFile? CurrentKeyFile => IsProtected ? KeyVault.Load(KeyPath) : null;

    /// <summary>Removes password protection: decrypts the database and deletes the keyring.</summary>
    public void DisableProtection(string currentPassword)
    {
        if (!IsProtected) return;
        // The unlock only verifies the password; its result is not needed. The database is
        // decrypted before the keyring is deleted, and an interruption between the two is resolved
        // at the next open.
        KeyVault.UnlockWithPassword(KeyVault.Load(KeyPath), currentPassword);
        lock (_sync)
        {
            ReEncrypt(null);
            KeyVault.Delete(KeyPath);
        }
    }

    /// <summary>
    /// Copies the database into a new file with the new key (null = unencrypted), swaps
    /// the files and opens the new one. The old file is overwritten and deleted.
    /// </summary>
    private void ReEncrypt(string? newKey)
    {
        // Leftovers of an earlier attempt are deleted first. The target is then created through
        // its own connection, which sets the new key and the empty schema, and is closed again
        // before being attached.
        var tmp = DbPath + ".new";
        foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" })
            if (File.Exists(f)) File.Delete(f);

        using (var cn = OpenConnection(tmp, newKey))
        {
            Exec(cn, FtsSql);
            Exec(cn, SchemaSql);
        }
        // An empty KEY attaches the target as a plain database. The encrypted form passes the file
        // as a URI so the cipher settings apply to it as well.
        Exec(_cn, newKey == null
            ? $"ATTACH DATABASE '{Quote(tmp)}' AS target KEY '';"
            : $"ATTACH DATABASE '{AttachUri(tmp)}' AS target KEY '{Quote(newKey)}';");
        try
        {
            var ftsTables = new List<string>();
            using (var cmd = _cn.CreateCommand())
            {
                // The escaped underscore matches a literal "fts_" prefix, selecting the FTS5
                // shadow tables.
                cmd.CommandText = "SELECT name FROM main.sqlite_master WHERE type = 'table' AND name LIKE 'fts\\_%' ESCAPE '\\'";
                using var r = cmd.ExecuteReader();
                while (r.Read()) ftsTables.Add(r.GetString(0));
            }
            var copy = new StringBuilder(
                "BEGIN;\n" +
                "INSERT INTO target.meta SELECT * FROM main.meta;\n" +
                "INSERT INTO target.folders SELECT * FROM main.folders;\n" +
                "INSERT INTO target.messages SELECT * FROM main.messages;\n" +
                "INSERT INTO target.blobs(message_id, data, format, dict) SELECT message_id, data, format, dict FROM main.blobs;\n" +
                "INSERT INTO target.dicts SELECT * FROM main.dicts;\n" +
                "INSERT INTO target.parts SELECT * FROM main.parts;\n" +
                "INSERT INTO target.message_parts SELECT * FROM main.message_parts;\n");
            // A contentless index cannot be refilled from stored text, so its shadow tables are
            // copied directly. The rows the empty target already holds are deleted first.
            foreach (var t in ftsTables)
                copy.Append($"DELETE FROM target.\"{t}\"; INSERT INTO target.\"{t}\" SELECT * FROM main.\"{t}\";\n");
            copy.Append("COMMIT;");
            Exec(_cn, copy.ToString());
        }
        finally
        {
            // DETACH runs even after a failed copy; the incomplete ".new" is then removed at the
            // start of the next attempt or by RecoverInterruptedOperation.
            Exec(_cn, "DETACH DATABASE target;");
        }
        // The checkpoint, close and pool clearing release the old file completely, so it can be
        // renamed.
        Exec(_cn, "PRAGMA wal_checkpoint(TRUNCATE);");
        _cn.Close();
        _cn.Dispose();
        SqliteConnection.ClearAllPools();
        // Between moving the database to ".bak" and moving ".new" into its place, the database
        // name does not exist; RecoverInterruptedOperation handles exactly this state.
        var bak = DbPath + ".bak";
        if (File.Exists(bak)) File.Delete(bak);
        File.Move(DbPath, bak);
        foreach (var suffix in new[] { "-wal", "-shm" })
            if (File.Exists(DbPath + suffix)) File.Delete(DbPath + suffix);
        File.Move(tmp, DbPath);
        foreach (var suffix in new[] { "-wal", "-shm" })
            if (File.Exists(tmp + suffix)) File.Delete(tmp + suffix);
        // After the swap, key, connection, folder map and dictionary all come from the new file;
        // the old copy is wiped only at the end.
        _dbKey = newKey;
        _cn = OpenConnection(DbPath, newKey);
        LoadFolders();
        LoadDictionaryUnlocked();
        WipeAndDelete(bak);
    }

    // --- Helpers ---

    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SpecifyKind only relabels the value as UTC without converting it, so callers must pass a
    /// time that is already UTC.
    /// </summary>
    private static long ToUnix(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();
    private static DateTime FromUnix(long s) => DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime;

    public void Dispose()
    {
        lock (_sync)
        {
            // The checkpoint moves WAL contents into the main file. A SqliteException is ignored
            // so the connection is still disposed.
            try { Exec(_cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch (SqliteException) { }
            _cn.Dispose();
        }
    }

    /// <summary>
    /// Data is null when the part was already stored at preparation time; Codec is the packing
    /// method returned by PackPart.
    /// </summary>
    private sealed record PreparedPart(byte[] Hash, byte[] Decoded, byte[]? Data, int Codec);

    /// <summary>
    /// The compressed skeleton, the dictionary id used for it (0 for none) and the distinct parts
    /// of one message.
    /// </summary>
    private sealed record PreparedBlob(byte[] Skeleton, int DictId, List<PreparedPart> Parts);
}
