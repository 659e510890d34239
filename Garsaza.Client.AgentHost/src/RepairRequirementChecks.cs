/*
 * Runs an end-to-end sequence of checks against ProductionEngineeringProjectAdapter inside a
 * directory that must not exist yet. The sequence initializes a requirement from a user message,
 * answers and confirms its parameters, and gates native-code execution. It then writes receipt
 * files by hand to see how Read projects project status. Each step goes through the local Check,
 * which throws on the first false result, so the returned list holds only passed names, in order.
 * The `state` element is replaced after every command so that later calls carry current revision
 * values. A second adapter on the same host directory checks persistence.
 */
using System.Text.Json;
using Garsaza.Client.Core.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

internal static class RepairRequirementChecks {
    internal static async Task<object> RunAsync(string root) {
        root = Path.GetFullPath(root);
        // An existing path throws FRESH_FIXTURE_REQUIRED, so leftover project or receipt files can
        // never satisfy a check.
        if (Directory.Exists(root)) throw new IOException("FRESH_FIXTURE_REQUIRED");
        Directory.CreateDirectory(root);
        var checks = new List<string>();
        // A failure aborts the whole run with an IOException whose message ends in the check name;
        // success only appends the name.
        void Check(string name, bool value) {
            if (!value) throw new IOException("REPAIR_CHECK_FAILED_" + name);
            checks.Add(name);
        }

        // Synthetic fixture only; its result is an internal check report.
        var session = new ExperimentUiSession(
            "requirement-check", "synthetic", Path.Combine(root, "project"),
            [new("user", "请创建固定支架，孔距60 mm", DateTimeOffset.UtcNow),
             new("assistant", "not a customer source", DateTimeOffset.UtcNow)],
            Array.Empty<ExperimentUiAttachment>(), Array.Empty<ExperimentUiArtifact>());
        // The requirement file that the last check alters, .garsaza/requirements/initialize.json,
        // lives beneath this workspace.
        Directory.CreateDirectory(session.Workspace);
        // All adapter state goes under root/host; the lambda names a file that this run never
        // creates.
        var adapter = new ProductionEngineeringProjectAdapter(Path.Combine(root, "host"), () => Path.Combine(root, "unused.json"));
        // messageIndex 1 points at the assistant entry, so the call must fail with
        // CUSTOMER_MESSAGE_REQUIRED and Read must still return null.
        var prose = await adapter.ModelCallAsync(session, "engineering_initialize_requirement",
            Element(new { operationId = "bad", objectId = "bracket", messageIndex = 1 }), CancellationToken.None);
        Check("MODEL_PROSE_CANNOT_BECOME_CUSTOMER_SOURCE",
            prose.GetProperty("error").GetProperty("code").GetString() == "CUSTOMER_MESSAGE_REQUIRED" &&
            adapter.Read(session) is null);
        // messageIndex 0 is the user entry; the same args are resent unchanged to test
        // idempotence.
        var args = Element(new { operationId = "initialize", objectId = "bracket", messageIndex = 0 });
        var initialize = await adapter.ModelCallAsync(session, "engineering_initialize_requirement", args, CancellationToken.None);
        JsonElement state = initialize.GetProperty("state");
        // Sent before any parameter is confirmed, using the revisions returned by initialization.
        var model = await adapter.ModelCallAsync(session, "engineering_native_code", Element(new {
            requestId = "unconfirmed", objectId = "bracket",
            revision = state.GetProperty("revision").GetString(),
            parameterRevision = state.GetProperty("parameterRevision").GetString(),
            sourceRevision = state.GetProperty("sourceRevision").GetString(),
            application = "autocad", code = "ctx.CreateDrawing();\nctx.Verify();" }), CancellationToken.None);
        // Besides the error code, the directory named "code-" plus the requestId must not exist,
        // so nothing was written for execution.
        Check("NATIVE_EXECUTION_REJECTS_UNCONFIRMED_PARAMETERS",
            model.GetProperty("error").GetProperty("code").GetString() == "PARAMETERS_NOT_CONFIRMED" &&
            !Directory.Exists(Path.Combine(root, "host", "engineering-sessions", session.Id, "code-unconfirmed")));
        bool arbitrary = false;
        // arbitrary becomes true only for an IOException with this exact message; no exception
        // leaves it false, and other exception types propagate.
        try { ProductionEngineeringProjectAdapter.ValidateActionCode("autocad", "System.IO.File.Delete(\"anything\");", "bracket"); }
        catch (IOException ex) { arbitrary = ex.Message == "ACTION_CODE_NOT_SUPPORTED"; }
        Check("ARBITRARY_CODE_REJECTED_BEFORE_COMPILATION", arbitrary);
        // CRLF line endings must come back normalized to LF.
        Check("SUPPORTED_ACTIONS_ACCEPT_CRLF", ProductionEngineeringProjectAdapter.ValidateActionCode("autocad", "ctx.CreateDrawing();\r\nctx.Verify();", "bracket") == "ctx.CreateDrawing();\nctx.Verify();");

        // A newly initialized project must report five open questions and no artifacts.
        Check("TEXT_REQUIREMENT_CREATES_DURABLE_PROJECT",
            state.GetProperty("questions").GetArrayLength() == 5 && state.GetProperty("artifacts").GetArrayLength() == 0);
        // Resending identical args must return the same revision, not a new one.
        var repeated = await adapter.ModelCallAsync(session, "engineering_initialize_requirement", args, CancellationToken.None);
        Check("SAME_REQUIREMENT_IS_IDEMPOTENT", repeated.GetProperty("state").GetProperty("revision").GetString() ==
            state.GetProperty("revision").GetString());
        // A fresh adapter on the same host directory, which is reused later for the recovery
        // check.
        var restarted = new ProductionEngineeringProjectAdapter(Path.Combine(root, "host"), () => Path.Combine(root, "unused.json"));
        Check("REQUIREMENT_SURVIVES_HOST_ADAPTER_RESTART",
            restarted.Read(session)!.Value.GetProperty("revision").GetString() ==
            state.GetProperty("revision").GetString());

        // Keys without a matching "q-" question are skipped by the next line. Each answer uses the
        // latest revision, and holeCount is sent in "count" rather than "mm".
        foreach (var pair in new Dictionary<string, double> { ["length"] = 120, ["width"] = 80, ["thickness"] = 8,
            ["holeDiameter"] = 10, ["holeCount"] = 2, ["holePitch"] = 60 }) {
            if (!state.GetProperty("questions").EnumerateArray().Any(q => q.GetProperty("questionId").GetString() == "q-" + pair.Key)) continue;
            var answered = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "answer-" + pair.Key,
                state.GetProperty("revision").GetString()!, "answer_question", Element(new { questionId = "q-" + pair.Key,
                    answerId = "customer-" + pair.Key, value = pair.Value, unit = pair.Key == "holeCount" ? "count" : "mm", sourceIds = Array.Empty<string>() })), CancellationToken.None);
            state = answered.State;
        }
        // Confirmation echoes the current parameter and source revisions and the full
        // ParameterKeys list.
        var confirmed = await adapter.CommandAsync(session, new EngineeringCommand("bracket", "confirm",
            state.GetProperty("revision").GetString()!, "confirm_parameters", Element(new {
                parameterRevision = state.GetProperty("parameterRevision").GetString(),
                sourceRevision = state.GetProperty("sourceRevision").GetString(),
                parameterKeys = ProductionEngineeringProjectAdapter.ParameterKeys })), CancellationToken.None);
        // Passes only if every parameter ends with a numeric value.
        Check("CUSTOMER_ANSWERS_AND_CONFIRMATION_USE_EXISTING_LEDGER",
            confirmed.State.GetProperty("parameters").EnumerateArray().All(p => p.GetProperty("value").ValueKind == JsonValueKind.Number));
        state = confirmed.State;
        // Enabling and then disabling the turn leaves it stopped, so the next call must return
        // CANCELLED even with confirmed parameters.
        adapter.EnableTurn(session);
        adapter.DisableTurn(session.Id);
        var stopped = await adapter.ModelCallAsync(session, "engineering_native_code", Element(new {
            requestId = "stopped", objectId = "bracket", revision = state.GetProperty("revision").GetString(),
            parameterRevision = state.GetProperty("parameterRevision").GetString(), sourceRevision = state.GetProperty("sourceRevision").GetString(),
            application = "autocad", code = "ctx.CreateDrawing();\nctx.Verify();" }), CancellationToken.None);
        Check("STOP_GATE_PREVENTS_NATIVE_PROCESS_LAUNCH",
            stopped.GetProperty("error").GetProperty("code").GetString() == "CANCELLED" &&
            !Directory.Exists(Path.Combine(root, "host", "engineering-sessions", session.Id, "code-stopped")));
        // The text holds six explicit values, so the parse must yield exactly six entries with
        // holePitch 60. A text without numbers must yield none.
        var parsed = ProductionEngineeringProjectAdapter.ExplicitRequirementValues("长120 mm、宽80 mm、厚8 mm、孔径10 mm、孔数2个、孔距60 mm");
        Check("EXPLICIT_VALUES_ARE_READ_WITHOUT_TEMPLATE_DEFAULTS", parsed.Count == 6 && parsed["holePitch"] == 60 &&
            ProductionEngineeringProjectAdapter.ExplicitRequirementValues("画块板").Count == 0);
        // Two different values for the same key must leave that key out rather than pick one.
        Check("CONFLICTING_VALUES_ARE_NOT_SILENTLY_CHOSEN", !ProductionEngineeringProjectAdapter.ExplicitRequirementValues("孔距60 mm或孔距70 mm").ContainsKey("holePitch"));

        // A synthetic Scope-verified projection receipt upgrades to completion.
        EngineeringContext context = adapter.Context(session);
        // Paths are resolved through the context's Scope, so the receipt's relative paths match
        // what Read checks.
        var drawing = context.Scope.Resolve("outputs/native-actions/fixture/bracket.dwg");
        var evidence = context.Scope.Resolve("outputs/native-actions/fixture/readback.json");
        Directory.CreateDirectory(Path.GetDirectoryName(drawing)!);
        File.WriteAllText(drawing, "synthetic projection fixture, not CAD");
        File.WriteAllText(evidence, "{}");
        // The receipt and a readback file sit in a "code-" subdirectory of the session directory.
        var codeDirectory = Path.Combine(context.Directory, "code-fixture");
        Directory.CreateDirectory(codeDirectory);
        File.WriteAllText(Path.Combine(codeDirectory, "readback.json"), "{}");
        var receipt = Path.Combine(codeDirectory, "receipt.json");
        // The verified receipt records the current revisions plus the drawing's relative path and
        // SHA-256. Read must then report completed with two artifacts.
        ProductionEngineeringProjectAdapter.Atomic(receipt, new { status = "verified", target = "autocad", parameterRevision = state.GetProperty("parameterRevision").GetString(),
            sourceRevision = state.GetProperty("sourceRevision").GetString(),
            results = new[] { new { path = context.Relative(drawing), sha256 = ProductionEngineeringProjectAdapter.HashFile(drawing) } } });
        var completed = adapter.Read(session)!.Value;
        Check("NATIVE_RECEIPT_PROJECTS_COMPLETED_WITH_DRAWING_AND_EVIDENCE", completed.GetProperty("status").GetString() == "completed" &&
            completed.GetProperty("artifacts").GetArrayLength() == 2);
        // Appending bytes changes the hash that the receipt recorded, so the projection must drop
        // to stale.
        File.AppendAllText(drawing, "changed");
        Check("FILE_CHANGE_INVALIDATES_NATIVE_COMPLETION", adapter.Read(session)!.Value.GetProperty("status").GetString() == "stale");
        // An uncertain receipt, read through the restarted adapter, must project
        // recovery_required.
        ProductionEngineeringProjectAdapter.Atomic(receipt, new { status = "uncertain", target = "autocad",
            parameterRevision = state.GetProperty("parameterRevision").GetString(), sourceRevision = state.GetProperty("sourceRevision").GetString() });
        Check("INTERRUPTED_CODE_PROJECTS_RECOVERY_AFTER_RESTART", restarted.Read(session)!.Value.GetProperty("status").GetString() == "recovery_required");
        // The receipt is overwritten as cancelled before the requirement-change check; no check
        // reads this state.
        ProductionEngineeringProjectAdapter.Atomic(receipt, new { status = "cancelled", target = "autocad",
            parameterRevision = state.GetProperty("parameterRevision").GetString(), sourceRevision = state.GetProperty("sourceRevision").GetString() });

        // Appending a space to the stored requirement must make the whole project blocked.
        File.AppendAllText(Path.Combine(session.Workspace, ".garsaza", "requirements", "initialize.json"), " ");
        Check("CHANGED_REQUIREMENT_INVALIDATES_PROJECT", adapter.Read(session)!.Value.GetProperty("status").GetString() == "blocked");
        return new { ok = true, checks, cadTriggered = false, customerTextBypass = false, fixtureOnly = true };
    }

    /// <summary>
    /// Uses EngineeringStateStore.Json options so tool arguments are serialized with the store's
    /// JSON settings.
    /// </summary>
    internal static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, EngineeringStateStore.Json);
}
