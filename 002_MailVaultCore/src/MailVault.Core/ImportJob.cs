/*
 * Imports one profile's messages into the archive. It connects the source, streams its messages
 * through the folder filter, drops those older than the profile's day limit, and skips duplicates
 * by a header hash before storing the rest. Each folder path is created in the archive once per
 * run and its id is cached. Counts go into an ImportResult; a failing message is counted as an
 * error and the run goes on, while cancellation ends it with a partial result.
 */
using MailVault.Core.Localization;
using MailVault.Core.Sources;
using MimeKit;
using MimeKit.Utils;

namespace MailVault.Core;

/// <summary>Runs one import: reads all messages of a source and stores new ones in the archive.</summary>
public static class ImportJob
{
    public static async Task<ImportResult> RunAsync(
        MailArchive archive, ArchiveProfile profile, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var result = new ImportResult();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        void Line(string text) => progress?.Report(new ProgressInfo(
            null, result.Archived + result.AlreadyArchived, null, text));

        await using var source = SourceFactory.Create(profile);
        // Only an IMAP source gets this server-side filter; the cutoff below is still checked on
        // every message.
        if (source is ImapSource imap && profile.OnlyNewerThanDays is { } days)
            imap.Since = DateTimeOffset.Now.AddDays(-days); // IMAP-side pre-filter
        Line(CoreText.F("Import_Connecting", source.DisplayName));
        await source.ConnectAsync(ct);
        Line(CoreText.T("Import_Connected"));

        // With OnlyNewerThanDays = 30, messages dated more than 30 days before now count as
        // Filtered; messages with no date at all are never filtered.
        var cutoff = profile.OnlyNewerThanDays is { } d ? (DateTimeOffset?)DateTimeOffset.Now.AddDays(-d) : null;
        var folderIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); // full path -> folder id
        var target = profile.EffectiveTargetFolder;
        int processed = 0;
        try
        {
            await foreach (var sm in source.EnumerateAsync(
                path => FolderFilter(profile, path), progress, ct))
            {
                ct.ThrowIfCancellationRequested();
                processed++;
                try
                {
                    var date = sm.Date;
                    if (date is null && sm.Headers?[HeaderId.Date] is { } dateHeader
                        && DateUtils.TryParse(dateHeader, out var parsed)) date = parsed;
                    // An undated message passes here and may still be filtered once its loaded
                    // Date header is known.
                    if (cutoff is { } cut && date is { } dt && dt < cut)
                    {
                        result.Filtered++;
                        continue;
                    }

                    // Pass 1 (cheap): header hash instead of loading the whole message.
                    var hash = sm.Headers is null ? null : MessageIndexer.ComputeHeaderHash(sm.Headers, sm.Size);
                    bool archivedNow = false;
                    // A known hash already in the archive skips loading the message; with no
                    // headers the hash is null, so the message must be loaded.
                    if (!(hash is not null && archive.ContainsHash(hash)))
                    {
                        var raw = await sm.LoadRawAsync(ct);
                        using var ms = new MemoryStream(raw, writable: false);
                        var msg = MimeMessage.Load(ms);
                        // MimeKit reports a missing Date header as MinValue, so only a real date
                        // triggers the second cutoff check.
                        if (date is null && msg.Date != DateTimeOffset.MinValue)
                        {
                            date = msg.Date;
                            if (cutoff is { } cut2 && date < cut2)
                            {
                                result.Filtered++;
                                continue;
                            }
                        }
                        hash ??= MessageIndexer.ComputeHeaderHash(msg.Headers, raw.Length);
                        // Pass 2: check again with the hash of the loaded message.
                        if (!archive.ContainsHash(hash))
                        {
                            // The cache key ignores case, like the dictionary, so paths differing
                            // only by case share one archive folder placed under the profile's
                            // target folder.
                            var key = string.Join("/", sm.FolderPath);
                            if (!folderIds.TryGetValue(key, out var folderId))
                            {
                                var path = new List<string> { target };
                                path.AddRange(sm.FolderPath);
                                folderIds[key] = folderId = archive.EnsureFolderPath(path);
                            }
                            // A null result from StoreMessage is counted as already archived
                            // rather than as newly archived.
                            if (archive.StoreMessage(folderId, raw, msg, hash) is not null)
                                archivedNow = true;
                        }
                    }
                    if (archivedNow) result.Archived++;
                    else result.AlreadyArchived++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    result.Errors++;
                    Line(CoreText.F("Import_MessageError", string.Join("/", sm.FolderPath), ex.Message));
                }

                // Progress is reported on every tenth message, so a run of fewer than ten only
                // shows the final report.
                if (processed % 10 == 0)
                    progress?.Report(new ProgressInfo(
                        CoreText.F("Import_Progress", result.Archived, result.AlreadyArchived, string.Join("/", sm.FolderPath)),
                        processed, null, null));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught so the partial counts, duration and final progress are still
            // returned.
            result.Cancelled = true;
        }

        result.Duration = sw.Elapsed;
        progress?.Report(new ProgressInfo(CoreText.T("Import_Done"), processed, processed));
        return result;
    }

    /// <summary>Folder filter: include list (prefix match) minus exclude list and, if set, special folders.</summary>
    public static bool FolderFilter(ArchiveProfile p, IReadOnlyList<string> path)
    {
        string full = string.Join("/", path);
        // An empty include list admits every folder; exclusions and special folders are still
        // checked.
        if (p.IncludeFolders.Count > 0 && !p.IncludeFolders.Any(i => Matches(full, i))) return false;
        if (p.ExcludeFolders.Any(e => Matches(full, e))) return false;
        if (p.ExcludeSpecialFolders && SpecialFolders.IsSpecial(path)) return false;
        return true;
    }

    internal static bool Matches(string full, string prefix)
    {
        // A prefix " /Inbox/ " becomes "Inbox" and matches "INBOX" and "Inbox/Work" but not
        // "Inbox2".
        prefix = prefix.Trim().Trim('/');
        return full.Equals(prefix, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
    }
}
