using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailVault.Core.Localization;

namespace MailVault.Core.Updates;

/// <summary>
/// Updates of an installed copy: reads the release feed, downloads and checks the package,
/// and writes the batch script that swaps the files once the program has ended.
/// The feed is <c>releases.json</c> under the feed base (any static web server will do):
/// <c>{ "releases": [ { "version", "publishedUtc", "notes": { "en": [..] }, "package": { "url", "size", "sha256" } } ] }</c>,
/// a package URL may be relative to the feed; the package is a zip of the program folder.
/// </summary>
public sealed class UpdateManager(InstallInfo install, string installDir)
{
    /// <summary>Name of the environment variable that points the feed at another server.</summary>
    public const string FeedVariable = "MAILVAULT_UPDATE_FEED";
    public const string DefaultFeedBase = "https://mailvault.example/updates/";
    public const string FeedFile = "releases.json";
    private const string ExeName = "MailVault.exe";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where "install" puts the program: per user, so updates need no administrator.</summary>
    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MailVault");

    /// <summary>The copy of the previous version and the <c>update.log</c> of the apply script.</summary>
    public static string BackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailVault", "UpdateBackup");

    /// <summary>The feed base from <see cref="FeedVariable"/>; null when unset.</summary>
    public static string? FeedBaseFromEnvironment =>
        Environment.GetEnvironmentVariable(FeedVariable) is { Length: > 0 } value ? value : null;

    /// <summary>The environment's feed base wins over the install's FeedUrl.</summary>
    private Uri FeedUri =>
        FeedBaseFromEnvironment is { } feedBase ? new Uri(new Uri(feedBase.TrimEnd('/') + "/"), FeedFile)
        : new Uri(install.FeedUrl.Length > 0 ? install.FeedUrl : DefaultFeedBase + FeedFile);

    public async Task<UpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        var current = BuildInfo.Current.Version;
        try
        {
            var newest = (await LoadFeedAsync(ct))
                .Where(r => install.IncludesPrereleases || !r.Prerelease)
                .MaxBy(r => r.Version);
            return newest is not null && newest.Version.CompareTo(SemVersion.Parse(current)) > 0
                ? new UpdateCheck(newest.Version.ToString(), newest,
                    newest.NotesFor(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName))
                : new UpdateCheck(current, null, []);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return new UpdateCheck(current, null, [], CoreText.F("Update_FeedProblem", ErrorText.Describe(ex)));
        }
    }

    private async Task<List<ReleaseInfo>> LoadFeedAsync(CancellationToken ct)
    {
        var feedUri = FeedUri;
        var releases = (await Http.GetFromJsonAsync<Feed>(feedUri, Json, ct))?.Releases
            ?? throw new JsonException(CoreText.T("Update_FeedEmpty"));
        // Versions that do not parse and entries without a package are left out; package URLs may be relative to the feed.
        return [.. from r in releases
                   let version = SemVersion.Parse(r.Version)
                   where version is not null && r.Package is not null
                   select new ReleaseInfo(version, r.PublishedUtc, r.Notes ?? new Dictionary<string, IReadOnlyList<string>>(),
                       r.Package! with { Url = new Uri(feedUri, r.Package.Url).AbsoluteUri })];
    }

    private sealed record Feed(List<FeedRelease> Releases);

    private sealed record FeedRelease(string? Version, DateTime? PublishedUtc,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? Notes, ReleasePackage? Package);

    /// <summary>
    /// Downloads the package of <paramref name="check"/>, checks its size and SHA-256, and unpacks it into a new
    /// staging folder (returned). A package that does not match stages nothing.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateCheck check,
        IProgress<(string Stage, double? Percent)>? progress = null, CancellationToken ct = default)
    {
        var package = check.Release!.Package;
        var stage = CoreText.F("Update_Downloading", check.TargetVersion);
        var file = Path.Combine(Path.GetTempPath(), $"mailvault-{Guid.NewGuid():N}-{package.FileName}");
        try
        {
            progress?.Report((stage, 0));
            using var response = await Http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(file))
            {
                var buffer = new byte[81920];
                int n, percent = 0;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    var p = package.Size > 0 ? (int)(done * 100 / package.Size) : 0;
                    if (p != percent) progress?.Report((stage, percent = p));
                }
            }
            if (done != package.Size)
                throw new InvalidDataException(CoreText.F("Update_SizeMismatch", package.FileName, done, package.Size));
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(CoreText.F("Update_ChecksumMismatch", package.FileName));

            progress?.Report((CoreText.T("Update_Unpacking"), null));
            var staging = Directory.CreateTempSubdirectory("mailvault-update-").FullName;
            ZipFile.ExtractToDirectory(file, staging);
            return staging;
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Writes the batch script (beside the staging folder) that waits for <paramref name="processId"/> to end,
    /// keeps a backup, copies the staged files over the install folder and starts the program again
    /// with <c>--updated</c>, or restores the backup and starts it with <c>--update-failed</c>.
    /// </summary>
    public string WriteApplyScript(string staging, int processId, string version, string args)
    {
        var script = staging.TrimEnd('\\', '/') + ".cmd";
        var backup = Path.Combine(BackupRoot, "previous");
        var log = Path.Combine(BackupRoot, "update.log");
        var exe = Path.Combine(installDir, ExeName);
        var text = $"""
            @echo off
            chcp 65001 >nul
            if not exist "{BackupRoot}" mkdir "{BackupRoot}"
            echo %date% %time% Update to {version} >> "{log}"
            :wait
            tasklist /FI "PID eq {processId}" /NH 2>nul | find "{processId}" >nul && (timeout /t 1 /nobreak >nul & goto wait)
            if exist "{backup}" rd /s /q "{backup}"
            robocopy "{installDir}" "{backup}" /MIR /R:2 /W:1 /NP /NFL /NDL >> "{log}"
            if errorlevel 8 goto failed
            robocopy "{staging}" "{installDir}" /E /R:10 /W:1 /NP /NFL /NDL >> "{log}"
            if errorlevel 8 goto restore
            echo Update done. >> "{log}"
            rd /s /q "{staging}"
            start "" "{exe}" --updated {args}
            exit /b 0
            :restore
            echo Update failed, restoring the backup. >> "{log}"
            robocopy "{backup}" "{installDir}" /MIR /R:10 /W:1 /NP /NFL /NDL >> "{log}"
            :failed
            start "" "{exe}" --update-failed {args}
            exit /b 1
            """;
        File.WriteAllText(script, text.ReplaceLineEndings("\r\n"), new UTF8Encoding(false));
        return script;
    }

    /// <summary>Starts the apply script without a window; it outlives the program (Windows).</summary>
    public static void LaunchApplyScript(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{path}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        });
}
