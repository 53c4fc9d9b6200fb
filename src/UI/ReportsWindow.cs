/*
 * Shows tracked time as one card per report for a chosen date range, built from entries in the
 * local database. Opening the window or pressing Refresh runs ReloadAsync. It first awaits the
 * supplied refresh callback for the range, then reads work item types and entries from the
 * database, builds the reports and replaces every card. Each card's copy button recomputes the
 * markdown and HTML at click time from the current type map and settings.
 */
using ClockifyTimer.Data;
using ClockifyTimer.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ClockifyTimer.UI;

/// <summary>
/// Per-day tracked-time report built from cached Clockify entries: one card per day with the
/// Teams-ready formatted text, copyable.
/// </summary>
public sealed class ReportsWindow : Window
{
    private readonly AppDatabase _db;
    private readonly AppSettings _settings;
    /// <summary>
    /// Awaited before the database is read, so a successful refresh is reflected in the same
    /// reload.
    /// </summary>
    private readonly Func<DateOnly, DateOnly, Task> _refresh;
    /// <summary>
    /// Replaced on each reload and handed to every ToMarkdown and ToHtml call.
    /// </summary>
    private Dictionary<int, string> _types = new();

    private readonly DatePicker _from = new();
    private readonly DatePicker _to = new();
    private readonly StackPanel _days = new() { Spacing = 8, Margin = new Thickness(8) };

    public ReportsWindow(AppDatabase db, AppSettings settings, Func<DateOnly, DateOnly, Task> refresh)
    {
        _db = db;
        _settings = settings;
        _refresh = refresh;

        Icon = Icons.App;
        Title = "Reports";
        Width = 660;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var today = DateOnly.FromDateTime(DateTime.Now);
        _to.SelectedDate = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue));
        // The default range ends today and spans ReportDefaultDays days inclusive; a value of 7
        // sets From to six days ago, and a value of 1 makes From equal To.
        _from.SelectedDate = new DateTimeOffset(today.AddDays(-(settings.ReportDefaultDays - 1)).ToDateTime(TimeOnly.MinValue));

        var refreshBtn = new Button { Content = "Refresh", Width = 90 };
        refreshBtn.Click += async (_, _) => await ReloadAsync();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_from);
        bar.Children.Add(new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_to);
        bar.Children.Add(refreshBtn);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = _days });
        Content = root;

        Opened += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // An empty picker falls back to the current moment. Only the calendar day of the offset
        // value's clock time is kept.
        var from = DateOnly.FromDateTime((_from.SelectedDate ?? DateTimeOffset.Now).DateTime);
        var to = DateOnly.FromDateTime((_to.SelectedDate ?? DateTimeOffset.Now).DateTime);
        // A reversed range is swapped rather than rejected, so From on day 10 and To on day 3 load
        // days 3 through 10.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            // A refresh failure is only reported, so the cached entries still load and render
            // below.
            try
            {
                await _refresh(from, to);
            }
            catch (Exception ex)
            {
                ShowMessage("Could not refresh from Clockify (showing cached data):\n" + ex.Message);
            }

            // Types are reloaded after the refresh so that both the card text and later copy
            // clicks use the latest map.
            _types = _db.LoadWorkItemTypes();
            var entries = _db.GetEntries(from, to);
            var reports = ReportBuilder.BuildRange(from, to, entries);
            Render(reports);
        }
        finally
        {
            // Runs even if loading or rendering throws, so the wait cursor never sticks.
            Cursor = Cursor.Default;
        }
    }

    private void Render(List<DailyReport> reports)
    {
        // Cards from the previous range are dropped before the new ones are added.
        _days.Children.Clear();
        foreach (var report in reports)
        {
            _days.Children.Add(BuildDayPanel(report));
        }
    }

    private Control BuildDayPanel(DailyReport report)
    {
        // A report with no lines shows a placeholder instead of formatted text, and its copy
        // button is disabled to match.
        var text = new TextBox
        {
            Text = report.Lines.Count == 0
                ? "(no tracked time)"
                : ReportBuilder.ToMarkdown(report, _settings, _types),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            BorderThickness = new Thickness(0),
        };

        var copy = new Button
        {
            Content = "Copy for Teams",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            IsEnabled = report.Lines.Count > 0,
        };
        copy.Click += async (_, _) =>
        {
            // Formatting is redone at click time, and an empty result leaves the clipboard and the
            // label unchanged.
            var md = ReportBuilder.ToMarkdown(report, _settings, _types);
            if (string.IsNullOrEmpty(md))
            {
                return;
            }

            var html = ReportBuilder.ToHtml(report, _settings, _types);
            // Both the HTML and the markdown forms are passed to the clipboard helper.
            await TeamsClipboard.CopyAsync(this, html, md);
            copy.Content = "Copied ✓";
            // Each click makes its own timer, which stops after its first tick and restores the
            // label 1.5 seconds later.
            var reset = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            reset.Tick += (_, _) => { copy.Content = "Copy for Teams"; reset.Stop(); };
            reset.Start();
        };

        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#40000000"), 1),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Margin = new Thickness(8, 0),
        };

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{report.Day:ddd, dd MMM yyyy}  —  {ReportBuilder.FormatDuration(report.Total)}",
            FontWeight = FontWeight.Bold,
        });
        panel.Children.Add(text);
        panel.Children.Add(copy);

        card.Child = panel;
        return card;
    }

    private void ShowMessage(string text) => MessageBoxWindow.Show(this, "Reports", text, MessageButtons.Ok);
}
