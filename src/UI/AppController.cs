/*
 * Wires a tray icon, a floating mini timer window and global hotkeys to one shared TimerService,
 * so the tray menu, the mini-timer flyout and the hotkeys all lead to the same start, pause,
 * resume and stop calls. The constructor builds the services and menus, subscribes the event
 * handlers, starts a one-second dispatcher tick and then launches InitializeAsync without awaiting
 * it. InitializeAsync loads projects, recovers a running timer and applies settings, and the
 * settings dialog reruns the same apply steps after edits. User actions run through SafeAsync,
 * which turns exceptions into error notifications. Dispose releases everything the controller
 * holds, including the database and API client it was handed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using ClockifyTimer.Services;
using Velopack;

namespace ClockifyTimer.UI;

/// <summary>Owns the tray icon, mini timer, timer service, and all reminders.</summary>
public sealed class AppController : IDisposable
{
    private readonly AppDatabase _db;
    private readonly AppSettings _settings;
    private readonly ClockifyClient _client;
    private readonly ISecretVault _vault;
    /// <summary>
    /// Both platform services are created by the factory during field initialization, before the
    /// constructor body runs.
    /// </summary>
    private readonly IIdleSource _idleSource = PlatformServices.CreateIdleSource();
    private readonly IHotkeyService _hotkeys = PlatformServices.CreateHotkeyService();
    private readonly ToastNotifier _notifier = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Reloaded each time Settings opens; BuildAdo derives _adoAuth and _adoClient from whatever
    /// value this field holds.
    /// </summary>
    private AzureDevOpsConfig _adoConfig = AzureDevOpsConfig.Load();
    private IAzureDevOpsAuth _adoAuth;
    private AzureDevOpsClient _adoClient;
    private readonly TimerService _timer;
    private readonly IdleMonitor _idle;
    private readonly ToastScheduler _toast;
    private readonly TrayIcon _tray;
    private readonly MiniTimerWindow _mini = new();
    /// <summary>
    /// Kept as fields so UpdateUi can change their enabled state and header; BuildMenu assigns them
    /// inside the tray initializer, before the tick first fires.
    /// </summary>
    private NativeMenuItem _repeatItem, _quickItem, _pauseItem, _resumeItem, _stopItem;
    /// <summary>
    /// Each tick refreshes the UI, polls the idle monitor and checks the reminder toast; a
    /// DispatcherTimer raises Tick on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Non-null only while the New timer dialog is open, so a second request refocuses it instead
    /// of opening another.
    /// </summary>
    private NewTimerWindow _newTimerDialog;
    /// <summary>
    /// Starts empty, so a dialog opened before InitializeAsync finishes gets no projects; the list
    /// is replaced as a whole, never mutated.
    /// </summary>
    private List<Project> _projects = [];

    public AppController(AppDatabase db, AppSettings settings, ClockifyClient client, ISecretVault vault)
    {
        _db = db;
        _settings = settings;
        _client = client;
        _vault = vault;
        _timer = new TimerService(client, db, settings);
        _idle = new IdleMonitor(_idleSource);
        BuildAdo();

        // BuildMenu runs here and assigns the menu item fields that UpdateUi depends on.
        _tray = new TrayIcon
        {
            Icon = Icons.App,
            ToolTipText = "ClockifyTimer",
            IsVisible = true,
            Menu = BuildMenu(),
        };
        _tray.Clicked += (_, _) => _ = NewTimerAsync();
        TrayIcon.SetIcons(Application.Current, [_tray]);

        // The provider returns null unless the timer is running; otherwise it yields text such as
        // Tracking "Standup" followed by today's formatted elapsed time.
        _toast = new ToastScheduler(_notifier)
        {
            MessageProvider = () => _timer.State != TimerState.Running ? null
                : $"Tracking \"{_timer.CurrentDescription}\" — {ReportBuilder.FormatDuration(_timer.ElapsedToday())}",
        };
        WireTimer();
        WireIdle();
        WireHotkeys();
        WireMini();

        // Every second the UI is refreshed, idle input is polled, and the toast scheduler is given
        // the current UTC time.
        _tick.Tick += (_, _) => { UpdateUi(); _idle.Poll(); _toast.MaybeNotify(DateTime.UtcNow); };
        _tick.Start();

        // Not awaited, so the constructor returns before projects are loaded; RerunSetupAsync also
        // calls InitializeAsync again.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // A failure only raises a warning, and _projects keeps its previous value, which is
            // empty on first start.
            _projects = await _client.GetProjectsAsync(_settings.WorkspaceId);
        }
        catch (Exception ex)
        {
            _notifier.Notify("ClockifyTimer", $"Could not load projects: {ex.Message}", NotifyLevel.Warning);
        }

        try
        {
            // Recovery errors are swallowed silently, leaving the timer in whatever state the
            // service reports.
            await _timer.RecoverRunningAsync();
        }
        catch
        {
            // Offline start — continue without a recovered timer.
        }

        // Applied after recovery; ApplySettingsToServices also registers the hotkeys, which
        // restores them after ShowSettingsAsync unregistered them before a setup rerun.
        ApplyMiniSettings();
        ApplySettingsToServices();
        UpdateUi();

        // Awaited before the update check starts, so the recovered-timer question comes before any
        // update prompt.
        if (_timer.State == TimerState.Running)
        {
            await PromptRecoveredTimerAsync();
        }

        _ = CheckForUpdatesOnStartupAsync();
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        // Skipped when the user turned automatic checks off or IsInstalled reports false.
        if (!_settings.AutoCheckUpdates || !_updates.IsInstalled)
        {
            return;
        }

        try
        {
            var update = await _updates.CheckAsync();
            // A null result means there is nothing to offer; downgrades are ignored as well.
            if (update is null || update.IsDowngrade)
            {
                return;
            }

            var answer = await MessageBoxWindow.Show(owner: null,
                "Update available",
                $"Version {UpdateService.TargetVersion(update)} is available " +
                $"(you have {_updates.CurrentVersion}).\n\nDownload and restart now?",
                MessageButtons.YesNo);
            if (answer == MessageResult.Yes)
            {
                // Download errors surface through SafeAsync as a notification, while the outer
                // catch drops check and dialog failures without a message.
                await SafeAsync(() => _updates.DownloadAndApplyAsync(update));
            }
        }
        catch
        {
            // Startup update checks are opportunistic and must never interfere
            // with the timer UI.
        }
    }

    private async Task PromptRecoveredTimerAsync()
    {
        var elapsed = ReportBuilder.FormatDuration(_timer.ElapsedToday());
        var answer = await MessageBoxWindow.Show(owner: null,
            "Timer still running",
            $"A timer is still running from a previous session:\n\n" +
            $"\"{_timer.CurrentDescription}\"  ({elapsed} today)\n\n" +
            "Keep it running?\n\n• Yes — keep tracking\n• No — stop it now",
            MessageButtons.YesNo);
        // Only an explicit No stops the timer; any other answer keeps it and records it as the
        // last timer so Resume last can use it.
        if (answer == MessageResult.No)
        {
            await SafeAsync(() => _timer.StopAsync());
        }
        else
        {
            SaveLastTimer();
        }
    }

    private NativeMenu BuildMenu()
    {
        var menu = new NativeMenu();
        menu.Add(MenuItem("New timer…", () => _ = NewTimerAsync()));
        _repeatItem = MenuItem("Resume last timer", () => _ = RepeatLastAsync());
        menu.Add(_repeatItem);

        // The empty collection makes the submenu non-null, which RebuildQuickMenu relies on with
        // its null-forgiving access.
        _quickItem = new NativeMenuItem("Quick log") { Menu = [] };
        menu.Add(_quickItem);
        // Must run after _quickItem is assigned above.
        RebuildQuickMenu();

        menu.Add(new NativeMenuItemSeparator());
        _pauseItem = MenuItem("Pause", () => _ = SafeAsync(() => _timer.PauseAsync()));
        _resumeItem = MenuItem("Resume", () => _ = SafeAsync(() => _timer.ResumeAsync()));
        _stopItem = MenuItem("Stop", () => _ = SafeAsync(() => _timer.StopAsync()));
        menu.Add(_pauseItem);
        menu.Add(_resumeItem);
        menu.Add(_stopItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(MenuItem("Reports…", ShowReports));
        menu.Add(MenuItem("Bulk edit…", ShowBulkEdit));
        menu.Add(MenuItem("Settings…", () => _ = ShowSettingsAsync()));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(MenuItem("Exit", () => _ = ExitAppAsync()));
        return menu;
    }

    /// <summary>
    /// Adapts a plain Action to the item's Click event.
    /// </summary>
    private static NativeMenuItem MenuItem(string header, Action onClick)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => onClick();
        return item;
    }

    private void RebuildQuickMenu()
    {
        var menu = _quickItem.Menu!;
        menu.Items.Clear();
        // Presets with a blank title or a non-positive minute count are dropped; for example a
        // preset with an empty title and 15 minutes, or one titled Standup with 0 minutes, never
        // appears. ShowMiniContextMenu applies the same filter.
        var presets = _settings.QuickPresets.Where(p => !string.IsNullOrWhiteSpace(p.Title) && p.Minutes > 0).ToList();
        if (presets.Count == 0)
        {
            menu.Add(new NativeMenuItem("(add presets in Settings)") { IsEnabled = false });
            return;
        }
        foreach (var preset in presets)
        {
            menu.Add(MenuItem($"{preset.Title} ({preset.Minutes}m)", () => _ = QuickLogAsync(preset)));
        }
    }

    private async Task QuickLogAsync(QuickPreset preset)
    {
        await SafeAsync(async () =>
        {
            // The entry ends now and starts preset.Minutes earlier; a 15-minute preset logged at
            // 10:00 UTC covers 09:45 to 10:00 UTC.
            var end = DateTime.UtcNow;
            var start = end.AddMinutes(-preset.Minutes);
            // An empty default project id becomes null, so the entry is created with no project.
            var projectId = string.IsNullOrEmpty(_settings.DefaultProjectId) ? null : _settings.DefaultProjectId;
            // Billable is decided from the preset title by DescriptionRules, not taken from the
            // preset.
            var billable = DescriptionRules.IsBillable(preset.Title);
            var entry = await _client.CreateManualEntryAsync(_settings.WorkspaceId, preset.Title,
                projectId, start, end, billable);
            // The cached copy is labelled with the default project name from settings rather than
            // a lookup in _projects; if creation throws, nothing is cached and no Logged toast
            // appears.
            _db.UpsertEntry(CachedEntry.From(entry, _settings.DefaultProjectName));
            _notifier.Notify("Logged", $"{preset.Title} — {preset.Minutes}m");
        });
    }

    // --- Timer events ------------------------------------------------

    private void WireTimer()
    {
        // A state change refreshes the UI at once instead of waiting for the next tick.
        _timer.StateChanged += (_, _) => UpdateUi();
    }

    private void WireIdle()
    {
        // Only a running timer is paused, and idle: true marks the pause as caused by idleness.
        _idle.IdleReached += async (_, _) =>
        {
            if (_timer.State != TimerState.Running)
            {
                return;
            }
            await SafeAsync(() => _timer.PauseAsync(idle: true));
            _notifier.Notify("Auto-paused", $"No activity for {_settings.IdleMinutes} min — timer paused.");
        };
        _idle.ActivityResumed += async (_, _) =>
        {
            // Resumes only pauses that the idle monitor caused, so activity never undoes a manual
            // pause.
            if (_timer.State == TimerState.Paused && _timer.PausedByIdle)
            {
                await SafeAsync(() => _timer.ResumeAsync());
                _notifier.Notify("Resumed", "Activity detected — timer resumed.");
            }
        };
    }

    private void WireHotkeys()
    {
        _hotkeys.HotkeyPressed += (_, action) =>
        {
            // Actions not handled here are ignored.
            switch (action)
            {
                case HotkeyAction.NewTimer:
                    _ = NewTimerAsync();
                    break;
                case HotkeyAction.Pause:
                    _ = SafeAsync(() => _timer.PauseAsync());
                    break;
                case HotkeyAction.Resume:
                    _ = SafeAsync(() => _timer.ResumeAsync());
                    break;
                case HotkeyAction.Stop:
                    _ = SafeAsync(() => _timer.StopAsync());
                    break;
                case HotkeyAction.ToggleMiniTimer:
                    ToggleMini();
                    break;
            }
        };
    }

    private void ToggleMini()
    {
        // The toggle is saved to the database immediately, then applied to the window.
        _settings.ShowMiniTimer = !_settings.ShowMiniTimer;
        _db.SaveSettings(_settings);
        ApplyMiniSettings();
    }

    private void WireMini()
    {
        _mini.RunClicked += async (_, _) =>
        {
            // The run button resumes a paused timer; from any other state it opens the New timer
            // dialog.
            if (_timer.State == TimerState.Paused)
            {
                await SafeAsync(() => _timer.ResumeAsync());
            }
            else
            {
                await NewTimerAsync();
            }
        };
        _mini.PauseClicked += (_, _) => _ = SafeAsync(() => _timer.PauseAsync());
        _mini.StopClicked += (_, _) => _ = SafeAsync(() => _timer.StopAsync());
        _mini.MenuRequested += (_, _) => ShowMiniContextMenu();
    }

    /// <summary>
    /// The flyout is rebuilt on every request, so its enabled flags reflect the timer state at that
    /// moment, while the tray menu depends on UpdateUi.
    /// </summary>
    private void ShowMiniContextMenu()
    {
        var menu = new MenuFlyout();
        var idle = _timer.State == TimerState.Idle;
        menu.Items.Add(FlyoutItem("New timer…", true, () => _ = NewTimerAsync()));

        var quickItems = new MenuItem { Header = "Quick log" };
        var presets = _settings.QuickPresets.Where(p => !string.IsNullOrWhiteSpace(p.Title) && p.Minutes > 0).ToList();
        if (presets.Count == 0)
        {
            quickItems.Items.Add(new MenuItem { Header = "(add presets in Settings)", IsEnabled = false });
        }
        else
        {
            foreach (var preset in presets)
            {
                quickItems.Items.Add(FlyoutItem($"{preset.Title} ({preset.Minutes}m)", true,
                    () => _ = QuickLogAsync(preset)));
            }
        }
        menu.Items.Add(quickItems);

        var hasLast = !string.IsNullOrEmpty(_settings.LastDescription);
        // Enabled only when a last timer exists and no timer is active, the same rule UpdateUi
        // applies to the tray item; the header is cut to 50 characters.
        menu.Items.Add(FlyoutItem(hasLast ? Truncate("Resume last: " + _settings.LastDescription, 50) : "Resume last timer",
            hasLast && idle, () => _ = RepeatLastAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(FlyoutItem("Pause", _timer.State == TimerState.Running, () => _ = SafeAsync(() => _timer.PauseAsync())));
        menu.Items.Add(FlyoutItem("Resume", _timer.State == TimerState.Paused, () => _ = SafeAsync(() => _timer.ResumeAsync())));
        menu.Items.Add(FlyoutItem("Stop", !idle, () => _ = SafeAsync(() => _timer.StopAsync())));
        menu.Items.Add(new Separator());
        menu.Items.Add(FlyoutItem("Reports…", true, ShowReports));
        menu.Items.Add(FlyoutItem("Bulk edit…", true, ShowBulkEdit));
        menu.Items.Add(FlyoutItem("Settings…", true, () => _ = ShowSettingsAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(FlyoutItem("Exit", true, () => _ = ExitAppAsync()));
        // Shown anchored to the mini timer window.
        menu.ShowAt(_mini, true);
    }

    private static MenuItem FlyoutItem(string header, bool enabled, Action onClick)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => onClick();
        return item;
    }

    // --- Actions ----------------------------------------------------

    private async Task NewTimerAsync()
    {
        if (_newTimerDialog is not null)
        {
            _newTimerDialog.Activate();
            return;
        }
        var dialog = new NewTimerWindow(_projects, _settings.DefaultProjectId, AdoContextOrNull());
        _newTimerDialog = dialog;
        bool ok;
        try
        {
            ok = await dialog.ShowDialogAsync();
        }
        finally
        {
            // Cleared in finally so a dialog that throws does not block every later New timer
            // request.
            _newTimerDialog = null;
        }
        if (!ok)
        {
            return;
        }
        // Read after the dialog closes; a null SelectedProject starts the timer without a project.
        var description = dialog.Description;
        var project = dialog.SelectedProject;
        var billable = dialog.Billable;
        await SafeAsync(async () =>
        {
            await _timer.StartAsync(description, project?.Id, project?.Name, billable);
            // Inside the same SafeAsync lambda, so the last timer is saved only after StartAsync
            // succeeds.
            SaveLastTimer();
        });
    }

    private async Task RepeatLastAsync()
    {
        // Without a saved description there is nothing to restart, so the user gets a notice
        // instead.
        if (string.IsNullOrEmpty(_settings.LastDescription))
        {
            _notifier.Notify("ClockifyTimer", "No previous timer to resume yet.");
            return;
        }
        await SafeAsync(() => _timer.StartAsync(
            _settings.LastDescription, _settings.LastProjectId, _settings.LastProjectName, _settings.LastBillable));
    }

    private void SaveLastTimer()
    {
        // Nothing is saved when the current description is empty; null project fields are stored
        // as empty strings.
        if (string.IsNullOrEmpty(_timer.CurrentDescription))
        {
            return;
        }
        _settings.LastDescription = _timer.CurrentDescription;
        _settings.LastProjectId = _timer.CurrentProjectId ?? "";
        _settings.LastProjectName = _timer.CurrentProjectName ?? "";
        _settings.LastBillable = _timer.CurrentBillable;
        _db.SaveSettings(_settings);
    }

    private void ShowReports()
    {
        // RefreshRangeAsync is passed in so the reports window can reload the cache for the range
        // it shows; windows are not tracked, so several can be open.
        var window = new ReportsWindow(_db, _settings, RefreshRangeAsync);
        window.Show();
        window.Activate();
    }

    private void ShowBulkEdit()
    {
        var window = new BulkEditWindow(_client, _db, _settings, _projects);
        window.Show();
        window.Activate();
    }

    private async Task ShowSettingsAsync()
    {
        // Global hotkeys are released while editing them, so the app doesn't
        // swallow the keystrokes being recorded.
        _hotkeys.UnregisterAll();
        // The config is reloaded so the dialog starts from the stored values.
        _adoConfig = AzureDevOpsConfig.Load();
        var form = new SettingsWindow(_settings, _adoConfig, _vault, _updates);
        var ok = await form.ShowDialogAsync();
        if (!ok)
        {
            // Cancel leaves settings unsaved but must restore the hotkeys released above.
            _hotkeys.Register(_settings);
            return;
        }

        if (form.RerunSetupRequested)
        {
            // This path skips the save and apply steps below, because RerunSetupAsync saves
            // settings and reruns InitializeAsync, which reapplies them.
            await RerunSetupAsync();
            return;
        }

        // After saving, the ADO client, quick menu, mini window and services are rebuilt;
        // ApplySettingsToServices re-registers the hotkeys.
        _db.SaveSettings(_settings);
        BuildAdo();
        RebuildQuickMenu();
        ApplyMiniSettings();
        ApplySettingsToServices();
    }

    private async Task RerunSetupAsync()
    {
        var wizard = new SetupWizardWindow(_settings);
        if (!await wizard.ShowDialogAsync())
        {
            // Cancelling the wizard restores the hotkeys, as cancelling Settings does.
            _hotkeys.Register(_settings);
            return;
        }

        // The vault key is replaced only when the wizard produced one; otherwise the stored key
        // stays.
        if (!string.IsNullOrEmpty(wizard.ApiKey))
        {
            _vault.Save("apiKey", wizard.ApiKey);
        }
        _db.SaveSettings(_settings);
        // A full rerun reloads projects, re-checks for a running timer, may prompt again and
        // starts another update check.
        await InitializeAsync();
    }

    // --- Refresh / cache ---------------------------------------------

    /// <summary>Fetches a range from Clockify and refreshes the local cache.</summary>
    private async Task RefreshRangeAsync(DateOnly from, DateOnly to)
    {
        // The inclusive date range becomes a half-open span; when from and to are the same day, it
        // runs from that midnight to the next midnight.
        var rangeStart = from.ToDateTime(TimeOnly.MinValue);
        var rangeEnd = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var fetched = await _client.GetTimeEntriesAsync(_settings.WorkspaceId, _settings.UserId, rangeStart, rangeEnd);
        // Running entries are left out of the fetched set before it is compared with the cache.
        var entries = fetched.Where(e => !e.IsRunning).ToList();

        var fetchedIds = entries.Select(e => e.Id).ToHashSet();
        foreach (var cached in _db.GetEntries(from, to))
        {
            // Cached completed entries in the range that the server no longer returns are deleted,
            // so deletions made elsewhere disappear locally; cached running entries are kept.
            if (!cached.IsRunning && !fetchedIds.Contains(cached.Id))
            {
                _db.DeleteEntry(cached.Id);
            }
        }
        // Project names come from _projects and are null when the id is unknown or projects have
        // not loaded.
        _db.UpsertEntries(entries.Select(e => CachedEntry.From(e, ProjectName(e.ProjectId))));
    }

    private string ProjectName(string projectId) =>
        _projects.FirstOrDefault(p => p.Id == projectId)?.Name;

    private void BuildAdo()
    {
        // The previous client is disposed before it is replaced; the token lambda reads the
        // _adoAuth field at call time, so it uses the current auth object.
        _adoClient?.Dispose();
        _adoAuth = PlatformServices.CreateAzureDevOpsAuth(_adoConfig, _vault);
        _adoClient = new AzureDevOpsClient(ct => _adoAuth.GetAccessTokenAsync(false, ct));
    }

    private AdoPickerContext AdoContextOrNull()
    {
        // Returning null leaves Azure DevOps out of the picker unless it is configured, enabled
        // and has an organization URL.
        if (!_adoConfig.IsConfigured || !_adoConfig.Enabled || string.IsNullOrWhiteSpace(_adoConfig.OrgUrl))
        {
            return null;
        }

        // The callback stores the id and type of each picked work item in the database.
        return new AdoPickerContext(_adoAuth, _adoClient, _adoConfig,
            items => _db.RememberWorkItemTypes(items.Select(i => (i.Id, i.Type))));
    }

    // --- UI -----------------------------------------------------------

    private void ApplyMiniSettings()
    {
        if (_settings.ShowMiniTimer)
        {
            // Position and topmost are reapplied each time, even if the window is already visible.
            _mini.ApplyPosition(_settings.TimerPosition, _settings.TopMost);
            if (!_mini.IsVisible)
            {
                _mini.Show();
            }
        }
        else if (_mini.IsVisible)
        {
            _mini.Hide();
        }
    }

    private void ApplySettingsToServices()
    {
        _idle.ThresholdMinutes = _settings.IdleMinutes;
        // Auto-pause requires both the flag and a positive minute count, so IdleMinutes of 0 turns
        // it off.
        _idle.Enabled = _settings.IdleAutoPause && _settings.IdleMinutes > 0;
        _toast.Configure(_settings.ToastIntervalMinutes);
        // Register returns the hotkeys it could not take, and they are reported together in one
        // warning.
        var unavailable = _hotkeys.Register(_settings);
        if (unavailable.Count > 0)
        {
            _notifier.Notify("Hotkeys", "Some global hotkeys are already in use: " + string.Join(", ", unavailable), NotifyLevel.Warning);
        }
    }

    private void UpdateUi()
    {
        var today = _timer.ElapsedToday();
        _mini.UpdateState(_timer.State, _timer.CurrentDescription, today);

        // The tooltip text is cut to at most 63 characters.
        _tray.ToolTipText = Truncate(_timer.State == TimerState.Idle
            ? "ClockifyTimer — idle"
            : $"ClockifyTimer — {_timer.State}: {_timer.CurrentDescription} ({ReportBuilder.FormatDuration(today)})", 63);

        _pauseItem.IsEnabled = _timer.State == TimerState.Running;
        _resumeItem.IsEnabled = _timer.State == TimerState.Paused;
        _stopItem.IsEnabled = _timer.State != TimerState.Idle;

        var hasLast = !string.IsNullOrEmpty(_settings.LastDescription);
        _repeatItem.IsEnabled = hasLast && _timer.State == TimerState.Idle;
        _repeatItem.Header = hasLast ? Truncate("Resume last: " + _settings.LastDescription, 50) : "Resume last timer";
    }

    /// <summary>
    /// Keeps max - 1 characters and appends an ellipsis, so the result is exactly max long;
    /// "abcdefg" with max 5 becomes "abcd…".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    private async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Only a notification is shown; the caller continues as if the action had completed.
            _notifier.Notify("ClockifyTimer", $"Error: {ex.Message}", NotifyLevel.Error);
        }
    }

    private async Task ExitAppAsync()
    {
        // An idle timer exits without asking; Cancel aborts, Yes stops first, and No exits while
        // the timer keeps running.
        if (_timer.State != TimerState.Idle)
        {
            var answer = await MessageBoxWindow.Show(owner: null,
                "Exit ClockifyTimer",
                $"A timer is {_timer.State.ToString().ToLowerInvariant()}:\n\n" +
                $"\"{_timer.CurrentDescription}\"\n\n" +
                "Stop the timer before exiting?\n\n" +
                "• Yes — stop the timer, then exit\n" +
                "• No — exit and leave it running\n" +
                "• Cancel — don't exit",
                MessageButtons.YesNoCancel);
            if (answer == MessageResult.Cancel)
            {
                return;
            }
            if (answer == MessageResult.Yes)
            {
                // A failed stop is reported, but the exit still proceeds.
                await SafeAsync(() => _timer.StopAsync());
            }
        }

        // The tray is hidden before Dispose releases it.
        _tick.Stop();
        _tray.IsVisible = false;
        Dispose();
        // Shutdown is requested only under a classic desktop lifetime.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Also disposes the database and Clockify client received in the constructor, so neither can
    /// be used after this.
    /// </summary>
    public void Dispose()
    {
        _tick.Stop();
        _idle.Enabled = false;
        _hotkeys.Dispose();
        try
        {
            // Closing may fail if the window is already shutting down, and that failure is
            // ignored.
            _mini.Close();
        }
        catch
        {
            // The window may already be closing during shutdown.
        }
        _tray.Dispose();
        _adoClient.Dispose();
        _client.Dispose();
        _db.Dispose();
    }
}
