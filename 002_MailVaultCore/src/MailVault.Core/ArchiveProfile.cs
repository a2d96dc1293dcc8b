using System.Globalization;
using System.Text.Json.Serialization;
using MailVault.Core.Localization;

namespace MailVault.Core;

public enum ProfileType { Imap, Pop3, EmlFolder, Mbox, OutlookPst, Thunderbird }

/// <summary>How a server profile signs in.</summary>
public enum MailAuth { Password, Microsoft, GoogleOAuth }

/// <summary>Order matters: the editors' combo boxes cast their index.</summary>
public enum ConnectionSecurity { Auto, SslOnConnect, StartTls, None }

/// <summary>Order matters: ScheduleBox index.</summary>
public enum ScheduleKind { None, Interval, Daily }

/// <summary>One archive profile: where mail comes from, what is taken, where it goes and when it runs.</summary>
public sealed class ArchiveProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ProfileType Type { get; set; }

    // Server sources
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public ConnectionSecurity Security { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>Plain text in memory; ProfileStore writes it only through <see cref="Secret"/>.</summary>
    [JsonIgnore] public string Password { get; set; } = "";
    public MailAuth AuthMethod { get; set; }
    public bool AcceptInvalidCertificates { get; set; }

    // File sources
    public string Path { get; set; } = "";
    public bool Recursive { get; set; } = true;

    // Filters and target
    public List<string> IncludeFolders { get; set; } = [];
    public List<string> ExcludeFolders { get; set; } = [];
    public bool ExcludeSpecialFolders { get; set; } = true;
    public int? OnlyNewerThanDays { get; set; }
    public string TargetFolder { get; set; } = "";

    // Schedule
    public ScheduleKind Schedule { get; set; }
    public int IntervalMinutes { get; set; } = 60;
    public string? DailyTime { get; set; } = "02:00";

    // Run state
    public DateTime? LastRunUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public string? LastError { get; set; }
    public string? LastResult { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTime? FailureNotifiedUtc { get; set; }

    [JsonIgnore] public bool IsServer => Type is ProfileType.Imap or ProfileType.Pop3;

    [JsonIgnore] public string TypeDisplayName => CoreText.T("ProfileType_" + Type);

    /// <summary>The archive folder the messages go to: the target, else the profile's name, else its type.</summary>
    [JsonIgnore]
    public string EffectiveTargetFolder =>
        !string.IsNullOrWhiteSpace(TargetFolder) ? TargetFolder.Trim()
        : !string.IsNullOrWhiteSpace(Name) ? Name.Trim()
        : TypeDisplayName;

    [JsonIgnore]
    public string ScheduleDisplay => Schedule switch
    {
        ScheduleKind.Interval => CoreText.F("Schedule_Interval", Math.Max(5, IntervalMinutes)),
        ScheduleKind.Daily => CoreText.F("Schedule_Daily", DailyTime),
        _ => CoreText.T("Schedule_None"),
    };

    public ArchiveProfile Clone()
    {
        var copy = (ArchiveProfile)MemberwiseClone();
        copy.IncludeFolders = [.. IncludeFolders];
        copy.ExcludeFolders = [.. ExcludeFolders];
        return copy;
    }

    /// <summary>Reads a wall-clock time such as "7:30", "07:30" or "0730".</summary>
    public static bool TryParseTime(string text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return TimeSpan.TryParseExact(text.Trim(), [@"h\:mm", @"hh\:mm", "hhmm"], CultureInfo.InvariantCulture, out time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
    }
}
