/*
 * Confirms a customer-approved recovery for an engineering operation that ended in an uncertain
 * state, then reconciles project state from a recorded observation. ConfirmRecovery binds the
 * command to a saved observation and to audit-run files by hash, and stores a guard record before
 * any side effect. It then reconciles the stopped native run, writes a durable confirmation and a
 * decision-log entry, and runs one read-only inspection probe whose evidence must match those
 * bindings. A retry with the same operation id resumes from the guard and returns the stored
 * outcome once finished. The helpers hash audit runs, check helper-process exit and parse explicit
 * millimetre dimensions from requirement text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed partial class ProductionEngineeringProjectAdapter : IEngineeringProjectAdapter
{
    private EngineeringCommandOutcome ConfirmRecovery(EngineeringContext context, EngineeringCommand command)
    {
        // The guard file is keyed by operation id and makes the whole method idempotent: it holds
        // the input hash, the observation snapshot and, once finished, the receipt.
        string guard = Path.Combine(context.Directory, "customer-recovery-" + command.OperationId + ".json");
        // The resolution id is derived only from the operation id, so every retry of one
        // confirmation gets the same id unless a durable resolution file later overrides it.
        string resolutionId = "recovery-" + HashText(command.OperationId)[..32];
        // Hashing the whole serialized command means a reused operation id with any different
        // field fails the check below instead of replaying.
        string inputHash = HashText(JsonSerializer.Serialize(command, EngineeringStateStore.Json));
        JsonObject record = File.Exists(guard) ? JsonNode.Parse(File.ReadAllText(guard))!.AsObject() : null;
        if (record is not null)
        {
            if (record["inputHash"]!.GetValue<string>() != inputHash)
            {
                throw new IOException("IDEMPOTENCY_CONFLICT");
            }

            // A stored receipt means an earlier attempt reached the end, so its outcome is
            // returned without touching state or calling the transport again.
            if (record["receipt"] is JsonNode existing)
            {
                return JsonSerializer.Deserialize<EngineeringCommandOutcome>(existing.ToJsonString(), EngineeringStateStore.Json)!;
            }
        }

        // A retry reuses the observation snapshot saved in the guard, so later changes to
        // recovery-observation.json cannot alter a confirmation already in progress.
        JsonObject info = record?["observationRecord"]?.DeepClone().AsObject()
            ?? JsonNode.Parse(File.ReadAllText(Path.Combine(context.Directory, "recovery-observation.json")))!.AsObject();
        EngineeringState state = context.Store().Read() ?? throw new IOException("STATE_NOT_INITIALIZED");
        if (state.ObjectId != command.ObjectId)
        {
            throw new IOException("TOOL_RESULT_SCOPE_MISMATCH");
        }
        // The revision check runs only on a first attempt: once the guard exists, an earlier
        // attempt may already have reconciled state below and moved its revision.
        if (record is null && (state.Revision != command.ExpectedRevision || info["stateRevision"]!.GetValue<string>() != state.Revision))
        {
            throw new IOException("REVISION_CONFLICT");
        }
        // Each id and hash the customer approved must equal the value in the observation, so
        // approval cannot be attached to different evidence.
        foreach (string field in new[] { "priorOperationId", "readbackOperationId", "evidenceId", "evidenceSha256" })
        {
            if (command.Payload.GetProperty(field).GetString() != info[field]!.GetValue<string>())
            {
                throw new IOException("RECOVERY_BINDING_INVALID");
            }
        }
        if (state.SourceRevision != info["sourceRevision"]!.GetValue<string>() || state.ParameterRevision != info["parameterRevision"]!.GetValue<string>())
        {
            throw new IOException("SOURCE_CHANGED");
        }
        // The uncertain operation's audit run must still hash to the recorded bindings and its
        // helper must have exited before anything is changed.
        string mcpOp = info["mcpOperationId"]!.GetValue<string>();
        JsonElement bindings = JsonSerializer.SerializeToElement(info["bindings"]);
        VerifyRecoveryBindings(context, mcpOp, command.ObjectId, bindings);
        string evidence = info["evidencePath"]!.GetValue<string>();
        RequireRegistered(context, evidence, info["evidenceSha256"]!.GetValue<string>());
        string readback = info["readbackOperationId"]!.GetValue<string>();
        // The readback run's receipt must be byte-identical to the one observed; any change is
        // treated like a source change.
        if (HashFile(Path.Combine(AuditRun(context, readback), "receipt.json")) != info["readbackReceiptSha256"]!.GetValue<string>())
        {
            throw new IOException("SOURCE_CHANGED");
        }
        // The guard is written before the first side effect, so a crash after this point leaves a
        // record that lets the retry skip the revision check and reuse the same snapshot.
        record ??= new JsonObject {
            ["inputHash"] = inputHash, ["confirmationId"] = command.OperationId,
            ["confirmedBy"] = "customer", ["approved"] = true, ["observationRecord"] = info.DeepClone()
        };
        Atomic(guard, record);
        var observation = JsonSerializer.Deserialize<EngineeringRecoveryReadback>(info["observation"]!.ToJsonString(), EngineeringStateStore.Json)!;
        // The close proof is keyed by the prior operation and written only once; re-reading it
        // makes the first written observation win across retries and confirmations.
        string proof = Path.Combine(context.Directory, "project-recovery-close-" + info["priorOperationId"]!.GetValue<string>() + ".json");
        if (!File.Exists(proof))
        {
            Atomic(proof, new { objectId = command.ObjectId, observation });
        }
        var close = JsonNode.Parse(File.ReadAllText(proof))!.AsObject();
        if (close["objectId"]!.GetValue<string>() != command.ObjectId)
        {
            throw new IOException("RECOVERY_BINDING_INVALID");
        }
        var copy = JsonSerializer.Deserialize<EngineeringRecoveryReadback>(close["observation"]!.ToJsonString(), EngineeringStateStore.Json)!;
        // Reconciliation uses the copy read back from the proof file, not the in-memory
        // observation, so repeated attempts reconcile from identical input.
        EngineeringCommandResult result = context.Store().ReconcileStoppedNative(info["priorOperationId"]!.GetValue<string>(), copy);
        string recovery = Path.Combine(context.Directory, "recovery-proof-" + command.OperationId + ".json");
        var binding = new JsonObject
        {
            ["resolutionId"] = resolutionId, ["uncertainOperationId"] = mcpOp, ["objectId"] = command.ObjectId,
            ["intentSha256"] = bindings.GetProperty("intentSha256").GetString(), ["receiptSha256"] = bindings.GetProperty("receiptSha256").GetString(), ["helperLifecycleSha256"] = bindings.GetProperty("helperLifecycleSha256").GetString(), ["readbackOperationId"] = readback,
            ["readbackReceiptSha256"] = info["readbackReceiptSha256"]!.DeepClone(),
            ["stopGeneration"] = info["stopGeneration"]!.DeepClone()
        };
        // The durable copy is cloned before confirmationFile and confirmationSha256 are added to
        // the binding, so the confirmation file never contains its own hash.
        var durable = binding.DeepClone().AsObject();
        durable["schemaVersion"] = 2;
        durable["approved"] = true;
        durable["confirmedBy"] = "customer";
        durable["confirmationId"] = "confirmation-" + HashText(command.OperationId)[..32];
        durable["customerOperationId"] = command.OperationId;
        durable["sessionId"] = context.SessionId;
        durable["evidenceId"] = info["evidenceId"]!.DeepClone();
        durable["evidenceSha256"] = info["evidenceSha256"]!.DeepClone();
        durable["stateRevision"] = info["stateRevision"]!.DeepClone();
        durable["projectRevision"] = result.State.Revision;
        durable["projectOperationStatus"] = result.Operation.Status;
        Atomic(recovery, durable);
        binding["confirmationFile"] = recovery;
        binding["confirmationSha256"] = HashFile(recovery);
        JsonObject log = JsonNode.Parse(File.ReadAllText(context.RecoveryDecisions))!.AsObject();
        log["schemaVersion"] = 2;
        JsonArray decisions = log["decisions"]!.AsArray();
        // SingleOrDefault throws if the log already holds more than one decision for this
        // uncertain operation.
        JsonNode existingDecision = decisions.SingleOrDefault(p => p!["uncertainOperationId"]!.GetValue<string>() == mcpOp);
        string pendingResolution = ResolutionPath(context, mcpOp);
        // An existing durable resolution takes precedence: its stored decision replaces the new
        // binding, must agree on every identity and hash field, and supplies the resolution id;
        // the log's decisions are then left unchanged.
        if (File.Exists(pendingResolution))
        {
            JsonObject durableResolution = JsonNode.Parse(File.ReadAllText(pendingResolution))!.AsObject();
            binding = durableResolution["decision"]!.DeepClone().AsObject();
            foreach (string field in new[] { "uncertainOperationId", "objectId", "intentSha256", "receiptSha256", "helperLifecycleSha256" })
            {
                string expected = binding[field]!.ToJsonString();
                // Each stored field is compared as serialized JSON text against the value computed
                // here, so a type or null difference also counts as a mismatch.
                JsonValue actual = field == "uncertainOperationId" ? JsonValue.Create(mcpOp) : field == "objectId" ? JsonValue.Create(command.ObjectId) : JsonValue.Create(bindings.GetProperty(field).GetString());
                if (expected != actual.ToJsonString())
                {
                    throw new IOException("RECOVERY_BINDING_INVALID");
                }
            }
            if (durableResolution["automaticReplayAllowed"]!.GetValue<bool>() || !durableResolution["originalHistoryPreserved"]!.GetValue<bool>())
            {
                throw new IOException("RECOVERY_BINDING_INVALID");
            }
            resolutionId = binding["resolutionId"]!.GetValue<string>();
        }
        else if (existingDecision is null)
        {
            decisions.Add(binding);
        }
        else if (!JsonNode.DeepEquals(existingDecision, binding))
        {
            // A differing earlier decision is archived once under its own resolution id before
            // being replaced; a second supersede of the same id keeps the first archive.
            string prior = Path.Combine(context.Directory, "superseded-decision-" + existingDecision["resolutionId"]!.GetValue<string>() + ".json");
            if (!File.Exists(prior))
            {
                Atomic(prior, existingDecision);
            }
            decisions.Remove(existingDecision);
            decisions.Add(binding);
        }
        Atomic(context.RecoveryDecisions, log);
        long gen = context.Generation;
        string operation = "recovery-probe-" + Guid.NewGuid().ToString("N");
        // The probe gets a fresh random id and an authorization file naming the resolution and the
        // current control generation.
        Atomic(Path.Combine(context.Directory, operation + ".json"), new { authorizationId = resolutionId, purpose = command.OperationId, generation = gen });
        // The probe is registered in the prior operation's call list before authorization, so
        // AllRecoveryCallsClosed also checks this call if a helper run for it starts.
        AppendRecoveryCall(context, info["priorOperationId"]!.GetValue<string>(), operation);
        context.AuthorizeReadOnly(operation, command.ObjectId, gen);
        try
        {
            JsonObject request = Common(state, operation);
            request["uncertainOperationId"] = mcpOp;
            // The transport call is awaited synchronously with no cancellation; staleness is
            // detected afterwards through the generation check.
            JsonElement read = transport.CallAsync(
                    context, "solidworks_inspect_recovery", request, gen, CancellationToken.None).GetAwaiter().GetResult();
            Successful(read, "solidworks_inspect_recovery", request);
            VerifyNativeExecutionBinding(context, operation, command.ObjectId, gen, read);
            // Single requires exactly one resolution evidence entry; zero or duplicate entries
            // throw rather than pick one.
            JsonElement resolutionEvidence = read.GetProperty("evidence").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "mcp_recovery_resolution").GetProperty("actual");
            bool resolutionRequired = info["mcpResolutionRequired"]!.GetValue<bool>();
            if (!resolutionEvidence.GetProperty("resolved").GetBoolean())
            {
                throw new IOException("RECOVERY_REQUIRED");
            }
            if (resolutionEvidence.GetProperty("uncertainOperationId").GetString() != mcpOp || resolutionEvidence.GetProperty("mcpResolutionRequired").GetBoolean() != resolutionRequired || !resolutionEvidence.GetProperty("originalHistoryPreserved").GetBoolean() || resolutionEvidence.GetProperty("automaticReplayAllowed").GetBoolean())
            {
                throw new IOException("RECOVERY_BINDING_INVALID");
            }
            JsonElement observationEvidence = read.GetProperty("evidence").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "recovery_observation").GetProperty("actual");
            // The observation evidence must confirm a stop under this same generation, agree with
            // the resolution evidence on prior receipt status and on whether a resolution is
            // required, and report a numeric solid count.
            if (!observationEvidence.GetProperty("executionStoppedConfirmed").GetBoolean() || observationEvidence.GetProperty("controlGeneration").GetInt64() != gen || observationEvidence.GetProperty("priorReceiptStatus").GetString() != resolutionEvidence.GetProperty("priorReceiptStatus").GetString() || observationEvidence.GetProperty("mcpResolutionRequired").GetBoolean() != resolutionRequired || !observationEvidence.GetProperty("documentsObserved").GetBoolean() || !observationEvidence.GetProperty("reconciliationSafe").GetBoolean() || !observationEvidence.GetProperty("solidCountObserved").GetBoolean() || observationEvidence.GetProperty("solidCount").ValueKind != JsonValueKind.Number)
            {
                throw new IOException("RECOVERY_REQUIRED");
            }
            VerifyRecoveryBindings(context, mcpOp, command.ObjectId, observationEvidence.GetProperty("bindings"));
            // When no resolution is required, the probe must not report any resolution id or hash.
            if (!resolutionRequired && (resolutionEvidence.GetProperty("resolutionId").ValueKind != JsonValueKind.Null || resolutionEvidence.GetProperty("resolutionSha256").ValueKind != JsonValueKind.Null))
            {
                throw new IOException("RECOVERY_BINDING_INVALID");
            }
            if (info["mcpResolutionRequired"]!.GetValue<bool>())
            {
                if (!File.Exists(pendingResolution))
                {
                    throw new IOException("RECOVERY_REQUIRED");
                }
                JsonObject durableResolution = JsonNode.Parse(File.ReadAllText(pendingResolution))!.AsObject();
                // When a resolution is required, its file must be unchanged since the decision was
                // taken from it, must still forbid automatic replay, and its hash must be the one
                // the probe reports.
                if (!JsonNode.DeepEquals(durableResolution["decision"], binding) || durableResolution["automaticReplayAllowed"]!.GetValue<bool>() || resolutionEvidence.GetProperty("resolutionId").GetString() != resolutionId || resolutionEvidence.GetProperty("resolutionSha256").GetString() != HashFile(pendingResolution))
                {
                    throw new IOException("RECOVERY_BINDING_INVALID");
                }
            }
            // A newer generation started during the probe invalidates the read-only authorization,
            // so the result is discarded.
            if (!context.ReadOnlyCurrent(gen))
            {
                throw new IOException("CANCELLED");
            }
            string root = info["priorOperationId"]!.GetValue<string>();
            // The pending-recovery marker is cleared by renaming it only when every recorded call
            // for the prior operation is closed; if a retry finds it already renamed, the renamed
            // file must belong to the same prior operation.
            if (AllRecoveryCallsClosed(context, root))
            {
                string pending = Path.Combine(context.Directory, "pending-recovery.json");
                string resolved = Path.Combine(context.Directory, "resolved-guard-" + command.OperationId + ".json");
                if (File.Exists(pending))
                {
                    File.Move(pending, resolved);
                }
                else if (!File.Exists(resolved) || JsonNode.Parse(File.ReadAllText(resolved))!["priorOperationId"]!.GetValue<string>() != root)
                {
                    throw new IOException("RECOVERY_BINDING_INVALID");
                }
            }
            var operationRecord = new EngineeringOperation(command.OperationId, "confirm_recovery", "succeeded", result.State.ParameterRevision, result.State.SourceRevision, result.Operation.DocumentRevision, DateTimeOffset.UtcNow, null, null);
            var outcome = new EngineeringCommandOutcome(Project(context, result.State), JsonSerializer.SerializeToElement(operationRecord, EngineeringStateStore.Json), null);
            // Saving the receipt into the guard is the last durable step; from here a retry
            // returns this outcome at the top of the method.
            record["receipt"] = JsonSerializer.SerializeToNode(outcome, EngineeringStateStore.Json);
            Atomic(guard, record);
            Notify(context, result.State);
            return outcome;
        }
        finally
        {
            // Quiesce runs on every exit path after authorization, including failed checks and
            // transport errors.
            context.Quiesce(gen);
        }
    }

    /// <summary>
    /// Resolution files live in the audit tree under a hash of the operation id, so ids never
    /// appear directly in file names.
    /// </summary>
    private static string ResolutionPath(EngineeringContext context, string operation) => Path.Combine(context.Audit, "recovery-resolutions", "resolved-" + HashText(operation) + ".json");
    private static void AppendRecoveryCall(EngineeringContext context, string root, string operation)
    {
        // The lock serializes read-modify-write of the call list only among callers sharing this
        // context's RecoverySync object.
        lock (context.RecoverySync)
        {
            string path = Path.Combine(context.Directory, "native-" + root + ".json");
            var record = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            JsonArray calls = record["calls"]!.AsArray();
            // Adding is skipped for an id already listed, so repeated registration leaves the file
            // unchanged.
            if (!calls.Any(c => c!.GetValue<string>() == operation))
            {
                calls.Add(operation);
                Atomic(path, record);
            }
        }
    }

    /// <summary>
    /// Returns true only when each call is never started, or has an exited helper and either a
    /// receipt whose status is not uncertain or a resolution file; an empty list returns true.
    /// </summary>
    private static bool AllRecoveryCallsClosed(EngineeringContext context, string root)
    {
        var record = JsonNode.Parse(File.ReadAllText(Path.Combine(context.Directory, "native-" + root + ".json")))!.AsObject();
        foreach (JsonNode call in record["calls"]!.AsArray())
        {
            string operation = call!.GetValue<string>();
            string run = AuditRun(context, operation);
            if (!File.Exists(Path.Combine(run, "started.json")))
            {
                continue;
            }
            // EnsureHelperExited throws rather than returning false, so a still-running helper
            // aborts the whole confirmation.
            EnsureHelperExited(run);
            string receipt = Path.Combine(run, "receipt.json");
            if (File.Exists(receipt) && JsonNode.Parse(File.ReadAllText(receipt))!["status"]!.GetValue<string>() != "uncertain")
            {
                continue;
            }
            if (!File.Exists(ResolutionPath(context, operation)))
            {
                return false;
            }
        }
        return true;
    }

    internal static string AuditRun(EngineeringContext context, string operation) => Path.Combine(context.Audit, "op-" + HashText(operation));
    /// <summary>
    /// Throws unless the helper record shows a completed exit with a numeric exit code and no live
    /// process matches that pid and start time.
    /// </summary>
    internal static void EnsureHelperExited(string run)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(run, "helper-process.json")));
        JsonElement process = document.RootElement;
        int pid = process.GetProperty("pid").GetInt32();
        // The start time is accepted as a JSON number or an unsigned digit string; anything else
        // is treated as unknown.
        long? startFileTime = process.TryGetProperty("startFileTime", out JsonElement st)
            ? st.ValueKind == JsonValueKind.Number ? st.GetInt64()
            : st.ValueKind == JsonValueKind.String && long.TryParse(st.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out long parsed) ? parsed : null
            : null;
        if (!process.GetProperty("exited").GetBoolean() || !process.TryGetProperty("exitCode", out JsonElement exitCode) || exitCode.ValueKind != JsonValueKind.Number)
        {
            throw new IOException("STOP_PROOF_UNAVAILABLE");
        }
        try
        {
            using Process live = Process.GetProcessById(pid);
            // A live process with the same pid counts as the helper when no start time was
            // recorded or its start time matches; a matching pid with a different start time is a
            // reused pid and is ignored.
            if (!live.HasExited && (!startFileTime.HasValue || live.StartTime.ToUniversalTime().ToFileTimeUtc() == startFileTime.Value))
            {
                throw new IOException("RECOVERY_REQUIRED");
            }
        }
        catch (ArgumentException) { return; }
    }

    /// <summary>
    /// Rehashes the intent, receipt and helper-lifecycle files of the operation's audit run and
    /// requires each to equal the recorded bindings; the run's helper must also have exited.
    /// </summary>
    internal static void VerifyRecoveryBindings(EngineeringContext context, string operation, string objectId, JsonElement bindings)
    {
        string run = AuditRun(context, operation);
        EnsureHelperExited(run);
        // Runs without a real receipt are checked against the recovery-inferred receipt instead.
        string receiptName = File.Exists(Path.Combine(run, "receipt.json")) ? "receipt.json" : "recovery-inferred-receipt.json";
        if (bindings.GetProperty("uncertainOperationId").GetString() != operation || bindings.GetProperty("objectId").GetString() != objectId
            || bindings.GetProperty("intentSha256").GetString() != HashFile(Path.Combine(run, "intent.json"))
            || bindings.GetProperty("receiptSha256").GetString() != HashFile(Path.Combine(run, receiptName))
            || bindings.GetProperty("helperLifecycleSha256").GetString() != HashFile(Path.Combine(run, "helper-process.json")))
        {
            throw new IOException("RECOVERY_BINDING_INVALID");
        }
        string? output = bindings.GetProperty("outputFile").GetString();
        // A missing output file hashes to null, so a recorded null outputSha256 requires the file
        // to still be absent and any recorded hash requires it present and unchanged.
        string? actual = File.Exists(context.Scope.Resolve(output!)) ? HashFile(context.Scope.Resolve(output!)) : null;
        if (bindings.GetProperty("outputSha256").GetString() != actual)
        {
            throw new IOException("SOURCE_CHANGED");
        }
    }
    /// <summary>
    /// Extracts length, width, thickness, hole diameter, hole count and hole pitch from Chinese
    /// requirement text, keeping a value only when it is unambiguous.
    /// </summary>
    internal static Dictionary<string, double?> ExplicitRequirementValues(string text)
    {
        var patterns = new Dictionary<string, string> {
            ["length"] = @"(?:长度|长)\s*[:：=]?\s*(?<v>\d+(?:\.\d+)?)\s*mm",
            ["width"] = @"(?:宽度|宽)\s*[:：=]?\s*(?<v>\d+(?:\.\d+)?)\s*mm",
            ["thickness"] = @"(?:厚度|厚)\s*[:：=]?\s*(?<v>\d+(?:\.\d+)?)\s*mm",
            ["holeDiameter"] = @"(?:孔径|直径|Ø|Φ)\s*[:：=]?\s*(?<v>\d+(?:\.\d+)?)\s*mm",
            ["holeCount"] = @"孔数\s*[:：=]?\s*(?<v>\d+)\s*(?:个|处|，|、|。|$)",
            ["holePitch"] = @"(?:孔中心距|孔中心距离|孔距)\s*[:：=]?\s*(?<v>\d+(?:\.\d+)?)\s*mm" };
        var result = new Dictionary<string, double?>();
        foreach (var (name, pattern) in patterns)
        {
            // Identical repeats collapse, so "长度 100mm … 长 100mm" yields one value of 100, while
            // 100 and 120 together yield two values and the key is left out.
            double[] values = Regex.Matches(text, pattern, RegexOptions.IgnoreCase).Select(m => double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture)).Distinct().ToArray();
            // Zero, negative-free but non-finite parses and conflicting values are dropped, so a
            // missing key means absent or ambiguous; no key is ever stored with null.
            if (values.Length == 1 && double.IsFinite(values[0]) && values[0] > 0)
            {
                result[name] = values[0];
            }
        }
        return result;
    }
}
