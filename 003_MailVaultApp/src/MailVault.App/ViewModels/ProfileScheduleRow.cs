namespace MailVault.App.ViewModels;

/// <summary>
/// Rad för en profil i Schema-rutnätet: namn, tidplan, nästa körning och
/// status. <see cref="HasError"/> anger om profilen har felstatus.
/// </summary>
public sealed record ProfileScheduleRow(
	string Name,
	string Schedule,
	string Next,
	string Status,
	bool HasError);
