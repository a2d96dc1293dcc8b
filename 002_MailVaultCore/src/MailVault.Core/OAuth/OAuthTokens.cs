namespace MailVault.Core.OAuth;

/// <summary>
/// Access/refresh token with its expiry date.
/// </summary>
public sealed record OAuthTokens(string AccessToken, DateTime ExpiresUtc, string? RefreshToken, string? Account);

/// <summary>OAuth / account error.</summary>
public sealed class OAuthException : Exception
{
    /// <summary>
    /// Set only through the constructor and false by default, so a caller must explicitly ask for
    /// the user to sign in again.
    /// </summary>
    public bool ReauthRequired { get; }

    public OAuthException(string message, bool reauthRequired = false, Exception? inner = null)
        : base(message, inner)
    {
        ReauthRequired = reauthRequired;
    }
}
