using System.Text.Json;
using System.Text.Json.Nodes;
using MailVault.Core;
using MailVault.Core.Ai;
using MailVault.Core.OAuth;

namespace MailVault.App.Services;

/// <summary>
/// The program's settings: a JSON file in the user's application data, or beside the program when
/// that file is there (portable). Passwords, keys and client secrets are stored through <see cref="Secret"/>.
/// </summary>
public sealed class AppSettings
{
    /// <summary>"system" or a code of <see cref="Localization.L.Supported"/>.</summary>
    public string Language { get; set; } = "system";
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
    public string? DataDirectory { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool BlockExternalContent { get; set; } = true;
    public string? LastExportDirectory { get; set; }
    public WebAccessSettings Web { get; set; } = new();
    public NotificationSettings Notification { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public ArchiveCheckSettings ArchiveCheck { get; set; } = new();
    /// <summary>The user's own OAuth app registrations, handed to OAuthProviders.ApplyUserClients.</summary>
    public OAuthClientSettings? OAuth { get; set; } = new();
    public AiSettings Ai { get; set; } = new();

    private const string FileName = "MailVault.settings.json";
    private static string PortablePath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>A settings file beside the program makes the program portable: settings and archive stay with it.</summary>
    public static bool IsPortable => File.Exists(PortablePath);

    private static string SettingsPath => IsPortable ? PortablePath
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MailVault", FileName);

    /// <summary>Offered by the first run.</summary>
    public static string DefaultDataDirectory => IsPortable
        ? Path.Combine(AppContext.BaseDirectory, "Archive")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MailVault");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The secret values inside the sections (section, property).</summary>
    private static readonly (string Section, string Key)[] Secrets =
        [("Notification", "Password"), ("Ai", "ApiKey"), ("OAuth", "GoogleClientSecret")];

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new();
            var node = JsonNode.Parse(File.ReadAllText(SettingsPath));
            MapSecrets(node, s => Secret.Unprotect(s, "Settings"));
            return node.Deserialize<AppSettings>(Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(); // unreadable settings: start as on a first run
        }
    }

    public void Save()
    {
        var node = JsonSerializer.SerializeToNode(this, Json);
        MapSecrets(node, s => Secret.Protect(s, "Settings") ?? "");
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, node!.ToJsonString(Json));
    }

    private static void MapSecrets(JsonNode? root, Func<string?, string> map)
    {
        foreach (var (section, key) in Secrets)
            if (root?[section] is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s))
                o[key] = map(s);
    }
}

/// <summary>The local web GUI (WebHost).</summary>
public sealed class WebAccessSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 8025;
    public bool LanAccess { get; set; } = true;
}

/// <summary>Update checks (UpdateService).</summary>
public sealed class UpdateSettings
{
    public bool AutoCheck { get; set; } = true;
    public bool AutoInstall { get; set; }
    public DateTime? LastCheckUtc { get; set; }
}

/// <summary>The archive check (ArchiveCheckService) and its last result.</summary>
public sealed class ArchiveCheckSettings
{
    public bool Automatic { get; set; } = true;
    public DateTime? LastUtc { get; set; }
    public bool? LastOk { get; set; }
    public long LastMessages { get; set; }
    public List<string> LastProblems { get; set; } = [];
    /// <summary>The archive folder the last result belongs to.</summary>
    public string? DataDirectory { get; set; }
}
