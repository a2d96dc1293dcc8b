using System.Text.RegularExpressions;
using MailVault.Web;
using MimeKit;

namespace MailVault.App.Services;

/// <summary>The reading pane's page: the mail cleaned as the web GUI cleans it (MailRenderer), under a
/// content policy that loads outside content (images, styles, fonts from the net) only when allowed.</summary>
public static class MailHtml
{
    // src/background/poster attributes, CSS url() and @import that point at http(s) or //host
    private static readonly Regex ExternalRef = new(
        @"(?:\b(?:src|srcset|background|poster)\s*=\s*[""']?|url\(\s*[""']?|@import\s+[""']?)\s*(?:https?:)?//",
        RegexOptions.IgnoreCase);

    public static (string Html, bool HadExternal) Build(MimeMessage msg, bool allowExternal)
    {
        var html = MailRenderer.BuildHtml(msg);
        var hadExternal = msg.HtmlBody is not null && ExternalRef.IsMatch(html);
        // NavigateToString has no response headers: the policy goes into the page, right after its doctype
        var csp = $"<meta http-equiv=\"Content-Security-Policy\" content=\"{MailRenderer.BodyCsp(allowExternal)}\">";
        return (html.Insert("<!DOCTYPE html>".Length, csp), hadExternal);
    }
}
