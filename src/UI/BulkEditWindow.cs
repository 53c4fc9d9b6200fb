/*
 * Shows a date range of Clockify time entries as an editable grid and writes the edits back to
 * Clockify on Save. LoadAsync fetches entries, caches the finished ones in the local database and
 * rebuilds the rows. Any edit to a row marks it Dirty. Deleting a row that already exists on the
 * server parks it in _deleted until Save. SaveAsync sends deletions first, then creates or updates
 * each dirty row, reports every failure in one message, and reloads only when nothing failed. A
 * reload clears both the rows and the pending deletions, so unsaved work is lost at that point.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Data;
using ClockifyTimer.Services;

namespace ClockifyTimer.UI;

/// <summary>
/// Weekly table of completed time entries. Edit cells, delete rows, add manual rows —
/// changes go straight to Clockify on Save.
/// </summary>
public sealed class BulkEditWindow : Window
{
    private readonly ClockifyClient _client;
    private readonly AppDatabase _db;
    private readonly AppSettings _settings;
    private readonly IReadOnlyList<Project> _projects;
    /// <summary>
    /// Project names offered by the editing ComboBox. Save maps a name back to an id.
    /// </summary>
    private readonly List<string> _projectNames;

    private readonly DatePicker _from = new();
    private readonly DatePicker _to = new();
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        SelectionMode = DataGridSelectionMode.Extended,
        CanUserResizeColumns = true,
        Margin = new Avalonia.Thickness(8),
    };

    /// <summary>
    /// The grid's ItemsSource, so an insert or removal here shows up in the table straight away.
    /// </summary>
    private readonly ObservableCollection<EntryRow> _rows = new();
    /// <summary>
    /// Rows that exist on the server and were removed from the grid but not yet deleted there. Rows
    /// without an Id never go in here.
    /// </summary>
    private readonly List<EntryRow> _deleted = new();

    public BulkEditWindow(ClockifyClient client, AppDatabase db,
        AppSettings settings, IReadOnlyList<Project> projects)
    {
        _client = client;
        _db = db;
        _settings = settings;
        _projects = projects;
        // The leading empty string lets the ComboBox pick "no project", which ProjectId turns into
        // null.
        _projectNames = new List<string> { "" };
        _projectNames.AddRange(projects.Select(p => p.Name));

        Icon = Icons.App;
        Title = "Bulk Edit Timers";
        Width = 1180;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var monday = DateOnly.FromDateTime(DateTime.Now);
        // Moves back to Monday: DayOfWeek puts Sunday at 0, so Wednesday (3) gives (3+6)%7 = 2
        // days back, and Sunday gives 6 days back.
        monday = monday.AddDays(-(((int)monday.DayOfWeek + 6) % 7));
        _from.SelectedDate = monday.ToDateTime(TimeOnly.MinValue);
        _to.SelectedDate = DateTimeOffset.Now;

        BuildGrid();

        var load = new Button { Content = "Load", Width = 80 };
        load.Click += async (_, _) => await LoadAsync();
        var add = new Button { Content = "Add manual…", Width = 110 };
        add.Click += (_, _) => AddManual();
        var del = new Button { Content = "Delete selected", Width = 130 };
        del.Click += (_, _) => DeleteSelected();
        var save = new Button { Content = "Save changes", Width = 120 };
        save.Click += async (_, _) => await SaveAsync();

        var bar = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(8),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        bar.Children.Add(new TextBlock { Text = "From", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        bar.Children.Add(_from);
        bar.Children.Add(new TextBlock { Text = "To", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        bar.Children.Add(_to);
        bar.Children.Add(load);
        bar.Children.Add(add);
        bar.Children.Add(del);
        bar.Children.Add(save);

        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(_grid);
        Content = dock;

        _grid.ItemsSource = _rows;
        // Loads the default range as soon as the window shows, so the grid is filled without
        // pressing Load.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Columns bind by property name to EntryRow. Day, Start and End are edited as free text and
    /// only checked by TryParse at save time.
    /// </summary>
    private void BuildGrid()
    {
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Day",
            Width = new DataGridLength(110),
            Binding = new Avalonia.Data.Binding("Day") { Mode = Avalonia.Data.BindingMode.TwoWay },
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Start",
            Width = new DataGridLength(70),
            Binding = new Avalonia.Data.Binding("StartText") { Mode = Avalonia.Data.BindingMode.TwoWay },
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "End",
            Width = new DataGridLength(70),
            Binding = new Avalonia.Data.Binding("EndText") { Mode = Avalonia.Data.BindingMode.TwoWay },
        });
        // Read-only, because it is worked out from Day, Start and End. SetTimed raises a change
        // for it so it refreshes as those cells are edited.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Duration",
            Width = new DataGridLength(80),
            IsReadOnly = true,
            Binding = new Avalonia.Data.Binding("DurationText"),
        });

        // Shows the name as plain text and swaps in a ComboBox while editing. Both bind
        // ProjectName, so the row keeps a name rather than an id.
        var projectColumn = new DataGridTemplateColumn
        {
            Header = "Project",
            Width = new DataGridLength(140),
            CellTemplate = new FuncDataTemplate<EntryRow>((r, _) => new TextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0),
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("ProjectName"),
            }, true),
            CellEditingTemplate = new FuncDataTemplate<EntryRow>((_, _) => new ComboBox
            {
                ItemsSource = _projectNames,
                [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding("ProjectName") { Mode = Avalonia.Data.BindingMode.TwoWay },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            }, true),
        };
        _grid.Columns.Add(projectColumn);

        var billable = new DataGridCheckBoxColumn
        {
            Header = "Billable",
            Width = new DataGridLength(70),
            Binding = new Avalonia.Data.Binding("Billable") { Mode = Avalonia.Data.BindingMode.TwoWay },
        };
        _grid.Columns.Add(billable);

        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Description",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new Avalonia.Data.Binding("Description") { Mode = Avalonia.Data.BindingMode.TwoWay },
        });
    }

    private async Task LoadAsync()
    {
        // An empty picker falls back to today, and a reversed range is swapped rather than
        // rejected.
        var from = DateOnly.FromDateTime((_from.SelectedDate ?? DateTimeOffset.Now).DateTime);
        var to = DateOnly.FromDateTime((_to.SelectedDate ?? DateTimeOffset.Now).DateTime);
        if (to < from) (from, to) = (to, from);

        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
        try
        {
            // The upper bound is midnight after the To day, so entries on that day are included.
            var list = await _client.GetTimeEntriesAsync(_settings.WorkspaceId, _settings.UserId,
                from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue));

            // Running entries are left out of the cache but still appear in the grid below.
            _db.UpsertEntries(list.Where(e => !e.IsRunning).Select(
                e => CachedEntry.From(e, ProjectName(e.ProjectId))));

            // Runs only after the fetch succeeds, so on a failure the old rows stay in place. Any
            // pending deletions are discarded here.
            _rows.Clear();
            _deleted.Clear();
            // Entries without a start are skipped, and the newest are listed first.
            foreach (var e in list.Where(e => e.Start is not null).OrderByDescending(e => e.Start))
                _rows.Add(EntryRow.From(e, ProjectName(e.ProjectId)));
        }
        catch (Exception ex)
        {
            await MessageBoxWindow.Show(this, "Bulk Edit", "Load failed: " + ex.Message, MessageButtons.Ok);
        }
        finally
        {
            Cursor = Avalonia.Input.Cursor.Default;
        }
    }

    private void AddManual()
    {
        var now = DateTime.Now;
        // Goes at the top with a null Id and Dirty set, so Save creates it. It covers the last 15
        // minutes, e.g. at 09:10 it runs from 08:55 to 09:10.
        _rows.Insert(0, new EntryRow
        {
            Id = null,
            Day = DateOnly.FromDateTime(now).ToString("yyyy-MM-dd"),
            StartText = now.AddMinutes(-15).ToString("HH:mm"),
            EndText = now.ToString("HH:mm"),
            Description = "",
            ProjectName = _settings.DefaultProjectName,
            Billable = false,
            Dirty = true,
        });
    }

    private void DeleteSelected()
    {
        // The selection is copied with ToList first, because removing rows from _rows changes
        // SelectedItems during the loop.
        foreach (var r in _grid.SelectedItems.Cast<EntryRow>().ToList())
        {
            if (r.Id is not null) _deleted.Add(r);
            _rows.Remove(r);
        }
    }

    private async Task SaveAsync()
    {
        var errors = new List<string>();
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
        try
        {
            // Deletions go before creates and updates. A failed delete puts the row back at the
            // end of the grid, but it is no longer pending, so it must be selected and deleted
            // again.
            foreach (var row in _deleted.Where(r => r.Id is not null))
            {
                try
                {
                    await _client.DeleteEntryAsync(_settings.WorkspaceId, row.Id!);
                    _db.DeleteEntry(row.Id!);
                }
                catch (Exception ex)
                {
                    errors.Add($"Delete {row.Description}: {ex.Message}");
                    _rows.Add(row); // still on the server, and no reload follows a failure
                }
            }
            _deleted.Clear();

            // Rows that fail to parse are reported and stay Dirty, so they are retried on the next
            // Save.
            foreach (var row in _rows.Where(r => r.Dirty))
            {
                if (!row.TryParse(out var startUtc, out var endUtc, out var why))
                {
                    errors.Add($"{row.Description}: {why}");
                    continue;
                }

                // Gives null for a blank name or one not in _projects, which saves the entry with
                // no project.
                var projectId = ProjectId(row.ProjectName);
                try
                {
                    TimeEntry saved;
                    // A new row with a blank End has a null endUtc, so .Value throws, and the
                    // catch below records it as an error.
                    if (row.Id is null)
                        saved = await _client.CreateManualEntryAsync(_settings.WorkspaceId,
                            row.Description, projectId, startUtc, endUtc!.Value, row.Billable);
                    else
                        saved = await _client.UpdateEntryAsync(_settings.WorkspaceId, row.Id,
                            row.Description, projectId, startUtc, endUtc, row.Billable);

                    // Storing the server's Id means a later Save updates this entry instead of
                    // creating it a second time.
                    row.Id = saved.Id;
                    row.Dirty = false;
                    _db.UpsertEntry(CachedEntry.From(saved, row.ProjectName));
                }
                catch (Exception ex)
                {
                    errors.Add($"{row.Description}: {ex.Message}");
                }
            }
        }
        finally
        {
            Cursor = Avalonia.Input.Cursor.Default;
        }

        // All errors are gathered into one message, shown once after every row has been tried.
        await MessageBoxWindow.Show(this, "Bulk Edit",
            errors.Count == 0 ? "All changes saved." : "Some changes failed:\n\n" + string.Join("\n", errors),
            MessageButtons.Ok);

        // After a failure, reloading would drop the rows still to be fixed.
        if (errors.Count == 0) await LoadAsync();
    }

    /// <summary>
    /// Gives null when the id is null or matches no project, and the row then shows a blank
    /// project.
    /// </summary>
    private string? ProjectName(string? projectId)
        => _projects.FirstOrDefault(p => p.Id == projectId)?.Name;

    private string? ProjectId(string? projectName)
    {
        if (string.IsNullOrEmpty(projectName)) return null;
        // When two projects share a name, the first one wins.
        return _projects.FirstOrDefault(p => p.Name == projectName)?.Id;
    }

    /// <summary>One editable row. Dirty flags it for save.</summary>
    public sealed class EntryRow : INotifyPropertyChanged
    {
        public string? Id { get; set; }          // null for new manual rows
        public bool Dirty { get; set; }

        private string _day = "";
        private string _start = "";
        private string _end = "";
        private string _description = "";
        private string? _projectName;
        private bool _billable;
        /// <summary>
        /// Set only in From. For example, an entry from 22:00 to 01:30 the next day gets 1. Manual
        /// rows keep 0, and editing Day leaves it unchanged.
        /// </summary>
        private int _endDays;   // days from the start's day to the end's, for entries that run past midnight

        public string Day { get => _day; set => SetTimed(ref _day, value); }
        public string StartText { get => _start; set => SetTimed(ref _start, value); }
        public string EndText { get => _end; set => SetTimed(ref _end, value); }
        public string Description { get => _description; set => Set(ref _description, value); }
        public string? ProjectName { get => _projectName; set => Set(ref _projectName, value); }
        public bool Billable { get => _billable; set => Set(ref _billable, value); }

        public string DurationText
        {
            get
            {
                // Also shows "running" when any of the time cells fails to parse, not only when
                // End is blank.
                if (!TryParse(out var s, out var e, out _) || e is null) return "running";
                return ReportBuilder.FormatDuration(e.Value - s);
            }
        }

        /// <summary>
        /// Every setter marks the row Dirty. The empty property name tells bindings that all
        /// properties may have changed.
        /// </summary>
        private void Set<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            Dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private void SetTimed(ref string field, string value)
        {
            if (field == value) return;
            field = value;
            Dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Fills the backing fields directly so the setters never run, which leaves a freshly
        /// loaded row clean.
        /// </summary>
        public static EntryRow From(TimeEntry e, string? projectName)
        {
            var start = (e.Start ?? DateTime.UtcNow).ToLocalTime();
            return new EntryRow
            {
                Id = e.Id,
                _day = DateOnly.FromDateTime(start).ToString("yyyy-MM-dd"),
                _start = start.ToString("HH:mm"),
                _end = e.End?.ToLocalTime().ToString("HH:mm") ?? "",
                _endDays = ((e.End?.ToLocalTime() ?? start).Date - start.Date).Days,
                _description = e.Description,
                _projectName = projectName,
                _billable = e.Billable,
                Dirty = false,
            };
        }

        /// <summary>
        /// Builds local date-times from the text cells and converts them to UTC, treating the
        /// values as local time. Day and Start are required. A blank End is allowed and returns a
        /// null end.
        /// </summary>
        public bool TryParse(out DateTime startUtc, out DateTime? endUtc, out string error)
        {
            startUtc = default;
            endUtc = null;
            error = "";

            if (!DateOnly.TryParse(_day, out var d)) { error = "bad date"; return false; }
            if (!TimeOnly.TryParse(_start, out var s)) { error = "bad start time"; return false; }

            var startLocal = d.ToDateTime(s);
            startUtc = startLocal.ToUniversalTime();

            if (!string.IsNullOrWhiteSpace(_end))
            {
                if (!TimeOnly.TryParse(_end, out var e)) { error = "bad end time"; return false; }
                // The end date is Day plus _endDays. For example, a start of 23:00 and an end of
                // 01:00 with _endDays 1 gives an end at 01:00 the next day, two hours later.
                var endLocal = d.AddDays(_endDays).ToDateTime(e);
                // An end equal to the start is rejected as well as an earlier one.
                if (endLocal <= startLocal) { error = "end must be after start"; return false; }
                endUtc = endLocal.ToUniversalTime();
            }

            return true;
        }
    }
}
