namespace MailVault.App.ViewModels;

/// <summary>The pages of the main window navigation.</summary>
public enum Page { Start, Archive, Export, Search, Settings, Folder, Ai }
