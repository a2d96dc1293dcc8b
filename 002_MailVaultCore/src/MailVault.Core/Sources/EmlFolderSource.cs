/*
 * Reads a directory of .eml files as a mail source. Folders yields the directory itself with an
 * empty path and, when recursive, every subfolder with its relative path split into segments.
 * ListFoldersAsync and EnumerateAsync both use that same walk, so their folder paths agree. Each
 * message carries only its folder, its file size and a loader that reads the file's bytes when
 * called; headers and date stay unset.
 */
using System.Runtime.CompilerServices;
using MailVault.Core.Localization;

namespace MailVault.Core.Sources;

/// <summary>A folder of .eml files; with <paramref name="recursive"/> its subfolders become folder paths.</summary>
public sealed class EmlFolderSource(string path, bool recursive) : IMailSource
{
    public string DisplayName => path;

    public Task ConnectAsync(CancellationToken ct) =>
        Directory.Exists(path) ? Task.CompletedTask : throw new DirectoryNotFoundException(path);

    /// <summary>The folder itself (empty path) and, when recursive, every subfolder.</summary>
    private IEnumerable<(IReadOnlyList<string> Path, string Dir)> Folders()
    {
        yield return ([], path);
        if (!recursive) yield break;
        // Sorting gives a fixed folder order; a subfolder a/b below the directory becomes the path
        // ["a", "b"].
        foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).Order())
            yield return (Path.GetRelativePath(path, dir).Split(Path.DirectorySeparatorChar), dir);
    }

    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(Folders().Select(f => f.Path).ToList());

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter, IProgress<ProgressInfo>? progress,
        [EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var (folder, dir) in Folders())
        {
            if (!folderFilter(folder)) continue;
            // The directory itself is named by its full path in progress; subfolders are named by
            // their segments joined with '/'.
            var name = folder.Count == 0 ? path : string.Join("/", folder);
            progress?.Report(new ProgressInfo(CoreText.F("Source_ReadingFolder", name), 0, null, CoreText.F("Source_FolderLog", name)));
            // Case-insensitive matching also picks up ".EML" files; sorting keeps the read order
            // the same across runs.
            foreach (var file in Directory.EnumerateFiles(dir, "*.eml", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Order())
            {
                ct.ThrowIfCancellationRequested();
                yield return new SourceMessage
                {
                    FolderPath = folder,
                    Size = new FileInfo(file).Length,
                    LoadRawAsync = t => File.ReadAllBytesAsync(file, t),
                };
            }
        }
        // Nothing else in the method is awaited; this await keeps it a valid async iterator.
        await Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
