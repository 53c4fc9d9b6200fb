// Stand-in for Clockify (/api/v1/) and Azure DevOps (/{org}/_apis/wit/), on an in-memory store seeded
// from seed.json. Entries are really created, stopped, updated and deleted; queries are computed.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ClockifyTimer.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var seed = Seed.Load();
        var entries = new List<Entry>();
        var app = WebApplication.CreateBuilder(args).Build();
        var api = app.MapGroup("/api/v1");

        api.MapGet("/user", (HttpRequest r) => Authorized(seed, r, null, u => Results.Ok(new { id = u.Id, name = u.Name, email = u.Email })));
        api.MapGet("/workspaces", (HttpRequest r) => Authorized(seed, r, null, _ => Results.Ok(seed.Workspaces.Select(w => new { id = w.Id, name = w.Name }))));
        api.MapGet("/workspaces/{ws}/projects", (HttpRequest r, string ws) => Authorized(seed, r, null, _ =>
            Workspace(seed, ws) is { } w ? Results.Ok(w.Projects.Select(p => new { id = p.Id, name = p.Name })) : NotFound("Workspace not found")));

        // This stub returns every matching entry in one response, unlike Clockify, which pages
        // this list through its page and page-size query parameters.
        api.MapGet("/workspaces/{ws}/user/{uid}/time-entries", (HttpRequest r, string ws, string uid) => Authorized(seed, r, uid, _ =>
        {
            lock (entries)
            {
                var mine = entries.Where(e => e.WorkspaceId == ws && e.UserId == uid);
                if (r.Query["in-progress"] == "true") mine = mine.Where(e => e.End is null);
                if (Time(r.Query["start"]) is { } from) mine = mine.Where(e => e.Start >= from);
                if (Time(r.Query["end"]) is { } to) mine = mine.Where(e => e.Start <= to);
                return Results.Ok(mine.OrderByDescending(e => e.Start).Select(Json).ToList());
            }
        }));

        // Stops the user's running entry.
        api.MapPatch("/workspaces/{ws}/user/{uid}/time-entries", async (HttpRequest r, string ws, string uid) =>
        {
            var body = await Body(r);
            return Authorized(seed, r, uid, _ =>
            {
                if (Time((string?)body?["end"]) is not { } end) return BadRequest("end is required");
                lock (entries)
                {
                    var running = entries.FirstOrDefault(e => e.WorkspaceId == ws && e.UserId == uid && e.End is null);
                    if (running is null) return NotFound("No running time entry");
                    if (end < running.Start) return BadRequest("End must not be before start");
                    running.End = end;
                    return Results.Ok(Json(running));
                }
            });
        });

        api.MapPost("/workspaces/{ws}/time-entries", async (HttpRequest r, string ws) =>
        {
            var body = await Body(r);
            return Authorized(seed, r, null, user =>
            {
                var entry = new Entry { WorkspaceId = ws, UserId = user.Id };
                if (Apply(seed, ws, entry, body) is { } error) return error;
                lock (entries)
                {
                    // A user has one running entry at most: starting another stops it.
                    if (entry.End is null)
                    {
                        foreach (var running in entries.Where(e => e.UserId == user.Id && e.End is null)) running.End = entry.Start;
                    }
                    entries.Add(entry);
                }
                return Results.Created($"/api/v1/workspaces/{ws}/time-entries/{entry.Id}", Json(entry));
            });
        });

        api.MapPut("/workspaces/{ws}/time-entries/{id}", async (HttpRequest r, string ws, string id) =>
        {
            var body = await Body(r);
            return Authorized(seed, r, null, user =>
            {
                lock (entries)
                {
                    var entry = entries.FirstOrDefault(e => e.Id == id && e.WorkspaceId == ws && e.UserId == user.Id);
                    if (entry is null) return NotFound("Time entry not found");
                    var copy = new Entry { Id = entry.Id, WorkspaceId = ws, UserId = user.Id };
                    if (Apply(seed, ws, copy, body) is { } error) return error;
                    (entry.Description, entry.ProjectId, entry.Billable, entry.Start, entry.End) =
                        (copy.Description, copy.ProjectId, copy.Billable, copy.Start, copy.End);
                    return Results.Ok(Json(entry));
                }
            });
        });

        api.MapDelete("/workspaces/{ws}/time-entries/{id}", (HttpRequest r, string ws, string id) => Authorized(seed, r, null, user =>
        {
            lock (entries)
            {
                return entries.RemoveAll(e => e.Id == id && e.WorkspaceId == ws && e.UserId == user.Id) > 0
                    ? Results.NoContent() : NotFound("Time entry not found");
            }
        }));

        app.MapPost("/{org}/_apis/wit/wiql", async (HttpRequest r) => await Wiql(seed, r, null));
        app.MapPost("/{org}/{project}/_apis/wit/wiql", async (HttpRequest r, string project) => await Wiql(seed, r, project));
        app.MapGet("/{org}/_apis/wit/workitems", (HttpRequest r) =>
        {
            if (AdoUser(seed, r) is null) return Results.Unauthorized();
            var fields = ((string?)r.Query["fields"] ?? "System.Id,System.Title,System.WorkItemType,System.State").Split(',');
            var result = new JsonArray();
            foreach (var idText in ((string?)r.Query["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var item = seed.WorkItems.FirstOrDefault(w => w.Id.ToString() == idText);
                if (item is null) return NotFound($"TF401232: Work item {idText} does not exist.");
                var values = new JsonObject();
                foreach (var field in fields) values[field] = Field(item, field);
                result.Add(new JsonObject { ["id"] = item.Id, ["fields"] = values });
            }
            return Results.Ok(new JsonObject { ["count"] = result.Count, ["value"] = result });
        });
        return app;
    }

    private static IResult Authorized(Seed seed, HttpRequest r, string? userId, Func<SeedUser, IResult> action)
    {
        var user = seed.Users.FirstOrDefault(u => u.ApiKey == r.Headers["X-Api-Key"]);
        if (user is null) return Results.Json(new { message = "Full authentication is required to access this resource", code = 1000 }, statusCode: 401);
        if (userId is not null && userId != user.Id) return Results.Json(new { message = "Access denied", code = 1003 }, statusCode: 403);
        return action(user);
    }

    private static SeedWorkspace? Workspace(Seed seed, string id) => seed.Workspaces.FirstOrDefault(w => w.Id == id);

    // Fills an entry from a request body; an error result when the body is not valid.
    private static IResult? Apply(Seed seed, string ws, Entry entry, JsonNode? body)
    {
        // Only description, projectId, billable, start and end are read here; a taskId or tagIds
        // in the body are ignored in this stub, unlike Clockify, which stores them on the entry.
        if (Workspace(seed, ws) is not { } workspace) return NotFound("Workspace not found");
        if (Time((string?)body?["start"]) is not { } start) return BadRequest("start is required");
        var end = Time((string?)body?["end"]);
        if (end < start) return BadRequest("End must not be before start");
        var projectId = (string?)body?["projectId"];
        if (!string.IsNullOrEmpty(projectId) && workspace.Projects.All(p => p.Id != projectId)) return BadRequest("Project doesn't belong to Workspace");
        entry.Description = (string?)body?["description"] ?? "";
        entry.ProjectId = string.IsNullOrEmpty(projectId) ? null : projectId;
        entry.Billable = (bool?)body?["billable"] ?? false;
        entry.Start = start;
        entry.End = end;
        return null;
    }

    private static object Json(Entry e) => new
    {
        id = e.Id, description = e.Description, projectId = e.ProjectId, billable = e.Billable,
        userId = e.UserId, workspaceId = e.WorkspaceId,
        timeInterval = new { start = Stamp(e.Start), end = e.End is { } end ? Stamp(end) : null },
    };

    private static string Stamp(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static DateTime? Time(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    private static async Task<JsonNode?> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static IResult BadRequest(string message) => Results.Json(new { message, code = 501 }, statusCode: 400);
    private static IResult NotFound(string message) => Results.Json(new { message, code = 404 }, statusCode: 404);

    // --- Azure DevOps -------------------------------------------------

    private static SeedUser? AdoUser(Seed seed, HttpRequest r)
    {
        var auth = (string?)r.Headers.Authorization ?? "";
        // The bearer value is compared as plain text with each seeded token, unlike Azure DevOps,
        // which validates a Microsoft identity platform token.
        return auth.StartsWith("Bearer ") ? seed.Users.FirstOrDefault(u => u.AdoToken == auth[7..]) : null;
    }

    /// <summary>
    /// Only a small part of WIQL is handled in this stub: conditions joined by AND that use =,
    /// &lt;&gt;, IN or NOT IN. Azure DevOps also accepts OR, parentheses and other operators. An
    /// ORDER BY clause is accepted but ignored, and results come back by descending id.
    /// </summary>
    private static readonly Regex Query = new(@"^SELECT .+? FROM WorkItems(?: WHERE (?<where>.+?))?(?: ORDER BY .+)?$", RegexOptions.IgnoreCase);
    private static readonly Regex Condition = new(@"^\[(?<field>[\w.]+)\]\s*(?<op>=|<>|NOT IN|IN)\s*(?<value>.+)$", RegexOptions.IgnoreCase);

    // Evaluates the query's conditions (joined by AND) against the seeded work items.
    private static async Task<IResult> Wiql(Seed seed, HttpRequest r, string? project)
    {
        if (AdoUser(seed, r) is not { } user) return Results.Unauthorized();
        var match = Query.Match(((string?)(await Body(r))?["query"] ?? "").Trim());
        if (!match.Success) return BadRequest("TF51005: The query could not be parsed.");
        IEnumerable<WorkItem> items = seed.WorkItems;
        if (match.Groups["where"].Success)
        {
            foreach (var part in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                var c = Condition.Match(part.Trim());
                if (!c.Success) return BadRequest($"TF51005: Unsupported condition: {part}");
                var op = c.Groups["op"].Value.ToUpperInvariant();
                var raw = c.Groups["value"].Value.Trim();
                List<string> values;
                if (raw.Equals("@Me", StringComparison.OrdinalIgnoreCase)) values = [user.Email];
                else if (raw.Equals("@CurrentIteration", StringComparison.OrdinalIgnoreCase))
                {
                    var team = seed.AdoProjects.FirstOrDefault(p => p.Name.Equals(project, StringComparison.OrdinalIgnoreCase));
                    if (team is null) return BadRequest("TF51011: @CurrentIteration needs a team project in the URL.");
                    values = [team.CurrentIteration];
                }
                else values = Regex.Matches(raw, @"'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
                var field = c.Groups["field"].Value;
                if (items.Any(i => Field(i, field) is null)) return BadRequest($"TF51005: Unknown field {field}");
                items = items.Where(i => values.Contains(Field(i, field)!.ToString(), StringComparer.OrdinalIgnoreCase) == (op is "=" or "IN")).ToList();
            }
        }
        // Each item here carries only its id, unlike Azure DevOps, whose WIQL response also has
        // the query type, columns and asOf values and gives every work item a url.
        return Results.Ok(new { workItems = items.OrderByDescending(i => i.Id).Select(i => new { id = i.Id }) });
    }

    private static JsonNode? Field(WorkItem item, string field) => field switch
    {
        "System.Id" => item.Id,
        "System.Title" => item.Title,
        "System.WorkItemType" => item.Type,
        "System.State" => item.State,
        "System.AssignedTo" => item.AssignedTo,
        "System.IterationPath" => item.Iteration,
        _ => null,
    };
}
