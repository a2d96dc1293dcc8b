using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace MailVault.App.Localization;

/// <summary>Looks up strings in the current UI culture.</summary>
public static class L
{
    public static readonly string[] Supported = { "de", "en", "fr", "es" };

    private static readonly ResourceManager Resources =
        new("MailVault.App.Resources.Strings", typeof(L).Assembly);

    public static string T(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>Lookup string and format it with the parameters.</summary>
    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, T(key), args);

    /// <summary>Translate settings specifications ("system", "de", …) into cultural format.</summary>
    public static CultureInfo ResolveCulture(string? setting)
    {
        var code = (setting ?? "system").Trim().ToLowerInvariant();
        if (!Supported.Contains(code))
        {
            var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            code = Supported.Contains(system) ? system : "en";
        }
        var current = CultureInfo.CurrentCulture;
        if (current.TwoLetterISOLanguageName == code && !current.IsNeutralCulture)
            return current;
        return CultureInfo.CreateSpecificCulture(code);
    }

    /// <summary>Adopt the settings and the culture they specify.</summary>
    public static void Apply(string? setting)
    {
        var culture = ResolveCulture(setting);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}

/// <summary>Markup extension for localized text: <c>Text="{l:T Loc_Save}"</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension(string key) : MarkupExtension
{
    // A parameterless constructor is needed for properties in Xaml (<l:T Key="…"/>).
    public TExtension() : this("") { }

    [ConstructorArgument("key")]
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
