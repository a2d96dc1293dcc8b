/*
 * Maps an exception to a short localized message for the user, testing specific MailKit, socket
 * and file exception types before falling back to the exception's own message. Server-supplied
 * text is kept, either embedded in the formatted message or appended through Detail.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>
/// Turns technical exceptions into a short, understandable message for the
/// user (instead of the libraries' raw stack trace fragments).
/// </summary>
public static class ErrorText
{
    public static string Describe(Exception ex)
    {
        // A task faulting with one inner exception is unwrapped so it maps like that exception; an
        // aggregate with several inner exceptions reaches the default arm.
        if (ex is AggregateException { InnerExceptions.Count: 1 } agg)
            ex = agg.InnerException!;

        // Arm order matters: the app-password match must precede the general authentication arm,
        // and FileNotFound, DirectoryNotFound and the socket-wrapping IOException must precede the
        // generic IOException arm, since all three are IOExceptions.
        return ex switch
        {
            AuthenticationException a when a.Message.Contains("Application-specific", StringComparison.OrdinalIgnoreCase)
                                            || a.Message.Contains("app password", StringComparison.OrdinalIgnoreCase)
                => CoreText.T("Err_AppPasswordRequired"),
            AuthenticationException a
                => CoreText.T("Err_AuthFailed") + Detail(a.Message),
            SslHandshakeException s => CoreText.T("Err_Tls") + Detail(s.Message),
            SocketException s => s.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.NoData => CoreText.T("Err_HostNotFound"),
                SocketError.ConnectionRefused => CoreText.T("Err_ConnectionRefused"),
                SocketError.TimedOut => CoreText.T("Err_Timeout"),
                _ => CoreText.F("Err_Network", s.Message)
            },
            TimeoutException => CoreText.T("Err_Timeout"),
            ImapCommandException imap => CoreText.F("Err_Imap", imap.ResponseText),
            Pop3CommandException pop => CoreText.F("Err_Pop3", pop.StatusText),
            SmtpCommandException smtp => CoreText.F("Err_Smtp", (int)smtp.StatusCode, smtp.Message),
            ProtocolException p => CoreText.T("Err_Protocol") + Detail(p.Message),
            ServiceNotConnectedException => CoreText.T("Err_NotConnected"),
            FileNotFoundException f => CoreText.F("Err_FileNotFound", f.FileName ?? f.Message),
            DirectoryNotFoundException d => CoreText.F("Err_DirectoryNotFound", d.Message),
            IOException io when io.InnerException is SocketException so => Describe(so),
            IOException io => CoreText.F("Err_Io", io.Message),
            UnauthorizedAccessException => CoreText.T("Err_AccessDenied"),
            _ => ex.Message
        };
    }

    /// <summary>
    /// Returns an empty suffix for a blank message, otherwise the trimmed server text formatted as
    /// a detail.
    /// </summary>
    private static string Detail(string? message)
        => string.IsNullOrWhiteSpace(message) ? "" : CoreText.F("Err_ServerDetail", message.Trim());
}
