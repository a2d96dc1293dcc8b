using System.Globalization;
using System.Resources;

namespace MailVault.Core.Localization;

/// <summary>Texts of the Core and the web GUI in the current (or a given) UI culture.</summary>
public static class CoreText
{
    /// <summary>The languages of the program, as the desktop's L.Supported.</summary>
    private static readonly string[] Supported = ["de", "en", "fr", "es"];

    private static readonly ResourceManager Resources =
        new("MailVault.Core.Localization.CoreText", typeof(CoreText).Assembly);

    public static string T(string key) => T(CultureInfo.CurrentUICulture, key);

    public static string T(CultureInfo culture, string key) => Resources.GetString(key, culture) ?? key;

    public static string F(string key, params object?[] args) => F(CultureInfo.CurrentUICulture, key, args);

    public static string F(CultureInfo culture, string key, params object?[] args) =>
        string.Format(culture, T(culture, key), args);

    /// <summary>The best supported culture for the language tags, in their order; null when none fits.</summary>
    public static CultureInfo? Match(IEnumerable<string> languageTags)
    {
        foreach (var tag in languageTags)
        {
            var lang = tag.Split('-', '_')[0].Trim().ToLowerInvariant();
            if (!Supported.Contains(lang)) continue;
            try { return CultureInfo.GetCultureInfo(tag.Trim()); }
            catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo(lang); }
        }
        return null;
    }
}
