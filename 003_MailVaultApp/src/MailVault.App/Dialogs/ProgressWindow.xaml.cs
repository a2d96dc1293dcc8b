/*
 * Runs a caller-supplied work delegate on a thread-pool thread once the window loads, and mirrors
 * its reports into a progress bar, a status line and a timestamped log. Reports flow through a
 * Progress<ProgressInfo> created on the UI thread, so its callback updates controls there. One
 * action button cancels the shared token while the work runs and closes the window once _finished
 * is set. Closing early is refused and becomes a cancellation request. Succeeded and ResultText
 * are set only when the delegate returns normally.
 */
using System.Windows;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.Dialogs;

/// <summary>
/// Popup window showing a lengthy operation's progress (bar, short status line, scrolling log).
/// The caller passes a work delegate that reports via the supplied <see cref="IProgress{T}"/>.
/// </summary>
public partial class ProgressWindow : Window
{
    /// <summary>
    /// The string this delegate returns becomes ResultText, the final status text and the last log
    /// line.
    /// </summary>
    private readonly Func<IProgress<ProgressInfo>, CancellationToken, Task<string>> _work;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set after every outcome (success, cancel or error); it switches the action button and
    /// OnClosing from cancelling to closing.
    /// </summary>
    private bool _finished;

    /// <summary>Message text of the last successful run.</summary>
    public string? ResultText { get; private set; }

    /// <summary>Automatically close after success.</summary>
    public bool AutoCloseOnSuccess { get; init; }

    /// <summary>Whether the run completed successfully.</summary>
    public bool Succeeded { get; private set; }

    public ProgressWindow(string title, Func<IProgress<ProgressInfo>, CancellationToken, Task<string>> work)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        _work = work;
        // The work starts from Loaded, so the controls exist before the first report arrives.
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        // Created here on the UI thread so reports from the worker are posted back to it and can
        // touch controls.
        var progress = new Progress<ProgressInfo>(p =>
        {
            if (p.Status is not null) StatusText.Text = p.Status;
            // The bar becomes determinate only for a positive Total; Processed is clamped, e.g.
            // Processed 120 with Total 100 shows a full bar.
            if (p.Total is > 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Maximum = p.Total.Value;
                Bar.Value = Math.Min(p.Processed, p.Total.Value);
            }
            if (p.LogLine is not null) AppendLog(p.LogLine);
        });

        AppendLog(L.F("Dialog_Progress_Start", DateTime.Now));
        try
        {
            // Task.Run keeps the delegate off the UI thread even if it does synchronous work
            // before its first await.
            ResultText = await Task.Run(() => _work(progress, _cts.Token));
            StatusText.Text = ResultText;
            AppendLog(ResultText);
            Succeeded = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = L.T("Dialog_Progress_Canceled");
            AppendLog(L.T("Dialog_Progress_CanceledLog"));
        }
        catch (Exception ex)
        {
            StatusText.Text = ErrorText.Describe(ex);
            // An InvalidOperationException is logged by its message alone; any other exception is
            // logged with its full ToString text, stack trace included.
            AppendLog(L.F("Dialog_Progress_ErrorLog", ex is InvalidOperationException ? ex.Message : ex.ToString()));
        }
        // Reached after any outcome, so the bar is filled even after a cancel or an error.
        _finished = true;
        Bar.IsIndeterminate = false;
        Bar.Value = Bar.Maximum;
        ActionButton.Content = L.T("Common_Close");
        ActionButton.IsEnabled = true;
        if (Succeeded && AutoCloseOnSuccess)
        {
            // A short pause lets the final status be seen before the window closes itself.
            await Task.Delay(800);
            Close();
        }
    }

    private void AppendLog(string line)
    {
        // Each line gets a local-time prefix, e.g. "[14:05:09] ", and the box scrolls so it is
        // visible.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        // Before the run finishes, the button only requests cancellation and disables itself; the
        // run stops only if the delegate observes the token.
        if (_finished) Close();
        else { _cts.Cancel(); ActionButton.IsEnabled = false; StatusText.Text = L.T("Dialog_Progress_Canceling"); }
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(LogBox.Text);

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A close during the run is refused and turned into a cancel request; a later close
        // succeeds once RunAsync has set _finished.
        if (!_finished) { _cts.Cancel(); e.Cancel = true; StatusText.Text = L.T("Dialog_Progress_Canceling"); }
        base.OnClosing(e);
    }
}
