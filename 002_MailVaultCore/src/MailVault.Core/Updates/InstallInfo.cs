using System.Text.Json;
using System.Text.Json.Serialization;

namespace MailVault.Core.Updates;

/// <summary>
/// <para>
/// Which update channel this MailVault installation follows and where from.
/// </para>
/// <para>
/// It lives in the installation folder as <c>install.json</c>, NOT in the
/// user profile: one installed copy of the program follows one channel.
/// </para>
/// <para>
/// Channels: <c>stable</c> (releases only), <c>beta</c> and <c>main</c>
/// (both include pre-releases).
/// </para>
/// </summary>
public sealed class InstallInfo
{
    public const string FileName = "install.json";

    public string Channel { get; set; } = "stable";
    public string FeedUrl { get; set; } = "";
    public string RepoUrl { get; set; } = "";
    public string SourceDirectory { get; set; } = "";
    public DateTime? InstalledUtc { get; set; }

    [JsonIgnore]
    public bool IncludesPrereleases => Channel is "beta" or "main";

    public static string PathFor(string installDir) => Path.Combine(installDir, FileName);

    public static InstallInfo? Load(string installDir)
    {
        var path = PathFor(installDir);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstallInfo>(File.ReadAllText(path))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(string installDir)
        => File.WriteAllText(PathFor(installDir),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
