using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>The task log's join: each session's engine events are recorded for the saved account and uploaded to its service.</summary>
internal sealed partial class CodexExperimentUiHost
{
    private readonly HttpClient accountService;

    /// <summary>Handed in by the bridge, which owns it.</summary>
    internal TaskLogSync? TaskLog { get; set; }

    /// <summary>The session is the task; without a signed-in account nothing is recorded.</summary>
    private void RecordTaskLog(string sessionId, CodexExperimentEvent value)
    {
        if (TaskLog is { } log && Settings is { Account.Length: > 0 } saved) log.Record(TaskLogSync.Owner(saved), sessionId, value);
    }

    /// <summary>POST {BaseUrl}/task-logs with the credential as Bearer; a refusal is an HttpRequestException, so the entries stay queued.</summary>
    internal async Task<JsonElement> UploadTaskLogAsync(string token, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Settings.BaseUrl.TrimEnd('/') + "/task-logs") { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new("Bearer", token);
        using var response = await accountService.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
    }
}
