/*
 * Builds a settings window that runs from API key to saved preferences. Validate signs in with the
 * key and fills the workspace list, each workspace selection loads that workspace's projects, and
 * a project selection enables Save. Save copies the chosen user, workspace, project and preference
 * controls into the AppSettings passed in, changing that object in place, then closes with true.
 * Cancel closes with false and leaves Settings as it was, since only TrySave writes to it. The
 * async steps leave their results in _user, _workspaces and _projects, which TrySave reads back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Data;

namespace ClockifyTimer.UI;

// First-run setup: paste API key, validate, pick workspace/project, preferences.
public sealed class SetupWizardWindow : StandaloneDialog
{
    // Standard Peltevex workspace — preselected when setup finds it.
    private const string DefaultWorkspaceName = "Peltevex-2025";

    /// <summary>
    /// The index into this array is cast directly to and from TimerPosition in the constructor and
    /// in TrySave, so its order must match that enum's values.
    /// </summary>
    internal static readonly string[] Positions =
    {
        "Above tray", "Top-left", "Top-right", "Bottom-left", "Bottom-right"
    };

    private readonly TextBox _apiKey;
    private readonly Button _validate;
    private readonly TextBlock _status;
    private readonly ComboBox _workspace;
    private readonly ComboBox _project;
    private readonly ComboBox _position;
    private readonly CheckBox _topMost;
    private readonly NumericUpDown _toast;
    private readonly NumericUpDown _idle;
    private readonly CheckBox _hotkeys;
    private readonly Button _ok;

    /// <summary>
    /// Null until a validation succeeds. A later validation that fails sets it back to null, and
    /// TrySave refuses to save while it is null.
    /// </summary>
    private ClockifyUser? _user;
    private List<Workspace> _workspaces = new();
    private List<Project> _projects = new();

    public AppSettings Settings { get; }
    public string ApiKey { get; private set; } = "";

    // Preselects the preferences from the current settings.
    public SetupWizardWindow(AppSettings settings)
    {
        Title = settings.SetupComplete ? "Clockify Timer — Settings" : "Clockify Timer — Setup";
        Settings = settings;
        Width = 500;
        Height = 620;

        _apiKey = new TextBox
        {
            PasswordChar = '*',
            Watermark = "Paste your API key here",
        };
        _validate = new Button { Content = "Validate", MinWidth = 96 };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        _workspace = new ComboBox { IsEnabled = false, MinWidth = 220 };
        _project = new ComboBox { IsEnabled = false, MinWidth = 220 };

        _position = new ComboBox
        {
            ItemsSource = Positions,
            SelectedIndex = (int)settings.TimerPosition,
            MinWidth = 160
        };

        _topMost = new CheckBox
        {
            Content = "Keep window always on top",
            IsChecked = settings.TopMost
        };

        _toast = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 240,
            Value = settings.ToastIntervalMinutes,
            FormatString = "0",
            Watermark = "0 = off",
            MinWidth = 100
        };

        _idle = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 240,
            Value = settings.IdleMinutes,
            FormatString = "0",
            Watermark = "0 = off",
            MinWidth = 100
        };

        _hotkeys = new CheckBox
        {
            Content = "Enable global hotkeys",
            IsChecked = settings.HotkeyNew.Enabled ||
                        settings.HotkeyPause.Enabled ||
                        settings.HotkeyStop.Enabled ||
                        settings.HotkeyToggleMini.Enabled
        };

        _ok = new Button { Content = "Save", MinWidth = 96 };
        // Stays disabled until OnProjectChanged sees a Project selected.
        _ok.IsEnabled = false;

        var cancel = new Button { Content = "Cancel", MinWidth = 96 };

        _validate.Click += OnValidateClick;
        _workspace.SelectionChanged += OnWorkspaceChanged;
        _project.SelectionChanged += OnProjectChanged;
        _ok.Click += OnSaveClick;
        cancel.Click += OnCancelClick;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { _ok, cancel }
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 6,
                Children =
                {
                    Section("Clockify API key"),
                    ApiKeyRow(),
                    _status,
                    Section("Workspace and project"),
                    LabeledRow("Workspace", _workspace),
                    LabeledRow("Default project", _project),
                    Section("Preferences"),
                    LabeledRow("Timer position", _position),
                    _topMost,
                    LabeledRow("Reminder interval (minutes)", _toast),
                    LabeledRow("Pause when idle for (minutes)", _idle),
                    _hotkeys,
                    buttons
                }
            }
        };
    }

    async Task ValidateAsync()
    {
        var key = (_apiKey.Text ?? "").Trim();
        if (key.Length == 0)
        {
            SetStatus("Enter your API key first.", Colors.Firebrick);
            return;
        }

        // Disabled so a second click cannot start an overlapping validation. The finally block
        // re-enables it on every path, including the early return for an invalid key.
        _validate.IsEnabled = false;
        SetStatus("Validating…", Colors.Gray);
        try
        {
            using var client = new ClockifyClient(key);
            // A null result is treated as an invalid key. _user is overwritten either way, so
            // re-validating with a bad key also blocks Save.
            _user = await client.TryValidateAsync();
            if (_user == null)
            {
                SetStatus("Invalid API key (401).", Colors.Firebrick);
                return;
            }

            // Stored only after the key is accepted. LoadProjectsAsync returns early while ApiKey
            // is empty, so projects are never fetched with an unvalidated key.
            ApiKey = key;
            _workspaces = await client.GetWorkspacesAsync();
            // The items are the names in the same order as _workspaces, so SelectedIndex maps
            // straight back to a Workspace.
            _workspace.ItemsSource = _workspaces.Select(w => w.Name).ToList();
            _workspace.IsEnabled = _workspaces.Count > 0;

            // Preselect Peltevex-2025 when present; otherwise first workspace.
            int defaultIndex = _workspaces.FindIndex(w =>
                string.Equals(w.Name, DefaultWorkspaceName, StringComparison.OrdinalIgnoreCase));
            // With names ["Alpha", "Beta"], FindIndex gives -1, which becomes 0, so Alpha is
            // selected. With no workspaces, the index stays -1, nothing is selected and the combo
            // stays disabled.
            if (defaultIndex < 0 && _workspaces.Count > 0) defaultIndex = 0;
            // Setting SelectedIndex raises SelectionChanged, so the project load starts here.
            // ApiKey must already be set above, or that load would return early.
            if (defaultIndex >= 0) _workspace.SelectedIndex = defaultIndex;

            SetStatus($"Signed in as {_user.Name} ({_user.Email}).", Colors.SeaGreen);
        }
        catch (Exception ex)
        {
            SetStatus("Error: " + ex.Message, Colors.Firebrick);
        }
        finally
        {
            _validate.IsEnabled = true;
        }
    }

    async Task LoadProjectsAsync()
    {
        _project.ItemsSource = null; // until the new workspace's projects arrive, Save has none to pair with it
        // Returns early with no workspace selected or no validated key, leaving the project list
        // empty.
        if (_workspace.SelectedIndex < 0 || ApiKey.Length == 0) return;
        // Captured before the await so the check after it can tell whether the selection moved on
        // meanwhile.
        var ws = _workspaces[_workspace.SelectedIndex];
        try
        {
            using var client = new ClockifyClient(ApiKey);
            _projects = await client.GetProjectsAsync(ws.Id);
            // An older load that finishes last must not show another workspace's projects.
            if (_workspace.SelectedIndex < 0 || _workspaces[_workspace.SelectedIndex] != ws) return;
            // Holds the Project objects themselves, not names, so SelectedItem is a Project for
            // OnProjectChanged and TrySave.
            _project.ItemsSource = _projects;
            _project.IsEnabled = _projects.Count > 0;
            if (_projects.Count > 0)
            {
                // Reselects the saved default project when it belongs to this workspace. For
                // example, if the saved ID matches the third project, index 2 is selected;
                // otherwise the first project is used.
                int existing = _projects.FindIndex(p => p.Id == Settings.DefaultProjectId);
                // Raises SelectionChanged, which enables Save through OnProjectChanged.
                _project.SelectedIndex = existing >= 0 ? existing : 0;
            }
        }
        catch (Exception ex)
        {
            SetStatus("Error loading projects: " + ex.Message, Colors.Firebrick);
        }
    }

    private void TrySave()
    {
        // All three are needed: a validated user, a selected workspace, and a selected item that
        // really is a Project.
        if (_user == null || _workspace.SelectedIndex < 0 ||
            _project.SelectedItem is not Project project)
        {
            SetStatus("Validate the key and pick a workspace and project.", Colors.Firebrick);
            return;
        }

        var ws = _workspaces[_workspace.SelectedIndex];
        Settings.SetupComplete = true;
        Settings.UserId = _user.Id;
        Settings.WorkspaceId = ws.Id;
        Settings.WorkspaceName = ws.Name;
        Settings.DefaultProjectId = project.Id;
        Settings.DefaultProjectName = project.Name;

        var position = _position.SelectedIndex;
        // With no position selected, index 0 is used, which maps to the first TimerPosition.
        if (position < 0) position = 0;
        Settings.TimerPosition = (TimerPosition)position;
        Settings.TopMost = _topMost.IsChecked == true;
        // Value is a nullable decimal. Null counts as 0, which the watermark presents as off, and
        // the control's 0–240 range keeps the cast small.
        Settings.ToastIntervalMinutes = (int)(_toast.Value ?? 0);
        Settings.IdleMinutes = (int)(_idle.Value ?? 0);
        // Derived from the idle value: 5 minutes gives true, 0 or empty gives false.
        Settings.IdleAutoPause = (_idle.Value ?? 0) > 0;

        var hotkeysOn = _hotkeys.IsChecked == true;
        Settings.HotkeyNew.Enabled = hotkeysOn;
        Settings.HotkeyPause.Enabled = hotkeysOn;
        Settings.HotkeyResume.Enabled = hotkeysOn;
        Settings.HotkeyStop.Enabled = hotkeysOn;
        Settings.HotkeyToggleMini.Enabled = hotkeysOn;

        // Completes the task returned by ShowDialogAsync with true.
        CloseWith(true);
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.Foreground = new SolidColorBrush(color);
    }

    internal static TextBlock Section(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.Bold,
        Margin = new Thickness(0, 10, 0, 2)
    };

    // API key field with the Validate button docked at its right edge.
    private Control ApiKeyRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(_apiKey, 0);
        Grid.SetColumn(_validate, 1);
        _validate.Margin = new Thickness(8, 0, 0, 0);
        grid.Children.Add(_apiKey);
        grid.Children.Add(_validate);
        return grid;
    }

    // "Label ........ control" row: label wraps in a fixed column, control fills the rest.
    internal static Control LabeledRow(string label, Control control)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("210,*") };
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        TrySave();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CloseWith(false);
    }

    /// <summary>
    /// async void because it is an event handler. ValidateAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void OnValidateClick(object? sender, RoutedEventArgs e)
    {
        await ValidateAsync();
    }

    /// <summary>
    /// Rapid selection changes can start overlapping loads. LoadProjectsAsync drops any load whose
    /// workspace is no longer the selected one.
    /// </summary>
    private async void OnWorkspaceChanged(object? sender, SelectionChangedEventArgs e)
    {
        await LoadProjectsAsync();
    }

    private void OnProjectChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Save is enabled exactly while a Project is selected. Clearing the project list in
        // LoadProjectsAsync therefore disables it again.
        _ok.IsEnabled = _project.SelectedItem is Project;
    }
}
