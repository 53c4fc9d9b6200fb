// Stand-in data: the seeded users, workspaces and work items (seed.json), and the entries made at run time.
using System.Text.Json;

namespace ClockifyTimer.Stubs;

/// <summary>
/// Seed.Load reads the embedded seed.json with the web JSON options, and each Entry gets a fresh
/// 24-character hex id cut from a GUID.
/// </summary>
public sealed record SeedUser(string ApiKey, string Id, string Name, string Email, string AdoToken, string ObjectId);
public sealed record SeedProject(string Id, string Name);
public sealed record SeedWorkspace(string Id, string Name, List<SeedProject> Projects);
public sealed record AdoProject(string Name, string CurrentIteration);
public sealed record WorkItem(int Id, string Title, string Type, string State, string AssignedTo, string Iteration);

public sealed record Seed(List<SeedUser> Users, List<SeedWorkspace> Workspaces, List<AdoProject> AdoProjects, List<WorkItem> WorkItems)
{
    public static Seed Load()
    {
        using var stream = typeof(Seed).Assembly.GetManifestResourceStream("seed.json")!;
        return JsonSerializer.Deserialize<Seed>(stream, JsonSerializerOptions.Web)!;
    }
}

public sealed class Entry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..24];
    public string WorkspaceId { get; init; } = "";
    public string UserId { get; init; } = "";
    public string Description { get; set; } = "";
    public string? ProjectId { get; set; }
    public bool Billable { get; set; }
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
}
