/*
 * Holds at most one embedded archive web server, plus a user store, in shared static state.
 * RestartAsync always stops the current server first. It then starts a new one from the web
 * settings only when enabled, recording any failure in LastError instead of throwing. Each start
 * or stop raises StateChanged on the UI thread.
 */
using System.IO;
using MailVault.App.Localization;
using MailVault.Core;
using MailVault.Web;

namespace MailVault.App.Services;

/// <summary>
/// In-process embedded web server. Doesn't do anything unless the user
/// activates it.
/// </summary>
public static class WebHost
{
    private static WebArchiveServer? _server;
    private static WebUserStore? _users;

    /// <summary>
    /// Created on first access and reused afterwards, including across server restarts.
    /// </summary>
    public static WebUserStore Users => _users ??= new WebUserStore(AppState.Archive.DataDirectory);

    public static bool IsRunning => _server != null;

    public static IReadOnlyList<string> Urls => _server?.Urls ?? Array.Empty<string>();

    public static string? LastError { get; private set; }

    public static event Action? StateChanged;

    public static void StartIfEnabled()
    {
        if (AppState.Settings.Web.Enabled) _ = RestartAsync();
    }

    public static async Task RestartAsync()
    {
        await StopAsync();
        if (!AppState.Settings.Web.Enabled) return;
        try
        {
            var w = AppState.Settings.Web;
            _server = await WebArchiveServer.StartAsync(AppState.Archive, Users, new WebServerOptions
            {
                Port = w.Port,
                LanAccess = w.LanAccess,
                BlockExternalContent = AppState.Settings.BlockExternalContent
            }, CancellationToken.None);
            LastError = null;
        }
        catch (Exception ex)
        {
            _server = null;
            // An IOException is reported as the configured port being in use. Any other error
            // shows its own message.
            LastError = ex is IOException ? L.F("Web_PortInUse", AppState.Settings.Web.Port) : ex.Message;
        }
        AppState.OnUi(() => StateChanged?.Invoke());
    }

    public static async Task StopAsync()
    {
        var server = _server;
        // Cleared before disposal, so IsRunning is false and Urls is empty while the old server
        // shuts down.
        _server = null;
        if (server != null) await server.DisposeAsync();
        AppState.OnUi(() => StateChanged?.Invoke());
    }

    /// <summary>
    /// Synchronous stop that waits at most five seconds.
    /// </summary>
    public static void Stop()
    {
        try { StopAsync().Wait(TimeSpan.FromSeconds(5)); } catch { }
    }

    /// <summary>
    /// Sign user out.
    /// </summary>
    public static void SignOut(string userName) => _server?.SignOutUser(userName);
}
