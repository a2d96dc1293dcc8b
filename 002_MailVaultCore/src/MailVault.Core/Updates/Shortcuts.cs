namespace MailVault.Core.Updates;

/// <summary>Links in the Windows Start menu (shell link through the WScript.Shell COM object).</summary>
public static class Shortcuts
{
    /// <summary>Creates or replaces "MailVault Home" in the user's Start menu; Windows only, elsewhere nothing.</summary>
    public static void CreateStartMenu(string exe)
    {
        if (!OperatingSystem.IsWindows()) return;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MailVault Home.lnk");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.Save();
    }
}
