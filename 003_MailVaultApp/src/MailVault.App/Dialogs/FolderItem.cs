using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MailVault.App.Dialogs;

/// <summary>Jedna položka zoznamu priečinkov pre výber importu.</summary>
public partial class FolderItem : ObservableObject
{
    public required string Path { get; init; }
    public string Display => string.IsNullOrEmpty(Path) ? Localization.L.T("Profile_MainFolder") : Path;
    [ObservableProperty] private bool _isChecked = true;
}
