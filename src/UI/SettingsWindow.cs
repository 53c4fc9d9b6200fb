/*
 * Builds the whole settings dialog in code. The constructor loads every control from AppSettings
 * and AzureDevOpsConfig, and OnSaveClick writes the values back. Preset rows are read back by
 * walking _presets' DockPanel children, and hotkey rows through the _hotkeys list. Some buttons
 * act at once rather than on Save: Sign out clears the Azure DevOps token cache, the update
 * buttons check for, download or change versions, and Re-run setup closes the dialog with
 * RerunSetupRequested set. OnSaveClick calls Save only on the Azure DevOps config; AppSettings is
 * only changed in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ClockifyTimer.Data;
using ClockifyTimer.Platform;
using static ClockifyTimer.UI.SetupWizardWindow;

namespace ClockifyTimer.UI;

/// <summary>
/// Preferences that AppController re-applies after the window closes. Edits stay in the
/// controls until Save, so Cancel changes nothing.
/// </summary>
public sealed class SettingsWindow : StandaloneDialog
{
    private readonly AppSettings _settings;
    private readonly AzureDevOpsConfig _ado;
    private readonly ISecretVault _vault;
    private readonly UpdateService _updates;

    private readonly StackPanel _presets = new() { Spacing = 4 };
    /// <summary>
    /// Each entry pairs a row's controls with the HotkeySetting they edit. That object is the one
    /// AppSettings holds (HotkeyNew, HotkeyPause and so on), so saving updates the settings
    /// directly.
    /// </summary>
    private readonly List<(CheckBox Enabled, TextBox Gesture, HotkeySetting Setting)> _hotkeys = new();
    private readonly CheckBox _showMini = new() { Content = "Show the mini timer" };
    /// <summary>
    /// Items come from Positions, imported from SetupWizardWindow. Their order must match the
    /// TimerPosition values, because the selected index is cast to the enum and back.
    /// </summary>
    private readonly ComboBox _position = new() { ItemsSource = Positions, MinWidth = 160 };
    private readonly CheckBox _topMost = new() { Content = "Keep the mini timer always on top" };
    private readonly NumericUpDown _toast = Minutes();
    private readonly CheckBox _idlePause = new() { Content = "Pause the timer when I'm idle" };
    private readonly NumericUpDown _idle = Minutes();
    private readonly NumericUpDown _reportDays = new() { Minimum = 1, Maximum = 31, FormatString = "0", MinWidth = 100 };
    private readonly CheckBox _autoUpdate = new() { Content = "Check for updates at start" };
    private readonly TextBlock _updateStatus = new() { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _adoEnabled = new() { Content = "Show Azure DevOps work items in New Timer" };
    private readonly TextBox _adoOrg = new() { PlaceholderText = AzureDevOpsConfig.DefaultOrgUrl };
    private readonly TextBox _adoProject = new() { PlaceholderText = "Needed for \"Current sprint\"" };
    private readonly TextBlock _adoStatus = new() { Foreground = Brushes.Gray };

    /// <summary>
    /// Set only by the Re-run setup button, which closes with true like Save does, so the caller
    /// can tell the two apart only by this flag.
    /// </summary>
    public bool RerunSetupRequested { get; private set; }

    public SettingsWindow(AppSettings settings, AzureDevOpsConfig ado, ISecretVault vault, UpdateService updates)
    {
        _settings = settings;
        _ado = ado;
        _vault = vault;
        _updates = updates;
        Title = "Clockify Timer — Settings";
        Width = 540;
        Height = 720;

        foreach (var preset in settings.QuickPresets) AddPresetRow(preset.Title, preset.Minutes);
        var addPreset = new Button { Content = "Add preset" };
        // A new preset row starts with an empty title and 15 minutes; nothing is stored until
        // Save.
        addPreset.Click += (_, _) => AddPresetRow("", 15);

        _showMini.IsChecked = settings.ShowMiniTimer;
        _position.SelectedIndex = (int)settings.TimerPosition;
        _topMost.IsChecked = settings.TopMost;
        _toast.Value = settings.ToastIntervalMinutes;
        _idlePause.IsChecked = settings.IdleAutoPause;
        _idle.Value = settings.IdleMinutes;
        _reportDays.Value = settings.ReportDefaultDays;
        _autoUpdate.IsChecked = settings.AutoCheckUpdates;
        _updateStatus.Text = "Version " + updates.CurrentVersion;
        _adoEnabled.IsChecked = ado.Enabled;
        _adoOrg.Text = ado.OrgUrl;
        _adoProject.Text = ado.Project;

        var checkUpdates = new Button { Content = "Check for updates" };
        checkUpdates.Click += async (_, _) => await CheckForUpdatesAsync();
        var changeVersion = new Button { Content = "Change version…" };
        changeVersion.Click += async (_, _) => await new RollbackWindow(_updates).ShowDialogAsync();
        var signOut = new Button { Content = "Sign out" };
        signOut.Click += (_, _) =>
        {
            // Clearing the vault entry signs out at once, even if the dialog is then cancelled.
            // The MSAL cache reloads from the vault on every access, so the next token request
            // finds no account.
            _vault.Clear(MsalAzureDevOpsAuth.TokenCacheName);
            _adoStatus.Text = "Signed out of Azure DevOps.";
        };

        var rerun = new Button { Content = "Re-run setup…" };
        rerun.Click += (_, _) =>
        {
            RerunSetupRequested = true;
            CloseWith(true);
        };
        var save = new Button { Content = "Save", MinWidth = 96, IsDefault = true };
        save.Click += OnSaveClick;
        var cancel = new Button { Content = "Cancel", MinWidth = 96, IsCancel = true };
        cancel.Click += (_, _) => CloseWith(false);

        var content = new StackPanel { Margin = new Thickness(16), Spacing = 6 };
        content.Children.Add(Section("Quick log presets"));
        content.Children.Add(_presets);
        content.Children.Add(addPreset);
        content.Children.Add(Section("Global hotkeys (click a box, then press the keys)"));
        AddHotkeyRow(content, "New timer", settings.HotkeyNew);
        AddHotkeyRow(content, "Pause", settings.HotkeyPause);
        AddHotkeyRow(content, "Resume", settings.HotkeyResume);
        AddHotkeyRow(content, "Stop", settings.HotkeyStop);
        AddHotkeyRow(content, "Show/hide mini timer", settings.HotkeyToggleMini);
        content.Children.Add(Section("Mini timer"));
        content.Children.Add(_showMini);
        content.Children.Add(LabeledRow("Position", _position));
        content.Children.Add(_topMost);
        content.Children.Add(Section("Reminders and idle"));
        content.Children.Add(LabeledRow("Reminder interval (minutes)", _toast));
        content.Children.Add(_idlePause);
        content.Children.Add(LabeledRow("Pause when idle for (minutes)", _idle));
        content.Children.Add(Section("Reports and updates"));
        content.Children.Add(LabeledRow("Days shown in Reports", _reportDays));
        content.Children.Add(_autoUpdate);
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { checkUpdates, changeVersion } });
        content.Children.Add(_updateStatus);
        content.Children.Add(Section("Azure DevOps"));
        content.Children.Add(_adoEnabled);
        content.Children.Add(LabeledRow("Organisation URL", _adoOrg));
        content.Children.Add(LabeledRow("Project", _adoProject));
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { signOut, _adoStatus } });

        var buttons = new DockPanel { Margin = new Thickness(16, 8) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, cancel } };
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Add(right);
        buttons.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { rerun } });

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // The button bar is docked to the bottom before the ScrollViewer is added, so the
        // scrolling content fills the rest of the window and the buttons stay in view.
        root.Children.Add(new ScrollViewer { Content = content });
        Content = root;
    }

    /// <summary>
    /// Shared factory for the minute fields: whole numbers from 0 to 240, where 0 means off.
    /// </summary>
    private static NumericUpDown Minutes() =>
        new() { Minimum = 0, Maximum = 240, FormatString = "0", PlaceholderText = "0 = off", MinWidth = 100 };

    private void AddPresetRow(string title, int minutes)
    {
        // Each preset row is a DockPanel, and OnSaveClick reads its first TextBox and first
        // NumericUpDown by type. Adding another control of either type before them would change
        // what gets saved.
        var row = new DockPanel();
        var titleBox = new TextBox { Text = title, PlaceholderText = "Title, e.g. Standup" };
        var minutesBox = new NumericUpDown { Minimum = 0, Maximum = 600, Value = minutes, FormatString = "0", Width = 120, Margin = new Thickness(6, 0) };
        var remove = new Button { Content = "Remove" };
        // Taking the row out of _presets is all a removal does, since Save rebuilds the list from
        // the rows that are left.
        remove.Click += (_, _) => _presets.Children.Remove(row);
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(minutesBox, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(minutesBox);
        row.Children.Add(titleBox);
        _presets.Children.Add(row);
    }

    private void AddHotkeyRow(StackPanel content, string label, HotkeySetting setting)
    {
        var enabled = new CheckBox { Content = label, IsChecked = setting.Enabled, MinWidth = 210 };
        var gesture = new TextBox { Text = setting.Gesture, IsReadOnly = true, MinWidth = 200 };
        // Record the combination pressed, not the text it would type.
        gesture.AddHandler(KeyDownEvent, (_, e) =>
        {
            // The handler runs in the tunnel phase and marks every key as handled, so the
            // read-only box never acts on the key itself.
            e.Handled = true;
            // A modifier pressed on its own is skipped, so the box keeps waiting for the main key;
            // holding Ctrl and then pressing K records Ctrl+K. Tab is skipped as well and is never
            // recorded.
            if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
                or Key.RightShift or Key.LWin or Key.RWin or Key.Tab) return;
            gesture.Text = new KeyGesture(e.Key, e.KeyModifiers).ToString();
        }, RoutingStrategies.Tunnel);
        _hotkeys.Add((enabled, gesture, setting));
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { enabled, gesture } });
    }

    private async Task CheckForUpdatesAsync()
    {
        _updateStatus.Text = "Checking for updates…";
        try
        {
            var update = await _updates.CheckAsync();
            // A downgrade returned by the check is reported the same way as no update.
            if (update is null || update.IsDowngrade)
            {
                _updateStatus.Text = _updates.IsInstalled
                    ? $"No update available (you have version {_updates.CurrentVersion})."
                    : $"No update available: version {_updates.CurrentVersion} is not an installed build.";
                return;
            }
            var version = UpdateService.TargetVersion(update);
            _updateStatus.Text = $"Version {version} is available.";
            if (await MessageBoxWindow.Show(this, "Update available",
                    $"Version {version} is available (you have {_updates.CurrentVersion}).\n\nDownload and restart now?",
                    MessageButtons.YesNo) == MessageResult.Yes)
            {
                // Each progress callback is posted to the UI thread before it touches
                // _updateStatus, because it may be called from another thread.
                await _updates.DownloadAndApplyAsync(update, p =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => _updateStatus.Text = $"Downloading… {p}%"));
            }
        }
        catch (Exception ex)
        {
            // Any failure while checking or downloading ends up in the status line instead of
            // escaping the async click handler.
            _updateStatus.Text = "Update check failed: " + ex.Message;
        }
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // The preset list is rebuilt from the rows now shown, in display order. Titles are
        // trimmed, and an empty minutes field becomes 0.
        _settings.QuickPresets = _presets.Children.OfType<DockPanel>().Select(row => new QuickPreset
        {
            Title = (row.Children.OfType<TextBox>().First().Text ?? "").Trim(),
            Minutes = (int)(row.Children.OfType<NumericUpDown>().First().Value ?? 0),
        }).ToList();
        foreach (var (enabled, gesture, setting) in _hotkeys)
        {
            setting.Enabled = enabled.IsChecked == true;
            setting.Gesture = gesture.Text ?? "";
        }
        _settings.ShowMiniTimer = _showMini.IsChecked == true;
        // Math.Max turns a SelectedIndex of -1, meaning nothing is selected, into the first
        // position.
        _settings.TimerPosition = (TimerPosition)Math.Max(0, _position.SelectedIndex);
        _settings.TopMost = _topMost.IsChecked == true;
        _settings.ToastIntervalMinutes = (int)(_toast.Value ?? 0);
        _settings.IdleAutoPause = _idlePause.IsChecked == true;
        _settings.IdleMinutes = (int)(_idle.Value ?? 0);
        // An empty field falls back to 7 days, whereas the empty minute fields fall back to 0,
        // which means off.
        _settings.ReportDefaultDays = (int)(_reportDays.Value ?? 7);
        _settings.AutoCheckUpdates = _autoUpdate.IsChecked == true;

        _ado.Enabled = _adoEnabled.IsChecked == true;
        _ado.OrgUrl = (_adoOrg.Text ?? "").Trim();
        _ado.Project = (_adoProject.Text ?? "").Trim();
        // Writes the Azure DevOps fields before the dialog closes; AppSettings gets no matching
        // Save call here.
        _ado.Save();
        CloseWith(true);
    }
}
