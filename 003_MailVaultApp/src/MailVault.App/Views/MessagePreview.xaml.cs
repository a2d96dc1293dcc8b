/*
 * Shows one archived message with its headers, attachments and body. Setting MessageId runs
 * OnMessageChanged, which loads the message and its summary off the UI thread, fills the header
 * fields, builds HTML with MailHtml.Build and shows it in WebView2, or falls back to plain text.
 * The browser is set up once, on first use, with scripts and host access off. Every navigation the
 * control did not start itself is cancelled and offered to the shell as a link. A version counter
 * drops the results of loads that a newer change has overtaken.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using MimeKit;
using MailVault.Core;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.App.ViewModels;

namespace MailVault.App.Views;

public partial class MessagePreview : UserControl
{
    /// <summary>
    /// WPF raises the callback only when the value changes, including a change to null, which shows
    /// the empty text.
    /// </summary>
    public static readonly DependencyProperty MessageIdProperty =
        DependencyProperty.Register(nameof(MessageId), typeof(long?), typeof(MessagePreview),
            new PropertyMetadata(null, (d, _) => ((MessagePreview)d).OnMessageChanged()));

    public long? MessageId
    {
        get => (long?)GetValue(MessageIdProperty);
        set => SetValue(MessageIdProperty, value);
    }

    /// <summary>
    /// Created on the first message and awaited by every later load; a false result stays, so every
    /// later message uses the text fallback.
    /// </summary>
    private Task<bool>? _webViewReady;
    /// <summary>
    /// Set just before NavigateToString so that the one navigation it causes passes; the handler
    /// clears it again.
    /// </summary>
    private bool _allowNavigation;
    /// <summary>
    /// The message the user chose to load external content for; it is not cleared, so returning to
    /// this id still loads that content.
    /// </summary>
    private long? _externalAllowedFor;
    /// <summary>
    /// Each load takes a new number and checks it after each await. For example, load 1 for id 5 is
    /// still waiting when id 6 starts load 2; when load 1 resumes, 1 != 2, so it returns.
    /// </summary>
    private int _loadVersion;

    public MessagePreview()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initializes the WebView2 environment with a stable user-data folder and the hardening
    /// switches. Returns false when initialization fails.
    /// </summary>
    private async Task<bool> EnsureWebViewAsync()
    {
        try
        {
            // A fixed folder under local app data, so the browser profile is reused between runs.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "MailVault", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(env);

            var s = Browser.CoreWebView2.Settings;
            s.IsScriptEnabled = false;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = true;
            s.AreHostObjectsAllowed = false;
            s.IsWebMessageEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;

            Browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Only the navigation we start ourselves passes through; every other
                // navigation is cancelled and handed to OpenExternalLink.
                if (_allowNavigation)
                {
                    _allowNavigation = false;
                    return;
                }
                e.Cancel = true;
                OpenExternalLink(e.Uri);
            };
            // Requests for new windows open no window; the link goes to OpenExternalLink.
            Browser.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                OpenExternalLink(e.Uri);
            };
            return true;
        }
        catch (Exception)
        {
            // Any setup failure becomes false, and the caller shows the text fallback.
            return false;
        }
    }

    private static void OpenExternalLink(string? uri)
    {
        // Only absolute http, https and mailto links are opened; others are silently ignored. Web
        // links need confirmation, and mailto links do not.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
            (u.Scheme is "http" or "https" or "mailto"))
        {
            if (u.Scheme != "mailto" &&
                !Ui.Confirm(L.F("Preview_OpenLink", u)))
                return;
            Ui.OpenWithShell(u.ToString());
        }
    }

    private async void OnMessageChanged()
    {
        var version = ++_loadVersion;
        var id = MessageId;
        if (id is null)
        {
            ContentPanel.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        MimeMessage msg;
        MessageSummary? summary;
        try
        {
            (msg, summary) = await Task.Run(() =>
                (AppState.Archive.LoadMessage(id.Value), AppState.Archive.GetSummary(id.Value)));
        }
        catch (Exception ex)
        {
            // An error is shown only if no newer load has started.
            if (version != _loadVersion) return;
            EmptyText.Text = L.F("Preview_LoadFailed", ErrorText.Describe(ex));
            ContentPanel.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }
        if (version != _loadVersion) return;

        SubjectText.Text = string.IsNullOrWhiteSpace(msg.Subject) ? L.T("Common_NoSubject") : msg.Subject;
        FromText.Text = MessageIndexer.FormatAddresses(msg.From);
        ToText.Text = MessageIndexer.FormatAddresses(msg.To);
        CcText.Text = MessageIndexer.FormatAddresses(msg.Cc);
        // The Cc row is hidden when there are no formatted Cc addresses.
        CcLabel.Visibility = CcText.Visibility = CcText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // MinValue is treated as no date; otherwise the weekday is followed by the short local
        // date and time.
        DateText.Text = msg.Date == DateTimeOffset.MinValue
            ? "" : $"{msg.Date.LocalDateTime:dddd}, {msg.Date.LocalDateTime:g}";
        FolderText.Text = summary?.FolderPath ?? "";
        AttachmentList.ItemsSource = msg.Attachments.Select(a =>
        {
            // A null subject still gives ".eml", so the default name only applies to a MimePart
            // with a blank file name.
            string? fileName = a is MimePart mpa ? mpa.FileName : (a as MessagePart)?.Message?.Subject + ".eml";
            // Parts that are not a MimePart, or that have no content stream, report size 0.
            long decodedSize = a is MimePart mp && mp.Content?.Stream != null
                ? EstimateDecodedSize(mp.Content.Stream.Length, mp.ContentTransferEncoding)
                : 0;
            return new AttachmentItem(string.IsNullOrWhiteSpace(fileName) ? L.T("Common_Attachment") : fileName, decodedSize, a);
        }).ToList();

        ContentPanel.Visibility = Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;

        // External content loads when the user allowed it for this id, or when blocking is off in
        // settings.
        bool allowExternal = _externalAllowedFor == id || !AppState.Settings.BlockExternalContent;
        var (html, hadExternal) = MailHtml.Build(msg, allowExternal);
        BlockedBar.Visibility = hadExternal && !allowExternal ? Visibility.Visible : Visibility.Collapsed;

        _webViewReady ??= EnsureWebViewAsync();
        var ok = await _webViewReady;
        if (version != _loadVersion) return;

        // A failed browser setup, or HTML of 1,500,000 characters or more, uses the plain-text
        // fallback.
        if (ok && html.Length < 1_500_000)
        {
            FallbackText.Visibility = Visibility.Collapsed;
            Browser.Visibility = Visibility.Visible;
            _allowNavigation = true;
            Browser.CoreWebView2.NavigateToString(html);
        }
        else
        {
            Browser.Visibility = Visibility.Collapsed;
            FallbackText.Visibility = Visibility.Visible;
            // The text body is preferred, then text taken from the HTML body, then an empty
            // string.
            FallbackText.Text = msg.TextBody ?? MessageIndexer.HtmlToText(msg.HtmlBody ?? "");
        }
    }

    // MimeKit reports the encoded size; for base64 this is ~33 % larger than the actual file.
    private static long EstimateDecodedSize(long encoded, ContentEncoding enc)
        => enc == ContentEncoding.Base64 ? encoded * 3 / 4 : encoded;

    private void LoadExternal_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The id is unchanged, so the property callback would not fire; the load is rerun directly
        // and now allows external content.
        _externalAllowedFor = MessageId;
        OnMessageChanged();
    }

    /// <summary>
    /// The clicked element's Tag carries the attachment; anything else gives null.
    /// </summary>
    private static AttachmentItem? ItemOf(object sender) =>
        (sender as System.Windows.FrameworkElement)?.Tag as AttachmentItem;

    private void Attachment_Click(object sender, System.Windows.RoutedEventArgs e)
        => OpenAttachment(ItemOf(sender));

    private void AttachmentOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        => OpenAttachment(ItemOf(sender));

    private static void OpenAttachment(AttachmentItem? item)
    {
        if (item is null) return;
        // Errors while reading the content or opening the file are shown to the user.
        try { Ui.OpenTempFile(item.FileName, item.GetContent()); }
        catch (Exception ex) { Ui.Error(L.F("Preview_AttachmentOpenFailed", ErrorText.Describe(ex))); }
    }

    private void AttachmentSave_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // The suggested file name goes through Exporter.SafeName.
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = Exporter.SafeName(item.FileName) };
        // ShowDialog returns a nullable bool; only true writes the file.
        if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            File.WriteAllBytes(dlg.FileName, item.GetContent());
    }
}
