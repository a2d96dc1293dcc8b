/*
 * Shared by the IMAP and POP3 sources: Resolve turns a profile's security setting into a port and
 * MailKit socket option for connecting, AuthenticateAsync signs in on a connected client by
 * password or OAuth2 token, and ToBytesAsync buffers a whole stream in memory.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace MailVault.Core.Sources;

// Shared helper functions for IMAP and POP3 retrieval.
internal static class ServerHelpers
{
    public static (int port, SecureSocketOptions opts) Resolve(ArchiveProfile p, int sslPort, int plainPort)
    {
        switch (p.Security)
        {
            case ConnectionSecurity.SslOnConnect: return (p.Port > 0 ? p.Port : sslPort, SecureSocketOptions.SslOnConnect);
            case ConnectionSecurity.StartTls: return (p.Port > 0 ? p.Port : plainPort, SecureSocketOptions.StartTls);
            case ConnectionSecurity.None: return (p.Port > 0 ? p.Port : plainPort, SecureSocketOptions.None);
            // A profile port of zero falls back to the mode's default port; e.g. with sslPort 993
            // and plainPort 143, port 0 gives (993, Auto) and port 143 gives (143,
            // StartTlsWhenAvailable).
            default: return (p.Port > 0 ? p.Port : sslPort, p.Port == plainPort ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.Auto);
        }
    }

    public static async Task AuthenticateAsync(MailService client, ArchiveProfile p, CancellationToken ct)
    {
        // Password profiles sign in with user name/password; all others fetch
        // an access token and authenticate via XOAUTH2.
        if (p.AuthMethod == MailAuth.Password)
        {
            await client.AuthenticateAsync(p.UserName, p.Password, ct);
        }
        else
        {
            string token = await OAuth.OAuthService.Require().GetAccessTokenAsync(p, ct);
            await client.AuthenticateAsync(new MailKit.Security.SaslMechanismOAuth2(p.UserName, token), ct);
        }
    }

    public static async Task<byte[]> ToBytesAsync(Stream s, CancellationToken ct)
    {
        // The stream is copied to its end before returning, so the whole content is held in
        // memory.
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ct);
        return ms.ToArray();
    }
}
