using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core.OAuth;

namespace MailVault.App.ViewModels;

/// <summary>Settings → OAuth: the user's own app registrations (client ids, Google's secret) for signing in
/// to Microsoft and Google mailboxes; saved and handed to the providers at once.</summary>
public partial class OAuthSettingsViewModel : ObservableObject
{
    [ObservableProperty] private string _microsoftClientId = "";
    [ObservableProperty] private string _googleClientId = "";
    /// <summary>Set from the view's PasswordBox (not bindable).</summary>
    public string GoogleClientSecret { get; set; } = "";
    [ObservableProperty] private string _statusText = "";

    public void Refresh()
    {
        var o = AppState.Settings.OAuth ??= new();
        MicrosoftClientId = o.MicrosoftClientId;
        GoogleClientId = o.GoogleClientId;
        GoogleClientSecret = o.GoogleClientSecret;
        StatusText = "";
    }

    [RelayCommand]
    private void Save()
    {
        var o = AppState.Settings.OAuth ??= new();
        o.MicrosoftClientId = MicrosoftClientId.Trim();
        o.GoogleClientId = GoogleClientId.Trim();
        o.GoogleClientSecret = GoogleClientSecret.Trim();
        AppState.Settings.Save();
        OAuthProviders.ApplyUserClients(o);
        StatusText = L.T("OAuth_Saved");
    }
}
