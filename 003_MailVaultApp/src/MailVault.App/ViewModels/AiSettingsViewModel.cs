/*
 * Loads the saved AI key and model into the page, saves them back as a fresh settings object, and
 * tests the typed (not the saved) key and model against the assistant. Refresh must run before the
 * page is shown so the boxes hold the stored values. ApiKey is a plain property that the view
 * fills, while Model, the status line and the busy flag notify the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Core.Ai;

namespace MailVault.App.ViewModels;

/// <summary>Settings → AI: the API key and the model, saved and tested.</summary>
public partial class AiSettingsViewModel : ObservableObject
{
    /// <summary>Set from the view's PasswordBox (not bindable).</summary>
    public string ApiKey { get; set; } = "";
    [ObservableProperty] private string _model = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    public void Refresh()
    {
        var ai = AppState.Settings.Ai;
        ApiKey = ai.ApiKey;
        Model = ai.Model;
        // A missing key shows a hint at once, and a present key clears any earlier status.
        Status(string.IsNullOrWhiteSpace(ApiKey) ? L.T("AiSettings_NoKey") : "", false);
    }

    private void Status(string text, bool error)
    {
        StatusText = text;
        StatusIsError = error;
    }

    /// <summary>An empty model box means the default model.</summary>
    private string ModelOrDefault => string.IsNullOrWhiteSpace(Model) ? new AiSettings().Model : Model.Trim();

    [RelayCommand]
    private void Save()
    {
        // a new object: the AI page then starts its assistant afresh
        AppState.Settings.Ai = new AiSettings { ApiKey = ApiKey.Trim(), Model = ModelOrDefault };
        AppState.Settings.Save();
        // The box is written back with what was stored, so a blank box now shows the default model
        // name.
        Model = ModelOrDefault;
        Status(L.T("AiSettings_Saved"), false);
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        IsBusy = true;
        Status(L.T("AiSettings_Testing"), false);
        try
        {
            // The test is capped at 60 seconds, and a timeout ends up in the catch below as a
            // failed test.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var answer = await AiAssistant.TestAsync(ApiKey.Trim(), ModelOrDefault, cts.Token);
            Status(L.F("AiSettings_TestOk", answer), false);
        }
        catch (Exception ex)
        {
            Status(L.F("AiSettings_TestFailed", ErrorText.Describe(ex)), true);
        }
        finally
        {
            // This runs on success and failure alike, so the page never stays busy.
            IsBusy = false;
        }
    }
}
