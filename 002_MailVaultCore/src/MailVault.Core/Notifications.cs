/*
 * Sends plain-text notification emails over SMTP with MailKit, driven by one NotificationSettings
 * object. ParseRecipients turns the configured recipient text into addresses, and BuildMessage
 * assembles the message from them. SendAsync checks that the settings are configured, builds the
 * message, picks the port and TLS mode, connects, authenticates when it can, then sends and
 * disconnects.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailVault.Core.Localization;
using MimeKit;

namespace MailVault.Core;

public sealed class SmtpNotifier : INotifier
{
    private readonly NotificationSettings _s;
    public SmtpNotifier(NotificationSettings settings) => _s = settings;

    public static IReadOnlyList<MailboxAddress> ParseRecipients(string text) =>
        text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a =>
            {
                if (!MailboxAddress.TryParse(a, out var m) || !m.Address.Contains('@'))
                    throw new FormatException(CoreText.F("Notify_InvalidRecipient", a));
                return m;
            }).ToList();

    public MimeMessage BuildMessage(string subject, string body)
    {
        var from = string.IsNullOrWhiteSpace(_s.From) ? _s.UserName : _s.From;
        var msg = new MimeMessage();
        // Only the address from From, or from UserName when From is blank, is kept; any display
        // name in the setting is replaced by the fixed one, and a value that cannot be parsed
        // throws.
        msg.From.Add(new MailboxAddress("MailVault Home", MailboxAddress.Parse(from).Address));
        msg.To.AddRange(ParseRecipients(_s.To));
        msg.Subject = subject;
        // Auto-Submitted marks the mail as machine-generated under RFC 3834, so autoresponders
        // should not reply to it.
        msg.Headers.Add("Auto-Submitted", "auto-generated");
        msg.Headers.Add("X-Mailer", "MailVault Home");
        msg.Body = new TextPart("plain") { Text = body };
        return msg;
    }

    public async Task SendAsync(string subject, string body, CancellationToken ct)
    {
        if (!_s.IsConfigured) throw new InvalidOperationException(CoreText.T("Notify_NotConfigured"));
        var msg = BuildMessage(subject, body);
        using var client = new SmtpClient();
        client.Timeout = 30000;
        if (_s.AcceptInvalidCertificates)
            client.ServerCertificateValidationCallback = static (_, _, _, _) => true;
        // A zero or negative SmtpPort picks the usual port for the mode: 465 for implicit TLS, 587
        // for STARTTLS, 25 for no encryption, and 587 with automatic negotiation otherwise.
        var (port, opt) = _s.Security switch
        {
            ConnectionSecurity.SslOnConnect => (_s.SmtpPort > 0 ? _s.SmtpPort : 465, SecureSocketOptions.SslOnConnect),
            ConnectionSecurity.StartTls => (_s.SmtpPort > 0 ? _s.SmtpPort : 587, SecureSocketOptions.StartTls),
            ConnectionSecurity.None => (_s.SmtpPort > 0 ? _s.SmtpPort : 25, SecureSocketOptions.None),
            _ => (_s.SmtpPort > 0 ? _s.SmtpPort : 587, SecureSocketOptions.Auto),
        };
        await client.ConnectAsync(_s.SmtpHost.Trim(), port, opt, ct);
        // Login is tried only when a user name is set and the server advertises AUTH; otherwise
        // the mail goes out without authentication.
        if (!string.IsNullOrEmpty(_s.UserName) &&
            client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            await client.AuthenticateAsync(_s.UserName, _s.Password, ct);
        await client.SendAsync(msg, ct);
        await client.DisconnectAsync(true, ct);
    }
}
