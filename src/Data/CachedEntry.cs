/*
 * The cache row for a Clockify time entry. From copies a TimeEntry and adds the project name,
 * which TimeEntry does not carry.
 */
using ClockifyTimer.Api.Models;

namespace ClockifyTimer.Data;

/// <summary>A Clockify time entry as kept in the local cache (times in UTC).</summary>
public sealed class CachedEntry
{
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public bool Billable { get; set; }
    /// <summary>
    /// Start is never null here, so a missing end alone marks a running entry.
    /// </summary>
    public bool IsRunning => End is null;

    public static CachedEntry From(TimeEntry e, string? projectName) => new()
    {
        Id = e.Id,
        Description = e.Description,
        ProjectId = e.ProjectId,
        ProjectName = projectName,
        Start = e.Start ?? DateTime.UtcNow,
        End = e.End,
        Billable = e.Billable,
    };
}
