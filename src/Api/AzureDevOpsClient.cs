/*
 * Lists the Azure DevOps work items assigned to the signed-in user in two requests. The first is a
 * WIQL query that returns only the matching ids, newest change first. The second is one batch
 * fetch of id, title and type for up to 200 of those ids. The bearer token comes from the delegate
 * given to the constructor and is asked for once per call, and a null token throws before any
 * request. SendAsync is the one place that attaches the token, posts JSON and turns a failed
 * status into an HttpRequestException.
 */
using System.Net.Http.Headers;
using System.Text;
using ClockifyTimer.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClockifyTimer.Api;

/// <summary>Azure DevOps REST (api-version 7.1): the work items assigned to the signed-in user.</summary>
public sealed class AzureDevOpsClient : IDisposable
{
    /// <summary>
    /// Called at the start of every listing; a null result means not signed in.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _token;
    private readonly HttpClient _http = new();

    public AzureDevOpsClient(Func<CancellationToken, Task<string?>> token)
    {
        _token = token;
    }

    public async Task<List<AdoWorkItem>> GetAssignedWorkItemsAsync(string orgUrl, string? project,
        WorkItemFilter filter, CancellationToken ct = default)
    {
        var token = await _token(ct) ?? throw new InvalidOperationException("Not signed in to Azure DevOps.");
        var org = orgUrl.TrimEnd('/');

        var where = new List<string> { "[System.AssignedTo] = @Me" };
        // Each filter list becomes a quoted IN list through List, e.g. Types ["Bug", "Task"] gives
        // [System.WorkItemType] IN ('Bug', 'Task'); an empty list adds no clause at all.
        if (filter.Types.Count > 0) where.Add($"[System.WorkItemType] IN ({List(filter.Types)})");
        if (filter.ExcludeStates.Count > 0) where.Add($"[System.State] NOT IN ({List(filter.ExcludeStates)})");
        // @CurrentIteration needs a team context, which the project URL gives (its default team).
        if (filter.CurrentSprintOnly && project is not null) where.Add("[System.IterationPath] = @CurrentIteration");
        var wiql = "SELECT [System.Id] FROM WorkItems WHERE " + string.Join(" AND ", where) +
                   " ORDER BY [System.ChangedDate] DESC";

        // With no project the query runs at organization level; the project name is URL-escaped so
        // spaces and other reserved characters survive in the path.
        var scope = project is null ? org : $"{org}/{Uri.EscapeDataString(project)}";
        var found = await SendAsync(HttpMethod.Post, $"{scope}/_apis/wit/wiql?api-version=7.1", token,
            JsonConvert.SerializeObject(new { query = wiql }), ct);
        // Keeps the first 200 ids of the newest-first order; a missing workItems array yields an
        // empty list, and the early return then skips the details request.
        var ids = found["workItems"]?.Select(w => (int)w["id"]!).Take(200).ToList() ?? [];
        if (ids.Count == 0) return [];

        // The details request is always org-level and asks only for the three fields that
        // AdoWorkItem maps.
        var details = await SendAsync(HttpMethod.Get,
            $"{org}/_apis/wit/workitems?ids={string.Join(",", ids)}" +
            "&fields=System.Id,System.Title,System.WorkItemType&api-version=7.1", token, null, ct);
        // A missing value array gives no items, and a missing title or type becomes an empty
        // string.
        var items = (details["value"] ?? new JArray()).Select(v => new AdoWorkItem
        {
            Id = (int)v["id"]!,
            Title = (string?)v["fields"]?["System.Title"] ?? "",
            Type = (string?)v["fields"]?["System.WorkItemType"] ?? "",
        });
        // Keep the query's order.
        return items.OrderBy(i => ids.IndexOf(i.Id)).ToList();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Doubles single quotes so they stay inside the WIQL literal, e.g. O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string List(IEnumerable<string> values) =>
        string.Join(", ", values.Select(v => "'" + v.Replace("'", "''") + "'"));

    private async Task<JObject> SendAsync(HttpMethod method, string url, string token, string? json, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            // An error body that is not JSON leaves message null, so the raw text is shown
            // instead.
            try { message = (string?)JObject.Parse(text)["message"]; } catch (JsonException) { }
            // TrimEnd drops the dangling ": " when the body is empty, e.g. "Azure DevOps 401
            // Unauthorized".
            throw new HttpRequestException($"Azure DevOps {(int)response.StatusCode} {response.ReasonPhrase}: {message ?? text}".TrimEnd(' ', ':'),
                null, response.StatusCode);
        }
        return JObject.Parse(text);
    }
}
