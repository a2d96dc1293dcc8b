/*
 * Drives OAuth sign-in and token refresh end to end. SignInAsync runs the real sign-in flow, the
 * resulting tokens are remembered under a profile id, and ImportJob then fetches mail over IMAP
 * using them. The constructor sets the provider settings to the test client id and the servers'
 * sign-in URL, and installs a new OAuthService as the static current service with pass-through
 * protection of the stored tokens. Dispose resets both and deletes the folder, so later tests see
 * the defaults. Provider suggestion is tested on its own as a pure lookup.
 */
using MailVault.Core;
using MailVault.Core.OAuth;

namespace MailVault.Tests.Sources;

/// <summary>The sign-in runs for real against the OAuth stand-in (stubs/OAuthServer), the mail against dovecot.</summary>
[Collection("mail servers")]
public sealed class OAuthTests : IDisposable
{
    /// <summary>
    /// Static HttpClient that plays the browser; the sign-in URL is requested with it and the
    /// response is never awaited.
    /// </summary>
    private static readonly HttpClient Browser = new();
    private readonly MailServers _servers;
    private readonly TempDir _dir = new();
    private readonly OAuthService _service;

    public OAuthTests(MailServers servers)
    {
        _servers = servers;
        // These settings are static, so they apply to every user of OAuthProviders until Dispose
        // puts back empty settings.
        OAuthProviders.ApplyUserClients(new OAuthClientSettings { MicrosoftClientId = "mailvault-test", SignInServer = servers.OAuthUrl });
        // DPAPI is Windows-only: the tokens stay plain in this test's folder.
        _service = OAuthService.Current = new OAuthService(new OAuthTokenStore(_dir.Path) { Protect = v => v, Unprotect = v => v });
    }

    public void Dispose()
    {
        OAuthService.Current = null;
        OAuthProviders.ApplyUserClients(new OAuthClientSettings());
        _dir.Dispose();
    }

    private Task<OAuthTokens> SignInAsync() =>
        _service.SignInAsync(MailAuth.Microsoft, MailServers.User, url => _ = Browser.GetAsync(url), default);

    private ArchiveProfile Profile() => new()
    {
        Type = ProfileType.Imap, AuthMethod = MailAuth.Microsoft, Host = "127.0.0.1", Port = _servers.ImapPort,
        Security = ConnectionSecurity.None, UserName = MailServers.User, IncludeFolders = ["INBOX"],
    };

    [Fact]
    public async Task Sign_in_then_import_over_imap_with_the_expired_token_refreshed()
    {
        var tokens = await SignInAsync();
        Assert.Equal(MailServers.User, tokens.Account);
        var p = Profile();
        // The expiry is set one minute in the past, so the import has to refresh. The asserts then
        // expect a different access token, with a future expiry, stored under the same profile id.
        _service.Remember(p.Id, MailAuth.Microsoft, tokens with { ExpiresUtc = DateTime.UtcNow.AddMinutes(-1) });

        using var a = MailArchive.Open(_dir.Sub("archive"));
        var result = await ImportJob.RunAsync(a, p, null, default);
        Assert.Equal(2, result.Archived);
        var stored = _service.Store.Get(p.Id)!;
        Assert.NotEqual(tokens.AccessToken, stored.Tokens.AccessToken);
        Assert.Equal((MailAuth.Microsoft, MailServers.User, true),
            (stored.Provider, stored.Account, stored.Tokens.ExpiresUtc > DateTime.UtcNow));
    }

    [Fact]
    public async Task Refused_refresh_or_no_account_of_the_provider_needs_a_new_sign_in()
    {
        var tokens = await SignInAsync();
        var p = Profile();
        // An expired access token together with a refresh token the server rejects makes the
        // import throw an exception with ReauthRequired set.
        _service.Remember(p.Id, MailAuth.Microsoft, tokens with { ExpiresUtc = DateTime.UtcNow.AddMinutes(-1), RefreshToken = "revoked" });
        using var a = MailArchive.Open(_dir.Sub("archive"));
        Assert.True((await Assert.ThrowsAsync<OAuthException>(() => ImportJob.RunAsync(a, p, null, default))).ReauthRequired);

        // Tokens stored under a provider other than the profile's AuthMethod also call for a new
        // sign-in. So does having no entry at all once Forget has removed it.
        _service.Remember(p.Id, MailAuth.GoogleOAuth, tokens);
        Assert.True((await Assert.ThrowsAsync<OAuthException>(() => _service.GetAccessTokenAsync(p, default))).ReauthRequired);
        _service.Forget(p.Id);
        Assert.Null(_service.Store.Get(p.Id));
        Assert.True((await Assert.ThrowsAsync<OAuthException>(() => _service.GetAccessTokenAsync(p, default))).ReauthRequired);
    }

    /// <summary>
    /// The address domain or the server host decides the method, and either one is enough. An empty
    /// or null host leaves the choice to the address, and an unknown domain with an unknown host
    /// falls back to Password.
    /// </summary>
    [Theory]
    [InlineData("jo@gmail.com", "", MailAuth.GoogleOAuth)]
    [InlineData("jo@firma.de", "imap.gmail.com", MailAuth.GoogleOAuth)]
    [InlineData("jo@hotmail.de", null, MailAuth.Microsoft)]
    [InlineData("jo@firma.de", "outlook.office365.com", MailAuth.Microsoft)]
    [InlineData("jo@firma.de", "imap.firma.de", MailAuth.Password)]
    public void Suggest_picks_the_provider_of_address_or_server(string email, string? host, MailAuth expected) =>
        Assert.Equal(expected, OAuthProviders.Suggest(email, host));
}
