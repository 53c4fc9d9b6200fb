namespace ClockifyTimer.Api.Models;

public sealed class AdoWorkItem
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";

    /// <summary>What the description box gets.</summary>
    public string Description => $"{Id} {Title}";

    public override string ToString() => $"{Description} ({Type})";
}

public sealed class WorkItemFilter
{
    /// <summary>Work item types to list; empty = any type.</summary>
    public List<string> Types { get; set; } = new();
    public bool CurrentSprintOnly { get; set; }
    public List<string> ExcludeStates { get; set; } = new();
}
