using Microsoft.Data.Sqlite;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>
/// Archive merging: adds the contents of an external archive folder to the open archive.
/// The foreign archive stays untouched - everything comes from a temporary copy.
/// </summary>
public static class ArchiveImport
{
    /// <summary>
    /// Only the files the work copy needs: the database, its WAL and every keyring state that
    /// Inspect and RecoverInterruptedOperation look at. The -shm file is left out; SQLite rebuilds
    /// it when the copy is opened.
    /// </summary>
    private static readonly string[] CopiedFiles =
        { "archive.db", "archive.db-wal", "archive.keys.json", "archive.keys.json.backup", "archive.keys.json.pending" };

    /// <summary>What <paramref name="dir"/> holds as an archive.</summary>
    public static ArchiveFolderKind Inspect(string dir)
    {
        // The database file alone decides whether this counts as an archive. A folder holding only
        // a keyring is NotAnArchive.
        var db = Path.Combine(dir, MailArchive.DbFileName);
        if (!File.Exists(db))
            return ArchiveFolderKind.NotAnArchive;
        var keys = Path.Combine(dir, MailArchive.KeyFileName);
        // Any keyring state, including a pending one left by an interrupted re-encryption, makes
        // the folder Protected without the database being read.
        if (File.Exists(keys) || File.Exists(keys + KeyVault.BackupSuffix) || File.Exists(keys + ".pending"))
            return ArchiveFolderKind.Protected;

        // An unencrypted SQLite file starts with the fixed 16-byte text "SQLite format 3\0". An
        // SQLCipher file has no such header.
        var header = new byte[16];
        // If fewer than 16 bytes are read (for example an empty file), the folder counts as Plain,
        // not as encrypted.
        using (var fs = new FileStream(db, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            if (fs.Read(header) < 16)
                return ArchiveFolderKind.Plain;
        return header.AsSpan().SequenceEqual("SQLite format 3\0"u8)
            ? ArchiveFolderKind.Plain
            // Not a database and no keys: an encrypted file without its key set (e.g. a
            // single .sqlite copied out of a protected archive).
            : ArchiveFolderKind.KeyFileMissing;
    }

    /// <summary>True if both paths point to the same folder (case-insensitive for the path, trailing separators ignored).</summary>
    public static bool IsSameDirectory(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks whether <paramref name="c"/> unlocks the archive at <paramref name="sourceDir"/>.
    /// Throws the <see cref="KeyFileMissingException"/> matching the folder's key state otherwise -
    /// used by the UI to validate a pasted recovery key immediately.
    /// </summary>
    public static void CheckCredentials(string sourceDir, ArchiveCredentials c)
    {
        // Plain and NotAnArchive fall through: there is nothing to unlock, so nothing is thrown.
        switch (Inspect(sourceDir))
        {
            case ArchiveFolderKind.Protected:
                var keys = KeyVault.Load(Path.Combine(sourceDir, MailArchive.KeyFileName));
                // A recovery key takes precedence over the password when both are given, the same
                // order OpenCopyForImport uses.
                if (!string.IsNullOrWhiteSpace(c.RecoveryKey))
                    KeyVault.UnlockWithRecoveryKey(keys, c.RecoveryKey);
                else
                    KeyVault.UnlockWithPassword(keys, c.Password ?? "");
                break;
            case ArchiveFolderKind.KeyFileMissing:
                // With no keyring in the folder, the key set can only come from the sheet, and the
                // recovery key unlocks it.
                if (c.SheetKeyFile == null)
                    throw new KeyFileMissingException(CoreText.T("Key_Missing"));
                // The unlocked key is discarded; only whether the call throws matters here.
                KeyVault.UnlockWithRecoveryKey(c.SheetKeyFile, c.RecoveryKey ?? "");
                break;
        }
    }

    /// <summary>
    /// Adds all messages of the archive at <paramref name="sourceDir"/> to <paramref name="target"/>.
    /// The source stays untouched - it is copied first and the copy is deleted afterwards.
    /// </summary>
    public static async Task<ImportResult> MergeAsync(MailArchive target, string sourceDir,
        ArchiveCredentials credentials, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var result = new ImportResult();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The copy is made before the try. A failed copy cleans up inside CopyAsync, so the
        // finally below only ever sees a complete work folder.
        var work = await CopyAsync(target, sourceDir, progress, ct);
        try
        {
            progress?.Report(new ProgressInfo(CoreText.T("ArchiveImport_Opening")));
            // Opening the copy may run a schema migration, but it runs on the copy, so the source
            // never changes. The token only keeps the open from starting; it does not interrupt
            // it.
            using var source = await Task.Run(() => MailArchive.OpenCopyForImport(
                work, credentials.Password, credentials.RecoveryKey,
                credentials.SheetKeyFile), ct);
            // The list is read once up front, and its Count fixes the progress total for the whole
            // merge.
            var messages = source.ListMessageHashes();
            progress?.Report(new ProgressInfo(
                CoreText.F("ArchiveImport_Found", messages.Count),
                0, messages.Count, CoreText.F("ArchiveImport_FoundLog", messages.Count, sourceDir)));

            // Keep the destination folders across messages (for large imports)
            var folderMap = new Dictionary<long, long>(); // source id -> target id
            int processed = 0;
            // CancellationToken.None keeps Task.Run from skipping the loop. Cancellation is
            // checked between messages instead, so each message is either stored completely or not
            // at all.
            await Task.Run(() =>
            {
                foreach (var (id, folderId, hash) in messages)
                {
                    // On cancellation the counts so far stay valid, and the work copy is still
                    // deleted by the finally.
                    if (ct.IsCancellationRequested)
                    {
                        result.Cancelled = true;
                        return;
                    }
                    processed++;
                    try
                    {
                        // Cheap pre-check without touching the BLOB: most messages
                        // exist already.
                        if (target.ContainsHash(hash))
                        {
                            result.AlreadyArchived++;
                            continue;
                        }
                        // Rebuild the folder path
                        if (!folderMap.TryGetValue(folderId, out var targetFolder))
                            folderMap[folderId] = targetFolder = target.EnsureFolderPath(source.GetFolderPathParts(folderId));

                        // If a message's folder cannot be rebuilt or its content cannot be read,
                        // it counts as an error and the loop goes on.
                        var raw = source.GetRawMessage(id);
                        // Passing the source hash keeps the key identical across archives, so
                        // importing the same archive again reports everything as AlreadyArchived.
                        // A null return means another writer stored the same hash in the meantime.
                        var stored = target.StoreMessage(targetFolder, raw, null, hash);
                        if (stored == null)
                            result.AlreadyArchived++;
                        else
                            result.Archived++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation exceptions are not caught here; every other failure only
                        // counts one message and the loop continues.
                        result.Errors++;
                        progress?.Report(new ProgressInfo(null, processed, messages.Count,
                            CoreText.F("ArchiveImport_MessageError", id, ex.Message)));
                    }
                    // Progress is reported every 25 messages and once at the end. For example, 60
                    // messages report at 25, 50 and 60.
                    if (processed % 25 == 0 || processed == messages.Count)
                        progress?.Report(new ProgressInfo(
                            CoreText.F("ArchiveImport_Progress", result.Archived, result.AlreadyArchived, messages.Count),
                            processed, messages.Count));
                }
            }, CancellationToken.None); // message by message - no torn state
        }
        finally
        {
            // Runs on success, on error and on cancellation. If deletion keeps failing, the folder
            // stays behind for CleanupLeftovers.
            DeleteWorkCopy(work);
        }

        result.Duration = sw.Elapsed;
        return result;
    }

    /// <summary>Copies the foreign archive's raw files into a temporary folder of the target.</summary>
    private static async Task<string> CopyAsync(MailArchive target, string sourceDir,
        IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        // An import into the same folder is refused before anything is copied.
        if (IsSameDirectory(sourceDir, target.DataDirectory))
            throw new InvalidOperationException(CoreText.T("ArchiveImport_SameArchive"));
        if (Inspect(sourceDir) == ArchiveFolderKind.NotAnArchive)
            throw new InvalidOperationException(CoreText.T("ArchiveImport_NotAnArchive"));

        // Files that do not exist, such as a missing WAL or keyring, are simply skipped.
        var files = CopiedFiles.Select(f => Path.Combine(sourceDir, f)).Where(File.Exists).ToList();
        var totalBytes = files.Sum(f => new FileInfo(f).Length);
        // The copy lands inside target.DataDirectory, so free space is checked on the target's
        // drive, not the source's.
        var root = Path.GetPathRoot(Path.GetFullPath(target.DataDirectory));
        if (!string.IsNullOrEmpty(root))
        {
            try
            {
                var free = new DriveInfo(root).AvailableFreeSpace;
                // The space needed is the copy size plus a 200 MB margin. For example, 1,500 MB of
                // files needs 1,700 MB free.
                if (free < totalBytes + 200L * 1024 * 1024)
                    throw new IOException(CoreText.F("ArchiveImport_NoSpace", FormatMb(totalBytes), FormatMb(free)));
            }
            catch (ArgumentException) { /* no drive info available - go ahead */ }
        }

        // Eight hex characters of a GUID keep concurrent imports apart. The ".einbinden-" prefix
        // is the pattern CleanupLeftovers sweeps.
        var work = Path.Combine(target.DataDirectory, ".einbinden-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            progress?.Report(new ProgressInfo(CoreText.F("ArchiveImport_Copying", FormatMb(totalBytes))));
            foreach (var f in files)
            {
                // FileShare.ReadWrite lets this read an archive that another process still has
                // open. The streams use 1 MB buffers and async I/O.
                await using var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
                // CreateNew fails instead of overwriting if the name already exists in the work
                // folder.
                await using var dst = new FileStream(Path.Combine(work, Path.GetFileName(f)), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true);
                await src.CopyToAsync(dst, ct);
            }
            return work;
        }
        catch
        {
            // A partial copy is removed before the exception propagates, so the caller never gets
            // a half-filled folder.
            DeleteWorkCopy(work);
            throw;
        }
    }

    /// <summary>
    /// Deletes the work copy, retrying briefly. Windows can keep the file
    /// handles of a just-closed SQLite database locked for a moment, so the
    /// first Directory.Delete may fail.
    /// </summary>
    private static void DeleteWorkCopy(string work)
    {
        // Up to 5 attempts with 200 ms pauses, about one second in total. After the last failure
        // it gives up without throwing.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(work))
                    Directory.Delete(work, recursive: true);
            }
            catch (IOException) { Thread.Sleep(200); continue; }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); continue; }
            // Reached only after an attempt that threw nothing, including when the folder was
            // already gone.
            break;
        }
    }

    /// <summary>
    /// Sweeps .einbinden-* copy folders left behind when an import's work copy
    /// could not be deleted right away. Only call with the data directory of an
    /// archive that has no other connection open.
    /// </summary>
    public static void CleanupLeftovers(string dataDirectory)
    {
        try
        {
            // DeleteWorkCopy swallows its own errors, so one locked folder does not stop the rest
            // from being swept. The outer catch covers only errors while listing the directory.
            foreach (var work in Directory.GetDirectories(dataDirectory, ".einbinden-*"))
                DeleteWorkCopy(work);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Whole megabytes with the current culture's digit grouping. For example, 5,242,880 bytes
    /// gives "5 MB".
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / (1024.0 * 1024.0):N0} MB";
}
