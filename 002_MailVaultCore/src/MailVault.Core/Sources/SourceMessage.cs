namespace MailVault.Core.Sources;

using MimeKit;

/// <summary>
/// A message from a source. The raw data is loaded lazily so that large mailboxes
/// do not end up entirely in memory.
/// </summary>
public sealed class SourceMessage
{
    /// <summary>Folder path of the message, e.g. ["INBOX", "Projects"].</summary>
    public required IReadOnlyList<string> FolderPath { get; init; }

    /// <summary>Optionally, headers that are already known.</summary>
    public HeaderList? Headers { get; init; }

    /// <summary>Raw size of the message in bytes, if known.</summary>
    public long Size { get; init; }

    /// <summary>
    /// Called only when the content is needed. Each call may read the data again; the Maildir
    /// loader reads the file on every call.
    /// </summary>
    public required Func<CancellationToken, Task<byte[]>> LoadRawAsync { get; init; }

    /// <summary>
    /// Null when the source gives no date.
    /// </summary>
    public DateTimeOffset? Date { get; init; }
}
