/*
 * Tests how a scheduled batch run works out its next time and the text shown for it. Times are
 * built from a fixed Friday at midnight, so a weekday target or an hour offset can be checked
 * exactly. The first test also saves the run through ScheduledBatchRunsManager and reloads it in a
 * new environment.
 */
using System;
using Xunit;

namespace ConnectIVRTester.Tests;

public class ScheduleTests
{
    // A Friday.
    private static readonly DateTime Friday = new(2026, 12, 11);

    [Fact]
    public void AnAddedDailyScheduleGetsItsFirstRunAndIsSavedInItsEnvironment()
    {
        TestSetup.UseNewEnvironment();
        var now = DateTime.Now;
        // As AddSchedule_Click.
        var run = new ScheduledBatchRun { Name = "Nightly", BatchNames = { "Batch-Test 1" }, Type = ScheduleType.Daily, TimeOfDayMinutes = 540, LogFilePath = "/logs/nightly.txt" };
        // 540 minutes is 9:00, so the reloaded time of day must be 9 hours, and the first run must
        // fall after now and within one day of it.
        run.NextRunAt = run.NextOccurrenceAfter(now);
        var data = ScheduledBatchRunsManager.Load();
        data.Runs.Add(run);
        ScheduledBatchRunsManager.Save(data);

        var loaded = Assert.Single(ScheduledBatchRunsManager.Load().Runs);
        Assert.Equal(ScheduleType.Daily, loaded.Type);
        Assert.True(loaded.NextRunAt > now && loaded.NextRunAt <= now.AddDays(1));
        Assert.Equal(TimeSpan.FromHours(9), loaded.NextRunAt!.Value.TimeOfDay);
        Assert.StartsWith("Next run: ", loaded.NextRunText);
    }

    [Fact]
    public void TheNextOccurrenceIsAlwaysStrictlyAfterTheGivenTime()
    {
        var daily = new ScheduledBatchRun { Type = ScheduleType.Daily, TimeOfDayMinutes = 9 * 60 };
        Assert.Equal(Friday.AddHours(9), daily.NextOccurrenceAfter(Friday.AddHours(8)));
        // Exactly 9:00 on the same day no longer counts, so the result moves a whole day on.
        Assert.Equal(Friday.AddDays(1).AddHours(9), daily.NextOccurrenceAfter(Friday.AddHours(9)));

        var weekly = new ScheduledBatchRun { Type = ScheduleType.Weekly, DayOfWeek = DayOfWeek.Monday, TimeOfDayMinutes = 9 * 60 };
        // From Friday 10:00, the next Monday is three days later at 9:00.
        Assert.Equal(Friday.AddDays(3).AddHours(9), weekly.NextOccurrenceAfter(Friday.AddHours(10)));
        weekly.DayOfWeek = DayOfWeek.Friday;
        Assert.Equal(Friday.AddHours(9), weekly.NextOccurrenceAfter(Friday.AddHours(8)));
        // A weekly run asked at its own day and minute moves on a full seven days.
        Assert.Equal(Friday.AddDays(7).AddHours(9), weekly.NextOccurrenceAfter(Friday.AddHours(9)));
    }

    [Fact]
    public void TheNextRunTextTellsMissedDisabledAndFinishedRunsApart()
    {
        var once = new ScheduledBatchRun { Type = ScheduleType.Single, SingleDateTime = Friday.AddHours(9) };
        Assert.StartsWith("Next run: ", once.NextRunText);

        once.Enabled = false;
        Assert.Equal("Next run: - (disabled)", once.NextRunText);
        // With both flags set, the missed text is shown instead of the disabled one.
        once.Missed = true;
        Assert.Equal("Not run - the app wasn't open at the scheduled time", once.NextRunText);

        var ran = new ScheduledBatchRun { Type = ScheduleType.Single, SingleDateTime = Friday, LastRunAt = Friday };
        // A single run whose LastRunAt is set has no next run, so the text is empty.
        Assert.Equal(string.Empty, ran.NextRunText);
    }
}
