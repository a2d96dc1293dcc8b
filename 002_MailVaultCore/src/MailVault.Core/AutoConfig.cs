/*
 * Finds mail server settings for an address by trying sources in a fixed order and returning the
 * first that yields something: autoconfig XML fetched over HTTPS from the domain and from a public
 * database, the same database keyed by the base domain of an MX host, DNS SRV records, and finally
 * TLS probes of guessed host names. Parse turns a clientConfig document into settings and fills in
 * address placeholders, and WithHint adds a localized provider hint. All HTTP fetches share one
 * static client, while each call builds its own DNS resolver. Expected network, DNS and XML errors
 * are caught so the next step runs, but cancellation of the caller's token propagates.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using DnsClient;
using MailVault.Core.Localization;
using MailVault.Core.OAuth;

namespace MailVault.Core;

/// <summary>
/// Determines the IMAP/POP3/SMTP servers for an e-mail address: first the
/// mail providers' autoconfig files (Mozilla autoconfig format, known
/// from Thunderbird) and the Thunderbird database, then the same database
/// for the provider behind the MX record, then SRV records, finally
/// typical host names with a TLS probe.
/// </summary>
public static class AutoConfig
{
    /// <summary>
    /// Shared by every fetch: the 5-second connect limit and 8-second overall limit keep one
    /// unreachable host from stalling discovery, and a hit timeout surfaces as
    /// TaskCanceledException, which FetchConfigAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) })
    {
        Timeout = TimeSpan.FromSeconds(8),
        DefaultRequestHeaders = { { "User-Agent", "MailVault-Autoconfig/1.0" } }
    };

    /// <summary>Determines the settings automatically, <c>null</c> if nothing was found.</summary>
    public static async Task<AutoConfigResult?> DiscoverAsync(string email, CancellationToken ct = default)
    {
        var at = email.LastIndexOf('@');
        if (at <= 0 || at == email.Length - 1)
            return null;
        var local = email[..at].Trim();
        // Lower-casing lets the domain match BaseDomain results and the literal keys in WithHint.
        var domain = email[(at + 1)..].Trim().ToLowerInvariant();

        // 1) Provider's files and Thunderbird database (in parallel) -----
        var providerFetches = new[]
        {
            (FetchConfigAsync("https://autoconfig." + domain + "/mail/config-v1.1.xml", ct),
                CoreText.F("AutoCfg_Provider", domain)),
            (FetchConfigAsync("https://" + domain + "/.well-known/autoconfig/mail/config-v1.1.xml", ct),
                CoreText.F("AutoCfg_Provider", domain)),
            (FetchConfigAsync("https://autoconfig.thunderbird.net/v1.1/" + Uri.EscapeDataString(domain), ct),
                CoreText.T("AutoCfg_Ispdb"))
        };
        // All three requests were started when the array was built, so they run concurrently, but
        // they are awaited in array order: the domain's own file beats the well-known path, which
        // beats the database, even if a later one finishes first.
        foreach (var (fetch, source) in providerFetches)
        {
            var xml = await fetch;
            if (xml is null)
                continue;
            // Unparseable XML or a file without any usable server entry falls through to the next
            // source.
            var fromProvider = Parse(xml, email, local, domain, source);
            if (fromProvider is not null)
                return WithHint(fromProvider, domain);
        }

        // 2) Thunderbird database for the provider behind the MX record ---
        var dns = new LookupClient(new LookupClientOptions { Timeout = TimeSpan.FromSeconds(4), Retries = 1, UseCache = true });
        try
        {
            // A failed or timed-out lookup throws into the catch below, which skips straight to
            // the SRV step.
            var mx = await dns.QueryAsync(domain, QueryType.MX, cancellationToken: ct);
            // Lowest preference value first, with the trailing root dot removed and the name
            // lower-cased so it compares with the domain.
            var mxHosts = mx.Answers.MxRecords()
                .OrderBy(m => m.Preference)
                .Select(m => m.Exchange.Value.TrimEnd('.').ToLowerInvariant());
            foreach (var mxHost in mxHosts)
            {
                // For example "mx1.mail.example.co.uk" becomes "example.co.uk".
                var baseDomain = BaseDomain(mxHost);
                // The database was already asked for this exact domain in step 1, so an MX inside
                // the same domain adds nothing.
                if (baseDomain == domain)
                    continue;
                var xml = await FetchConfigAsync("https://autoconfig.thunderbird.net/v1.1/" + Uri.EscapeDataString(baseDomain), ct);
                // Only the first MX with a different base domain is consulted; a miss or an
                // unusable file ends this step.
                if (xml is null)
                    break;
                var fromMx = Parse(xml, email, local, domain, CoreText.F("AutoCfg_IspdbMx", baseDomain));
                if (fromMx is not null)
                    return WithHint(fromMx, baseDomain);
                break;
            }
        }
        catch (DnsResponseException) { }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }

        // 3) SRV records (incl. submissions) --------------------------------
        try
        {
            // Only the first hit per protocol is kept, and the array lists implicit TLS before
            // STARTTLS, so _imaps wins over _imap and _pop3s over _pop3.
            MailServerSettings? imap = null, pop = null;
            foreach (var (prefix, isImap, sec) in new[]
            {
                ("_imaps._tcp.", true,  ConnectionSecurity.SslOnConnect),
                ("_imap._tcp.",  true,  ConnectionSecurity.StartTls),
                ("_pop3s._tcp.", false, ConnectionSecurity.SslOnConnect),
                ("_pop3._tcp.",  false, ConnectionSecurity.StartTls)
            })
            {
                // A target of "." means the service is explicitly not offered; among the rest the
                // lowest priority wins and weights are ignored.
                var srv = (await dns.QueryAsync(prefix + domain, QueryType.SRV, cancellationToken: ct)).Answers
                    .SrvRecords().Where(s => s.Target.Value != ".").OrderBy(s => s.Priority).FirstOrDefault();
                if (srv is null)
                    continue;
                // Host and port come from the record; the login name is the full address.
                var settings = new MailServerSettings(srv.Target.Value.TrimEnd('.'), srv.Port, sec, email);
                if (isImap) imap ??= settings;
                else pop ??= settings;
            }
            // Outgoing SRV records are only looked up once an incoming server was found; the
            // result is returned even if no submission record exists, with SMTP left null.
            if (imap is not null || pop is not null)
            {
                MailServerSettings? smtp = null;
                foreach (var (prefix, sec) in new[]
                {
                    ("_submissions._tcp.", ConnectionSecurity.SslOnConnect),
                    ("_submission._tcp.",  ConnectionSecurity.StartTls)
                })
                {
                    var srv = (await dns.QueryAsync(prefix + domain, QueryType.SRV, cancellationToken: ct)).Answers
                        .SrvRecords().Where(s => s.Target.Value != ".").OrderBy(s => s.Priority).FirstOrDefault();
                    if (srv is null)
                        continue;
                    smtp = new MailServerSettings(srv.Target.Value.TrimEnd('.'), srv.Port, sec, email);
                    break;
                }
                return new AutoConfigResult(imap, pop, CoreText.T("AutoCfg_Srv"), null, smtp);
            }
        }
        catch (DnsResponseException) { }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }

        // 4) Guess typical host names ---------------------------------------
        var imapHosts = new[] { "imap." + domain, "mail." + domain, "imap.mail." + domain, domain };
        // ToList starts all four probes at once; awaiting them in list order makes imap. preferred
        // over mail., then imap.mail., then the bare domain.
        var tlsChecks = imapHosts.Select(h => (Host: h, Ok: ProbeTlsAsync(h, 993, ct))).ToList();
        foreach (var (host, ok) in tlsChecks)
        {
            if (!await ok)
                continue;
            // imap.* ↔ pop.* / smtp.*
            var popHost = host.StartsWith("imap.") ? "pop." + host[5..] : host;
            var popOk = await ProbeTlsAsync(popHost, 995, ct);
            MailServerSettings? pop = popOk ? new MailServerSettings(popHost, 995, ConnectionSecurity.SslOnConnect, email) : null;

            // Outgoing: smtp. instead of imap., submission over TLS (465)
            var smtpHost = host.StartsWith("imap.") ? "smtp." + host[5..] : host;
            // A failed POP or SMTP probe only leaves that server null; the IMAP result on 993 is
            // returned anyway.
            var smtp = await ProbeTlsAsync(smtpHost, 465, ct)
                ? new MailServerSettings(smtpHost, 465, ConnectionSecurity.SslOnConnect, email)
                : null;

            return new AutoConfigResult(
                new MailServerSettings(host, 993, ConnectionSecurity.SslOnConnect, email),
                pop, CoreText.T("AutoCfg_Guess"), CoreText.T("AutoCfg_GuessHint"), smtp);
        }
        // Reached when no candidate completed a TLS handshake on port 993.
        return null;
    }

    /// <summary>
    /// Returns the body only for a success status and when it contains "&lt;clientConfig" (case
    /// ignored), so an HTML page served with 200 is treated as no config; network errors and
    /// timeouts give null unless the caller cancelled.
    /// </summary>
    private static async Task<string?> FetchConfigAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
                return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return body.Contains("<clientConfig", StringComparison.OrdinalIgnoreCase) ? body : null;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the preferred entry for each of IMAP, POP3 and SMTP; returns null for malformed XML or
    /// when no entry has a host name.
    /// </summary>
    internal static AutoConfigResult? Parse(string xml, string email, string local, string domain, string source)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (XmlException) { return null; }

        MailServerSettings? imap = Find("imap", "incomingServer");
        MailServerSettings? pop = Find("pop3", "incomingServer");
        MailServerSettings? smtp = Find("smtp", "outgoingServer");
        if (imap is null && pop is null && smtp is null)
            return null;
        // Only the first non-null server decides the OAuth-only hint; because of the sort below,
        // false there means none of that type's entries allow a password.
        var passwordNotAllowed = (imap ?? pop ?? smtp)!.PasswordAllowed == false;
        return new AutoConfigResult(imap, pop, source, passwordNotAllowed ? CoreText.T("AutoCfg_OAuthOnly") : null, smtp);

        IEnumerable<MailServerSettings?> Records(string type, string element)
            => doc.Descendants(element)
                .Where(e => (string?)e.Attribute("type") == type)
                .Select(e =>
                {
                    var host = Sub((string?)e.Element("hostname"));
                    // A missing or non-numeric port leaves port at 0.
                    int.TryParse((string?)e.Element("port"), out var port);
                    var socket = ((string?)e.Element("socketType") ?? "").ToUpperInvariant();
                    var auths = e.Elements("authentication").Select(a => a.Value.Trim()).ToList();
                    // With no authentication element, password sign-in is assumed; values such as
                    // "password-cleartext" match by prefix.
                    var passwordAllowed = auths.Count == 0 || auths.Any(a => a.StartsWith("password", StringComparison.OrdinalIgnoreCase));
                    // A missing or unknown socketType maps to Auto.
                    var sec = socket switch
                    {
                        "SSL" => ConnectionSecurity.SslOnConnect,
                        "STARTTLS" => ConnectionSecurity.StartTls,
                        "PLAIN" => ConnectionSecurity.None,
                        _ => ConnectionSecurity.Auto
                    };
                    // Entries without a host name become null and are filtered out; an empty
                    // username after substitution falls back to the full address.
                    var settings = string.IsNullOrEmpty(host)
                        ? null
                        : new MailServerSettings(host, port, sec,
                            Sub((string?)e.Element("username")) is { Length: > 0 } user ? user : email, passwordAllowed);
                    return (Settings: settings, Security: sec);
                })
                .Where(x => x.Settings is not null)
                // Order: plain text last, entries with password sign-in
                // before OAuth-only entries; otherwise the order of the file.
                .OrderBy(x => x.Security == ConnectionSecurity.None)
                .ThenBy(x => !x.Settings!.PasswordAllowed)
                .Select(x => x.Settings);

        MailServerSettings? Find(string type, string element = "incomingServer")
            => Records(type, element).FirstOrDefault();

        string Sub(string? s)
            => (s ?? "")
                .Trim()
                .Replace("%EMAILADDRESS%", email, StringComparison.OrdinalIgnoreCase)
                .Replace("%EMAILLOCALPART%", local, StringComparison.OrdinalIgnoreCase)
                .Replace("%EMAILDOMAIN%", domain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks a hint by exact domain; step 2 passes the MX base domain, so an address on its own
    /// domain hosted by a listed provider still gets that provider's hint.
    /// </summary>
    private static AutoConfigResult WithHint(AutoConfigResult r, string domain)
    {
        var key = domain switch
        {
            "gmail.com" or "googlemail.com" or "google.com" => "AutoCfg_Hint_Google",
            "hotmail.de" or "outlook.de" or "outlook.com" or "hotmail.com" or "live.com" or "live.de" or "msn.com"
                or "office365.com" or "outlook.office365.com" => "AutoCfg_Hint_Microsoft",
            "icloud.com" or "mac.com" or "me.com" => "AutoCfg_Hint_ICloud",
            "yahoo.com" or "ymail.com" or "yahoo.de" => "AutoCfg_Hint_Yahoo",
            "gmx.net" or "gmx.de" or "web.de" or "gmx.at" or "gmx.ch" => "AutoCfg_Hint_Gmx",
            _ => null
        };
        // When OAuth for Microsoft or Google is configured, the hint switches to the variant for
        // that sign-in.
        if (key == "AutoCfg_Hint_Microsoft" && OAuthProviders.Microsoft.IsConfigured)
            key = "AutoCfg_Hint_MicrosoftOAuth";
        else if (key == "AutoCfg_Hint_Google" && OAuthProviders.Google.IsConfigured)
            key = "AutoCfg_Hint_GoogleOAuth";
        var hint = key is null ? null : CoreText.T(key);

        if (hint is null)
            return r;
        // Microsoft hints replace any existing hint, including the OAuth-only one from Parse;
        // other hints are appended after a space.
        var replace = r.Hint is null || key is "AutoCfg_Hint_Microsoft" or "AutoCfg_Hint_MicrosoftOAuth";
        return r with { Hint = replace ? hint : r.Hint + " " + hint };
    }

    /// <summary>Registrable domain without subdomains (public suffix heuristic for common country TLDs).</summary>
    internal static string BaseDomain(string host)
    {
        // "mx.mail.example.co.uk" has "co" before the two-letter "uk", so the last three labels
        // "example.co.uk" are kept; "mx1.example.com" keeps "example.com"; two labels or fewer
        // return the input unchanged.
        var parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 2)
            return host;
        var secondLevelCc = parts[^2] is "co" or "ac" or "or" or "ne" or "com" or "net" or "org" or "gov"
                            && parts[^1].Length == 2;   // only ccTLDs like .de/.uk, not .org/.net
        return string.Join('.', parts[^(secondLevelCc ? 3 : 2)..]);
    }

    /// <summary>
    /// True only if a TCP connection and a TLS handshake for this host name succeed within 5
    /// seconds; with no validation callback, a certificate that fails default validation counts as
    /// false.
    /// </summary>
    private static async Task<bool> ProbeTlsAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            // A linked source adds the 5-second cap without cancelling the caller's token, while
            // caller cancellation still aborts the probe.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
