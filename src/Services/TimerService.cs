/*
 * Drives one Clockify timer as a three-state machine (Idle, Running, Paused) and copies every
 * entry it starts or stops into the local database. Each stretch between a start and a pause is a
 * separate Clockify entry, called a segment. _segmentStart holds the start of the current segment,
 * so ElapsedToday can add the live part to today's completed cached entries. The Current*
 * properties survive a pause, so ResumeAsync starts the next segment with the same details. Every
 * state change goes through SetState, which raises StateChanged only after State has been updated.
 */
using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Data;

namespace ClockifyTimer.Services;

public enum TimerState { Idle, Running, Paused }

/// <summary>
/// The one timer the app runs in Clockify. Clockify has no pause: pausing stops the running
/// entry and remembers it, resuming starts a new entry with the same details.
/// </summary>
public sealed class TimerService
{
    private readonly ClockifyClient _client;
    private readonly AppDatabase _db;
    private readonly AppSettings _settings;
    /// <summary>
    /// UTC start of the running segment; it means something only while State is Running.
    /// </summary>
    private DateTime _segmentStart;

    public TimerService(ClockifyClient client, AppDatabase db, AppSettings settings)
    {
        _client = client;
        _db = db;
        _settings = settings;
    }

    public TimerState State { get; private set; } = TimerState.Idle;
    public string CurrentDescription { get; private set; } = "";
    public string? CurrentProjectId { get; private set; }
    public string? CurrentProjectName { get; private set; }
    public bool CurrentBillable { get; private set; }
    public bool PausedByIdle { get; private set; }

    public event EventHandler? StateChanged;

    public async Task StartAsync(string description, string? projectId, string? projectName, bool billable)
    {
        // Starting while a timer is running first closes the current segment, so the new details
        // never attach to the old entry.
        if (State == TimerState.Running) await StopRunningAsync();
        CurrentDescription = description;
        CurrentProjectId = string.IsNullOrEmpty(projectId) ? null : projectId;
        CurrentProjectName = projectName;
        CurrentBillable = billable;
        await StartSegmentAsync();
    }

    public async Task PauseAsync(bool idle = false)
    {
        if (State != TimerState.Running) return;
        await StopRunningAsync();
        // Records whether the pause came from idle detection; StartSegmentAsync clears the flag
        // again on resume.
        PausedByIdle = idle;
        SetState(TimerState.Paused);
    }

    public async Task ResumeAsync()
    {
        if (State != TimerState.Paused) return;
        await StartSegmentAsync();
    }

    public async Task StopAsync()
    {
        if (State == TimerState.Idle) return;
        if (State == TimerState.Running) await StopRunningAsync();
        CurrentDescription = "";
        CurrentProjectId = null;
        CurrentProjectName = null;
        CurrentBillable = false;
        SetState(TimerState.Idle);
    }

    /// <summary>Time tracked today on the current description, the running segment included.</summary>
    public TimeSpan ElapsedToday()
    {
        if (State == TimerState.Idle) return TimeSpan.Zero;
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Only today's cached entries with an End and exactly the current description are summed.
        // Open entries are filtered out, and the live segment is added from _segmentStart instead.
        var total = _db.GetEntries(today, today)
            .Where(e => e.End is not null && e.Description == CurrentDescription)
            .Aggregate(TimeSpan.Zero, (sum, e) => sum + (e.End!.Value - e.Start));
        if (State == TimerState.Running) total += DateTime.UtcNow - _segmentStart;
        return total;
    }

    /// <summary>Takes over the entry still running in Clockify from an earlier session, if any.</summary>
    public async Task RecoverRunningAsync()
    {
        var running = await _client.GetRunningEntryAsync(_settings.WorkspaceId, _settings.UserId);
        if (running is null) return;
        CurrentDescription = running.Description;
        CurrentProjectId = running.ProjectId;
        // Only the project id is taken from the running entry. Its name comes from settings when
        // the id matches the last-used or the default project, and otherwise stays null.
        CurrentProjectName = running.ProjectId == _settings.LastProjectId ? _settings.LastProjectName
            : running.ProjectId == _settings.DefaultProjectId ? _settings.DefaultProjectName : null;
        CurrentBillable = running.Billable;
        _segmentStart = running.Start ?? DateTime.UtcNow;
        _db.UpsertEntry(CachedEntry.From(running, CurrentProjectName));
        SetState(TimerState.Running);
    }

    private async Task StartSegmentAsync()
    {
        var entry = await _client.StartTimerAsync(_settings.WorkspaceId, CurrentDescription, CurrentProjectId,
            DateTime.UtcNow, CurrentBillable);
        Cache(entry);
        _segmentStart = entry.Start ?? DateTime.UtcNow;
        PausedByIdle = false;
        SetState(TimerState.Running);
    }

    private async Task StopRunningAsync()
    {
        // Null when the entry was already stopped elsewhere (web app, another device).
        var stopped = await _client.StopTimerAsync(_settings.WorkspaceId, _settings.UserId, DateTime.UtcNow);
        if (stopped is not null) Cache(stopped);
    }

    private void Cache(TimeEntry entry) => _db.UpsertEntry(CachedEntry.From(entry, CurrentProjectName));

    private void SetState(TimerState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
