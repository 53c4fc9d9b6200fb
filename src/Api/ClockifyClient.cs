/*
 * Wraps the Clockify endpoints the app uses: key check, workspaces, projects, and listing,
 * creating, updating, deleting, starting and stopping time entries. All requests share one
 * HttpClient whose base address and X-Api-Key header are fixed in the constructor, so every path
 * is relative. Most calls run SendAsync, then ReadAsync, then EnsureSuccessAsync, which throws an
 * HttpRequestException carrying the status and Clockify's message. TryValidateAsync and
 * StopTimerAsync first turn one specific status into null. Times leave as UTC strings built by
 * Stamp, and the shared Json settings read incoming dates as UTC.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using ClockifyTimer.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClockifyTimer.Api;

/// <summary>Clockify REST API v1. CLOCKIFY_API_URL overrides the base address.</summary>
public sealed class ClockifyClient : IDisposable
{
    /// <summary>
    /// The trailing slash matters: a relative path such as "user" is appended after "v1/" instead
    /// of replacing the last segment.
    /// </summary>
    private const string DefaultBaseUrl = "https://api.clockify.me/api/v1/";

    /// <summary>
    /// Used both for request bodies and for reading responses: null properties are left out of
    /// bodies, and parsed dates are normalized to UTC.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new()
    {
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        DateFormatString = "yyyy-MM-ddTHH:mm:ssZ",
        NullValueHandling = NullValueHandling.Ignore,
    };

    private readonly HttpClient _http;

    public ClockifyClient(string apiKey)
    {
        var baseUrl = Environment.GetEnvironmentVariable("CLOCKIFY_API_URL");
        // An unset or whitespace variable falls back to the default; a set value must be an
        // absolute URI, or new Uri throws here.
        _http = new HttpClient { BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl) };
        _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    /// <summary>The key's user, or null when Clockify rejects the key.</summary>
    public async Task<ClockifyUser?> TryValidateAsync()
    {
        using var response = await _http.GetAsync("user");
        // Only 401 counts as a rejected key; any other failure still throws from ReadAsync.
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        return await ReadAsync<ClockifyUser>(response);
    }

    public Task<List<Workspace>> GetWorkspacesAsync() => SendAsync<List<Workspace>>(HttpMethod.Get, "workspaces");

    public Task<List<Project>> GetProjectsAsync(string workspaceId) =>
        SendAsync<List<Project>>(HttpMethod.Get, $"workspaces/{workspaceId}/projects?page-size=5000");

    /// <summary>The user's entries that start in [start, end), both local times.</summary>
    public Task<List<TimeEntry>> GetTimeEntriesAsync(string workspaceId, string userId, DateTime start, DateTime end) =>
        SendAsync<List<TimeEntry>>(HttpMethod.Get,
            $"workspaces/{workspaceId}/user/{userId}/time-entries?start={Stamp(start)}&end={Stamp(end)}&page-size=5000");

    public Task<TimeEntry> CreateManualEntryAsync(string workspaceId, string description, string? projectId,
        DateTime startUtc, DateTime endUtc, bool billable) =>
        SendAsync<TimeEntry>(HttpMethod.Post, $"workspaces/{workspaceId}/time-entries",
            Body(description, projectId, startUtc, endUtc, billable));

    public Task<TimeEntry> UpdateEntryAsync(string workspaceId, string id, string description, string? projectId,
        DateTime startUtc, DateTime? endUtc, bool billable) =>
        SendAsync<TimeEntry>(HttpMethod.Put, $"workspaces/{workspaceId}/time-entries/{id}",
            Body(description, projectId, startUtc, endUtc, billable));

    public async Task DeleteEntryAsync(string workspaceId, string id)
    {
        // Nothing is read from a successful delete; only a failure status matters.
        using var response = await _http.DeleteAsync($"workspaces/{workspaceId}/time-entries/{id}");
        await EnsureSuccessAsync(response);
    }

    /// <summary>Starts a timer: an entry with no end.</summary>
    public Task<TimeEntry> StartTimerAsync(string workspaceId, string description, string? projectId,
        DateTime startUtc, bool billable) =>
        SendAsync<TimeEntry>(HttpMethod.Post, $"workspaces/{workspaceId}/time-entries",
            Body(description, projectId, startUtc, null, billable));

    /// <summary>Stops the user's running entry; null when none is running.</summary>
    public async Task<TimeEntry?> StopTimerAsync(string workspaceId, string userId, DateTime endUtc)
    {
        // The PATCH targets the user's entries rather than one entry id and sends only the new end
        // time.
        using var request = new HttpRequestMessage(HttpMethod.Patch, $"workspaces/{workspaceId}/user/{userId}/time-entries")
        {
            Content = JsonContent(new { end = Stamp(endUtc) }),
        };
        using var response = await _http.SendAsync(request);
        // 404 is taken to mean no entry is running; any other failure throws.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadAsync<TimeEntry>(response);
    }

    public async Task<TimeEntry?> GetRunningEntryAsync(string workspaceId, string userId)
    {
        var list = await SendAsync<List<TimeEntry>>(HttpMethod.Get,
            $"workspaces/{workspaceId}/user/{userId}/time-entries?in-progress=true");
        // FirstOrDefault gives null when nothing is in progress.
        return list.FirstOrDefault();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Because Json ignores nulls, a null projectId or end is left out of the body entirely, which
    /// is how StartTimerAsync sends an entry with no end.
    /// </summary>
    private static object Body(string description, string? projectId, DateTime startUtc, DateTime? endUtc, bool billable) => new
    {
        description,
        projectId,
        billable,
        start = Stamp(startUtc),
        end = endUtc is { } e ? Stamp(e) : null,
    };

    /// <summary>
    /// Local times are converted to UTC, Utc times are kept, and Unspecified ones are treated as
    /// local; e.g. 09:30 local at UTC+2 is sent as 07:30:00Z.
    /// </summary>
    private static string Stamp(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static StringContent JsonContent(object body) =>
        new(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, new MediaTypeHeaderValue("application/json"));

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent(body);
        // These calls take no cancellation token, so a request runs until HttpClient's own
        // timeout.
        using var response = await _http.SendAsync(request);
        return await ReadAsync<T>(response);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        await EnsureSuccessAsync(response);
        var text = await response.Content.ReadAsStringAsync();
        // DeserializeObject returns null for an empty or "null" body, which becomes an error here
        // instead of a null result.
        return JsonConvert.DeserializeObject<T>(text, Json)
            ?? throw new HttpRequestException("Clockify returned an empty response.");
    }

    // Callers show ex.Message, so it carries the status and Clockify's own message.
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var text = await response.Content.ReadAsStringAsync();
        string? message = null;
        // A non-JSON body leaves message null so the raw text is used; TrimEnd removes the
        // trailing ": " when the body is empty.
        try { message = JObject.Parse(text)["message"]?.ToString(); } catch (JsonException) { }
        throw new HttpRequestException(
            $"Clockify {(int)response.StatusCode} {response.ReasonPhrase}: {message ?? text}".TrimEnd(' ', ':'),
            null, response.StatusCode);
    }
}
