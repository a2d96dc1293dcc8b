using System.IO;
using System.Windows;
using MailVault.App.Dialogs;
using MailVault.App.Localization;
using MailVault.Core;

namespace MailVault.App.Services;

/// <summary>
/// Shared helpers for message boxes, progress dialogs, the clipboard and temporary preview files.
/// </summary>
public static class Ui
{
    public static void Info(string text) =>
        MessageBox.Show(Owner, text, "MailVault", MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Error(string text) =>
        MessageBox.Show(Owner, text, "MailVault", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Yes/No question, owned by the active window so the dialog
    /// does not open behind the app.
    /// </summary>
    public static bool Confirm(string text) =>
        MessageBox.Show(Owner, text, "MailVault", MessageBoxButton.YesNo, MessageBoxImage.Question)
        == MessageBoxResult.Yes;

    /// <summary>
    /// Runs the work in a modal progress window and returns its result text.
    /// </summary>
    public static string? RunWithProgress(string title,
        Func<IProgress<ProgressInfo>, CancellationToken, Task<string>> work,
        bool autoClose = false)
    {
        var window = new ProgressWindow(title, work) { Owner = Owner, AutoCloseOnSuccess = autoClose };
        window.ShowDialog();
        return window.ResultText;
    }

    /// <summary>
    /// Opens a file with the program associated with its type (a web page in the browser,
    /// a PDF in the reader) via the Windows shell.
    /// </summary>
    public static void OpenWithShell(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    private static string TempRoot => Path.Combine(Path.GetTempPath(), "MailVault");

    /// <summary>
    /// Extensions of files that can run code when opened.
    /// </summary>
    private static readonly string[] DangerousExtensions =
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif",
        ".msi", ".msp", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".ps1",
        ".hta", ".lnk", ".jar", ".reg", ".cpl", ".dll", ".iso", ".img", ".vhd", ".vhdx",
        ".appx", ".msix"
    };

    /// <summary>
    /// Delete all temporary preview files. Try to delete directories that are no longer locked.
    /// </summary>
    public static void CleanupTempFiles()
    {
        if (!Directory.Exists(TempRoot)) return;
        foreach (var dir in Directory.EnumerateDirectories(TempRoot))
        {
            // Folders that fail to delete stay behind and are retried on the next cleanup.
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { /* the viewer program still has the file locked */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Copy text that must not be stored persistently in the clipboard (recovery phrase,
    /// backup password). Marked as "don't put it where someone else can" for Windows'
    /// own clipboard history/sync, and then removed again after 60 seconds - as long as the
    /// clipboard still contains that text. Other text is left alone.
    /// </summary>
    public static void CopySecret(string text)
    {
        var data = new DataObject();
        data.SetText(text);
        // Each format holds a 4-byte integer: 1 keeps clipboard monitors away, and 0 keeps the
        // text out of Windows clipboard history and cloud sync.
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(BitConverter.GetBytes(1)));
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        // copy: true leaves the data on the clipboard after the app exits, so the 60-second clear
        // may never run.
        Clipboard.SetDataObject(data, copy: true);

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the tick run only once.
            timer.Stop();
            try
            {
                // Clear only if our text is still there, so anything the user copied since is left
                // alone.
                if (Clipboard.ContainsText() && Clipboard.GetText() == text) Clipboard.Clear();
            }
            catch (System.Runtime.InteropServices.COMException) { /* clipboard locked - leave it */ }
        };
        timer.Start();
    }

    /// <summary>
    /// Saves attachment content as a temporary file and opens it with the program associated with its type.
    /// </summary>
    public static void OpenTempFile(string fileName, byte[] content)
    {
        var safe = Exporter.SafeName(fileName);
        // The check uses the sanitized name that is actually written, lowercased because the list
        // is lowercase and Contains compares case-sensitively.
        var extension = Path.GetExtension(safe).ToLowerInvariant();
        if (DangerousExtensions.Contains(extension))
        {
            if (!Confirm(L.F("Ui_DangerousFile", safe))) return; // opening is a deliberate choice
        }

        // Each file gets its own new folder, so attachments with the same name never overwrite
        // each other or a file a viewer still has locked.
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, safe);
        File.WriteAllBytes(path, content);
        OpenWithShell(path);
    }

    public static string FormatSize(long bytes)
    {
        // Example: 1536 bytes gives 1.5 for Ui_KB, and 1,572,864 bytes gives 1.5 for Ui_MB.
        return bytes < 1024 * 1024
            ? bytes < 1024 ? L.F("Ui_Bytes", bytes) : L.F("Ui_KB", bytes / 1024.0)
            : bytes < 1024L * 1024 * 1024
                ? L.F("Ui_MB", bytes / 1024.0 / 1024)
                : L.F("Ui_GB", bytes / 1024.0 / 1024 / 1024);
    }

    /// <summary>
    /// Prefer the active window, then the main window; null when there is no current Application.
    /// </summary>
    private static Window? Owner =>
        System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;
}
