using System.Globalization;
using MailVault.Core;

namespace MailVault.Tests.Scheduler;

public class SchedulerTests
{
    /// <summary>
    /// Null stays null; the text is read as UTC and kept in UTC.
    /// </summary>
    private static DateTime? Utc(string? s) => s is null ? null
        : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    // Times are UTC; Berlin is UTC+2 in June, so daily 02:00 is 00:00Z.
    [Theory]
    [InlineData(ScheduleKind.Interval, 60, null, null, "2024-06-10T08:00")] // never run: at once
    [InlineData(ScheduleKind.Interval, 2, null, "2024-06-10T07:58", "2024-06-10T08:03")] // at least 5 minutes
    [InlineData(ScheduleKind.Daily, 60, "02:00", null, "2024-06-10T08:00")] // never run: at once
    [InlineData(ScheduleKind.Daily, 60, "02:00", "2024-06-10T00:10", "2024-06-11T00:00")] // ran today: tomorrow
    [InlineData(ScheduleKind.Daily, 60, "02:00", "2024-06-09T23:30", "2024-06-10T00:00")] // ran today before the time: due
    [InlineData(ScheduleKind.Daily, 60, "21:00", "2024-06-09T19:30", "2024-06-10T19:00")] // ran yesterday after it: tonight
    [InlineData(ScheduleKind.Daily, 60, "25:00", "2024-06-09T19:30", null)]
    [InlineData(ScheduleKind.None, 60, "02:00", null, null)]
    public void Next_run_follows_interval_and_local_daily_time(ScheduleKind kind, int minutes, string? daily, string? last, string? next)
    {
        // An interval of 2 minutes is raised to 5, so a last run at 07:58 gives 08:03; "25:00" is
        // no valid time and gives no next run, and None never gets one.
        var p = new ArchiveProfile { Schedule = kind, IntervalMinutes = minutes, DailyTime = daily, LastRunUtc = Utc(last) };
        Assert.Equal(Utc(next), ArchiveScheduler.NextRunUtc(p, Utc("2024-06-10T08:00")!.Value, Rig.Berlin));
    }

    [Fact]
    public void Daily_time_in_the_spring_gap_moves_an_hour_later()
    {
        // 31 March 2024: Berlin skips 02:00-03:00 local, 02:30 runs at 03:30 CEST.
        var p = new ArchiveProfile { Schedule = ScheduleKind.Daily, DailyTime = "02:30", LastRunUtc = Utc("2024-03-30T02:00") };
        // 02:30 does not exist that night, so it becomes 03:30 CEST, which is 01:30Z.
        Assert.Equal(Utc("2024-03-31T01:30"), ArchiveScheduler.NextRunUtc(p, Utc("2024-03-31T10:00")!.Value, Rig.Berlin));
    }

    [Fact]
    public async Task Due_profiles_run_in_due_order_through_ImportJob_and_not_while_another_run_holds_the_gate()
    {
        using var rig = new Rig();
        var hourly = rig.Mbox("Hourly", ScheduleKind.Interval, 1, 2);
        var daily = rig.Mbox("Daily", ScheduleKind.Daily, 3);
        var done = rig.Mbox("Done", ScheduleKind.Daily, 4);
        rig.Mbox("Manual", ScheduleKind.None, 5);
        rig.Profiles.Update(daily.Id, p => p.LastRunUtc = rig.Now.AddDays(-1)); // due since 02:00 local
        rig.Profiles.Update(done.Id, p => p.LastRunUtc = rig.Now.AddHours(-1));

        // While the gate is held, RunDueAsync returns nothing instead of waiting.
        await rig.Scheduler.RunGate.WaitAsync();
        Assert.Empty(await rig.Scheduler.RunDueAsync(default));
        rig.Scheduler.RunGate.Release();

        var outcomes = await rig.Scheduler.RunDueAsync(default);
        // Daily has been due since 00:00Z and Hourly only since now, so Daily runs first; Done ran
        // an hour ago and Manual has no schedule.
        Assert.Equal(["Daily", "Hourly"], outcomes.Select(o => o.Profile.Name));
        Assert.Equal("Daily:Mail 3 | Hourly:Mail 1 | Hourly:Mail 2", Sources.FileImportTests.Stored(rig.Archive));
        var stored = rig.Profiles.Get(hourly.Id)!;
        Assert.Equal((rig.Now, rig.Now, outcomes[1].Result!.ToString(), (string?)null),
            (stored.LastRunUtc, stored.LastSuccessUtc, stored.LastResult, stored.LastError));
        // With the clock unchanged, nothing is due right after the run.
        Assert.Empty(await rig.Scheduler.RunDueAsync(default));

        rig.Now = rig.Now.AddHours(1);
        // An hour on, only Hourly is due again; both of its mails are already in the archive.
        var again = Assert.Single(await rig.Scheduler.RunDueAsync(default));
        Assert.Equal(("Hourly", 0, 2), (again.Profile.Name, again.Result!.Archived, again.Result.AlreadyArchived));
    }

    [Fact]
    public async Task Run_all_takes_every_scheduled_profile_and_run_now_waits_for_the_gate()
    {
        using var rig = new Rig();
        rig.Mbox("Hourly", ScheduleKind.Interval, 1);
        var daily = rig.Mbox("Daily", ScheduleKind.Daily, 2);
        var manual = rig.Mbox("Manual", ScheduleKind.None, 3);
        rig.Profiles.Update(daily.Id, p => p.LastRunUtc = rig.Now); // not due, runs anyway

        // Daily runs although it ran just now; Manual, with no schedule, is left out.
        Assert.Equal(["Hourly", "Daily"], (await rig.Scheduler.RunAllScheduledAsync(default)).Select(o => o.Profile.Name));

        await rig.Scheduler.RunGate.WaitAsync();
        // Unlike RunDueAsync, RunNowAsync waits for the gate rather than giving up.
        var now = rig.Scheduler.RunNowAsync(manual, null, default);
        Assert.False(now.IsCompleted);
        rig.Scheduler.RunGate.Release();
        Assert.Equal(1, (await now).Result!.Archived);
        Assert.Equal("Daily:Mail 2 | Hourly:Mail 1 | Manual:Mail 3", Sources.FileImportTests.Stored(rig.Archive));
    }
}
