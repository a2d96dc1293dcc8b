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
    const string InstanceName = "MailVault.Home.SingleInstance";

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showSignal;
    private BackgroundHost? _background;
    private bool _exiting;

    public new static App Current => (App)System.Windows.Application.Current;
    public BackgroundHost? Background => _background;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 언어는 아주 이른 시점에 정한다. 설치 모드가 MessageBox를 띄우기 전에
        // 리소스를 올려야 버튼·캡션이 고른 언어로 보인다.
        var settings = AppSettings.Load();
        L.Apply(settings.Language);
        // WPF는 Language XmlLanguage가 기본 en-US이므로, 숫자·날짜 표기는 시스템 언어를 따라가도록 바꿔 둔다.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        DispatcherUnhandledException += OnUnhandledException;

        // 설치 모드: 관리자 권한으로 다시 띄운 본체가 받는다. 이쪽은 다음 인스턴스를 막지 않는다.
        if (e.Args.Contains("--install", StringComparer.OrdinalIgnoreCase))
        {
            if (InstallFromThisCopy(fromRunningApp: false, confirmed: e.Args.Contains("--confirmed"),
                                    waitForProcess: WaitArgument(e.Args)))
            {
                Shutdown();
                return;
            }
        }

        // 업데이트 뒤 다시 띄워진 경우는 이전 인스턴스가 잡고 있는 뮤텍스가 풀릴 때까지 기다린다.
        int waitForProcess = WaitArgument(e.Args);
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
        _instanceMutex = new Mutex(initiallyOwned: true, name: $@"Local\{InstanceName}.{userName}", out bool firstInstance);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{InstanceName}.{userName}.Show");

        if (!firstInstance)
        {
            // 이미 트레이에 있는 본체를 앞으로 가져온다.
            _showSignal.Set();
            Shutdown();
            return;
        }

        bool startedInBackground = e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);

        // 창을 닫아도 트레이에 남으므로, 종료는 명시적으로만.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        ThemeManager.Initialize(settings.Theme);

        // 첫 실행: 보관함을 고르게 한다.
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
            archive = OpenArchive(settings.DataDirectory!);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(L.F("App_OpenFailed", settings.DataDirectory, ex.Message),
                "MailVault", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (archive == null)
        {
            Shutdown();
            return;
        }

        AppState.Initialize(settings, archive);
        Ui.CleanupTempFiles();

        _background = new BackgroundHost(ShowMainWindow, ExitApplication);
        WebHost.StartIfEnabled();

        // 두 번째 실행이 보내는 "창 보여 줘" 신호를 기다린다.
        var signal = _showSignal;
        var waiter = new Thread(() =>
        {
            while (signal.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowMainWindow));
        })
        { IsBackground = true, Name = "MailVault single instance" };
        waiter.Start();

        if (!startedInBackground || !AppState.ShouldStayInTray)
            ShowMainWindow();

        if (e.Args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
            _background?.ShowInfo(L.T("App_Updated"), L.F("App_UpdatedVersion", BuildInfo.Current.Display));
        else if (e.Args.Contains("--update-failed", StringComparer.OrdinalIgnoreCase))
            System.Windows.MessageBox.Show(L.F("App_UpdateFailed", Path.Combine(UpdateManager.BackupRoot, "update.log")),
                L.T("App_UpdateTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);

        UpdateService.Start();
        ArchiveCheckService.Start();
    }

    // 현재 실행 파일로 설치한다. fromRunningApp이면 관리자 권한으로 다시 띄우고 자신은 끝낸다.
    public bool InstallFromThisCopy(bool fromRunningApp, bool confirmed = false, int waitForProcess = 0)
    {
        string source = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string target = UpdateManager.DefaultInstallDir;
        string targetExe = Path.Combine(target, "MailVault.exe");

        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            return false; // 이미 거기서 도는 중

        if (!confirmed)
        {
            var existing = Path.Combine(target, "MailVault.Core.dll");
            string? installed = File.Exists(existing) ? BuildInfo.FromFile(existing).Version : null;
            string currentVersion = BuildInfo.Current.Version;
            string question = installed == null
                ? L.F("App_InstallQuestion", currentVersion, target)
                : L.F("App_ReplaceQuestion", target, installed, currentVersion);
            if (System.Windows.MessageBox.Show(question, L.T("App_InstallTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return !fromRunningApp;  // 명령줄로 받은 경우는 취소하면 그대로 끝낸다
            }
        }

        if (fromRunningApp)
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                $"--install --confirmed --wait {Environment.ProcessId}")
            { UseShellExecute = false });
            ExitApplication(force: true);
            return true;
        }

        if (waitForProcess > 0)
        {
            try { Process.GetProcessById(waitForProcess).WaitForExit(60000); } catch (ArgumentException) { }
        }

        // 이미 도는 인스턴스가 있으면 그 사본을 덮어쓰지 않는다.
        if (Mutex.TryOpenExisting($@"Local\{InstanceName}.{Environment.UserName}", out var running))
        {
            running.Dispose();
            System.Windows.MessageBox.Show(L.T("App_AlreadyRunning"),
                L.T("App_InstallTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        try
        {
            Installer.Install(source, target);
            Shortcuts.CreateStartMenu(targetExe);

            // 자동 실행이 설치 전 경로를 가리키고 있으면 새 경로로 바꿔 쓴다.
            var autostart = new Autostart("MailVault Home", @"Software\Microsoft\Windows\CurrentVersion\Run");
            if (autostart.RegisteredCommand != null) autostart.Set(true, targetExe);

            Process.Start(new System.Diagnostics.ProcessStartInfo(targetExe) { UseShellExecute = true, WorkingDirectory = target });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(L.F("App_InstallFailed", ex.Message),
                L.T("App_InstallTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return true;
    }

    private static int WaitArgument(string[] args)
    {
        int i = Array.IndexOf(args, "--wait");
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int pid) ? pid : 0;
    }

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
        if (_exiting) return;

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

        // 이미 떠 있던 창도 앞으로 나오게 한다.
        window.Topmost = true;
        window.Topmost = false;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting) return; // 종료 확인 뒤 Show()가 다시 닫기를 막지 않도록 함

        if (AppState.ShouldStayInTray)
        {
            e.Cancel = true;
            if (sender is Window window) window.Hide();
            _background?.ShowStillRunningHint();
            return;
        }

        e.Cancel = true;
        ExitApplication();
    }

    public void ExitApplication()
    {
        ExitApplication(force: false);
    }

    // 설치·업데이트처럼 본체를 교체해야 하는 경로는 force로 확인 없이 끈다
    public void ExitApplication(bool force)
    {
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

        _exiting = true;
        foreach (System.Windows.Window window in Windows)
            window.Hide();

        Shutdown();
    }

    // 설정(UI·트레이 모드)처럼 다음 기동에 읽히는 값을 바꾼 뒤 호출한다
    public void Restart()
    {
        Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, $"--wait {Environment.ProcessId}")
        { UseShellExecute = false });
        ExitApplication(force: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _exiting = true;
        WebHost.Stop();
        _background?.Dispose();
        AppState.Shutdown();
        Ui.CleanupTempFiles();

        _showSignal?.Dispose();
        if (_instanceMutex != null)
        {
            try { _instanceMutex.ReleaseMutex(); } catch (ApplicationException) { }
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        System.Windows.MessageBox.Show(L.F("App_UnexpectedError", e.Exception.Message),
            "MailVault", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
