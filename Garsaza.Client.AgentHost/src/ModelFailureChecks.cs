/*
 * Runs a fixed series of assertions on how model errors are classified and shown. It first calls
 * ModelFailure directly on serialized error objects, then pushes a failed turn-completion event
 * through a new CodexExperimentUiHost. Each passing check name is appended in order, and the first
 * failing check throws an IOException that carries its name, so the result object is only returned
 * when every check passes. The host is disposed on every exit, including a failed check.
 */
using System.Text.Json;
using Garsaza.Client.Core.Experiment;
namespace Garsaza.Client.Desktop.Experiment;
/// <summary>Executable model failures through the shipped host path.</summary>
internal static class ModelFailureChecks
{
    internal static async Task<object> RunAsync(string root)
    {
        // The directory must not already exist, so no host state from an earlier run can satisfy
        // the reload or duplicate checks.
        if (Directory.Exists(root)) throw new IOException("FRESH_TEST_ROOT_REQUIRED");
        Directory.CreateDirectory(root);
        var checks = new List<string>();
        // Local assertion helper; the list returned in the result holds only the names of checks
        // that passed, in the order they ran.
        void Ok(string name, bool value) { if (!value) throw new IOException("CHECK_FAILED_" + name); checks.Add(name); }
        var rate = new { message="rate limit exceeded: Your requests to gpt-6.1-sol for gpt-6.1-sol in northcentralus have exceeded token rate limit.", code="rateLimitExceeded" };
        Ok("REAL_LOCAL_ERROR_CLASSIFIED", ModelFailure.Code(Element(rate)) == "UPSTREAM_RATE_LIMIT");
        Ok("PROVIDER_CHANGE_HAS_RECOVERY_MESSAGE", ModelFailure.Message(ModelFailure.Code(Element(new { message="HTTP409: {\"error\":{\"code\":\"UPSTREAM_CHANGED\"}}" }))).Contains("新建对话"));
        Ok("HISTORY_NOT_CONFUSED_WITH_RATE_LIMIT", ModelFailure.Code(Element(new { error="invalid_encrypted_content", detail="synthetic-private-provider-data" })) == "UPSTREAM_HISTORY_REJECTED");
        Ok("UNKNOWN_TEXT_NOT_DISPLAYED", !ModelFailure.Message(ModelFailure.Code(Element(new { message="synthetic-private-provider-data" }))).Contains("synthetic-private-provider-data"));
        // This bypasses Element to build {"error":[1]}, an array where an object is expected, and
        // expects the generic fallback code.
        Ok("MALFORMED_ERROR_SAFE", ModelFailure.Code(JsonSerializer.SerializeToElement(new { error=new[]{1} })) == "MODEL_FAILED");
        var host = new CodexExperimentUiHost(root, Path.Combine(root, "projects"), "", "", false, null, null, null);
        try
        {
            var session = host.CreateSession();
            var events = new List<ExperimentUiEvent>();
            // The handler is subscribed before any event is processed, so every emitted event is
            // captured for the checks below.
            host.Updated += events.Add;
            // ProcessEngineEvent is non-public, so it is reached by reflection; if it is not
            // found, the null-forgiving result makes Invoke throw a NullReferenceException.
            var method = typeof(CodexExperimentUiHost).GetMethod("ProcessEngineEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            var errorNotice = JsonSerializer.SerializeToElement(new { threadId="fixture-thread", turn=new { id="fixture-turn", status="failed", error=rate } });
            var engineEvent = new CodexExperimentEvent("turn/completed", "fixture-thread", "fixture-turn", null, null, null, errorNotice, DateTimeOffset.UtcNow);
            method.Invoke(host, new object?[] { session.Id, engineEvent });
            Ok("FAILED_NEVER_EMITS_COMPLETED", events.Any(e => e.Kind == "failed") && !events.Any(e => e.Kind == "completed"));
            // The diagnostic id is expected in the form sessionId/turnId, here built from the
            // session id and "fixture-turn".
            Ok("ERROR_HAS_CAUSE_AND_DIAGNOSTIC_ID", events.Any(e => e.Kind == "error" && e.Text.Contains("速率限制") && e.Text.Contains(session.Id + "/fixture-turn")));
            Ok("FAILURE_PERSISTS_AFTER_RELOAD", host.LoadSession(session.Id).Messages.Any(m => m.Role == "system" && m.Text.Contains("速率限制")));
            var count = events.Count;
            // This replays the identical terminal event, and the event count must stay the same.
            method.Invoke(host, new object?[] { session.Id, engineEvent });
            Ok("DUPLICATE_TERMINAL_IGNORED", events.Count == count);
            return new { ok=true, checks, modelCalled=false, outputCreated=false };
        }
        finally { await host.DisposeAsync(); }
    }
    /// <summary>
    /// Wraps the value as the "error" property, so rate becomes
    /// {"error":{"message":...,"code":"rateLimitExceeded"}}.
    /// </summary>
    internal static JsonElement Element(object error) => JsonSerializer.SerializeToElement(new { error });
}
