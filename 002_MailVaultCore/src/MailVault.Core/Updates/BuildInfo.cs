using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MailVault.Core.Updates;

/// <summary>
/// A build of the program: its version and the commit it was built from.
///
/// The commit (<c>+…</c> part of the informational version) is what tells two
/// builds of the same version apart.
/// </summary>
public sealed record BuildInfo(string Version, string Commit)
{
    /// <summary>The build this program is running as.</summary>
    public static BuildInfo Current { get; } =
        Parse(typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Reads the build from the version information of a program file,
    /// for example an installed copy.
    /// </summary>
    public static BuildInfo FromFile(string path)
        => Parse(FileVersionInfo.GetVersionInfo(path).ProductVersion);

    public static BuildInfo Parse(string? informational)
    {
        // "1.4.0+abc1234" gives version "1.4.0". Without a + part, the commit is unknown.
        var parts = (informational ?? "0.0.0").Split('+', 2);
        // Only 7 to 40 hex characters count as a commit. Anything else becomes "unbekannt", so
        // Display shows the version alone.
        var commit = parts.Length == 2 && Regex.IsMatch(parts[1], "^[0-9a-fA-F]{7,40}$")
            ? parts[1].ToLowerInvariant()
            : "unbekannt";
        return new BuildInfo(parts[0], commit);
    }

    /// <summary>The build as one short line for the About panel.</summary>
    public string Display => Commit == "unbekannt" ? Version : Version + " (" + ShortCommit + ")";

    /// <summary>
    /// Cuts to the first 7 characters: "abcdef1234" gives "abcdef1".
    /// </summary>
    public string ShortCommit => Commit.Length >= 7 && Commit != "unbekannt" ? Commit[..7] : Commit;
}
