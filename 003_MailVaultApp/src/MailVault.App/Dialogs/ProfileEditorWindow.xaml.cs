/*
 * Lets the user edit one archive import profile in a modal WPF dialog. The constructor clones the
 * profile, LoadFromProfile copies it into the controls, and ApplyToProfile writes the controls
 * back onto the clone, returning a message instead of null when input is rejected. Test, Save and
 * Save-and-run all go through ApplyToProfile first, and Finish sets DialogResult so the host can
 * read Profile and RunAfterSave. OAuth sign-in writes the shared account store immediately, so the
 * first attempt snapshots the stored account and the Closed handler restores it unless the dialog
 * ended with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.Core;
using MailVault.Core.OAuth;
using MailVault.Core.Sources;
using MailVault.App.Localization;
using MailVault.App.Services;
using Microsoft.Win32;
using System.IO;

namespace MailVault.App.Dialogs;

/// <summary>
/// Editor for a single import profile. Works on a clone of the profile so that canceling
/// leaves the original untouched; the host stores the result.
/// </summary>
public partial class ProfileEditorWindow : Window
{
    /// <summary>
    /// Clone taken in the constructor; every edit in this window goes to this copy rather than to
    /// the caller's object.
    /// </summary>
    private readonly ArchiveProfile _profile;
    /// <summary>
    /// Rows bound to FolderList, filled only by a successful Test_Click; once filled, they replace
    /// the excluded-folders text box as the source of ExcludeFolders in ApplyToProfile.
    /// </summary>
    private readonly ObservableCollection<FolderItem> _folders = new();

    /// <summary>
    /// The edited profile, owned by this window.
    /// </summary>
    public ArchiveProfile Profile => _profile;
    /// <summary>
    /// Set only by Finish: true after Save-and-run, false after plain Save; meaningful only when
    /// DialogResult is true.
    /// </summary>
    public bool RunAfterSave { get; private set; }

    /// <summary>
    /// True once Test_Click has listed folders from the source; it switches ApplyToProfile from
    /// parsing ExcludedBox to reading the unchecked rows of _folders.
    /// </summary>
    private bool _foldersLoaded;

    /// <summary>
    /// What the OAuth account store held for this profile when the dialog opened.
    /// The sign-in button writes the keychain as it goes, so a cancel has to put it back
    /// — a dialog the owner closed must not have changed state behind their back.
    /// </summary>
    private bool _oauthTouched;
    /// <summary>
    /// Taken on the first sign-in attempt only, guarded by _oauthTouched, so repeated attempts
    /// still restore the state from before the first one; it may be null when nothing was stored.
    /// </summary>
    private OAuthAccount? _oauthBefore;

    /// <summary>
    /// Cancels an in-flight browser sign-in, from the cancel button or when the dialog goes away.
    /// </summary>
    private CancellationTokenSource? _signInCts;

    /// <summary>
    /// InitializeComponent must create the controls before LoadFromProfile fills them, and the
    /// folder list is bound before any row can be added.
    /// </summary>
    public ProfileEditorWindow(ArchiveProfile profile)
    {
        InitializeComponent();
        _profile = profile.Clone();
        FolderList.ItemsSource = _folders;
        LoadFromProfile();

        // Runs on every close, the window's X button included, so a pending sign-in is
        // cancelled and an unconfirmed sign-in's keychain state is restored.
        Closed += (_, _) =>
        {
            RestoreOAuthIfCancelled();
        };
    }

    /// <summary>
    /// IMAP and POP3 are the server types; every other type reads a local file, folder or profile
    /// path, which decides the visible panels, the offered auth choices and the checks
    /// ApplyToProfile runs.
    /// </summary>
    private bool IsServer => _profile.Type is ProfileType.Imap or ProfileType.Pop3;

    /// <summary>
    /// Runs once, at construction: panels are shown or collapsed by type first, then values are
    /// set, and LoadAuthChoices and UpdateScheduleControls come last so the controls that depend on
    /// them follow the values just loaded.
    /// </summary>
    private void LoadFromProfile()
    {
        var p = _profile;
        TypeText.Text = p.TypeDisplayName;
        NameBox.Text = p.Name;

        ServerPanel.Visibility = IsServer ? Visibility.Visible : Visibility.Collapsed;
        ReadOnlyNote.Visibility = IsServer ? Visibility.Visible : Visibility.Collapsed;
        FilePanel.Visibility = IsServer ? Visibility.Collapsed : Visibility.Visible;
        RecursiveBox.Visibility = p.Type == ProfileType.EmlFolder ? Visibility.Visible : Visibility.Collapsed;
        ThunderbirdProfileBox.Visibility = p.Type is ProfileType.Thunderbird or ProfileType.OutlookPst
            ? Visibility.Visible : Visibility.Collapsed;
        OutlookHint.Visibility = p.Type == ProfileType.OutlookPst ? Visibility.Visible : Visibility.Collapsed;
        FileHeader.Text = p.Type switch
        {
            ProfileType.Mbox => L.T("Profile_MboxFile"),
            ProfileType.EmlFolder => L.T("Profile_EmlFolder"),
            ProfileType.Thunderbird => L.T("Profile_ThunderbirdProfile"),
            ProfileType.OutlookPst => L.T("Profile_OutlookFile"),
            _ => L.T("Profile_Source"),
        };

        UserBox.Text = p.UserName;
        PasswordBox.Password = p.Password;
        HostBox.Text = p.Host;
        // A port of zero or less shows an empty box, and ApplyToProfile writes an empty box back
        // as 0.
        PortBox.Text = p.Port > 0 ? p.Port.ToString() : "";
        // The SecurityBox and ScheduleBox items are indexed by the ConnectionSecurity and
        // ScheduleKind enum values, and ApplyToProfile casts the index back the same way.
        SecurityBox.SelectedIndex = (int)p.Security;
        IgnoreCertBox.IsChecked = p.AcceptInvalidCertificates;
        LoadAuthChoices();

        PathBox.Text = p.Path;
        RecursiveBox.IsChecked = p.Recursive;
        if (p.Type == ProfileType.Thunderbird)
        {
            // Index 0 is the all-profiles entry, which stands for an empty Path, and the
            // discovered profiles follow from index 1; a saved path that is not listed gives
            // IndexOf -1, which Math.Max clamps to 0.
            ThunderbirdProfileBox.Items.Add(L.T("Profile_AllThunderbird"));
            foreach (var profile in ThunderbirdSource.FindProfiles())
            {
                ThunderbirdProfileBox.Items.Add(profile);
            }

            ThunderbirdProfileBox.SelectedIndex = string.IsNullOrEmpty(p.Path) ? 0 : Math.Max(0, ThunderbirdProfileBox.Items.IndexOf(p.Path));
        }
        else if (p.Type == ProfileType.OutlookPst)
        {
            // The same box is used for Outlook data files, where index 0 is only a status line.
            // With no saved path and at least one file found, the first file at index 1 is
            // preselected; otherwise the saved path is matched, falling back to index 0.
            var found = OutlookPstSource.FindDataFiles();
            ThunderbirdProfileBox.Items.Add(found.Count == 0 ? L.T("Profile_NoOutlookFiles") : L.T("Profile_FoundOutlookFiles"));
            foreach (var file in found)
            {
                ThunderbirdProfileBox.Items.Add(file);
            }

            if (string.IsNullOrEmpty(p.Path) && found.Count > 0)
            {
                ThunderbirdProfileBox.SelectedIndex = 1;
            }
            else
            {
                ThunderbirdProfileBox.SelectedIndex = Math.Max(0, ThunderbirdProfileBox.Items.IndexOf(p.Path));
            }
        }

        SpecialFoldersBox.IsChecked = p.ExcludeSpecialFolders;
        // A saved exclusion list is shown one folder per line; with an empty list the panel stays
        // collapsed.
        if (p.ExcludeFolders.Count > 0)
        {
            ExcludedPanel.Visibility = Visibility.Visible;
            ExcludedBox.Text = string.Join(Environment.NewLine, p.ExcludeFolders);
        }

        NewerThanBox.IsChecked = p.OnlyNewerThanDays.HasValue;
        // With the filter off, the days box still starts at 30, and ApplyToProfile ignores it
        // unless the box is checked.
        NewerThanDays.Text = (p.OnlyNewerThanDays ?? 30).ToString();
        TargetBox.Text = p.TargetFolder;

        IntervalBox.ItemsSource = Intervals;
        // A stored interval that is not one of the Intervals keys, for example 45, falls back to
        // 60, so the combo box always has a selection.
        IntervalBox.SelectedValue = Intervals.Any(i => i.Key == p.IntervalMinutes) ? p.IntervalMinutes : 60;
        DailyTimeBox.Text = p.DailyTime;
        ScheduleBox.SelectedIndex = (int)p.Schedule;
        UpdateScheduleControls();
    }

    /// <summary>
    /// Password is always added first, at index 0, which SelectAuth uses as its fallback; Microsoft
    /// and then Google follow when configured or already used by this profile.
    /// </summary>
    private void LoadAuthChoices()
    {
        AuthBox.Items.Clear();
        AuthBox.Items.Add(new ComboBoxItem { Content = L.T("Profile_AuthPassword"), Tag = MailAuth.Password });

        // A provider without an app registration is only listed when the profile already uses it.
        foreach (var provider in new[] { OAuthProviders.Microsoft, OAuthProviders.Google })
        {
            if (!provider.IsConfigured && _profile.AuthMethod != provider.Kind)
            {
                continue;
            }

            AuthBox.Items.Add(new ComboBoxItem
            {
                Content = L.T(provider.Kind == MailAuth.Microsoft ? "Profile_AuthMicrosoft" : "Profile_AuthGoogle"),
                Tag = provider.Kind,
            });
        }

        // With only Password offered there is nothing to choose, so the combo box and its label
        // are hidden together.
        var single = AuthBox.Items.Count == 1;
        AuthBox.Visibility = AuthLabel.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
        SelectAuth(_profile.AuthMethod);
    }

    /// <summary>
    /// Reads the MailAuth kept in the selected item's Tag; no selection or an untagged item counts
    /// as Password.
    /// </summary>
    private MailAuth SelectedAuth => AuthBox.SelectedItem is ComboBoxItem { Tag: MailAuth auth } ? auth : MailAuth.Password;

    /// <summary>
    /// Selects the item whose Tag equals kind. Calling UpdateAuthControls at the end refreshes the
    /// dependent controls even when the selection did not change and no SelectionChanged is raised.
    /// </summary>
    private void SelectAuth(MailAuth kind)
    {
        foreach (ComboBoxItem item in AuthBox.Items)
        {
            if (item.Tag is MailAuth auth && auth == kind)
            {
                AuthBox.SelectedItem = item;
                break;
            }
        }

        // A method that is not offered falls back to the password entry.
        if (AuthBox.SelectedIndex < 0)
        {
            AuthBox.SelectedIndex = 0;
        }

        UpdateAuthControls();
    }

    private void Auth_Changed(object sender, SelectionChangedEventArgs e) => UpdateAuthControls();

    /// <summary>
    /// Switches between the password and OAuth panels. For an OAuth provider it also overwrites
    /// host, port, security and certificate settings with the provider's values and shows the
    /// sign-in state from the account store, which is why it runs again after every sign-in
    /// attempt.
    /// </summary>
    private void UpdateAuthControls()
    {
        // The XAML constructor calls this before the auth controls are attached; without
        // this guard, an OAuth profile opens its editor through a NullReferenceException.
        if (OAuthPanel == null)
        {
            return;
        }

        var auth = SelectedAuth;
        var oauth = auth != MailAuth.Password;

        PasswordBox.Visibility = PasswordLabel.Visibility = oauth ? Visibility.Collapsed : Visibility.Visible;
        OAuthPanel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
        AppPasswordHint.Visibility = oauth ? Visibility.Collapsed : Visibility.Visible;

        // An OAuth connection has no negotiation to configure and certificates nothing to accept.
        SecurityPanel.IsEnabled = HostBox.IsEnabled = IgnoreCertBox.IsEnabled = !oauth;

        // When For yields no provider there is nothing to prefill, and the server settings keep
        // what was typed.
        var provider = OAuthProviders.For(auth);
        if (provider == null)
        {
            return;
        }

        // A POP3 profile connects to the provider's POP3 host, every other one to IMAP.
        HostBox.Text = _profile.Type == ProfileType.Pop3 ? provider.Pop3Host : provider.ImapHost;
        // An empty port is stored as 0 by ApplyToProfile; SSL on connect is set because the
        // security panel is disabled for OAuth.
        PortBox.Text = "";
        SecurityBox.SelectedIndex = (int)ConnectionSecurity.SslOnConnect;
        IgnoreCertBox.IsChecked = false;

        // With no current OAuthService the lookup is null and the profile shows as not signed in.
        var existing = OAuthService.Current?.Store.Get(_profile.Id);
        // A stored account only counts when it belongs to the chosen provider.
        var signedIn = existing != null && existing.Provider == auth;
        SignInButton.Content = L.F(signedIn ? "Profile_SignInAgain" : "Profile_SignInWith", provider.DisplayName);
        OAuthStatus.Text = signedIn
            ? L.F("Profile_SignedInAs", existing!.Account.Length > 0 ? existing.Account : provider.DisplayName)
            : L.T("Profile_NotSignedIn");
        OAuthHint.Text = auth == MailAuth.GoogleOAuth ? L.T("Profile_GoogleConsentHint") : "";
        OAuthHint.Visibility = auth == MailAuth.GoogleOAuth ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs the browser sign-in for the selected provider. The store snapshot is taken before the
    /// first attempt so a later cancel can restore it, and the sign-in, save-and-run, test and auth
    /// controls stay disabled until the attempt ends.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (OAuthService.Current is not { } service
            || OAuthProviders.For(SelectedAuth) is not { } provider)
        {
            return;
        }

        // Clears any earlier error, so a message shown after this attempt belongs to it.
        ErrorText.Text = "";
        if (!_oauthTouched)
        {
            _oauthBefore = service.Store.Get(_profile.Id);
            _oauthTouched = true;
        }

        // Cancelled by the cancel button, by the dialog closing, or after five minutes; a timeout
        // also surfaces as OperationCanceledException and is reported like a user cancel.
        _signInCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        SetSigningIn(true);
        OAuthStatus.Text = L.T("Profile_SignInWaiting");
        try
        {
            // The typed user name is passed on only when it contains '@', trimmed; otherwise null
            // is passed.
            var tokens = await service.SignInAsync(
                provider.Kind,
                UserBox.Text.Contains('@') ? UserBox.Text.Trim() : null,
                url =>
                {
                    // If the shell cannot open the URL, the status text asks the user to open it
                    // by hand; Dispatcher.Invoke puts that update on the UI thread wherever the
                    // callback runs.
                    try
                    {
                        Ui.OpenWithShell(url);
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        Dispatcher.Invoke(() => OAuthStatus.Text = L.F("Profile_OpenBrowserManually", url));
                    }
                },
                _signInCts!.Token);

            // Stores the tokens under this profile's id; this is the write that
            // RestoreOAuthIfCancelled undoes when the dialog is not confirmed.
            service.Remember(_profile.Id, provider.Kind, tokens);
            if (!string.IsNullOrWhiteSpace(tokens.Account))
            {
                // The account the provider reports replaces the typed user name, so the saved name
                // matches the signed-in mailbox.
                UserBox.Text = tokens.Account;
            }

            // A profile without a name takes the mailbox address; a name the user gave is kept.
            if (NameBox.Text.Trim().Length == 0 && !string.IsNullOrWhiteSpace(tokens.Account))
            {
                NameBox.Text = tokens.Account;
            }

            // Rebuilds the button and status text from the store just written.
            UpdateAuthControls();

            // OpenWithShell handed the consent page to the browser, which takes focus on
            // the return round and leaves this window behind it. Bring it back so the
            // mailbox address, server and folder list below the button are the next
            // thing seen — nothing else in this window announces that it is done.
            Activate();
        }
        catch (OperationCanceledException)
        {
            // UpdateAuthControls resets the button and status first, and the cancelled message
            // then replaces the status text.
            UpdateAuthControls();
            OAuthStatus.Text = L.T("Profile_SignInCancelled");
        }
        catch (OAuthException ex)
        {
            UpdateAuthControls();
            // The status is rebuilt from the store, which still shows an earlier successful
            // sign-in if there was one; the provider's message goes to ErrorText.
            ErrorText.Text = ex.Message;
        }
        finally
        {
            // Runs on every outcome: it re-enables the controls and drops the token source, so
            // SignInCancel_Click and RestoreOAuthIfCancelled find null afterwards and do nothing.
            SetSigningIn(false);
            _signInCts?.Dispose();
            _signInCts = null;
        }
    }

    /// <summary>
    /// The source is null when no sign-in is running, so the click then has no effect.
    /// </summary>
    private void SignInCancel_Click(object sender, RoutedEventArgs e) => _signInCts?.Cancel();

    /// <summary>
    /// Disables the controls that could change the provider or start another operation while the
    /// browser flow is pending, and shows the cancel button in their place.
    /// </summary>
    private void SetSigningIn(bool busy)
    {
        SignInButton.IsEnabled = AuthBox.IsEnabled = SaveRunButton.IsEnabled = TestButton.IsEnabled = !busy;
        SignInCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called from the Closed handler. DialogResult is true only after Finish succeeded; any other
    /// close that followed a sign-in attempt hands the snapshot, which may be null, to Restore and
    /// clears the service's cached state for this profile.
    /// </summary>
    private void RestoreOAuthIfCancelled()
    {
        // Stop a sign-in that is still waiting on the browser.
        _signInCts?.Cancel();
        if (DialogResult != true && _oauthTouched && OAuthService.Current is { } service)
        {
            service.Store.Restore(_profile.Id, _oauthBefore);
            service.InvalidateCache(_profile.Id);
        }
    }

    private void Schedule_Changed(object sender, SelectionChangedEventArgs e) => UpdateScheduleControls();

    /// <summary>
    /// Shows the interval picker only for Interval schedules and the daily time panel only for
    /// Daily ones; any other schedule kind hides both.
    /// </summary>
    private void UpdateScheduleControls()
    {
        // SelectionChanged can fire during InitializeComponent, before these controls are connected.
        if (IntervalBox == null || DailyPanel == null)
        {
            return;
        }

        IntervalBox.Visibility = ScheduleBox.SelectedIndex == (int)ScheduleKind.Interval ? Visibility.Visible : Visibility.Collapsed;
        DailyPanel.Visibility = ScheduleBox.SelectedIndex == (int)ScheduleKind.Daily ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Writes the form back onto the profile. Returns a user-facing error message on bad input.</summary>
    private string? ApplyToProfile()
    {
        // Values are written onto the clone before any check runs. Checks stop at the first
        // failure in this order: days, daily time, then the server or path checks; the name is
        // filled in last.
        var p = _profile;
        p.UserName = UserBox.Text.Trim();
        // Only server profiles keep an OAuth method; other types are stored with Password, and the
        // password is stored as empty whenever the method is not Password.
        p.AuthMethod = IsServer ? SelectedAuth : MailAuth.Password;
        p.Password = p.AuthMethod == MailAuth.Password ? PasswordBox.Password : "";
        p.Host = HostBox.Text.Trim();
        // Accepts 1 to 65535: '993' gives 993, while '', 'abc', '0' or '70000' all give 0.
        p.Port = int.TryParse(PortBox.Text, out var port) && port > 0 && port < 65536 ? port : 0;
        // An unselected combo box reports index -1, which is clamped to 0 before the cast.
        p.Security = (ConnectionSecurity)Math.Max(0, SecurityBox.SelectedIndex);
        p.AcceptInvalidCertificates = IgnoreCertBox.IsChecked == true;
        // A Thunderbird profile on the all-profiles entry with an empty path box saves an empty
        // Path; every other case saves the trimmed path box.
        p.Path = p.Type == ProfileType.Thunderbird && ThunderbirdProfileBox.SelectedIndex <= 0 && string.IsNullOrWhiteSpace(PathBox.Text)
            ? "" : PathBox.Text.Trim();
        p.Recursive = RecursiveBox.IsChecked == true;
        p.ExcludeSpecialFolders = SpecialFoldersBox.IsChecked == true;
        p.TargetFolder = TargetBox.Text.Trim();

        // After a successful test each unchecked folder path, joined with '/', is excluded.
        // Otherwise the text box is split per line with entries trimmed and empty ones dropped, so
        // a trailing carriage return from Windows line endings is removed.
        if (_foldersLoaded)
        {
            p.ExcludeFolders = _folders.Where(f => !f.IsChecked).Select(f => f.Path).ToList();
        }
        else
        {
            p.ExcludeFolders = ExcludedBox.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        if (NewerThanBox.IsChecked == true)
        {
            // '0', negative numbers or non-numeric text are rejected; '7' stores 7.
            if (!int.TryParse(NewerThanDays.Text, out var days) || days < 1)
            {
                return L.T("Profile_InvalidDays");
            }

            p.OnlyNewerThanDays = days;
        }
        else
        {
            p.OnlyNewerThanDays = null;
        }

        p.Schedule = (ScheduleKind)Math.Max(0, ScheduleBox.SelectedIndex);
        // SelectedValue is null when nothing is selected, and the previous interval is then kept.
        if (IntervalBox.SelectedValue is int minutes)
        {
            p.IntervalMinutes = minutes;
        }

        // The daily time is checked and rewritten only for Daily schedules; a parsed 7:05 is
        // stored as '07:05'. For other schedules DailyTime is left unchanged.
        if (p.Schedule == ScheduleKind.Daily)
        {
            if (!ArchiveProfile.TryParseTime(DailyTimeBox.Text, out var time))
            {
                return L.T("Profile_InvalidTime");
            }

            p.DailyTime = time.ToString(@"hh\:mm");
        }

        if (IsServer)
        {
            if (p.Host.Length == 0)
            {
                return L.T("Profile_EnterServer");
            }

            if (p.UserName.Length == 0)
            {
                return L.T("Profile_EnterUser");
            }

            // An OAuth method needs a stored account from that same provider, not merely
            // some token left over from another one.
            if (OAuthProviders.For(p.AuthMethod) is { } oauth)
            {
                var existing = OAuthService.Current?.Store.Get(p.Id);
                if (existing == null || existing.Provider != p.AuthMethod)
                {
                    return L.F("Profile_SignInRequired", oauth.DisplayName);
                }
            }
        }
        else
        {
            // Mbox, EML and Outlook sources must exist on disk now; Thunderbird has no check here,
            // so an empty path for all profiles passes.
            if (p.Type == ProfileType.Mbox && !File.Exists(p.Path))
            {
                return L.T("Profile_MboxMissing");
            }

            if (p.Type == ProfileType.EmlFolder && !Directory.Exists(p.Path))
            {
                return L.T("Profile_FolderMissing");
            }

            if (p.Type == ProfileType.OutlookPst && !File.Exists(p.Path))
            {
                return L.T("Profile_PstMissing");
            }
        }

        // A blank name is generated from the type and EffectiveTargetFolder, read after
        // TargetFolder was set above.
        p.Name = NameBox.Text.Trim();
        if (p.Name.Length == 0)
        {
            p.Name = $"{p.TypeDisplayName} – {p.EffectiveTargetFolder}";
        }

        return null;
    }

    /// <summary>Fills in the server settings as soon as a full address is typed.</summary>
    private void UserBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Runs only while the host box is empty, so leaving the address field does not overwrite
        // server settings already entered; the task is not awaited, and RunAutoConfigAsync reports
        // its own outcome.
        if (HostBox.Text.Length == 0 && UserBox.Text.Contains('@'))
        {
            _ = RunAutoConfigAsync();
        }
    }

    /// <summary>
    /// The button runs discovery even when a host is filled in, replacing it on success, but it
    /// first requires an '@'.
    /// </summary>
    private void AutoConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!UserBox.Text.Contains('@'))
        {
            ShowAutoConfig(L.T("Profile_EnterFullAddress"), warn: true);
            return;
        }

        _ = RunAutoConfigAsync();
    }

    /// <summary>
    /// Source of the newest discovery run. Each run compares its own cts with this field to learn
    /// whether a newer run replaced it; only the newest run applies its result, reports a timeout
    /// or re-enables the button.
    /// </summary>
    private CancellationTokenSource? _autoConfigCts;

    /// <summary>
    /// Discovers server settings for the typed address within 30 seconds. Starting a run cancels
    /// the previous one, and a result that arrives after a newer run started is dropped; the IMAP
    /// or POP3 half of the result is chosen by profile type.
    /// </summary>
    private async Task RunAutoConfigAsync()
    {
        _autoConfigCts?.Cancel();
        var cts = _autoConfigCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var email = UserBox.Text.Trim();
        AutoConfigButton.IsEnabled = false;
        ShowAutoConfig(L.T("Profile_Discovering"), warn: false);
        try
        {
            var result = await AutoConfig.DiscoverAsync(email, cts.Token);
            if (cts != _autoConfigCts)
            {
                return;
            }

            if (result == null)
            {
                ShowAutoConfig(L.T("Profile_NothingFound"), warn: true);
                return;
            }

            var isImap = _profile.Type == ProfileType.Imap;
            var settings = isImap ? result.Imap : result.Pop3;
            if (settings == null)
            {
                ShowAutoConfig(isImap ? L.T("Profile_NoImap") : L.T("Profile_NoPop3"), warn: true);
                return;
            }

            HostBox.Text = settings.Host;
            // A discovered port of zero leaves the box empty, which ApplyToProfile stores as 0.
            PortBox.Text = settings.Port > 0 ? settings.Port.ToString() : "";
            SecurityBox.SelectedIndex = (int)settings.Security;
            // The user name is replaced only when it differs by more than letter case.
            if (!string.Equals(UserBox.Text.Trim(), settings.UserName, StringComparison.OrdinalIgnoreCase))
            {
                UserBox.Text = settings.UserName;
            }

            // Offer the provider's own sign-in when the discovered server and address belong
            // to a provider that is set up, unless another method than the password was picked.
            var suggested = OAuthProviders.Suggest(email, settings.Host);
            // SelectAuth also runs UpdateAuthControls, which overwrites host, port and security
            // with the provider's values right after discovery set them.
            if (OAuthProviders.For(suggested) is { IsConfigured: true } provider && SelectedAuth == MailAuth.Password)
            {
                SelectAuth(provider.Kind);
            }

            var text = L.F("Profile_Configured", settings.Host, settings.Port, SecurityName(settings.Security), result.Source);
            if (result.Hint != null)
            {
                text += Environment.NewLine + result.Hint;
            }

            // A hint from discovery turns the success message into a warning.
            ShowAutoConfig(text, warn: result.Hint != null);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer request, or the time limit ran out — say so only for the latter.
            if (cts == _autoConfigCts)
            {
                ShowAutoConfig(L.T("Profile_DiscoveryTimeout"), warn: true);
            }
        }
        catch (Exception ex)
        {
            ShowAutoConfig(L.F("Profile_DiscoveryFailed", MailVault.Core.ErrorText.Describe(ex)), warn: true);
        }
        finally
        {
            if (cts == _autoConfigCts)
            {
                AutoConfigButton.IsEnabled = true;
            }
        }
    }

    private static string SecurityName(ConnectionSecurity security) => security switch
    {
        ConnectionSecurity.SslOnConnect => "SSL/TLS",
        ConnectionSecurity.StartTls => "STARTTLS",
        ConnectionSecurity.None => L.T("Profile_SecUnencrypted"),
        _ => L.T("Profile_SecAutomatic"),
    };

    /// <summary>
    /// Uses the warn brush for failures, hints and timeouts and the other brush for progress and
    /// success, then makes the text visible.
    /// </summary>
    private void ShowAutoConfig(string text, bool warn)
    {
        AutoConfigText.Text = text;
        AutoConfigText.Foreground = warn ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8A5A00"))
                                         : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2F6B3A"));
        AutoConfigText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Interval choices in minutes bound to IntervalBox; LoadFromProfile checks these keys to
    /// decide whether a stored IntervalMinutes is offered. The labels are built once, when the
    /// static field is initialised.
    /// </summary>
    private static readonly KeyValuePair<int, string>[] Intervals =
    {
        new(15, L.T("Profile_Every15")), new(30, L.T("Profile_Every30")), new(60, L.T("Profile_Hourly")),
        new(120, L.F("Profile_EveryHours", 2)), new(240, L.F("Profile_EveryHours", 4)),
        new(360, L.F("Profile_EveryHours", 6)), new(720, L.F("Profile_EveryHours", 12)),
    };

    /// <summary>
    /// Mbox and Outlook use a file picker with their own filter, and every other type picks a
    /// folder; cancelling either picker leaves PathBox unchanged.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (_profile.Type == ProfileType.Mbox)
        {
            var dialog = new OpenFileDialog { Filter = L.T("Profile_MboxFilter"), Title = L.T("Profile_PickMbox") };
            if (dialog.ShowDialog(this) == true)
            {
                PathBox.Text = dialog.FileName;
            }
        }
        else if (_profile.Type == ProfileType.OutlookPst)
        {
            var dialog = new OpenFileDialog { Filter = L.T("Profile_PstFilter"), Title = L.T("Profile_PickPst") };
            if (dialog.ShowDialog(this) == true)
            {
                PathBox.Text = dialog.FileName;
            }
        }
        else
        {
            var dialog = new OpenFolderDialog { Title = L.T("Profile_PickFolder") };
            if (dialog.ShowDialog(this) == true)
            {
                PathBox.Text = dialog.FolderName;
            }
        }
    }

    /// <summary>
    /// Choosing a listed profile or data file copies it into PathBox. Index 0 clears the path only
    /// for Thunderbird, where it means all profiles; for Outlook it is a status line and the typed
    /// path stays.
    /// </summary>
    private void ThunderbirdProfile_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThunderbirdProfileBox.SelectedIndex > 0)
        {
            PathBox.Text = (string)ThunderbirdProfileBox.SelectedItem!;
        }
        else if (_profile.Type == ProfileType.Thunderbird)
        {
            PathBox.Text = "";
        }
    }

    /// <summary>
    /// Applies and validates the form, then connects within 60 seconds and lists folders while the
    /// whole window is disabled. A row starts checked when FolderFilter accepts it for a throwaway
    /// profile that carries only the exclusion list, with special-folder exclusion turned off.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // A validation failure ends the test before any connection is made.
        var error = ApplyToProfile();
        if (error != null)
        {
            ErrorText.Text = error;
            return;
        }

        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The source is bound to the profile handed to it, so it gets its own copy,
            // taken on the UI thread before the work moves off it.
            var profile = _profile.Clone();
            var folders = await Task.Run(async () =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await using var source = SourceFactory.Create(profile);
                await source.ConnectAsync(cts.Token);
                return await source.ListFoldersAsync(cts.Token);
            });

            _folders.Clear();
            foreach (var path in folders)
            {
                // The joined path is both the displayed row and, when unchecked, the entry
                // ApplyToProfile stores in ExcludeFolders.
                var joined = string.Join("/", path);
                _folders.Add(new FolderItem
                {
                    Path = joined,
                    IsChecked = ImportJob.FolderFilter(
                        new ArchiveProfile { ExcludeFolders = _profile.ExcludeFolders, ExcludeSpecialFolders = false },
                        path),
                });
            }

            // From here on the checkbox list replaces the text box, both on screen and in
            // ApplyToProfile.
            _foldersLoaded = true;
            FolderList.Visibility = Visibility.Visible;
            ExcludedPanel.Visibility = Visibility.Collapsed;
            FolderHint.Text = L.F("Profile_FoldersFound", _folders.Count);
        }
        catch (Exception ex)
        {
            // Any failure, the 60-second timeout included, is shown as a connect error, and
            // _foldersLoaded keeps its earlier value.
            ErrorText.Text = L.F("Profile_ConnectFailed", ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Finish(false);
    private void SaveRun_Click(object sender, RoutedEventArgs e) => Finish(true);

    /// <summary>
    /// Shared by both save buttons. Setting DialogResult to true closes the modal dialog and keeps
    /// the Closed handler from rolling back the OAuth store; the dialog stays open while
    /// ApplyToProfile reports an error.
    /// </summary>
    private void Finish(bool run)
    {
        var error = ApplyToProfile();
        if (error != null)
        {
            ErrorText.Text = error;
            return;
        }

        RunAfterSave = run;
        DialogResult = true;
    }
}
