namespace MailVault.Core.Updates;

/// <summary>Puts the running copy of the program into the install folder, from where it updates itself.</summary>
public static class Installer
{
    /// <summary>
    /// Copies every file of <paramref name="source"/> into <paramref name="target"/> and writes its install.json;
    /// an install.json already there keeps its channel and feed.
    /// </summary>
    public static void Install(string source, string target)
    {
        var info = InstallInfo.Load(target) ?? new InstallInfo { FeedUrl = UpdateManager.DefaultFeedBase + UpdateManager.FeedFile };
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to, overwrite: true);
        }
        info.SourceDirectory = source;
        info.InstalledUtc = DateTime.UtcNow;
        info.Save(target);
    }
}
