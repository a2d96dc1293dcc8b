namespace MailVault.Core.Sources;

// Interim, only so SourceFactory builds before issue 5 (Outlook data files) lands: the csproj drops this
// file as soon as stubs/XstReader exists. Delete it then.
public sealed class OutlookPstSource(string path) : IMailSource
{
    public string DisplayName => path;
    public Task ConnectAsync(CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct) => throw new NotSupportedException();
    public IAsyncEnumerable<SourceMessage> EnumerateAsync(Func<IReadOnlyList<string>, bool> folderFilter,
        IProgress<ProgressInfo>? progress, CancellationToken ct) => throw new NotSupportedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
