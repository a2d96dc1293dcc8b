/*
 * Runs an OAuth authorization-code sign-in with PKCE. SignInAsync builds the authorize URL and
 * hands it to the caller to open, waits on a temporary loopback port through ReceiveRedirectAsync,
 * checks the state, and exchanges the code through RequestTokensAsync. Remember writes the tokens
 * to the store and to an in-memory cache keyed by profile id. GetAccessTokenAsync reads the cache,
 * then the store, and returns the access token while it has more than two minutes left; otherwise
 * it refreshes the token and remembers the new one. Require works only once Current has been set.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using MailVault.Core.Localization;

namespace MailVault.Core.OAuth;

/// <summary>
/// Signs in with a provider (authorization code with PKCE, redirect to a loopback port on 127.0.0.1)
/// and hands out each profile's access token, refreshed when it has expired.
/// </summary>
public sealed class OAuthService(OAuthTokenStore store)
{
    /// <summary>
    /// One shared client for all token requests; each request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Filled by Remember and by store reads in GetAccessTokenAsync, so later calls skip the file
    /// and its decryption.
    /// </summary>
    private readonly ConcurrentDictionary<string, OAuthAccount> _cache = new();

    /// <summary>The service of the open archive.</summary>
    public static OAuthService? Current { get; set; }

    public static OAuthService Require() => Current ?? throw new OAuthException(CoreText.T("OAuth_NoService"));

    public OAuthTokenStore Store => store;

    /// <summary>Opens the provider's sign-in page through <paramref name="openBrowser"/> and waits for its answer.</summary>
    public async Task<OAuthTokens> SignInAsync(MailAuth kind, string? loginHint, Action<string> openBrowser, CancellationToken ct)
    {
        // Password sign-in maps to no provider, so only the Microsoft and Google kinds get past
        // this line.
        var provider = OAuthProviders.For(kind) ?? throw new ArgumentOutOfRangeException(nameof(kind));
        if (!provider.IsConfigured)
            throw new OAuthException(CoreText.F("OAuth_NotConfigured", provider.DisplayName));
        // The verifier goes only into the token request; the URL carries just its SHA-256
        // challenge, which the provider checks against it.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The provider sends state back unchanged, and the check below uses it to match the answer
        // to this request.
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        // Port 0 lets the system choose a free port; the finally block stops the listener however
        // the sign-in ends.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The token request must send the same redirect_uri as the authorize URL, so it is
            // built once here.
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var query = new Dictionary<string, string?>
            {
                ["client_id"] = provider.ClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = redirect,
                ["scope"] = provider.Scope,
                ["state"] = state,
                ["login_hint"] = loginHint,
                ["code_challenge"] = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
                ["code_challenge_method"] = "S256",
            };
            // Null values, such as a missing login hint, are dropped and every value is escaped.
            // The extra parameters are appended as they are, because they already start with '&'.
            openBrowser(provider.AuthorizeEndpoint + "?" + string.Join("&", query.Where(q => q.Value is not null)
                .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value!))) + provider.ExtraAuthorizeParameters);

            // Cancelling ct ends the wait.
            var answer = await ReceiveRedirectAsync(listener, ct);
            if (answer["state"] != state)
                throw new OAuthException(CoreText.T("OAuth_BadState"));
            // With no code, the provider's error description is shown, or else its bare error
            // code.
            if (answer["code"] is not { } code)
                throw new OAuthException(CoreText.F("OAuth_Denied", answer["error_description"] ?? answer["error"]));
            return await RequestTokensAsync(provider, new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier,
            }, null, ct);
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>Answers the browser's requests until one carries the provider's answer (code or error).</summary>
    private static async Task<System.Collections.Specialized.NameValueCollection> ReceiveRedirectAsync(TcpListener listener, CancellationToken ct)
    {
        // Requests that carry neither a code nor an error, such as a favicon fetch, get a 404, and
        // the loop waits for the next connection.
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            await using var stream = client.GetStream();
            // Only the request line is read, e.g. "GET /?code=abc&state=xyz HTTP/1.1". leaveOpen
            // keeps the stream open for the reply.
            var line = await new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true).ReadLineAsync(ct) ?? "";
            // Takes the second word of the line; a line with fewer than two words falls back to
            // "/".
            var target = line.Split(' ') is [_, var t, ..] ? t : "/";
            // "/?code=abc&state=xyz" yields code=abc and state=xyz; a target without '?' yields an
            // empty collection.
            var answer = HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "");
            var done = answer["code"] is not null || answer["error"] is not null;
            var page = Encoding.UTF8.GetBytes($"<!DOCTYPE html><meta charset=\"utf-8\"><p>{WebUtility.HtmlEncode(CoreText.T("OAuth_BrowserDone"))}</p>");
            // A 404 carries Content-Length 0 and no body. Each connection serves one request and
            // is then closed.
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(done ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {(done ? page.Length : 0)}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, ct);
            if (!done) continue;
            await stream.WriteAsync(page, ct);
            return answer;
        }
    }

    /// <summary>Remembers the tokens of a sign-in for the profile.</summary>
    public void Remember(string profileId, MailAuth kind, OAuthTokens tokens)
    {
        // The account is "" when the tokens name no mailbox.
        var account = new OAuthAccount(kind, tokens.Account ?? "", tokens);
        store.Save(profileId, account);
        _cache[profileId] = account;
    }

    /// <summary>A valid access token for the profile; refreshes an expired one. A refused refresh needs a new sign-in.</summary>
    public async Task<string> GetAccessTokenAsync(ArchiveProfile profile, CancellationToken ct)
    {
        var provider = OAuthProviders.For(profile.AuthMethod);
        var account = _cache.GetValueOrDefault(profile.Id) ?? store.Get(profile.Id);
        // && binds tighter than ||. The check refuses when there is no provider, no account, or an
        // account of another provider, and also when there is no refresh token and the access
        // token is less than two minutes from expiry.
        if (provider is null || account is null || account.Provider != profile.AuthMethod || account.Tokens.RefreshToken is null
            && account.Tokens.ExpiresUtc <= DateTime.UtcNow.AddMinutes(2))
            throw new OAuthException(CoreText.F("OAuth_NotSignedIn", provider?.DisplayName ?? profile.AuthMethod.ToString()), reauthRequired: true);
        // The two-minute margin gives early renewal: with now at 10:00, a token that expires at
        // 10:01 is refreshed rather than returned.
        if (account.Tokens.ExpiresUtc > DateTime.UtcNow.AddMinutes(2))
        {
            _cache[profile.Id] = account;
            return account.Tokens.AccessToken;
        }
        // RefreshToken cannot be null here, because the check above rejected a missing refresh
        // token on an expiring access token.
        var tokens = await RequestTokensAsync(provider, new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = account.Tokens.RefreshToken!,
        }, account.Tokens, ct);
        // account.Provider equals profile.AuthMethod, because the check above already compared
        // them.
        Remember(profile.Id, account.Provider, tokens);
        return tokens.AccessToken;
    }

    private static async Task<OAuthTokens> RequestTokensAsync(OAuthProvider provider, Dictionary<string, string> form,
        OAuthTokens? previous, CancellationToken ct)
    {
        form["client_id"] = provider.ClientId;
        // The client secret is sent only when one is configured.
        if (!string.IsNullOrEmpty(provider.ClientSecret)) form["client_secret"] = provider.ClientSecret;
        using var response = await Http.PostAsync(provider.TokenEndpoint, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        JsonElement root = default;
        // A body that is not JSON leaves root at its default, so Get returns null and the error
        // message falls back to the status code.
        try { root = JsonDocument.Parse(body).RootElement; } catch (JsonException) { }
        string? Get(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Only invalid_grant and interaction_required mark a new sign-in as needed; other
        // refusals, such as a 500, do not.
        if (!response.IsSuccessStatusCode || Get("access_token") is not { } access)
            throw new OAuthException(
                CoreText.F("OAuth_TokenRefused", provider.DisplayName, Get("error_description") ?? Get("error") ?? (int)response.StatusCode + ""),
                reauthRequired: Get("error") is "invalid_grant" or "interaction_required");
        // root must be an object here, since access_token was read from it. A missing or
        // non-integer expires_in counts as 3600 seconds.
        var seconds = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        // A refresh may omit the refresh token or the ID token, so the previous refresh token and
        // account are kept.
        return new OAuthTokens(access, DateTime.UtcNow.AddSeconds(seconds),
            Get("refresh_token") ?? previous?.RefreshToken, AccountOf(Get("id_token")) ?? previous?.Account);
    }

    /// <summary>The mailbox address in an ID token (its payload is read, not checked: it came straight from the token endpoint).</summary>
    private static string? AccountOf(string? idToken)
    {
        // Takes the second dot-separated part, the payload; a token with fewer than two parts
        // gives null.
        if (idToken?.Split('.') is not [_, var payload, ..]) return null;
        using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(payload));
        // email is tried before preferred_username, and empty values are skipped.
        foreach (var name in new[] { "email", "preferred_username" })
            if (doc.RootElement.TryGetProperty(name, out var v) && v.GetString() is { Length: > 0 } account)
                return account;
        return null;
    }

    /// <summary>
    /// The next GetAccessTokenAsync reads the profile from the store again.
    /// </summary>
    public void InvalidateCache(string profileId) => _cache.TryRemove(profileId, out _);

    /// <summary>Drops the profile's account, e.g. when the profile is deleted.</summary>
    public void Forget(string profileId)
    {
        // Restore with null removes the entry and rewrites the file.
        store.Restore(profileId, null);
        InvalidateCache(profileId);
    }
}
