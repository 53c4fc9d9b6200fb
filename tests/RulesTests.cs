/*
 * Checks the rules with fixed data: ReportBuilder's grouping, text and durations,
 * DescriptionRules, AppDatabase's day lookup and settings round trip, IdleMonitor against a fake
 * idle source, and ToastScheduler against a fake notifier. Entries are built on one fixed local
 * day and converted to UTC. Being in the stub collection keeps these tests from running alongside
 * the other tests in that collection.
 */
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using ClockifyTimer.Services;

namespace ClockifyTimer.Tests;

/// <summary>The rules the jobs rest on: reports, descriptions, idle, reminders, the local store.</summary>
[Collection("stub")]
public sealed class RulesTests
{
    private static readonly DateOnly Day = new(2026, 12, 10);

    /// <summary>
    /// startHour is a local hour on Day, and negative minutes give a running entry with no end.
    /// </summary>
    private static CachedEntry Entry(string description, int startHour, int minutes, string? projectId = "p-bridge", string? projectName = "Bridge")
    {
        var start = Day.ToDateTime(new TimeOnly(startHour, 0), DateTimeKind.Local).ToUniversalTime();
        return new CachedEntry
        {
            Id = Guid.NewGuid().ToString(), Description = description, ProjectId = projectId, ProjectName = projectName,
            Start = start, End = minutes < 0 ? null : start.AddMinutes(minutes),
        };
    }

    [Fact]
    public void ReportSumsCompletedEntriesPerDescriptionAndProjectInOrderOfFirstStart()
    {
        var reports = ReportBuilder.BuildRange(Day.AddDays(-1), Day,
        [
            Entry("Standup", 9, 15), Entry("6360 Bridge to Migration", 10, 50), Entry("Standup", 13, 10),
            Entry("6360 Bridge to Migration", 14, 15, "p-migration", "Migration"), Entry("Running", 15, -1),
        ]);

        // There is one report per day of the range, even for a day with no entries.
        Assert.Equal(2, reports.Count);
        Assert.Empty(reports[0].Lines);
        var lines = reports[1].Lines;
        // Standup at 9:00 for 15m and at 13:00 for 10m merge into one 25m line; the two 6360
        // entries stay apart because their projects differ; the running entry is left out, giving
        // a total of 15+50+10+15 = 90 minutes.
        Assert.Equal(["Standup", "6360 Bridge to Migration", "6360 Bridge to Migration"], lines.Select(l => l.Description));
        Assert.Equal(TimeSpan.FromMinutes(25), lines[0].Duration);
        Assert.Equal(TimeSpan.FromMinutes(90), reports[1].Total);
    }

    [Fact]
    public void TeamsTextNamesWorkItemTypesAndOtherProjects()
    {
        var settings = new AppSettings { DefaultProjectId = "p-bridge" };
        var report = ReportBuilder.BuildRange(Day, Day,
            [Entry("6360 Bridge to Migration", 9, 65), Entry("Fish & chips <lunch>", 12, 45, "p-internal", "Internal")])[0];
        // Work-item types by id, which the report puts before the matching work items.
        var types = new Dictionary<int, string> { [6360] = "User Story" };

        var markdown = ReportBuilder.ToMarkdown(report, settings, types);
        // The first line carries the day's total: 65 + 45 = 110 minutes.
        Assert.Contains("1h 50m", markdown.Split('\n')[0]);
        // The default project is not named, and a known type goes in front of the work item.
        Assert.Contains("- User Story 6360 Bridge to Migration — 1h 05m", markdown);
        // Another project goes in parentheses; the markdown keeps & and < as written, while the
        // HTML escapes them.
        Assert.Contains("- Fish & chips <lunch> (Internal) — 45m", markdown);

        var html = ReportBuilder.ToHtml(report, settings, types);
        Assert.Contains("Fish &amp; chips &lt;lunch&gt; (Internal)", html);
        // A day with no lines gives empty text.
        Assert.Equal("", ReportBuilder.ToMarkdown(ReportBuilder.BuildRange(Day, Day, [])[0], settings, types));
    }

    /// <summary>
    /// Under an hour only minutes show, over an hour the minutes have two digits, and a negative
    /// length shows as 0m.
    /// </summary>
    [Theory]
    [InlineData(45, "45m")]
    [InlineData(65, "1h 05m")]
    [InlineData(-5, "0m")]
    public void DurationsReadAsHoursAndMinutes(int minutes, string text) =>
        Assert.Equal(text, ReportBuilder.FormatDuration(TimeSpan.FromMinutes(minutes)));

    /// <summary>
    /// A work item needs leading digits, whitespace and a title on one line, so a bare number, a
    /// second line or a number after words does not match.
    /// </summary>
    [Theory]
    [InlineData("6360 Bridge to Migration", true)]
    [InlineData("Standup", false)]
    [InlineData("6360", false)]
    [InlineData("6360 Bridge\nSecond line", false)]
    [InlineData("Fix 6360", false)]
    public void WorkItemDescriptionsAreBillable(string text, bool billable)
    {
        Assert.Equal(billable, DescriptionRules.IsWorkItem(text));
        Assert.Equal(billable, DescriptionRules.IsBillable(text));
    }

    [Fact]
    public void CacheReturnsEntriesByLocalDay()
    {
        using var db = new AppDatabase();
        // Late ends at 23:20 on Day, and Next day starts at 00:00 on the day after, so only Late
        // belongs to Day.
        var late = Entry("Late", 23, 20);
        var nextDay = Entry("Next day", 0, 20);
        nextDay.Start = nextDay.Start.AddDays(1);
        db.UpsertEntries([late, nextDay]);
        Assert.Equal(["Late"], db.GetEntries(Day, Day).Select(e => e.Description));

        late.Description = "Late, renamed";
        // An upsert with the same id replaces the row rather than adding one, and a delete removes
        // by id.
        db.UpsertEntry(late);
        db.DeleteEntry(nextDay.Id);
        Assert.Equal(["Late, renamed"], db.GetEntries(Day, Day.AddDays(1)).Select(e => e.Description));
    }

    [Fact]
    public void SettingsRoundTripWithoutDoublingLists()
    {
        using var db = new AppDatabase();
        var settings = db.LoadSettings();
        settings.QuickPresets = [new QuickPreset { Title = "Standup", Minutes = 15 }];
        settings.HotkeyNew.Gesture = "Ctrl+Shift+K";
        db.SaveSettings(settings);
        // A load and save with unchanged lists must not duplicate the presets.
        db.SaveSettings(db.LoadSettings());

        var loaded = db.LoadSettings();
        Assert.Equal("Standup", Assert.Single(loaded.QuickPresets).Title);
        Assert.Equal("Ctrl+Shift+K", loaded.HotkeyNew.Gesture);
    }

    private sealed class FakeIdle : IIdleSource
    {
        public TimeSpan Idle;
        public TimeSpan GetIdleTime() => Idle;
    }

    [Fact]
    public void IdleMonitorFiresOnceAtTheThresholdAndOnceWhenInputReturns()
    {
        var source = new FakeIdle();
        var monitor = new IdleMonitor(source) { ThresholdMinutes = 2, Enabled = true };
        var events = new List<string>();
        monitor.IdleReached += (_, _) => events.Add("idle");
        monitor.ActivityResumed += (_, _) => events.Add("back");

        // The threshold of 2 minutes is 120 s: 60 and 119 stay below it, 120 fires idle, 150 and
        // 180 don't fire again, 1 s means input came back, and 2 s fires nothing.
        foreach (var seconds in new[] { 60, 119, 120, 150, 180, 1, 2 })
        {
            source.Idle = TimeSpan.FromSeconds(seconds);
            monitor.Poll();
        }
        Assert.Equal(["idle", "back"], events);

        // While disabled, even an hour of idle raises nothing.
        monitor.Enabled = false;
        source.Idle = TimeSpan.FromHours(1);
        monitor.Poll();
        Assert.Equal(2, events.Count);
    }

    private sealed class FakeNotifier : INotifier
    {
        public readonly List<string> Shown = [];
        public void Notify(string title, string text, NotifyLevel level = NotifyLevel.Normal) => Shown.Add(text);
    }

    [Fact]
    public void RemindersComeOncePerIntervalWhileThereIsAMessage()
    {
        var notifier = new FakeNotifier();
        string? message = "Tracking";
        var toast = new ToastScheduler(notifier) { MessageProvider = () => message };
        toast.Configure(10);
        var t0 = new DateTime(2026, 12, 11, 9, 0, 0, DateTimeKind.Utc);

        // The first call with a message only sets the due time to t0+10, so t0+9 is early.
        toast.MaybeNotify(t0);
        toast.MaybeNotify(t0.AddMinutes(9));
        Assert.Empty(notifier.Shown);
        // At t0+10 the toast shows and the next one is due at t0+20, so t0+11 shows nothing.
        toast.MaybeNotify(t0.AddMinutes(10));
        toast.MaybeNotify(t0.AddMinutes(11));
        Assert.Single(notifier.Shown);

        message = null; // timer stopped: the next reminder waits a whole interval again
        // A null message clears the due time; at t0+13 it is set again, to t0+23, so t0+22 is
        // still early.
        toast.MaybeNotify(t0.AddMinutes(12));
        message = "Tracking";
        toast.MaybeNotify(t0.AddMinutes(13));
        toast.MaybeNotify(t0.AddMinutes(22));
        Assert.Single(notifier.Shown);

        // A zero interval makes MaybeNotify ignore the message altogether.
        toast.Configure(0);
        toast.MaybeNotify(t0.AddMinutes(40));
        toast.MaybeNotify(t0.AddMinutes(80));
        Assert.Single(notifier.Shown);
    }
}
