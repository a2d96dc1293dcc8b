using System.Text.Json;

namespace MailVault.Core.OAuth;

/// <summary>The account a profile signed in with and its tokens.</summary>
public sealed record OAuthAccount(MailAuth Provider, string Account, OAuthTokens Tokens);

/// <summary>The OAuth accounts of an archive's profiles, kept as oauth.json in its folder; tokens only through <see cref="Secret"/>.</summary>
public sealed class OAuthTokenStore(string dataDirectory)
{
    private const string Purpose = "OAuthTokens";
    private readonly string _file = Path.Combine(dataDirectory, "oauth.json");
    private readonly object _lock = new();

    /// <summary>Seals the tokens for the disk (DPAPI); tests on Linux, which has no DPAPI, swap these.</summary>
    internal Func<string, string> Protect { get; init; } = v => Secret.Protect(v, Purpose)!;
    internal Func<string, string> Unprotect { get; init; } = v => Secret.Unprotect(v, Purpose);

    /// <summary>The profile's account; null when it has none or its tokens cannot be read here.</summary>
    public OAuthAccount? Get(string profileId)
    {
        lock (_lock)
        {
            if (Load().GetValueOrDefault(profileId) is not { } s || Unprotect(s.Tokens) is not { Length: > 0 } json) return null;
            return new OAuthAccount(s.Provider, s.Account, JsonSerializer.Deserialize<OAuthTokens>(json)!);
        }
    }

    public void Save(string profileId, OAuthAccount account) => Restore(profileId, account);

    /// <summary>Puts back what <see cref="Get"/> returned earlier; null removes the account.</summary>
    public void Restore(string profileId, OAuthAccount? before)
    {
        lock (_lock)
        {
            var all = Load();
            if (before is null) all.Remove(profileId);
            else all[profileId] = new Stored(before.Provider, before.Account, Protect(JsonSerializer.Serialize(before.Tokens)));
            File.WriteAllText(_file, JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, Stored> Load() =>
        File.Exists(_file) ? JsonSerializer.Deserialize<Dictionary<string, Stored>>(File.ReadAllText(_file))! : [];

    private sealed record Stored(MailAuth Provider, string Account, string Tokens);
}
