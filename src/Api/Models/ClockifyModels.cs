/*
 * Data shapes for Clockify's JSON. Each property is bound through JsonProperty to Clockify's field
 * name, and JSON fields with no matching property are ignored on reading.
 */
using Newtonsoft.Json;

namespace ClockifyTimer.Api.Models;

public sealed class ClockifyUser
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("email")] public string Email { get; set; } = "";
}

public sealed class Workspace
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
}

public sealed class Project
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";

    // ComboBoxes show the project as is.
    public override string ToString() => Name;
}

public sealed class TimeEntry
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("projectId")] public string? ProjectId { get; set; }
    [JsonProperty("billable")] public bool Billable { get; set; }
    /// <summary>
    /// Start and end arrive nested inside a timeInterval object, and the computed properties below
    /// read through it.
    /// </summary>
    [JsonProperty("timeInterval")] public Interval? TimeInterval { get; set; }

    [JsonIgnore] public DateTime? Start => TimeInterval?.Start;
    [JsonIgnore] public DateTime? End => TimeInterval?.End;
    /// <summary>
    /// An entry counts as running only with a start and no end; an entry with no interval at all is
    /// not running.
    /// </summary>
    [JsonIgnore] public bool IsRunning => Start is not null && End is null;

    public sealed class Interval
    {
        /// <summary>
        /// Nullable, so a missing end, as on a running timer, reads as null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("start")] public DateTime? Start { get; set; }
        [JsonProperty("end")] public DateTime? End { get; set; }
    }
}
