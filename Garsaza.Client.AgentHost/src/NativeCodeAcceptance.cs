/*
 * Drives a production engineering adapter end to end with no model involved. It initializes a
 * requirement, answers six parameter questions, confirms them, and then submits native code for
 * the chosen application. Each command carries the revision from the previous step's state, so the
 * steps must run in this order, and state is reassigned after each one. When the first run is
 * verified, it repeats the same request to check the receipt, changes one parameter so that result
 * goes stale, and reconfirms and reruns under a new request id.
 */
using System.Text.Json;
using Garsaza.Client.Core.Tasks;
using Garsaza.Client.Core.Experiment;
namespace Garsaza.Client.Desktop.Experiment;
/// <summary>Exercises the exposed Native Code API through production adapter logic.</summary>
internal static class NativeCodeAcceptance
{
    internal static async Task<object> RunAsync(string root, string application, string template)
    {
        // The root is normalized before the existence check, so the project and profile paths
        // built from it are absolute.
        root = Path.GetFullPath(root);
        if (Directory.Exists(root)) throw new IOException("FRESH_ACCEPTANCE_ROOT_REQUIRED");
        Directory.CreateDirectory(root);
        // This is an in-memory session with one user message at index 0, which the initialize call
        // below references as messageIndex 0.
        var session = new ExperimentUiSession("native-code-test", "Native API acceptance", Path.Combine(root, "project"), new ExperimentUiMessage[] { new("user", "固定支架原生 API 验收", DateTimeOffset.UtcNow, null) }, Array.Empty<ExperimentUiAttachment>(), Array.Empty<ExperimentUiArtifact>(), null, false, null, null);
        Directory.CreateDirectory(session.Workspace);
        var adapter = new ProductionEngineeringProjectAdapter(Path.Combine(root, "profile"), () => template, null);
        adapter.NativeProgress += (_, label) => Console.Error.WriteLine(label);
        // Turn context is enabled before the first adapter call, and the summaries report
        // turnContextEnabled=true on that basis.
        adapter.EnableTurn(session);
        var initialized = await adapter.ModelCallAsync(session, "engineering_initialize_requirement", Element(new { operationId="requirement", objectId="bracket", messageIndex=0 }), default);
        var state = initialized.GetProperty("state");
        // Six answers are given; holeCount uses the unit "count" and the rest use "mm", and the
        // holePitch of 60 mm is the value later changed to 70.
        foreach (var answer in new Dictionary<string,double>{{"length",120},{"width",80},{"thickness",8},{"holeDiameter",10},{"holeCount",2},{"holePitch",60}})
        {
            // Each answer sends the revision from the latest state; without the reassignment
            // below, the next command would carry an outdated revision.
            var replied = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "answer-" + answer.Key, state.GetProperty("revision").GetString()!, "answer_question", Element(new { questionId="q-"+answer.Key, answerId="customer-" + answer.Key, value=answer.Value, unit=answer.Key=="holeCount" ? "count" : "mm", sourceIds=Array.Empty<string>() })), default);
            state = replied.State;
        }
        // Confirmation pins both parameterRevision and sourceRevision from the post-answer state,
        // together with the adapter's full ParameterKeys list.
        var confirmed = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "confirm", state.GetProperty("revision").GetString()!, "confirm_parameters", Element(new { parameterRevision=state.GetProperty("parameterRevision").GetString()!, sourceRevision=state.GetProperty("sourceRevision").GetString()!, parameterKeys=ProductionEngineeringProjectAdapter.ParameterKeys })), default);
        state = confirmed.State;
        // For "solidworks" the code also creates a part, while any other application only creates
        // and verifies a drawing.
        var code = application == "solidworks" ? "ctx.CreatePart();\nctx.CreateDrawing();\nctx.Verify();" : "ctx.CreateDrawing();\nctx.Verify();";
        var action = Element(new { requestId="acceptance-60", objectId="bracket", revision=state.GetProperty("revision").GetString()!, parameterRevision=state.GetProperty("parameterRevision").GetString()!, sourceRevision=state.GetProperty("sourceRevision").GetString()!, application, code });
        var output = await adapter.ModelCallAsync(session, "engineering_native_code", action, default);
        // The revision checks run only when the first run reports "verified"; otherwise that
        // output is written as it is, and ok comes out false.
        if (output.TryGetProperty("status", out var acceptedStatus) && acceptedStatus.GetString() == "verified")
        {
            var repeatedOutput = await adapter.ModelCallAsync(session, "engineering_native_code", action, default);
            // Resending the identical action must again report "verified" with the same inputHash
            // as the first run.
            if (repeatedOutput.GetProperty("status").GetString() != "verified" || repeatedOutput.GetProperty("inputHash").GetString() != output.GetProperty("inputHash").GetString()) throw new IOException("IDEMPOTENT_RECEIPT_CHECK_FAILED");
            // The run moved the task on: the customer's change names the revision it left.
            state = repeatedOutput.GetProperty("state");
            var changed = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "pitch-70", state.GetProperty("revision").GetString()!, "update_parameter", Element(new { key="holePitch", value=70, unit="mm", reason="Synthetic customer acceptance: change pitch to 70 mm", sourceIds=Array.Empty<string>() })), default);
            state = changed.State;
            // The status is queried by the old request id, and after the pitch change it must
            // report "stale".
            var stale = await adapter.ModelCallAsync(session, "engineering_native_code_status", Element(new { requestId="acceptance-60" }), default);
            if (stale.GetProperty("status").GetString() != "stale") throw new IOException("OLD_NATIVE_RESULT_NOT_INVALIDATED");
            var confirmed70 = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "confirm-70", state.GetProperty("revision").GetString()!, "confirm_parameters", Element(new { parameterRevision=state.GetProperty("parameterRevision").GetString()!, sourceRevision=state.GetProperty("sourceRevision").GetString()!, parameterKeys=ProductionEngineeringProjectAdapter.ParameterKeys })), default);
            state = confirmed70.State;
            // The rerun uses the new request id "acceptance-70", the same code and application,
            // and the revisions from the reconfirmed state.
            var rerun = await adapter.ModelCallAsync(session, "engineering_native_code", Element(new { requestId="acceptance-70", objectId="bracket", revision=state.GetProperty("revision").GetString()!, parameterRevision=state.GetProperty("parameterRevision").GetString()!, sourceRevision=state.GetProperty("sourceRevision").GetString()!, application, code }), default);
            // oldRequestRejected is written as a constant true, which holds only because the stale
            // check above would otherwise have thrown.
            ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root, "revision-acceptance.json"), new { ok=rerun.TryGetProperty("status", out var rerunStatus) && rerunStatus.GetString() == "verified", oldRequestRejected=true, first=output, second=rerun, note="new revision rebuilt in owned new documents; original 60 mm files retained" });
            // The output is replaced so the final summary and the return value reflect the 70 mm
            // rerun.
            output = rerun;
        }
        // modelCalled, adapterEvents and turnContextEnabled are fixed values here; only output
        // comes from the adapter.
        ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root, "acceptance.json"), new { application, modelCalled=false, adapterEvents=true, turnContextEnabled=true, output });
        return new { ok=output.TryGetProperty("status", out var outputStatus) && outputStatus.GetString() == "verified", application, modelCalled=false, adapterEvents=true, turnContextEnabled=true, output };
    }
    /// <summary>
    /// This uses EngineeringStateStore.Json serializer options, so the property names and values
    /// match what the adapter's state store produces.
    /// </summary>
    internal static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, EngineeringStateStore.Json);
}
