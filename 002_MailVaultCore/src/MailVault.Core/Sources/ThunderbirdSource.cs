/*
 * Finds Thunderbird mailboxes on disk and streams their messages. The profile directory comes from
 * the constructor or, when that is null, from every subdirectory of the application-data Profiles
 * folder. FindMailboxes walks each profile's Mail and ImapMail account folders, recursing through
 * .sbd directories, and records mbox files and Maildir folders as Box entries. ListFoldersAsync
 * and EnumerateAsync each rescan the disk rather than caching. Maildir messages are yielded file
 * by file, while mbox files are handed to MboxSource.
 */
namespace MailVault.Core.Sources;

using System.Linq;
using System.Runtime.CompilerServices;
using MailVault.Core.Localization;

/// <summary>
/// Reads Thunderbird mailboxes via mbox and Maildir access.
/// </summary>
public sealed class ThunderbirdSource(string? profileDir) : IMailSource
{
    public string DisplayName => "Mozilla Thunderbird";

    public static IReadOnlyList<string> FindProfiles()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Thunderbird", "Profiles");
        return Directory.Exists(root) ? Directory.GetDirectories(root) : [];
    }

    private IEnumerable<string> Profiles() =>
        profileDir is null ? FindProfiles() : [profileDir];

    public Task ConnectAsync(CancellationToken ct)
    {
        // This check only needs one candidate profile directory to exist; mailboxes are found
        // later, when folders are listed or enumerated.
        if (!Profiles().Any(Directory.Exists))
            throw new DirectoryNotFoundException(CoreText.T("Source_NoThunderbird"));
        return Task.CompletedTask;
    }

    private List<Box> FindMailboxes()
    {
        var boxes = new List<Box>();
        foreach (var profile in Profiles().Where(Directory.Exists))
            foreach (var root in new[] { "Mail", "ImapMail" })
            {
                var dir = Path.Combine(profile, root);
                if (Directory.Exists(dir))
                    foreach (var acct in Directory.GetDirectories(dir))
                        Scan(acct, [Path.GetFileName(acct)], boxes);
            }
        return boxes;
    }

    private static void Scan(string dir, IReadOnlyList<string> prefix, List<Box> boxes)
    {
        foreach (var file in Directory.GetFiles(dir))
        {
            var name = Path.GetFileName(file);
            // Index and auxiliary files, matched by extension, and dot-files are skipped.
            if (IgnoredExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()) || name.StartsWith('.'))
                continue;
            // an mbox file has no extension or is accompanied by a .msf
            if (Path.HasExtension(name) && !File.Exists(file + ".msf"))
                continue;
            if (new FileInfo(file).Length == 0)
                continue;
            boxes.Add(new Box(prefix.Append(name).ToList(), file, IsMaildir: false));
        }

        foreach (var sub in Directory.GetDirectories(dir))
        {
            var name = Path.GetFileName(sub);
            // A "Foo.sbd" directory holds the subfolders of mailbox "Foo", so its four-character
            // suffix is stripped and it is scanned with prefix [..., "Foo"]; a directory with a
            // "cur" subfolder is taken as Maildir.
            if (name.EndsWith(".sbd", StringComparison.OrdinalIgnoreCase))
                Scan(sub, [.. prefix, name[..^4]], boxes);
            else if (Directory.Exists(Path.Combine(sub, "cur")))
                boxes.Add(new Box([.. prefix, name], sub, IsMaildir: true));
        }
    }

    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(
            FindMailboxes().Select(b => b.Path).ToList());

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter,
        IProgress<ProgressInfo>? progress,
        [EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var box in FindMailboxes())
        {
            // The filter sees the full path, which starts with the account directory name.
            if (!folderFilter(box.Path))
                continue;
            progress?.Report(new ProgressInfo(
                CoreText.F("Source_ReadingFolder", string.Join("/", box.Path)), 0, null,
                CoreText.F("Source_FolderLog", string.Join("/", box.Path))));

            if (box.IsMaildir)
            {
                // Only "cur" and "new" are read; messages carry no date or headers, just the size
                // and a loader that reads the file when invoked.
                foreach (var sub in new[] { "cur", "new" })
                {
                    var d = Path.Combine(box.Location, sub);
                    if (!Directory.Exists(d))
                        continue;
                    foreach (var f in Directory.EnumerateFiles(d))
                        yield return new SourceMessage
                        {
                            FolderPath = box.Path,
                            Size = new FileInfo(f).Length,
                            LoadRawAsync = t => File.ReadAllBytesAsync(f, t),
                        };
                }
                continue;
            }

            // Passing the box path makes the mbox messages report this folder; the inner filter
            // accepts everything since the box already passed, and the stream goes through
            // CatchInvalidData with the same progress reporter.
            await using var mbox = new MboxSource(box.Location, box.Path);
            await foreach (var m in mbox.EnumerateAsync(_ => true, progress, ct)
                .CatchInvalidData(progress))
                yield return m;
        }
    }

    /// <summary>
    /// No handles stay open here, because each MboxSource is disposed when its box is finished.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Companion/index files that are not messages.</summary>
    private static readonly string[] IgnoredExtensions =
        [".msf", ".dat", ".json", ".sqlite", ".html", ".js", ".txt", ".bak", ".rdf", ".mab", ".lock"];

    /// <summary>
    /// Location is the mbox file or the Maildir directory.
    /// </summary>
    private sealed record Box(IReadOnlyList<string> Path, string Location, bool IsMaildir);
}
