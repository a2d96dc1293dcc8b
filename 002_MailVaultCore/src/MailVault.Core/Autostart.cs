using Microsoft.Win32;

namespace MailVault.Core;

/// <summary>
/// Autostart beim Windows-Login über den Registry-Schlüssel
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Run (kein Admin nötig).
/// Gestartet wird mit dem Schalter <c>--background</c>
/// (Start im Tray, Fenster bleibt zu) — siehe <see cref="BackgroundArgument"/>.
/// </summary>
public sealed class Autostart
{
    public const string BackgroundArgument = "--background";
    private const string DefaultKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _keyPath;
    private readonly string _valueName;

    /// <param name="keyPath">Pfad unter HKCU (eigener Schlüssel für Tests).</param>
    public Autostart(string valueName = "MailVault Home", string keyPath = DefaultKey)
    {
        _valueName = valueName;
        _keyPath = keyPath;
    }

    /// <summary>Startbefehl für die angegebene EXE — Pfad in Anführungszeichen,
    /// Hintergrundschalter angehängt, damit der Start beim Anmelden nur im Tray
    /// landet und das Fenster zu bleibt.</summary>
    public static string CommandFor(string exePath) => $"\"{exePath}\" {BackgroundArgument}";

    /// <summary>Prüft, ob der Autostart exakt auf den Startbefehl für
    /// <paramref name="exePath"/> zeigt (Groß-/Kleinschreibung spielt keine Rolle).</summary>
    public bool IsEnabled(string exePath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        var current = key?.GetValue(_valueName) as string;
        return current is not null && string.Equals(current, CommandFor(exePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Der aktuell eingetragene Startbefehl (<c>null</c> wenn kein Eintrag) —
    /// so kann die Oberfläche warnen, wenn er auf einen veralteten Pfad zeigt.</summary>
    public string? RegisteredCommand
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            return key?.GetValue(_valueName) as string;
        }
    }

    /// <summary>Aktiviert (Startbefehl für <paramref name="exePath"/>) oder deaktiviert den Autostart.</summary>
    public void Set(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath, writable: true);
        if (enabled)
            key.SetValue(_valueName, CommandFor(exePath), RegistryValueKind.String);
        else if (key.GetValue(_valueName) is not null)
            key.DeleteValue(_valueName, throwOnMissingValue: false);
    }
}
