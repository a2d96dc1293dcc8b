using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MailVault.Core;

namespace MailVault.App.ViewModels;

/// <summary>Archive folder in the tree, with its loaded subtree and expand/selection state for the UI.</summary>
public partial class FolderNodeViewModel : ObservableObject
{
    public long Id { get; }
    public string Name { get; }
    public long TotalCount { get; }

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;

    public ObservableCollection<FolderNodeViewModel> Children { get; } = new();

    public string Display => TotalCount > 0 ? $"{Name} ({TotalCount:N0})" : Name;

    public FolderNodeViewModel(ArchiveFolder f, ISet<long> expanded)
    {
        Id = f.Id;
        Name = f.Name;
        TotalCount = f.TotalCount;
        _isExpanded = expanded.Contains(f.Id); // expansion is set in the constructor (field, no notification)
        foreach (var c in f.Children) Children.Add(new FolderNodeViewModel(c, expanded));
    }

    /// <summary>Flattens the tree into a list - for searching a folder by id.</summary>
    public IEnumerable<FolderNodeViewModel> Flatten() => new[] { this }.Concat(Children.SelectMany(c => c.Flatten()));
}
