namespace MailVault.Core.Sources;

/// <summary>A place mail is read from (server, file or folder); SourceFactory makes one per profile.</summary>
public interface IMailSource : IAsyncDisposable
{
    string DisplayName { get; }

    /// <summary>
    /// The file and folder sources throw here when their path is missing.
    /// </summary>
    Task ConnectAsync(CancellationToken ct);

    /// <summary>Every folder of the source as its path.</summary>
    Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct);

    /// <summary>The messages of the folders the filter lets through.</summary>
    IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter, IProgress<ProgressInfo>? progress, CancellationToken ct);
}
