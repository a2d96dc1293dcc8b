namespace MailVault.Core.OAuth;

/// <summary>A provider's sign-in for IMAP/POP3; <see cref="OAuthClientSettings.SignInServer"/> can point it at a stand-in.</summary>
public sealed class OAuthProvider
{
    public required MailAuth Kind { get; init; }
    public required string DisplayName { get; init; }
    public required string ImapHost { get; init; }
    public required string Pop3Host { get; init; }
    public required string Scope { get; init; }
    /// <summary>Appended to the authorize URL, starting with '&amp;'.</summary>
    public string ExtraAuthorizeParameters { get; init; } = "";
    public required string AuthorizeEndpoint { get; set; }
    public required string TokenEndpoint { get; set; }
    public string ClientId { get; set; } = "";
    public string? ClientSecret { get; set; }

    public bool IsConfigured => ClientId.Length > 0;
}

/// <summary>The user's own app registrations, from the desktop settings.</summary>
public sealed class OAuthClientSettings
{
    public string MicrosoftClientId { get; set; } = "";
    public string GoogleClientId { get; set; } = "";
    public string GoogleClientSecret { get; set; } = "";
    /// <summary>Another sign-in server for both providers (its /authorize and /token), e.g. the stand-in in stubs/OAuthServer.</summary>
    public string? SignInServer { get; set; }
}

public static class OAuthProviders
{
    public static OAuthProvider Microsoft { get; } = new()
    {
        Kind = MailAuth.Microsoft,
        DisplayName = "Microsoft",
        ImapHost = "outlook.office365.com",
        Pop3Host = "outlook.office365.com",
        Scope = "https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/POP.AccessAsUser.All offline_access openid email",
        AuthorizeEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token",
    };

    public static OAuthProvider Google { get; } = new()
    {
        Kind = MailAuth.GoogleOAuth,
        DisplayName = "Google",
        ImapHost = "imap.gmail.com",
        Pop3Host = "pop.gmail.com",
        Scope = "https://mail.google.com/ openid email",
        // Without these Google hands out no refresh token.
        ExtraAuthorizeParameters = "&access_type=offline&prompt=consent",
        AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth",
        TokenEndpoint = "https://oauth2.googleapis.com/token",
    };

    /// <summary>The provider of a sign-in method; null for the password.</summary>
    public static OAuthProvider? For(MailAuth kind) => kind switch
    {
        MailAuth.Microsoft => Microsoft,
        MailAuth.GoogleOAuth => Google,
        _ => null,
    };

    /// <summary>The sign-in that fits an address and server: a Microsoft or Google mailbox, else the password.</summary>
    public static MailAuth Suggest(string email, string? host)
    {
        var domain = email[(email.LastIndexOf('@') + 1)..].Trim().ToLowerInvariant();
        host = (host ?? "").Trim().ToLowerInvariant();
        if (domain is "gmail.com" or "googlemail.com" || host.EndsWith("gmail.com"))
            return MailAuth.GoogleOAuth;
        if (domain is "outlook.com" or "outlook.de" or "hotmail.com" or "hotmail.de" or "live.com" or "live.de" or "msn.com"
            || host.EndsWith("office365.com") || host.EndsWith("outlook.com"))
            return MailAuth.Microsoft;
        return MailAuth.Password;
    }

    /// <summary>Takes the client ids (and Google's secret) the user registered, and another sign-in server if set.</summary>
    public static void ApplyUserClients(OAuthClientSettings settings)
    {
        Microsoft.ClientId = settings.MicrosoftClientId.Trim();
        Google.ClientId = settings.GoogleClientId.Trim();
        Google.ClientSecret = settings.GoogleClientSecret.Trim();
        if (string.IsNullOrWhiteSpace(settings.SignInServer)) return;
        foreach (var provider in new[] { Microsoft, Google })
        {
            provider.AuthorizeEndpoint = settings.SignInServer.TrimEnd('/') + "/authorize";
            provider.TokenEndpoint = settings.SignInServer.TrimEnd('/') + "/token";
        }
    }
}
