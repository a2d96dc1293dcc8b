namespace MailVault.App.ViewModels;

/// <summary>
/// Row for a profile in the Schedule grid: name, schedule, next run and
/// status. <see cref="HasError"/> tells whether the profile is in an error state.
/// </summary>
public sealed record ProfileScheduleRow(
	string Name,
	string Schedule,
	string Next,
	string Status,
	bool HasError);
