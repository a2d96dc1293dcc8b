using System.Text.RegularExpressions;

namespace MailVault.Core.Updates;

/// <summary>
/// A release version as the update feed carries it (tag <c>v1.2.3</c> or
/// <c>v1.2.3-rc.1</c>). Pre-release versions are older than their own release:
/// <c>1.3.0-rc.2</c> &lt; <c>1.3.0</c>.
/// Deliberately not a full SemVer 2 parser: a version string that does not fit
/// yields null and the caller decides.
/// </summary>
public sealed record SemVersion(int Major, int Minor, int Patch, string Pre) : IComparable<SemVersion>
{
    private static readonly Regex Pattern =
        new(@"^v?(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?$", RegexOptions.Compiled);

    public static SemVersion? Parse(string? s)
    {
        var m = Pattern.Match(s?.Trim() ?? "");
        return m.Success
            ? new(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                  int.Parse(m.Groups[3].Value), m.Groups[4].Value)
            : null;
    }

    public bool IsPrerelease => Pre.Length > 0;

    public int CompareTo(SemVersion? o)
    {
        if (o is null) return 1;
        var c = Major.CompareTo(o.Major);
        if (c == 0) c = Minor.CompareTo(o.Minor);
        if (c == 0) c = Patch.CompareTo(o.Patch);
        if (c != 0) return c;

        // SemVer 2: without a suffix the version is higher than all its suffixes.
        if (Pre.Length == 0 && o.Pre.Length == 0) return 0;
        if (Pre.Length == 0) return 1;
        if (o.Pre.Length == 0) return -1;

        var a = Pre.Split('.');
        var b = o.Pre.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var an = int.TryParse(a[i], out var x);
            var bn = int.TryParse(b[i], out var y);
            c = an && bn ? x.CompareTo(y) : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length); // fewer parts first: rc.1 < rc.1.1
    }

    public override string ToString() => Pre.Length == 0 ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Pre}";
}

/// <summary>What a release is made of: where it is and how to check the copy that arrived.</summary>
public sealed record ReleasePackage(string Url, long Size, string Sha256)
{
    public string FileName => Path.GetFileName(new Uri(Url).AbsolutePath);
}

/// <summary>One entry of the update feed: version, date, release notes, package.</summary>
public sealed record ReleaseInfo(
    SemVersion Version,
    DateTime? PublishedUtc,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Notes,
    ReleasePackage Package)
{
    public bool Prerelease => Version.IsPrerelease;

    /// <summary>The release notes in the given language, falling back to English, then German, then any.</summary>
    public IReadOnlyList<string> NotesFor(string language)
    {
        foreach (var lang in new[] { language, "en", "de" })
            if (Notes.TryGetValue(lang, out var list) && list.Count > 0) return list;
        return Notes.Values.FirstOrDefault() ?? Array.Empty<string>();
    }
}
