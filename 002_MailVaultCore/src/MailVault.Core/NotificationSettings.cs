using System.Text.Json.Serialization;

namespace MailVault.Core;

/// <summary>Failure e-mails: the SMTP server they go through and who gets them (the desktop keeps it in its settings).</summary>
public sealed record NotificationSettings
{
    /// <summary>
    /// Kept apart from IsConfigured, so a complete setup can be switched off without being lost.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>One or more recipients, separated by ',', ';' or new lines.</summary>
    public string To { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    /// <summary>0: the default port of <see cref="Security"/>.</summary>
    public int SmtpPort { get; set; }
    public ConnectionSecurity Security { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Sender address; empty: the user name.</summary>
    public string From { get; set; } = "";
    public bool AcceptInvalidCertificates { get; set; }
    /// <summary>
    /// The initializers give 2, 24 and true when these values are absent from the deserialized
    /// settings.
    /// </summary>
    public int FailureThreshold { get; set; } = 2;
    public int RepeatHours { get; set; } = 24;
    public bool NotifyOnRecovery { get; set; } = true;

    /// <summary>Server and recipient given; whether mails go out at all is <see cref="Enabled"/>.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(To);
}

/// <summary>Sends one notification e-mail.</summary>
public interface INotifier
{
    /// <summary>
    /// Called with a finished subject and body. ct cancels the send.
    /// </summary>
    Task SendAsync(string subject, string body, CancellationToken ct);
}
