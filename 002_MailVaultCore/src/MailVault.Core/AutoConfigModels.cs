namespace MailVault.Core;

/// <summary>
/// One server endpoint of a recommendation, used alike for IMAP, POP3 and SMTP.
/// </summary>
public sealed record MailServerSettings(
    string Host,
    int Port,
    ConnectionSecurity Security,
    string? UserName,
    bool PasswordAllowed = true);

/// <summary>
/// Full IMAP + POP3 (+ optional SMTP submission) configuration recommended for an email address.
/// </summary>
public sealed record AutoConfigResult(
    MailServerSettings? Imap,
    MailServerSettings? Pop3,
    string Source,
    string? Hint,
    MailServerSettings? Smtp = null);
