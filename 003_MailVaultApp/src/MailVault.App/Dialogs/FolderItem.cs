using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MailVault.App.Dialogs;

/// <summary>One entry of the folder list to choose what to import.</summary>
public partial class FolderItem : ObservableObject
{
    public required string Path { get; init; }
    /// <summary>
    /// An empty path is the top-level mailbox and gets the localized main-folder label.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Path) ? Localization.L.T("Profile_MainFolder") : Path;
    /// <summary>
    /// Every folder starts out checked, that is, included.
    /// </summary>
    [ObservableProperty] private bool _isChecked = true;
}
