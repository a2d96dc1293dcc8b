/*
 * Tests the update path from feed check to install. A FileServer serves a JSON feed and a zip
 * package from a temp folder. UpdateManager compares the feed with the running build version, then
 * downloads and verifies the package. Installer copies a program folder and writes InstallInfo.
 * Versions are derived from BuildInfo at run time, so the tests keep working as the build version
 * changes. The environment variable and the UI culture are process-wide, so they are restored in
 * finally.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MailVault.Core.Localization;
using MailVault.Core.Updates;

namespace MailVault.Tests.Updates;

public class UpdateTests
{
    private static readonly SemVersion Current = SemVersion.Parse(BuildInfo.Current.Version)!;
    /// <summary>
    /// One major version above the running build; for a build of 1.4.2 this is "2.0.0".
    /// </summary>
    private static readonly string Newer = $"{Current.Major + 1}.0.0";

    /// <summary>
    /// Builds one feed entry. The notes carry an English and a German list, so the chosen culture
    /// can be seen in the result.
    /// </summary>
    private static object Release(string version, string url = "p.zip", long size = 1, string sha = "00") => new
    {
        version, publishedUtc = DateTime.UtcNow,
        notes = new Dictionary<string, string[]> { ["en"] = [$"New in {version}"], ["de"] = [$"Neu in {version}"] },
        package = new { url, size, sha256 = sha }
    };

    private static void Feed(TempDir dir, params object[] releases) =>
        File.WriteAllText(dir.Sub(UpdateManager.FeedFile), JsonSerializer.Serialize(new { releases }));

    private static UpdateManager Manager(FileServer server, string channel = "stable", string install = "") =>
        new(new InstallInfo { Channel = channel, FeedUrl = server.Url + UpdateManager.FeedFile }, install);

    [Fact]
    public async Task Check_finds_a_newer_release_with_its_notes_through_the_environment_feed()
    {
        using var dir = new TempDir();
        using var server = new FileServer(dir.Path);
        // The release with an unparsable version must not break the check. The feed address comes
        // from the environment variable even though the InstallInfo passed below is empty.
        Feed(dir, Release(Current.ToString()), Release(Newer), Release("not-a-version"));
        Environment.SetEnvironmentVariable(UpdateManager.FeedVariable, server.Url.TrimEnd('/'));
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de");
        try
        {
            var check = await new UpdateManager(new InstallInfo(), dir.Path).CheckAsync();
            Assert.True(check.Available);
            Assert.Null(check.Problem);
            Assert.Equal(Newer, check.TargetVersion);
            Assert.Equal([$"Neu in {Newer}"], check.Changes);
            // The relative package URL "p.zip" is resolved against the feed's address.
            Assert.Equal(server.Url + "p.zip", check.Release!.Package.Url);
        }
        finally
        {
            Environment.SetEnvironmentVariable(UpdateManager.FeedVariable, null);
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public async Task Only_the_beta_channel_sees_a_prerelease_and_nothing_newer_is_not_available()
    {
        using var dir = new TempDir();
        using var server = new FileServer(dir.Path);
        var pre = $"{Newer}-rc.1";
        Feed(dir, Release(Current.ToString()), Release(pre));

        // The stable channel ignores the release candidate, so nothing is available. The target
        // stays the current version and no problem is reported.
        var stable = await Manager(server).CheckAsync();
        Assert.False(stable.Available);
        Assert.Null(stable.Problem);
        Assert.Equal(BuildInfo.Current.Version, stable.TargetVersion);

        var beta = await Manager(server, "beta").CheckAsync();
        Assert.True(beta.Available);
        Assert.Equal(pre, beta.TargetVersion);
    }

    [Theory]
    [InlineData("{ \"releases\": [ { \"version\": ")]
    [InlineData("null")]
    [InlineData(null)]
    public async Task A_broken_or_missing_feed_gives_a_problem(string? feed)
    {
        using var dir = new TempDir();
        using var server = new FileServer(dir.Path);
        if (feed is not null) File.WriteAllText(dir.Sub(UpdateManager.FeedFile), feed);
        var check = await Manager(server).CheckAsync();
        Assert.False(check.Available);
        Assert.NotNull(check.Problem);
    }

    /// <summary>
    /// Records only the stage names, so a test can tell whether unpacking was ever reported.
    /// </summary>
    private sealed class Stages : List<string>, IProgress<(string Stage, double? Percent)>
    {
        public void Report((string Stage, double? Percent) value) => Add(value.Stage);
    }

    [Fact]
    public async Task Download_stages_a_package_only_when_size_and_checksum_match()
    {
        using var dir = new TempDir();
        using var server = new FileServer(dir.Path);
        var content = dir.Sub("content");
        Directory.CreateDirectory(Path.Combine(content, "sub"));
        File.WriteAllText(Path.Combine(content, "sub", "MailVault.Core.dll"), "new build");
        ZipFile.CreateFromDirectory(content, dir.Sub("p.zip"));
        var bytes = File.ReadAllBytes(dir.Sub("p.zip"));
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));

        // First a wrong hash with the right size, then the right hash with a size one byte too
        // large. Both must throw InvalidDataException before any unpacking stage is reported.
        foreach (var (size, hash) in new[] { (bytes.Length, new string('0', 64)), (bytes.Length + 1, sha) })
        {
            Feed(dir, Release(Newer, size: size, sha: hash));
            var manager = Manager(server);
            var stages = new Stages();
            await Assert.ThrowsAsync<InvalidDataException>(async () => await manager.DownloadAsync(await manager.CheckAsync(), stages));
            Assert.DoesNotContain(CoreText.T("Update_Unpacking"), stages);
        }

        Feed(dir, Release(Newer, size: bytes.Length, sha: sha));
        var good = Manager(server);
        // DownloadAsync returns the staging folder that holds the unpacked tree, and the test
        // deletes it itself.
        var staging = await good.DownloadAsync(await good.CheckAsync());
        try
        {
            Assert.Equal("new build", File.ReadAllText(Path.Combine(staging, "sub", "MailVault.Core.dll")));
        }
        finally
        {
            Directory.Delete(staging, true);
        }
    }

    [Fact]
    public void Install_copies_the_program_and_keeps_the_channel_and_the_apply_script_has_what_it_needs()
    {
        using var dir = new TempDir();
        var source = dir.Sub("source");
        var target = dir.Sub("target");
        Directory.CreateDirectory(Path.Combine(source, "de"));
        File.WriteAllText(Path.Combine(source, "MailVault.exe"), "exe");
        File.WriteAllText(Path.Combine(source, "de", "MailVault.resources.dll"), "de");

        // The first install records the stable channel, the source folder, an install time and a
        // feed URL that ends in the feed file name.
        Installer.Install(source, target);
        Assert.Equal("de", File.ReadAllText(Path.Combine(target, "de", "MailVault.resources.dll")));
        var info = InstallInfo.Load(target)!;
        Assert.Equal(("stable", source), (info.Channel, info.SourceDirectory));
        Assert.EndsWith(UpdateManager.FeedFile, info.FeedUrl);
        Assert.NotNull(info.InstalledUtc);

        info.Channel = "beta";
        info.Save(target);
        // A second install over the same target keeps the channel already stored there.
        Installer.Install(source, target);
        Assert.Equal("beta", InstallInfo.Load(target)!.Channel);

        var staging = dir.Sub("staging");
        // The apply script is checked as text. It must contain the process id 4321, the quoted
        // staging and target folders, the log path under BackupRoot, both restart calls carrying
        // the extra argument, and the version.
        var script = File.ReadAllText(new UpdateManager(info, target).WriteApplyScript(staging, 4321, "9.0.0", "--background"));
        foreach (var part in new[] { "PID eq 4321", $"\"{staging}\" \"{target}\"", Path.Combine(UpdateManager.BackupRoot, "update.log"),
                     $"\"{Path.Combine(target, "MailVault.exe")}\" --updated --background", "--update-failed --background", "9.0.0" })
            Assert.Contains(part, script);
    }
}
