using Microsoft.Win32;

namespace MailVault.Core;

/// <summary>
/// Autostart at Windows login via the registry key
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Run (no admin needed).
/// It is started with the switch <c>--background</c>
/// (starts in the tray, the window stays closed) — see <see cref="BackgroundArgument"/>.
/// </summary>
public sealed class Autostart
{
    public const string BackgroundArgument = "--background";
    private const string DefaultKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _keyPath;
    private readonly string _valueName;

    /// <param name="keyPath">Path under HKCU (a separate key for tests).</param>
    public Autostart(string valueName = "MailVault Home", string keyPath = DefaultKey)
    {
        _valueName = valueName;
        _keyPath = keyPath;
    }

    /// <summary>Start command for the given EXE — path in quotes,
    /// background switch appended, so that the start at sign-in only lands
    /// in the tray and the window stays closed.</summary>
    public static string CommandFor(string exePath) => $"\"{exePath}\" {BackgroundArgument}";

    /// <summary>Checks whether the autostart points exactly to the start command for
    /// <paramref name="exePath"/> (upper/lower case does not matter).</summary>
    public bool IsEnabled(string exePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        var current = key?.GetValue(_valueName) as string;
        return current is not null && string.Equals(current, CommandFor(exePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The currently registered start command (<c>null</c> if there is no entry) —
    /// so the UI can warn when it points to an outdated path.</summary>
    public string? RegisteredCommand
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            return key?.GetValue(_valueName) as string;
        }
    }

    /// <summary>Enables (start command for <paramref name="exePath"/>) or disables the autostart.</summary>
    public void Set(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath, writable: true);
        if (enabled)
            key.SetValue(_valueName, CommandFor(exePath), RegistryValueKind.String);
        else if (key.GetValue(_valueName) is not null)
            key.DeleteValue(_valueName, throwOnMissingValue: false);
    }
}
