namespace MailVault.Core;

public sealed record MessageSummary(
    long Id,
    long FolderId,
    string FolderPath,
    DateTime DateUtc,
    DateTime ArchivedUtc,
    string From,
    string To,
    string? Subject,
    long Size,
    bool HasAttachments,
    int Priority)
{
    public string FromName => DisplayName(From);
    public static string DisplayName(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return "";
        int i = address.IndexOf('<');
        var name = i > 0 ? address.Substring(0, i).Trim().Trim('"', '\'').Trim() : "";
        return string.IsNullOrEmpty(name) ? address.Trim().Trim('<', '>') : name;
    }
}

public sealed record ArchiveStats(
    long MessageCount,
    long TotalMessageBytes,
    long DatabaseFileBytes,
    DateTime? OldestMessageUtc,
    DateTime? NewestMessageUtc,
    DateTime? LastArchivedUtc,
    bool IsProtected)
{
    public double? SavedFraction =>
        TotalMessageBytes > 0 && DatabaseFileBytes < TotalMessageBytes
            ? 1 - (double)DatabaseFileBytes / TotalMessageBytes
            : null;
}

public sealed record ArchiveCheckResult(
    DateTime CheckedUtc,
    long MessagesChecked,
    long PartsChecked,
    IReadOnlyList<string> Problems)
{
    public bool Ok => Problems.Count == 0;
}

public sealed class SearchCriteria
{
    public string? Query { get; set; }
    public bool InSubject { get; set; } = true;
    public bool InFromToCcBcc { get; set; } = true;
    public bool InBody { get; set; } = true;
    public bool InAttachmentNames { get; set; } = true;
    public bool InAttachmentContents { get; set; }

    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }

    public bool SortByRelevance { get; set; }

    public DateRangeType DateRange { get; set; } = DateRangeType.None;
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public int? Days { get; set; }

    public bool? HasAttachments { get; set; }
    public long? SizeMinBytes { get; set; }
    public long? SizeMaxBytes { get; set; }

    public long? FolderId { get; set; }
    public bool FolderRecurse { get; set; } = true;
    public IReadOnlyCollection<long>? AllowedFolderIds { get; set; }
    public int? Priority { get; set; }

    /// <summary>True when there is no criterion at all (minus sort, which is not a criterion).</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Query) &&
        string.IsNullOrWhiteSpace(From) && string.IsNullOrWhiteSpace(To) && string.IsNullOrWhiteSpace(Subject) &&
        DateRange == DateRangeType.None && HasAttachments is null &&
        SizeMinBytes is null && SizeMaxBytes is null && FolderId is null && Priority is null;
}

/// <summary>Import result summary: counts of archived, already archived, filtered, errors and cancellation outcome.</summary>
public sealed class ImportResult
{
    public int Archived { get; set; }
    /// <summary>Already contained (hash match).</summary>
    public int AlreadyArchived { get; set; }
    /// <summary>Skipped because of the configured time filter.</summary>
    public int Filtered { get; set; }
    public int Errors { get; set; }
    public bool Cancelled { get; set; }
    public TimeSpan Duration { get; set; }

    public override string ToString() =>
        MailVault.Core.Localization.CoreText.F("Result_Summary", Archived, AlreadyArchived, Filtered, Errors) +
        (Cancelled ? MailVault.Core.Localization.CoreText.T("Result_Cancelled") : "");
}

/// <summary>Progress of a long run: status line, counts and an optional log line.</summary>
public sealed record ProgressInfo(string? Status = null, int Processed = 0, int? Total = null, string? LogLine = null);

/// <summary>Header data of one message, without its content (MailArchive.GetHeaderRows).</summary>
public sealed record HeaderRow(
    long Id,
    long FolderId,
    DateTime DateUtc,
    string From,
    string To,
    string Cc,
    string Subject,
    string? MessageId,
    bool HasAttachments);

public enum DateRangeType
{
    None,
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    ThisYear,
    LastYear,
    OlderThanDays,
    NotOlderThanDays,
    Custom,
}

/// <summary>What opens a protected archive: its password, or the recovery key (with the key file from the emergency sheet).</summary>
public sealed record ArchiveCredentials(string? Password, string? RecoveryKey = null, KeyVault.KeyFile? SheetKeyFile = null);

/// <summary>What a folder holds (ArchiveImport.Inspect).</summary>
public enum ArchiveFolderKind { NotAnArchive, Plain, Protected, KeyFileMissing }

/// <summary>Writes one archived message as a PDF file.</summary>
public interface IMessagePdfWriter
{
    Task WriteAsync(long messageId, string path, CancellationToken ct);
}
