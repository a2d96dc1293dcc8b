namespace MailVault.Core.Sources;

using MimeKit;

/// <summary>
/// Eine Nachricht aus einer Quelle. Die Rohdaten werden lazy geladen, damit große Postfächer
/// nicht komplett im Speicher landen.
/// </summary>
public sealed class SourceMessage
{
    /// <summary>Ordnerpfad der Nachricht, z.B. ["INBOX", "Projekte"].</summary>
    public required IReadOnlyList<string> FolderPath { get; init; }

    /// <summary>Optional bereits bekannte Header.</summary>
    public HeaderList? Headers { get; init; }

    /// <summary>Rohgröße der Nachricht in Bytes, falls bekannt.</summary>
    public long Size { get; init; }

    public required Func<CancellationToken, Task<byte[]>> LoadRawAsync { get; init; }

    public DateTimeOffset? Date { get; init; }
}
