using MailVault.Core;
using MailVault.Core.Localization;

namespace MailVault.Tests.Sources;

public class AutoConfigTests
{
    /// <summary>
    /// Three IMAP servers: plain with a password, SSL with OAuth only, and SSL with a password
    /// using placeholders; one POP3 and one SMTP server.
    /// </summary>
    private const string Xml = """
        <clientConfig version="1.1"><emailProvider id="example.org">
          <incomingServer type="imap"><hostname>plain.example.org</hostname><port>143</port><socketType>plain</socketType>
            <username>%EMAILADDRESS%</username><authentication>password-cleartext</authentication></incomingServer>
          <incomingServer type="imap"><hostname>oauth.example.org</hostname><port>993</port><socketType>SSL</socketType>
            <username>%EMAILADDRESS%</username><authentication>OAuth2</authentication></incomingServer>
          <incomingServer type="imap"><hostname>imap.%EMAILDOMAIN%</hostname><port>993</port><socketType>SSL</socketType>
            <username>%EMAILLOCALPART%</username><authentication>password-cleartext</authentication></incomingServer>
          <incomingServer type="pop3"><hostname>pop.example.org</hostname><port>110</port><socketType>STARTTLS</socketType>
            <username>%EMAILADDRESS%</username></incomingServer>
          <outgoingServer type="smtp"><hostname>smtp.example.org</hostname><port>465</port><socketType>SSL</socketType>
            <username>%EMAILADDRESS%</username></outgoingServer>
        </emailProvider></clientConfig>
        """;

    [Fact]
    public void Parse_prefers_encrypted_password_servers_and_fills_in_the_address()
    {
        // Placeholders are filled in: %EMAILDOMAIN% becomes example.org and %EMAILLOCALPART%
        // becomes jo.
        var r = AutoConfig.Parse(Xml, "jo@example.org", "jo", "example.org", "src")!;
        Assert.Equal(new MailServerSettings("imap.example.org", 993, ConnectionSecurity.SslOnConnect, "jo"), r.Imap);
        Assert.Equal(new MailServerSettings("pop.example.org", 110, ConnectionSecurity.StartTls, "jo@example.org"), r.Pop3);
        Assert.Equal(("smtp.example.org", 465, "src", null), (r.Smtp!.Host, r.Smtp.Port, r.Source, r.Hint));

        // With no password server left, the first encrypted OAuth server is taken, marked as not
        // allowing a password, and the hint says so.
        var oauthOnly = AutoConfig.Parse(Xml.Replace("password-cleartext", "OAuth2"), "jo@example.org", "jo", "example.org", "src")!;
        Assert.Equal(("oauth.example.org", false), (oauthOnly.Imap!.Host, oauthOnly.Imap.PasswordAllowed));
        Assert.Equal(CoreText.T("AutoCfg_OAuthOnly"), oauthOnly.Hint);

        // Broken XML and a config without servers both give null rather than throwing.
        Assert.Null(AutoConfig.Parse("<clientConfig><broken>", "jo@example.org", "jo", "example.org", "src"));
        Assert.Null(AutoConfig.Parse("<clientConfig/>", "jo@example.org", "jo", "example.org", "src"));
    }

    [Theory]
    [InlineData("mx01.mail.example.com", "example.com")]
    [InlineData("mx.example.co.uk", "example.co.uk")]
    [InlineData("a.b.example.org", "example.org")]
    [InlineData("example.de", "example.de")]
    public void BaseDomain_strips_subdomains(string host, string expected) =>
        Assert.Equal(expected, AutoConfig.BaseDomain(host));
}
