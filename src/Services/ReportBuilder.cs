/*
 * Turns cached time entries into one summary per local day and renders each one as Markdown or
 * HTML. BuildRange groups completed entries by day, then by description and project. ToMarkdown
 * and ToHtml share LineText, which puts the work-item type before work-item descriptions and adds
 * the project name when it is not the default; only the HTML output is encoded.
 */
using System.Net;
using System.Text;
using ClockifyTimer.Data;

namespace ClockifyTimer.Services;

public sealed record ReportLine(string Description, string? ProjectId, string? ProjectName, TimeSpan Duration);

public sealed record DailyReport(DateOnly Day, List<ReportLine> Lines, TimeSpan Total);

/// <summary>Per-day summaries of the cached entries, and their Teams text.</summary>
public static class ReportBuilder
{
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours are whole hours, truncated, and minutes are zero-padded only when hours come
        // first. So 1h 5m 30s gives "1h 05m", 45 minutes gives "45m", and a negative span gives
        // "0m".
        var hours = (int)span.TotalHours;
        return hours > 0 ? $"{hours}h {span.Minutes:00}m" : $"{span.Minutes}m";
    }

    /// <summary>One report per day from..to, empty days included; lines sum completed entries per description and project.</summary>
    public static List<DailyReport> BuildRange(DateOnly from, DateOnly to, IEnumerable<CachedEntry> entries)
    {
        // Running entries, which have no End, are left out. Each entry belongs to the local day
        // its start falls on, so an entry that crosses midnight counts entirely on its start day.
        var byDay = entries.Where(e => e.End is not null)
            .ToLookup(e => DateOnly.FromDateTime(e.Start.ToLocalTime()));
        var reports = new List<DailyReport>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            // Sorting by start first puts the groups in order of their earliest entry, and
            // First().ProjectName takes the name from that earliest entry.
            var lines = byDay[day].OrderBy(e => e.Start)
                .GroupBy(e => (e.Description, e.ProjectId))
                .Select(g => new ReportLine(g.Key.Description, g.Key.ProjectId, g.First().ProjectName,
                    g.Aggregate(TimeSpan.Zero, (sum, e) => sum + (e.End!.Value - e.Start))))
                .ToList();
            reports.Add(new DailyReport(day, lines, lines.Aggregate(TimeSpan.Zero, (sum, l) => sum + l.Duration)));
        }
        return reports;
    }

    public static string ToMarkdown(DailyReport report, AppSettings settings, IReadOnlyDictionary<int, string> types)
    {
        if (report.Lines.Count == 0) return "";
        var sb = new StringBuilder($"**{report.Day:dddd, dd MMM yyyy}** — {FormatDuration(report.Total)}\n");
        foreach (var line in report.Lines)
        {
            sb.Append($"\n- {LineText(line, settings, types)} — {FormatDuration(line.Duration)}");
        }
        return sb.ToString();
    }

    public static string ToHtml(DailyReport report, AppSettings settings, IReadOnlyDictionary<int, string> types)
    {
        if (report.Lines.Count == 0) return "";
        var sb = new StringBuilder($"<p><b>{report.Day:dddd, dd MMM yyyy}</b> — {FormatDuration(report.Total)}</p><ul>");
        foreach (var line in report.Lines)
        {
            sb.Append($"<li>{WebUtility.HtmlEncode(LineText(line, settings, types))} — {FormatDuration(line.Duration)}</li>");
        }
        return sb.Append("</ul>").ToString();
    }

    // "User Story 6360 Bridge to Migration (Other project)"
    private static string LineText(ReportLine line, AppSettings settings, IReadOnlyDictionary<int, string> types)
    {
        var text = line.Description;
        // The leading digits are taken even from text that is not a work item, but the type lookup
        // runs only when IsWorkItem also matches. For example, "6360 Bridge" with types[6360] =
        // "User Story" becomes "User Story 6360 Bridge".
        var number = new string(text.TakeWhile(char.IsDigit).ToArray());
        if (DescriptionRules.IsWorkItem(text) && int.TryParse(number, out var id) && types.TryGetValue(id, out var type))
        {
            text = $"{type} {text}";
        }
        if (!string.IsNullOrEmpty(line.ProjectId) && line.ProjectId != settings.DefaultProjectId &&
            !string.IsNullOrEmpty(line.ProjectName))
        {
            text += $" ({line.ProjectName})";
        }
        return text;
    }
}
