namespace MailVault.App.ViewModels;

/// <summary>Folder option for the tree's combo box.</summary>
public sealed record FolderChoice(long? Id, string Display, string Path);
