using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using ClockifyTimer.Api;
using ClockifyTimer.Data;
using ClockifyTimer.Services;
using ClockifyTimer.UI;
using static ClockifyTimer.Tests.StubFixture;

namespace ClockifyTimer.Tests;

/// <summary>The timer jobs, through the app's own classes against the Clockify stand-in.</summary>
[Collection("stub")]
public sealed class ClockifyJobsTests(StubFixture stub)
{
    private static AppSettings Settings() => new()
    {
        SetupComplete = true, UserId = AlexId, WorkspaceId = Workspace,
        DefaultProjectId = "p-bridge", DefaultProjectName = "Bridge",
    };

    private static async Task<List<Api.Models.TimeEntry>> RunningAsync(ClockifyClient client)
    {
        // The window runs from yesterday to tomorrow, so it covers anything started today.
        var all = await client.GetTimeEntriesAsync(Workspace, AlexId, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
        return all.Where(e => e.IsRunning).ToList();
    }

    [Fact]
    public async Task SetupValidatesTheKeyAndListsWorkspacesAndProjects()
    {
        using var wrong = new ClockifyClient("not-a-key");
        Assert.Null(await wrong.TryValidateAsync());

        using var client = new ClockifyClient(AlexKey);
        var user = await client.TryValidateAsync();
        Assert.Equal(AlexId, user!.Id);
        var workspaces = await client.GetWorkspacesAsync();
        Assert.Contains(workspaces, w => w.Name == "Peltevex-2025");
        var projects = await client.GetProjectsAsync(Workspace);
        Assert.Contains(projects, p => p.ToString() == "Bridge");
    }

    [Fact]
    public Task SetupSavesNoProjectOfTheWorkspaceLeft() => stub.OnUi(async () =>
    {
        var wizard = new SetupWizardWindow(new AppSettings());
        // The dialog is not awaited yet, so the test can drive it while it is open; it is awaited
        // at the end for its true result after the Save that succeeds.
        var closed = wizard.ShowDialogAsync();
        // The API key box is the TextBox masked with '*'.
        Find<TextBox>(wizard, t => t.PasswordChar == '*').Text = AlexKey;
        Click(wizard, "Validate");
        // The first combo box lists workspaces and the second lists the chosen workspace's
        // projects.
        var combos = wizard.GetLogicalDescendants().OfType<ComboBox>().ToList();
        // Wait until the first workspace's projects have loaded and one of them is selected.
        await Until(() => combos[1].SelectedItem is not null);

        combos[0].SelectedIndex = 1; // Sandbox, whose projects are still loading
        Click(wizard, "Save");
        // Saving while the new workspace's projects are still loading must not finish setup;
        // otherwise the project left from the first workspace would be saved with Sandbox.
        Assert.False(wizard.Settings.SetupComplete);
        await Until(() => combos[1].SelectedItem is not null);
        Click(wizard, "Save");
        Assert.True(await closed);
        Assert.Equal(("ws-sandbox", "Training"), (wizard.Settings.WorkspaceId, wizard.Settings.DefaultProjectName));
    });

    [Fact]
    public async Task PauseResumeStopAndRecoverFollowTheStandIn()
    {
        using var client = new ClockifyClient(AlexKey);
        using var db = new AppDatabase();
        var settings = Settings();
        var timer = new TimerService(client, db, settings);

        await timer.PauseAsync(); // wrong state: nothing happens
        Assert.Equal(TimerState.Idle, timer.State);

        await timer.StartAsync("6360 Bridge to Migration", "p-bridge", "Bridge", billable: true);
        var running = Assert.Single(await RunningAsync(client));
        Assert.Equal(("6360 Bridge to Migration", "p-bridge", true), (running.Description, running.ProjectId, running.Billable));

        await timer.PauseAsync(idle: true);
        Assert.Equal(TimerState.Paused, timer.State);
        Assert.True(timer.PausedByIdle);
        Assert.Empty(await RunningAsync(client));
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The stopped entry is also in the local cache, with an end, under today's local date.
        Assert.Contains(db.GetEntries(today, today), e => e.Id == running.Id && e.End is not null);

        await timer.ResumeAsync();
        var resumed = Assert.Single(await RunningAsync(client));
        // Resume starts a new entry instead of reopening the old one.
        Assert.NotEqual(running.Id, resumed.Id);
        Assert.False(timer.PausedByIdle);

        // A later session takes over the timer left running.
        var next = new TimerService(client, db, settings);
        // Recovery restores the running state and the description from the entry the first service
        // left running.
        await next.RecoverRunningAsync();
        Assert.Equal((TimerState.Running, "6360 Bridge to Migration"), (next.State, next.CurrentDescription));

        await next.StopAsync();
        Assert.Equal(TimerState.Idle, next.State);
        Assert.Equal(TimeSpan.Zero, next.ElapsedToday());
        Assert.Empty(await RunningAsync(client));
    }

    [Fact]
    public async Task StartingAnotherTimerStopsTheRunningOne()
    {
        using var client = new ClockifyClient(AlexKey);
        using var db = new AppDatabase();
        var timer = new TimerService(client, db, Settings());
        await timer.StartAsync("Standup", null, null, false);
        // Starting a second timer while the first is running leaves exactly one running entry, the
        // new one.
        await timer.StartAsync("Code review", "p-internal", "Internal", false);
        Assert.Equal("Code review", Assert.Single(await RunningAsync(client)).Description);
        await timer.StopAsync();
    }

    [Fact]
    public async Task QuickLogCreatesAFinishedEntryOfThePresetsLength()
    {
        using var client = new ClockifyClient(AlexKey);
        var end = DateTime.UtcNow;
        // This is a 25-minute finished entry ending now; '6400 Sprint demo' is a number, a space
        // and a title, so it is billable.
        var entry = await client.CreateManualEntryAsync(Workspace, "6400 Sprint demo", null, end.AddMinutes(-25), end,
            DescriptionRules.IsBillable("6400 Sprint demo"));
        Assert.True(entry.Billable);
        // The length is rounded to whole minutes, so seconds lost or kept in the round trip don't
        // fail the check.
        Assert.Equal(25, (int)Math.Round((entry.End!.Value - entry.Start!.Value).TotalMinutes));
        await client.DeleteEntryAsync(Workspace, entry.Id);
    }

    [Fact]
    public async Task BulkEditUpdatesAndDeletesEntriesAndReportsFailures()
    {
        using var client = new ClockifyClient(AlexKey);
        var start = DateTime.UtcNow.AddHours(-3);
        var entry = await client.CreateManualEntryAsync(Workspace, "Typo", "p-bridge", start, start.AddHours(1), false);

        // One update changes the description, the project, the billable flag and the end together.
        var updated = await client.UpdateEntryAsync(Workspace, entry.Id, "Fixed", "p-migration", start, start.AddHours(2), true);
        Assert.Equal(("Fixed", "p-migration", true), (updated.Description, updated.ProjectId, updated.Billable));
        Assert.Equal(start.AddHours(2).ToString("HH:mm"), updated.End!.Value.ToString("HH:mm"));

        var wrongProject = await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.UpdateEntryAsync(Workspace, entry.Id, "Fixed", "p-training", start, null, true));
        Assert.Contains("400", wrongProject.Message);

        await client.DeleteEntryAsync(Workspace, entry.Id);
        // A second delete of the same id fails with a not-found message.
        var gone = await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteEntryAsync(Workspace, entry.Id));
        Assert.Contains("not found", gone.Message);
    }

    [Fact]
    public Task BulkEditKeepsUnsavedRowsWhenSaveFails() => stub.OnUi(async () =>
    {
        using var client = new ClockifyClient(AlexKey);
        using var db = new AppDatabase();
        var window = new BulkEditWindow(client, db, Settings(), await client.GetProjectsAsync(Workspace));
        window.Show();
        await Until(() => window.Cursor == Avalonia.Input.Cursor.Default); // the first load
        Click(window, "Add manual…");
        // The new manual row is the first of the grid's rows.
        var rows = (ObservableCollection<BulkEditWindow.EntryRow>)Find<DataGrid>(window, _ => true).ItemsSource!;
        var manual = rows[0];
        // An end time that can't be parsed makes the save fail.
        manual.EndText = "ten";

        Click(window, "Save changes");
        // The failure shows as a message box owned by the window, and clicking its Ok button lets
        // the test go on.
        await Until(() => window.OwnedWindows.Any());
        Click(window.OwnedWindows.OfType<MessageBoxWindow>().Single(), "Ok");
        // A fixed wait lets the window finish handling the failed save before the rows are
        // checked.
        await Task.Delay(500);
        // The failed row stays in the grid, so what the user typed is not lost.
        Assert.Contains(manual, rows);
        window.Close();
    });

    [Fact]
    public void BulkEditRowKeepsAnEntryThatRunsPastMidnight()
    {
        // 22:30 local plus three hours ends at 01:30 the next day, which is earlier on the clock
        // than the start, yet the parse must keep the next-day end and a duration of 3h 00m.
        var start = new DateTime(2026, 12, 10, 22, 30, 0, DateTimeKind.Local).ToUniversalTime();
        var entry = new Api.Models.TimeEntry { TimeInterval = new() { Start = start, End = start.AddHours(3) } };
        var row = BulkEditWindow.EntryRow.From(entry, null);
        row.Description = "Overnight deploy";
        Assert.True(row.TryParse(out var startUtc, out var endUtc, out _));
        Assert.Equal((start, start.AddHours(3)), (startUtc, endUtc!.Value));
        Assert.Equal("3h 00m", row.DurationText);
    }

    [Theory]
    [InlineData("2026-12-11", "09:00", "08:00", "end must be after start")]
    [InlineData("11th", "09:00", "10:00", "bad date")]
    [InlineData("2026-12-11", "9h", "10:00", "bad start time")]
    [InlineData("2026-12-11", "09:00", "ten", "bad end time")]
    public void BulkEditRowRejectsBadTimes(string day, string start, string end, string error)
    {
        // Each case breaks one field, and the reason text is matched exactly.
        var row = new BulkEditWindow.EntryRow { Day = day, StartText = start, EndText = end };
        Assert.False(row.TryParse(out _, out _, out var why));
        Assert.Equal(error, why);
    }

    [Fact]
    public void BulkEditRowWithoutEndIsRunning()
    {
        var row = new BulkEditWindow.EntryRow { Day = "2026-12-11", StartText = "09:00", EndText = "" };
        Assert.True(row.TryParse(out var start, out var end, out _));
        Assert.Null(end);
        // Day and start are read as local time and then converted to UTC.
        Assert.Equal(new DateTime(2026, 12, 11, 9, 0, 0, DateTimeKind.Local).ToUniversalTime(), start);
    }
}
