using System.Windows;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.Dialogs;

/// <summary>
/// The standalone message reader. It shows the same message panel as the main window.
/// </summary>
public partial class MessageWindow : Window
{
    public MessageWindow(long messageId)
    {
        InitializeComponent();
        var summary = AppState.Archive.GetSummary(messageId);
        if (summary is not null)
            Title = string.IsNullOrWhiteSpace(summary.Subject) ? L.T("Common_NoSubject") : summary.Subject;
        Preview.MessageId = messageId;
    }
}
