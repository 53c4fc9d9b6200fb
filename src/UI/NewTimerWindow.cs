/*
 * Builds the dialog that collects a description, project and Billable flag for a new timer, then
 * closes with a true result only when Start is pressed with a non-empty description. The
 * description can be filled by the caller, by the clipboard on open, by a 600 ms clipboard poll,
 * or by picking an Azure DevOps work item when an AdoPickerContext is supplied. All these fill
 * paths record what they wrote in _lastAutoFill, and the poll replaces the text only while the box
 * is empty or still equals that value. Every fill path calls ApplyBillableFromDescription, and
 * typing reaches it through TextChanged, until the user toggles Billable directly.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ClockifyTimer.Api.Models;

namespace ClockifyTimer.UI;

/// <summary>
/// New-timer popup. Besides the stock behaviour (project picker, Enter to start), it watches the
/// clipboard and auto-fills the description when you copy a work-item reference (e.g. "6360 Bridge
/// to Migration") — but only while the box is empty or still holds a previous auto-fill, so it never
/// clobbers text you typed. Also auto-checks Billable for billable descriptions.
/// </summary>
public sealed class NewTimerWindow : StandaloneDialog
{
    /// <summary>
    /// Trimmed, so whitespace-only text counts as empty for TryStart and the open-time pre-fill.
    /// </summary>
    public string Description => (_description.Text ?? "").Trim();
    public Project? SelectedProject => _project.SelectedItem as Project;
    public bool Billable => _billable.IsChecked == true;

    private readonly TextBox _description = new() { Width = 420, AcceptsReturn = true, Height = 64, TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _project = new() { Width = 420 };
    private readonly CheckBox _billable = new() { Content = "Billable" };
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so PollClipboardAsync can touch controls directly;
    /// it is started in Opened and stopped in Closed.
    /// </summary>
    private readonly DispatcherTimer _clipboardWatch = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly IReadOnlyList<Project> _projects;
    private readonly AdoPickerContext? _ado;
    private readonly ComboBox _adoItems = new() { Width = 380, PlaceholderText = "Select a work item…" };
    private readonly Button _adoRefresh = new() { Content = "↻", Width = 36 };
    private readonly Button _adoSignIn = new() { Content = "Sign in with Microsoft" };
    private readonly TextBlock _adoStatus = new() { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _filterUserStory = new() { Content = "User Story" };
    private readonly CheckBox _filterBug = new() { Content = "Bug" };
    private readonly CheckBox _filterSprint = new() { Content = "Current sprint" };
    /// <summary>
    /// Last clipboard text seen, already trimmed; the poll acts only when the clipboard differs
    /// from it, so one copy is handled once.
    /// </summary>
    private string _lastClipboard = "";
    /// <summary>
    /// Text most recently written by a fill path; while the box still holds it, the poll may
    /// overwrite it.
    /// </summary>
    private string _lastAutoFill = "";
    /// <summary>
    /// Set once the user toggles Billable; after that ApplyBillableFromDescription does nothing.
    /// </summary>
    private bool _billableTouched;

    public NewTimerWindow(IReadOnlyList<Project> projects, string? defaultProjectId, AdoPickerContext? ado = null, string? initialDescription = null)
    {
        _projects = projects;
        _ado = ado;
        Title = "New Timer";
        CanResize = false;
        Width = 460;
        SizeToContent = SizeToContent.Height;

        _project.ItemsSource = projects;
        if (projects.Count > 0)
        {
            // IReadOnlyList has no FindIndex, hence the copy; when no project's Id matches
            // defaultProjectId, idx is -1 and the first project is selected.
            var idx = new List<Project>(projects).FindIndex(p => p.Id == defaultProjectId);
            _project.SelectedIndex = idx >= 0 ? idx : 0;
        }

        var initial = initialDescription ?? "";
        _description.Text = initial;
        // Treating the caller's text as an auto-fill lets a later clipboard copy replace it while
        // it is left unedited.
        _lastAutoFill = initial;
        ApplyBillableFromDescription();

        // Once the user explicitly toggles Billable themselves, stop auto-overriding it.
        _billable.IsCheckedChanged += (_, _) => { if (_billable.IsFocused) _billableTouched = true; };
        _description.TextChanged += (_, _) => ApplyBillableFromDescription();

        var start = new Button { Content = "Start", Width = 90, IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 90, IsCancel = true };
        start.Click += (_, _) => TryStart();
        cancel.Click += (_, _) => CloseWith(false);

        var panel = new StackPanel { Margin = new Avalonia.Thickness(14), Spacing = 6 };
        if (_ado is not null) panel.Children.Add(BuildAdoSection());
        panel.Children.Add(new TextBlock { Text = "Description (paste a work item like '6360 …'):" });
        panel.Children.Add(_description);
        panel.Children.Add(new TextBlock { Text = "Project:", Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        panel.Children.Add(_project);
        panel.Children.Add(_billable);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 10, 0, 0),
            Children = { start, cancel }
        });
        Content = panel;

        // The async lambda is fire-and-forget; SafeClipboardTextAsync swallows its own clipboard
        // errors.
        _clipboardWatch.Tick += async (_, _) => await PollClipboardAsync();
        Opened += async (_, _) =>
        {
            _description.Focus();
            _description.SelectAll();
            // Seed from current clipboard so an already-copied item is there immediately.
            var seed = await SafeClipboardTextAsync();
            // Recording the clipboard seen at open keeps the first poll from treating
            // already-copied text as new, even when it was not used here.
            _lastClipboard = seed;
            // Pre-fill only when the caller passed nothing and the box is still empty.
            if (string.IsNullOrEmpty(initialDescription) && Description.Length == 0)
            {
                var len = _lastClipboard.Length;
                // Same pre-fill guard as the watcher: only short work-item references.
                if (len > 0 && len < 300 && Services.DescriptionRules.IsWorkItem(_lastClipboard))
                {
                    // Show it as a pre-filled suggestion, never as if it were typed.
                    _lastAutoFill = _lastClipboard;
                    _description.Text = _lastClipboard;
                    ApplyBillableFromDescription();
                }
            }
            _clipboardWatch.Start();
            // The clipboard watch is started before the sign-in check, so polling does not wait on
            // Azure DevOps.
            if (_ado is not null) await InitAdoAsync();
        };
        Closed += (_, _) => _clipboardWatch.Stop();
    }

    /// <summary>
    /// Wires the work-item picker and filter boxes and returns their panel; called only when _ado
    /// is non-null, which the null-forgiving uses rely on.
    /// </summary>
    private Control BuildAdoSection()
    {
        _adoRefresh.Click += async (_, _) => await LoadAdoItemsAsync();
        _adoSignIn.Click += async (_, _) => await SignInAdoAsync();
        _adoItems.SelectionChanged += (_, _) =>
        {
            if (_adoItems.SelectedItem is AdoWorkItem wi)
            {
                // A picked work item is recorded as the auto-fill, so a later clipboard copy may
                // still replace it until the user edits it.
                _lastAutoFill = wi.Description;
                _description.Text = wi.Description;
                _description.CaretIndex = wi.Description.Length;
                ApplyBillableFromDescription();
            }
        };

        var cfg = _ado!.Config;
        // An empty Types list checks both boxes, so unchecking both (saved as an empty list by
        // OnFilterChangedAsync) shows both checked next time.
        _filterUserStory.IsChecked = cfg.Types.Count == 0 || cfg.Types.Contains("User Story");
        _filterBug.IsChecked = cfg.Types.Count == 0 || cfg.Types.Contains("Bug");
        _filterSprint.IsChecked = cfg.CurrentSprintOnly;
        // Handlers attach after the initial IsChecked values are set, so building the section
        // neither saves settings nor reloads.
        _filterUserStory.IsCheckedChanged += async (_, _) => await OnFilterChangedAsync();
        _filterBug.IsCheckedChanged += async (_, _) => await OnFilterChangedAsync();
        _filterSprint.IsCheckedChanged += async (_, _) => await OnFilterChangedAsync();

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Azure DevOps work item:", FontWeight = FontWeight.Bold });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { new TextBlock { Text = "Show:", VerticalAlignment = VerticalAlignment.Center }, _filterUserStory, _filterBug, _filterSprint }
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { _adoItems, _adoRefresh }
        });
        panel.Children.Add(_adoSignIn);
        panel.Children.Add(_adoStatus);
        return panel;
    }

    private async Task InitAdoAsync()
    {
        _adoStatus.Text = "Checking Azure DevOps sign-in…";
        // A silent request first; a null token leaves the sign-in button showing instead of
        // opening a prompt.
        var token = await _ado!.Auth.GetAccessTokenAsync(interactive: false);
        if (token is not null) { SetAdoSignedIn(true); await LoadAdoItemsAsync(); }
        else { SetAdoSignedIn(false); _adoStatus.Text = "Sign in to load your assigned work items."; }
    }

    private async Task SignInAdoAsync()
    {
        _adoStatus.Text = "Opening sign-in…";
        try
        {
            var token = await _ado!.Auth.GetAccessTokenAsync(interactive: true);
            if (token is null) { _adoStatus.Text = "Sign-in was cancelled."; return; }
            SetAdoSignedIn(true);
            await LoadAdoItemsAsync();
        }
        catch (Exception ex)
        {
            _adoStatus.Text = "Sign-in failed.";
            // Only the interactive path catches errors; a failure in the silent check in
            // InitAdoAsync is not caught there.
            await MessageBoxWindow.Show(this, "Azure DevOps sign-in failed", AuthErrors.Describe(ex), MessageButtons.Ok);
        }
    }

    private async Task OnFilterChangedAsync()
    {
        // Reflect the checkboxes into the settings (just the two relevant fields) and persist.
        var cfg = _ado!.Config;
        var types = new List<string>();
        if (_filterUserStory.IsChecked == true) types.Add("User Story");
        if (_filterBug.IsChecked == true) types.Add("Bug");
        cfg.Types = types;
        cfg.CurrentSprintOnly = _filterSprint.IsChecked == true;
        // Settings are saved on every checkbox change, before the list reloads.
        cfg.Save();
        // The combo box is visible only after a successful sign-in, so the list reloads only when
        // items can be fetched.
        if (_adoItems.IsVisible) await LoadAdoItemsAsync();
    }

    private async Task LoadAdoItemsAsync()
    {
        _adoStatus.Text = "Loading work items…";
        try
        {
            var cfg = _ado!.Config;
            var filter = new WorkItemFilter
            {
                Types = cfg.Types,
                CurrentSprintOnly = cfg.CurrentSprintOnly,
                ExcludeStates = cfg.ExcludeStates
            };
            // A blank project setting passes null rather than an empty string.
            var project = string.IsNullOrWhiteSpace(cfg.Project) ? null : cfg.Project;
            var items = await _ado.Client.GetAssignedWorkItemsAsync(cfg.OrgUrl, project, filter);
            _ado.RememberTypes(items);
            _adoItems.ItemsSource = items;
            _adoStatus.Text = items.Count == 0
                ? "No matching work items assigned to you."
                : $"{items.Count} work item(s) — pick one to fill the description.";
        }
        catch (Exception ex)
        {
            // Load failures show only in the status line; the previous item list stays in place.
            _adoStatus.Text = "Could not load work items: " + ex.Message;
        }
    }

    /// <summary>
    /// Toggles between the picker with its refresh button and the sign-in button; exactly one side
    /// is visible.
    /// </summary>
    private void SetAdoSignedIn(bool signedIn)
    {
        _adoItems.IsVisible = signedIn;
        _adoRefresh.IsVisible = signedIn;
        _adoSignIn.IsVisible = !signedIn;
    }

    private void TryStart()
    {
        // An empty description keeps the dialog open and returns focus to the text box.
        if (Description.Length == 0) { _description.Focus(); return; }
        CloseWith(true);
    }

    private async Task PollClipboardAsync()
    {
        var clip = await SafeClipboardTextAsync();
        // Empty clipboard text or an unchanged clipboard is ignored.
        if (clip.Length == 0 || clip == _lastClipboard) return;
        // Recorded before the work-item check, so a rejected copy is not re-examined on later
        // ticks.
        _lastClipboard = clip;

        // Pre-fill only for short text that looks like a work-item reference.
        if (!Services.DescriptionRules.IsWorkItem(clip) || clip.Length >= 300) return;

        // Only replace when the user hasn't typed their own text since the last auto-fill.
        var current = (_description.Text ?? "").Trim();
        // Example: after auto-filling "6360 Bridge to Migration", copying "6400 Fix" replaces it;
        // if the user had typed "Standup", nothing changes. Both sides are trimmed before
        // comparing.
        if (current.Length == 0 || current == _lastAutoFill.Trim())
        {
            _lastAutoFill = clip;
            _description.Text = clip;
            // Placing the caret at the end lets the user keep typing after the filled reference.
            _description.CaretIndex = clip.Length;
            ApplyBillableFromDescription();
        }
    }

    private void ApplyBillableFromDescription()
    {
        if (_billableTouched) return;
        var want = Services.DescriptionRules.IsBillable(_description.Text);
        // Writes only when the value differs, so the check box is not re-set to the value it
        // already has.
        if ((_billable.IsChecked == true) != want) _billable.IsChecked = want;
    }

    private async Task<string> SafeClipboardTextAsync()
    {
        try
        {
            // GetTopLevel can return null, for example when the control is not yet in a window, so
            // the empty string is returned then.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return "";
            var data = await clipboard.TryGetDataAsync();
            if (data is null) return "";
            return (await data.TryGetTextAsync() ?? "").Trim();
        }
        catch
        {
            // Any clipboard failure yields an empty string, which callers treat as "no new text".
            return "";
        }
    }
}
