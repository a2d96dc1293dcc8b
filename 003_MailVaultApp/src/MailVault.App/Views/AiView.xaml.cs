/*
 * Hosts the AI assistant page, whose two WebView2 panes show HTML strings taken from an
 * AiViewModel. Attach subscribes to the view model and starts one initialisation task per pane,
 * kept in _ready. ShowAsync awaits that task before it navigates, so HTML that arrives early is
 * still shown. Both panes share one WebView2 environment held in a static field. Link clicks and
 * messages from the network page go back to the view model, and ThemeManager.Changed keeps the
 * panes' colour scheme in step while the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.Services;
using MailVault.App.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MailVault.App.Views;

/// AI assistant: a question box + two views (the answer and the network map). The views are WebView2 panes rendering HTML
/// from the model; navigation is blocked (except for inline data), and clicking a message calls the model.
public partial class AiView : UserControl
{
    AiViewModel? _vm;
    /// <summary>
    /// Shared by every AiView instance and created lazily by the first InitAsync, so all panes use
    /// the same environment and user-data folder.
    /// </summary>
    static Task<CoreWebView2Environment>? _env;
    /// <summary>
    /// Holds the initialisation task of each pane; it is filled once, by the first Attach that
    /// finds an AiViewModel.
    /// </summary>
    readonly Dictionary<WebView2, Task> _ready = new();

    public AiView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
        // Attach returns early for a view model it already holds, so calling it from both
        // DataContextChanged and Loaded does not subscribe twice.
        Loaded += (_, _) => { Attach(); _vm?.Refresh(); ThemeManager.Changed += ApplyTheme; ApplyTheme(); };
        // Every visit to the page creates a new view: we detach it from the static theme event and from the view model.
        Unloaded += (_, _) =>
        {
            ThemeManager.Changed -= ApplyTheme;
            if (_vm is not null)
                _vm.PropertyChanged -= OnVmChanged;
            _vm = null;
        };
    }

    void Attach()
    {
        if (DataContext is not AiViewModel vm || ReferenceEquals(vm, _vm))
            return;
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        vm.PropertyChanged += OnVmChanged;
        // Initialisation starts only once per control, and a later view-model swap reuses the same
        // tasks.
        if (_ready.Count == 0)
        {
            _ready[ChatView] = InitAsync(ChatView);
            _ready[NetworkView] = InitAsync(NetworkView);
        }
        // The returned tasks are not awaited: ShowAsync waits for initialisation itself and
        // catches its own browser errors.
        _ = ShowAsync(ChatView, vm.ChatHtml);
        _ = ShowAsync(NetworkView, vm.NetworkHtml);
    }

    async Task InitAsync(WebView2 view)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MailVault", "WebView2");
        // The ??= starts environment creation once, and later callers await the same task.
        var env = await (_env ??= CoreWebView2Environment.CreateAsync(null, dir));
        // Set before the browser exists, so the pane background matches the theme while it loads.
        view.DefaultBackgroundColor = ThemeManager.WebBackground;
        await view.EnsureCoreWebView2Async(env);
        ApplyColorScheme(view);
        var settings = view.CoreWebView2.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        view.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("data:", StringComparison.Ordinal) || e.Uri == "about:blank")
                return;
            e.Cancel = true;
            if (e.Uri.StartsWith("mailvault://msg/", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(e.Uri["mailvault://msg/".Length..].TrimEnd('/'), out var id))
                Dispatcher.BeginInvoke(() => _vm?.OpenMessage(id));
        };
        view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        if (view == NetworkView)
            NetworkView.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // A message must be a JSON string with type "contact" and an address; other
                    // types are ignored, and non-string or malformed input ends in the filtered
                    // catch.
                    using var doc = System.Text.Json.JsonDocument.Parse(e.TryGetWebMessageAsString());
                    if (doc.RootElement.GetProperty("type").GetString() == "contact"
                        && doc.RootElement.GetProperty("address").GetString() is { } address)
                        _vm?.ShowContact(address);
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException
                    or InvalidOperationException or ArgumentException)
                {
                    // we ignore malformed messages from the page — the answer stays visible anyway
                }
            };
    }

    void ApplyTheme()
    {
        ApplyColorScheme(ChatView);
        ApplyColorScheme(NetworkView);
    }

    static void ApplyColorScheme(WebView2 view)
    {
        // Does nothing until initialisation has created CoreWebView2; InitAsync calls this again
        // once it has.
        if (view.CoreWebView2 is null)
            return;
        view.DefaultBackgroundColor = ThemeManager.WebBackground;
        view.CoreWebView2.Profile.PreferredColorScheme = ThemeManager.IsDark
            ? CoreWebView2PreferredColorScheme.Dark
            : CoreWebView2PreferredColorScheme.Light;
    }

    void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // After Unloaded has cleared _vm, property changes that arrive late are ignored.
        if (_vm is null)
            return;
        if (e.PropertyName == nameof(AiViewModel.ChatHtml))
            _ = ShowAsync(ChatView, _vm.ChatHtml);
        else if (e.PropertyName == nameof(AiViewModel.NetworkHtml))
            _ = ShowAsync(NetworkView, _vm.NetworkHtml);
    }

    async Task ShowAsync(WebView2 view, string html)
    {
        // Null or empty HTML leaves the pane's current content in place.
        if (string.IsNullOrEmpty(html))
            return;
        try
        {
            // If initialisation failed, this await rethrows, and the catch leaves the pane empty.
            if (_ready.TryGetValue(view, out var init))
                await init;
            view.CoreWebView2?.NavigateToString(html);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            // no browser ready (e.g. no WebView2) — the view stays empty
        }
    }

    void Question_KeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Enter asks the question; Enter with Shift or another modifier goes on to
        // the text box.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && _vm is not null)
        {
            e.Handled = true;
            if (_vm.AskCommand.CanExecute(null)) _vm.AskCommand.Execute(null);
        }
    }
}
