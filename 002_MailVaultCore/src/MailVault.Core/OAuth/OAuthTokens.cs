namespace MailVault.Core.OAuth;

/// <summary>
/// Access/refresh token z datą jego ważności.
/// </summary>
public sealed record OAuthTokens(string AccessToken, DateTime ExpiresUtc, string? RefreshToken, string? Account);

/// <summary>Błąd OAuth / konta.</summary>
public sealed class OAuthException : Exception
{
    public bool ReauthRequired { get; }

    public OAuthException(string message, bool reauthRequired = false, Exception? inner = null)
        : base(message, inner)
    {
        ReauthRequired = reauthRequired;
    }
}
