/*
 * Reads messages from an IMAP account into the archive without changing the server, because
 * folders are opened read-only and closed without expunging. ConnectAsync must run first, since
 * listing and enumeration both use the shared client. Enumeration walks the folder list, applies
 * the caller's path filter, searches for UIDs, and fetches header summaries in batches. A message
 * body is downloaded only when the caller invokes LoadRawAsync.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailVault.Core.Localization;
using MimeKit;
using MimeKit.Utils;

namespace MailVault.Core.Sources;

/// <summary>IMAP source, zero-retention: copies the messages into the archive and leaves them on the server.</summary>
public sealed class ImapSource : IMailSource, IAsyncDisposable
{
    /// <summary>
    /// Number of UIDs per FETCH round trip; for example, 600 UIDs become fetches of 250, 250 and
    /// 100.
    /// </summary>
    private const int BatchSize = 250;
    private readonly ArchiveProfile _p;
    private readonly ImapClient _client = new();

    public ImapSource(ArchiveProfile profile) => _p = profile;

    /// <summary>Incremental sync: only messages delivered after this date (minus a two-day margin) are read
    /// (IMAP SEARCH) instead of iterating over the whole mailbox every time.</summary>
    public DateTimeOffset? Since { get; set; }

    public string DisplayName => $"IMAP {_p.UserName}@{_p.Host}";

    public async Task ConnectAsync(CancellationToken ct)
    {
        if (_p.AcceptInvalidCertificates)
            _client.ServerCertificateValidationCallback = (_, _, _, _) => true;

        // Passes 993 and 143, the standard IMAPS and plain IMAP ports, to the shared resolver
        // along with the profile.
        var (port, ssl) = ServerHelpers.Resolve(_p, 993, 143);
        await _client.ConnectAsync(_p.Host, port, ssl, ct);
        await ServerHelpers.AuthenticateAsync(_client, _p, ct);
    }

    /// <summary>All of the account's folders (personal namespaces), excluding the noise ones.</summary>
    private async Task<List<IMailFolder>> GetAllFoldersAsync(CancellationToken ct)
    {
        var result = new List<IMailFolder>();
        // Deduplicates by full name, so a folder reported under several namespaces is listed once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var ns in _client.PersonalNamespaces)
            foreach (var f in await _client.GetFoldersAsync(ns, StatusItems.None, false, ct))
            {
                if (f.Attributes.HasFlag(FolderAttributes.NoSelect)) continue;   // container only
                if (f.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
                if (seen.Add(f.FullName)) result.Add(f);
            }

        // Guarantee the Inbox is there if it didn't come up in the namespace.
        if (seen.Add(_client.Inbox.FullName)) result.Insert(0, _client.Inbox);
        // The Inbox gets sort key 0 and every other folder gets 1, so the Inbox leads and the rest
        // follow by case-insensitive name.
        return result.OrderBy(f => f != _client.Inbox ? 1 : 0)        // Inbox first
                     .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    /// <summary>
    /// A separator of 0 means the server gave no hierarchy delimiter, so the whole name is one
    /// segment. Otherwise "INBOX.Sent" with '.' gives ["INBOX","Sent"], and empty segments are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<string> PathOf(IMailFolder f)
        => f.DirectorySeparator == 0
            ? new[] { f.FullName }
            : f.FullName.Split(f.DirectorySeparator, StringSplitOptions.RemoveEmptyEntries);

    public async Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct)
        => (await GetAllFoldersAsync(ct)).Select(PathOf).ToList();

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter,
        IProgress<ProgressInfo>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var folders = await GetAllFoldersAsync(ct);

        foreach (var f in folders)
        {
            var path = PathOf(f);
            if (!folderFilter(path)) continue;

            progress?.Report(new ProgressInfo(CoreText.F("Source_ReadingFolder", string.Join("/", path)), 0, null, LogLine: CoreText.F("Source_FolderLog", f.FullName)));

            // A folder that cannot be opened is logged and skipped, and enumeration continues with
            // the next one; any other exception propagates.
            try { if (!f.IsOpen) await f.OpenAsync(FolderAccess.ReadOnly, ct); }
            catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
            {
                progress?.Report(new ProgressInfo(LogLine: CoreText.F("Source_FolderOpenFailed", f.FullName, ex.Message)));
                continue;
            }

            if (f.Count == 0) { await f.CloseAsync(false, ct); continue; }

            // The date is truncated to UTC midnight and moved back two days, so a Since of the
            // 10th at 15:00 searches from the 8th at 00:00.
            var query = Since != null
                ? SearchQuery.DeliveredAfter(Since.Value.UtcDateTime.Date.AddDays(-2))
                : SearchQuery.All;
            var uids = await f.SearchAsync(query, ct);
            foreach (var chunk in uids.Chunk(BatchSize))
            {
                ct.ThrowIfCancellationRequested();
                // Only summaries are fetched here; the body itself is left for LoadRawAsync.
                var fetched = await f.FetchAsync(chunk,
                    MessageSummaryItems.Headers | MessageSummaryItems.UniqueId | MessageSummaryItems.Size |
                    MessageSummaryItems.InternalDate | MessageSummaryItems.Flags, ct);

                foreach (var s in fetched)
                {
                    // Copies the UID into a local so each closure downloads its own message.
                    var uid = s.UniqueId;
                    // Date uses the parsed Date header when present and falls back to the server's
                    // internal date; a missing size becomes 0.
                    yield return new SourceMessage
                    {
                        FolderPath = path,
                        Headers = s.Headers,
                        Date = s.Headers?[HeaderId.Date] is { } d && DateUtils.TryParse(d, out var dt) ? dt : s.InternalDate,
                        Size = s.Size ?? 0,
                        LoadRawAsync = async token =>
                        {
                            if (!f.IsOpen) await f.OpenAsync(FolderAccess.ReadOnly, token);
                            using var stream = await f.GetStreamAsync(uid, token);
                            return await ServerHelpers.ToBytesAsync(stream, token);
                        },
                    };
                }
            }
            // Closes the folder without expunging so the next folder can be opened.
            if (f.IsOpen) await f.CloseAsync(false, ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { if (_client.IsConnected) await _client.DisconnectAsync(true); } catch { /* best effort */ }
        _client.Dispose();
    }
}
