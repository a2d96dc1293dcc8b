/*
 * Checks localisation two ways. A German Accept-Language header makes the web server answer a
 * failed login in German, and CoreText formats a German mail subject for the "de" culture. Then,
 * for the core and app tables, each de, fr and es .restext file must hold exactly the neutral
 * table's keys, each with the same set of placeholders.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MailVault.Core.Localization;
using MailVault.Tests.Web;

namespace MailVault.Tests.Core;

/// <summary>The German, French and Spanish tables beside the neutral ones of Core (and Web) and the App.</summary>
public class LanguageTests
{
    [Fact]
    public async Task A_German_browser_and_a_German_failure_mail_get_German_texts()
    {
        await using var t = await WebTestServer.StartAsync();
        using var c = t.Client();
        // The Accept-Language header alone selects the German error text returned with the 401
        // response.
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd("de-DE");
        Assert.Equal("Benutzername oder Passwort ist falsch.",
            await WebTestServer.Error(await WebTestServer.Login(c, "admin", "wrong password"), HttpStatusCode.Unauthorized));
        // CoreText.F takes the culture, the key and the format arguments.
        Assert.Equal("MailVault Home: Archivierung von „Work“ fehlgeschlagen",
            CoreText.F(CultureInfo.GetCultureInfo("de"), "Mail_Failure_Subject", "Work"));
    }

    [Theory]
    [InlineData("002_MailVaultCore/src/MailVault.Core/Localization/CoreText")]
    [InlineData("003_MailVaultApp/src/MailVault.App/Resources/Strings")]
    public void Every_language_table_holds_every_key_with_its_placeholders(string table)
    {
        // Read resolves table paths from this source file's directory, found with CallerFilePath,
        // three levels up.
        var neutral = Read(table + ".restext");
        foreach (var lang in new[] { "de", "fr", "es" })
        {
            var translated = Read($"{table}.{lang}.restext");
            // Both key lists are sorted, so line order does not matter, but a missing or extra key
            // fails.
            Assert.Equal(neutral.Keys.Order(), translated.Keys.Order());
            // Read keeps the text before the first '=' as the key and skips lines that start with
            // '#' or have no '='. A value's placeholders, such as {0} or {1:N0}, are deduplicated,
            // sorted and joined by spaces, so "{1} or {0} {0}" gives "{0} {1}". A reordered
            // translation passes, but "{1}" in place of "{1:N0}" fails.
            foreach (var (key, placeholders) in neutral)
                Assert.True(placeholders == translated[key], $"{lang} {key}: {translated[key]} instead of {placeholders}");
        }
    }

    /// <summary>Key → its placeholders ({0}, {1:N0} …), sorted.</summary>
    private static Dictionary<string, string> Read(string path, [CallerFilePath] string here = "") =>
        File.ReadAllLines(Path.Combine(Path.GetDirectoryName(here)!, "../../..", path))
            .Where(l => l.Contains('=') && !l.StartsWith('#'))
            .ToDictionary(l => l[..l.IndexOf('=')], l => string.Join(" ",
                Regex.Matches(l[(l.IndexOf('=') + 1)..], @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Distinct().Order()));
}
