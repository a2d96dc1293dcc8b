/*
 * Creates or edits a web user. The folder tree is flattened into indented checkbox rows, which are
 * pre-checked from the existing user's allowed folder IDs. Save validates the name and passwords,
 * starts from a clone of the existing user or a new one, and copies the checked rows into
 * AllowedFolderIds. It then passes the user to WebHost.Users.Upsert and sets DialogResult to true
 * on success. Checking the admin box disables the folder list.
 */
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Web;
using System.Windows;
using System.Windows.Controls;

namespace MailVault.App.Dialogs;

/// <summary>Edit row for the folder access tree (flattened with indentation).</summary>
public partial class FolderAccessItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long Id { get; init; }
    public string Display { get; init; } = "";
    /// <summary>
    /// The left margin grows by 18 per depth level, which shows nesting in a flat list.
    /// </summary>
    public Thickness Indent { get; init; }

    /// <summary>
    /// The generated IsChecked property raises change notifications for the row's checkbox binding.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isChecked;
}

public partial class WebUserWindow : Window
{
    private readonly WebUser? _existing; // null = new
    private readonly List<FolderAccessItem> _items = [];

    public WebUserWindow(WebUser? existing = null)
    {
        InitializeComponent();
        _existing = existing;

        // An empty set for a new user, so every row starts unchecked.
        var allowed = existing?.AllowedFolderIds.ToHashSet() ?? [];
        foreach (var f in AppState.Archive.GetFolderTree())
            AddTree(f, 0, allowed);
        FolderList.ItemsSource = _items;

        if (existing is not null)
        {
            TitleText.Text = L.T("WebUser_Edit");
            UserBox.Text = existing.UserName;
            UserBox.IsReadOnly = true;
            EnabledBox.IsChecked = existing.Enabled;
            AdminBox.IsChecked = existing.IsAdmin;
            PasswordHint.Text = L.T("WebUser_KeepPassword");
        }
        // Called once by hand so the folder list starts disabled for an existing admin.
        Admin_Changed(this, new RoutedEventArgs());
    }

    private void AddTree(ArchiveFolder f, int depth, HashSet<long> allowed)
    {
        _items.Add(new FolderAccessItem
        {
            Id = f.Id,
            Display = $"{f.Name} ({f.TotalCount:N0})",
            Indent = new Thickness(depth * 18, 1, 0, 1),
            IsChecked = allowed.Contains(f.Id),
        });
        // Only depths 0, 1 and 2 get rows; children of a depth-2 folder are not listed.
        if (depth < 2)
            foreach (var c in f.Children) AddTree(c, depth + 1, allowed);
    }

    private void Admin_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers calls made before FolderList is assigned.
        if (FolderList is not null)
            FolderList.IsEnabled = AdminBox.IsChecked != true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = UserBox.Text.Trim();
        if (name.Length == 0) { ErrorText.Text = L.T("WebUser_EnterName"); return; }
        if (PasswordBox.Password != Password2Box.Password) { ErrorText.Text = L.T("Password_Mismatch"); return; }
        // Gives null for an existing user whose password boxes are both blank; a new user always
        // gets the typed string, even an empty one.
        var newPassword = PasswordBox.Password.Length == 0 && _existing is not null ? null : PasswordBox.Password;
        // Duplicate names are checked only for new users; Upsert can still reject input with an
        // ArgumentException, whose message is shown below.
        if (_existing is null && WebHost.Users.Find(name) is not null)
        {
            ErrorText.Text = L.T("WebUser_NameExists");
            return;
        }

        // Editing starts from existing.Clone(); a new user gets the trimmed name.
        var user = (_existing?.Clone() ?? new WebUser { UserName = name });
        user.IsAdmin = AdminBox.IsChecked == true;
        user.Enabled = EnabledBox.IsChecked == true;
        // Checked rows are collected for admins too, since admin mode only disables the list and
        // does not clear it.
        user.AllowedFolderIds = _items.Where(i => i.IsChecked).Select(i => i.Id).ToList();
        // A non-admin with no folder checked needs an extra confirmation before the save goes
        // ahead.
        if (!user.IsAdmin && user.AllowedFolderIds.Count == 0
            && !Ui.Confirm(L.T("WebUser_NoFolderConfirm")))
            return;
        try { WebHost.Users.Upsert(user, newPassword); DialogResult = true; }
        catch (ArgumentException ex) { ErrorText.Text = ex.Message; }
    }
}
