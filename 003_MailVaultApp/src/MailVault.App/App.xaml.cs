using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MailVault.App.Dialogs;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Core.Updates;

namespace MailVault.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Suffixed with the user name and placed in the Local\ namespace, so each user session gets
    /// its own instance.
    /// </summary>
    const string InstanceName = "MailVault.Home.SingleInstance";

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showSignal;
    private BackgroundHost? _background;
    private bool _exiting;

    public new static App Current => (App)System.Windows.Application.Current;
    public BackgroundHost? Background => _background;

    /// <summary>
    /// The order matters: language first, then install mode, then the single-instance check, and
    /// services only once the archive is open.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The language is set very early: the resources must be loaded before install mode shows a
        // MessageBox, so that its buttons and caption appear in the chosen language.
        var settings = AppSettings.Load();
        L.Apply(settings.Language);
        // WPF's Language XmlLanguage defaults to en-US, so change it so that number and date formats follow the system language.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Registered before install mode so that its dialogs are covered as well.
        DispatcherUnhandledException += OnUnhandledException;

        // Install mode: handled by the program relaunched with administrator rights. This one does not block the next instance.
        if (e.Args.Contains("--install", StringComparer.OrdinalIgnoreCase))
        {
            // A false result (already running from the install directory) continues into a normal
            // start.
            if (InstallFromThisCopy(fromRunningApp: false, confirmed: e.Args.Contains("--confirmed"),
                                    waitForProcess: WaitArgument(e.Args)))
            {
                Shutdown();
                return;
            }
        }

        // When relaunched after an update, wait until the mutex held by the previous instance is released.
        int waitForProcess = WaitArgument(e.Args);
        // Up to 30 s. GetProcessById throws ArgumentException when the process has already ended.
        if (waitForProcess > 0)
        {
            try
            {
                var process = Process.GetProcessById(waitForProcess);
                process.WaitForExit(30000);
            }
            catch (ArgumentException) { }
        }

        var userName = Environment.UserName;
        // firstInstance is false when another process of this user created the mutex first; this
        // process then does not own it.
        _instanceMutex = new Mutex(initiallyOwned: true, name: $@"Local\{InstanceName}.{userName}", out bool firstInstance);
        // AutoReset, so each Set wakes the waiter thread exactly once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{InstanceName}.{userName}.Show");

        // The handles are still released in OnExit. ReleaseMutex there throws for this unowned
        // mutex, and that exception is caught.
        if (!firstInstance)
        {
            // Bring the instance already in the tray to the front.
            _showSignal.Set();
            Shutdown();
            return;
        }

        bool startedInBackground = e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);

        // Closing the window leaves the program in the tray, so shut down only explicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        ThemeManager.Initialize(settings.Theme);

        // First run: let the user choose the archive.
        if (string.IsNullOrWhiteSpace(settings.DataDirectory))
        {
            var first = new FirstRunWindow(AppSettings.DefaultDataDirectory);
            if (first.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            settings.DataDirectory = first.SelectedDirectory;
            settings.Save();
        }

        MailArchive? archive;
        try
        {
            // A failure ends the process with exit code 1.
            archive = OpenArchive(settings.DataDirectory!);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(L.F("App_OpenFailed", settings.DataDirectory, ex.Message),
                "MailVault", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Null means the login was cancelled: a normal shutdown.
        if (archive == null)
        {
            Shutdown();
            return;
        }

        AppState.Initialize(settings, archive);
        Ui.CleanupTempFiles();

        _background = new BackgroundHost(ShowMainWindow, ExitApplication);
        WebHost.StartIfEnabled();

        // Wait for the "show the window" signal sent by a second launch.
        var signal = _showSignal;
        // WaitOne blocks until a second launch signals. The thread is a background thread so it
        // never keeps the process alive, and BeginInvoke moves the work to the UI thread.
        var waiter = new Thread(() =>
        {
            while (signal.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowMainWindow));
        })
        { IsBackground = true, Name = "MailVault single instance" };
        waiter.Start();

        // The window stays hidden only when started with --background and tray mode is on.
        if (!startedInBackground || !AppState.ShouldStayInTray)
            ShowMainWindow();

        if (e.Args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
            _background?.ShowInfo(L.T("App_Updated"), L.F("App_UpdatedVersion", BuildInfo.Current.Display));
        else if (e.Args.Contains("--update-failed", StringComparer.OrdinalIgnoreCase))
            System.Windows.MessageBox.Show(L.F("App_UpdateFailed", Path.Combine(UpdateManager.BackupRoot, "update.log")),
                L.T("App_UpdateTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);

        // Started last, after AppState holds the settings and the archive.
        UpdateService.Start();
        ArchiveCheckService.Start();
    }

    // Installs from the current executable. With fromRunningApp, relaunches with administrator rights and exits itself.
    public bool InstallFromThisCopy(bool fromRunningApp, bool confirmed = false, int waitForProcess = 0)
    {
        string source = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string target = UpdateManager.DefaultInstallDir;
        string targetExe = Path.Combine(target, "MailVault.exe");

        // Compared case-insensitively because Windows paths are.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            return false; // already running from there

        if (!confirmed)
        {
            var existing = Path.Combine(target, "MailVault.Core.dll");
            // The version of the installed Core library decides between the install and the
            // replace question.
            string? installed = File.Exists(existing) ? BuildInfo.FromFile(existing).Version : null;
            string currentVersion = BuildInfo.Current.Version;
            string question = installed == null
                ? L.F("App_InstallQuestion", currentVersion, target)
                : L.F("App_ReplaceQuestion", target, installed, currentVersion);
            if (System.Windows.MessageBox.Show(question, L.T("App_InstallTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return !fromRunningApp;  // when started from the command line, cancelling simply ends it
            }
        }

        if (fromRunningApp)
        {
            // --confirmed skips the question in the new process, and --wait makes it wait for this
            // PID so the files are free. Exit is forced, without the archiving prompt.
            Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                $"--install --confirmed --wait {Environment.ProcessId}")
            { UseShellExecute = false });
            ExitApplication(force: true);
            return true;
        }

        if (waitForProcess > 0)
        {
            // Up to 60 s for the process that launched this one.
            try { Process.GetProcessById(waitForProcess).WaitForExit(60000); } catch (ArgumentException) { }
        }

        // If an instance is already running, do not overwrite that copy.
        if (Mutex.TryOpenExisting($@"Local\{InstanceName}.{Environment.UserName}", out var running))
        {
            running.Dispose();
            System.Windows.MessageBox.Show(L.T("App_AlreadyRunning"),
                L.T("App_InstallTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        try
        {
            // Any failure from here on is shown, and the method still returns true so install mode
            // ends.
            Installer.Install(source, target);
            Shortcuts.CreateStartMenu(targetExe);

            // If autostart points to the path from before the install, rewrite it to the new path.
            var autostart = new Autostart("MailVault Home", @"Software\Microsoft\Windows\CurrentVersion\Run");
            // Only an existing autostart entry is rewritten; none is created.
            if (autostart.RegisteredCommand != null) autostart.Set(true, targetExe);

            // The installed copy is started as a separate, normal launch from its own directory.
            Process.Start(new System.Diagnostics.ProcessStartInfo(targetExe) { UseShellExecute = true, WorkingDirectory = target });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(L.F("App_InstallFailed", ex.Message),
                L.T("App_InstallTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return true;
    }

    /// <summary>
    /// "--wait 1234" gives 1234. A missing flag, no following value or a non-number gives 0. The
    /// flag match is case-sensitive.
    /// </summary>
    private static int WaitArgument(string[] args)
    {
        int i = Array.IndexOf(args, "--wait");
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int pid) ? pid : 0;
    }

    /// <summary>
    /// A missing key file or a protected archive needs the login window. The protection check is
    /// skipped when the key file is missing. Returns null when the login is cancelled.
    /// </summary>
    private static MailArchive? OpenArchive(string dir)
    {
        bool keyFileMissing = MailArchive.IsKeyFileMissing(dir);
        bool protectedArchive = !keyFileMissing && MailArchive.IsProtectedArchive(dir);

        if (!protectedArchive && !keyFileMissing)
        {
            return MailArchive.Open(dir);
        }

        var login = new LoginWindow(dir, keyFileMissing);
        if (login.ShowDialog() != true) return null;
        return login.Archive;
    }

    public void ShowMainWindow()
    {
        // The signal thread can still call in during shutdown; a window must not reappear then.
        if (_exiting) return;

        // Created lazily and reused after hiding, so its Closing handler is attached only once.
        var window = MainWindow as MainWindow;
        if (window == null)
        {
            window = new MainWindow();
            MainWindow = window;
            window.Closing += MainWindow_Closing;
        }
        window.Show();

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();

        // Bring an already open window to the front as well.
        window.Topmost = true;
        window.Topmost = false;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting) return; // so that Show() does not block closing again after the exit confirmation

        // The window is only hidden, not closed, so ShowMainWindow can show the same instance
        // again.
        if (AppState.ShouldStayInTray)
        {
            e.Cancel = true;
            if (sender is Window window) window.Hide();
            _background?.ShowStillRunningHint();
            return;
        }

        // Closing is always cancelled here. If the user refuses to exit the window stays open;
        // otherwise Shutdown closes it with _exiting already set.
        e.Cancel = true;
        ExitApplication();
    }

    public void ExitApplication()
    {
        ExitApplication(force: false);
    }

    // Paths that must replace the program, like install and update, use force to shut down without confirmation
    public void ExitApplication(bool force)
    {
        // Repeated calls while shutting down do nothing.
        if (_exiting) return;

        if (!force)
        {
            var running = AppState.RunningProfile;
            if (running != null &&
                System.Windows.MessageBox.Show(L.F("App_ExitWhileArchiving", running.Name),
                    "MailVault", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Set before hiding and shutting down so that MainWindow_Closing lets the close through.
        _exiting = true;
        foreach (System.Windows.Window window in Windows)
            window.Hide();

        Shutdown();
    }

    // Called after changing values that are read at the next start, such as settings (UI, tray mode)
    public void Restart()
    {
        // The new process waits for this PID to end, since this one still holds the
        // single-instance mutex.
        Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, $"--wait {Environment.ProcessId}")
        { UseShellExecute = false });
        ExitApplication(force: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Blocks ShowMainWindow and the close handler while services are stopped.
        _exiting = true;
        WebHost.Stop();
        _background?.Dispose();
        AppState.Shutdown();
        Ui.CleanupTempFiles();

        _showSignal?.Dispose();
        if (_instanceMutex != null)
        {
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as
            // in a second instance.
            try { _instanceMutex.ReleaseMutex(); } catch (ApplicationException) { }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        System.Windows.MessageBox.Show(L.F("App_UnexpectedError", e.Exception.Message),
            "MailVault", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception as handled keeps the application running after the message.
        e.Handled = true;
    }
}
