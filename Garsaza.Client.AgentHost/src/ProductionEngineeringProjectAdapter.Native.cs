/*
 * Runs a native CAD operation through a helper transport, checks its result with a separate
 * readback call, and records the outcome in the engineering store and on disk. RunNativeAsync
 * opens an intent in the store and writes a plan file. It then calls the helper's action or code
 * tool and then its readback tool, checks the readback through NativeReadback, writes evidence,
 * and registers and reconciles artifacts under a captured generation before writing a receipt.
 * NativeReplay, NativeStatus, RunStatus and PreviewNativeAsync all read that receipt from the
 * run's "code-<id>" folder. A failure that may have written documents leaves pending-recovery.json
 * instead. InspectRecoveryAsync uses that file and the plan to inspect the stopped run and writes
 * recovery-observation.json, which RecoveryProjection turns into a confirmation projection.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

sealed partial class ProductionEngineeringProjectAdapter : IEngineeringProjectAdapter
{
    /// <summary>
    /// Maps the readback's native parameters to fixed keys, adds geometry counts and linked drawing
    /// dimensions, and fails with READBACK_FAILED when a required value is missing. A parameter
    /// matches a key by exact name or by starting with the key plus "@", ignoring case, so
    /// "Length@BaseSketch@Part1" becomes "length". An unmatched name, a unit other than "mm", or a
    /// second value for the same key all throw.
    /// </summary>
    internal static EngineeringReadback NativeReadback(EngineeringContext context, EngineeringState state, JsonElement result,
        string operation, string modelHash, string drawingHash)
    {
        ValidateDocuments(context, state, result, modelHash, drawingHash, true);
        var nativeObjects = result.GetProperty("nativeObjects").EnumerateArray().ToArray();
        var prefix = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Length@BaseSketch"] = "length",
            ["Width@BaseSketch"] = "width",
            ["Thickness@BaseExtrude"] = "thickness",
            ["HoleDiameter@HoleSketch"] = "holeDiameter",
            ["HolePitch@HoleSketch"] = "holePitch"
        };
        var parameters = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var o in nativeObjects.Where(o => o.GetProperty("kind").GetString() == "parameter"))
        {
            var full = o.GetProperty("fullName").GetString();
            var match = prefix.SingleOrDefault(p => full == p.Key || full.StartsWith(p.Key + "@", StringComparison.OrdinalIgnoreCase));
            if (match.Key == null || o.GetProperty("unit").GetString() != "mm" || !parameters.TryAdd(match.Value, o.GetProperty("value").GetDouble()))
                throw new IOException("READBACK_FAILED");
        }
        var geometry = result.GetProperty("evidence").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "native_geometry").GetProperty("actual");
        var holes = geometry.GetProperty("sketchHoleCount").GetInt32();
        var solids = geometry.GetProperty("solidCount").GetInt32();
        parameters["holeCount"] = holes;
        var drawing = result.GetProperty("evidence").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "linked_drawing").GetProperty("actual");
        var linked = drawing.GetProperty("linkedDimensions").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble(), StringComparer.Ordinal);
        // Each key in ParameterKeys must appear both among the native parameters and among the
        // drawing's linked dimensions. Only presence is checked; the values are not compared with
        // each other.
        foreach (var key in ParameterKeys)
            if (!parameters.ContainsKey(key) || !linked.ContainsKey(key)) throw new IOException("READBACK_FAILED");
        var featureTypes = nativeObjects.Where(o => o.GetProperty("kind").GetString() == "feature").Select(o => o.GetProperty("nativeType").GetString()).Distinct(StringComparer.Ordinal).ToArray();
        // The model counts as saved only when at least two "native_open" entries report zero
        // errors and a read-only open. One such entry gives false.
        var saved = result.GetProperty("evidence").EnumerateArray().Count(e => e.GetProperty("kind").GetString() == "native_open" &&
            e.GetProperty("actual").GetProperty("errors").GetInt32() == 0 && e.GetProperty("actual").GetProperty("readOnly").GetBoolean()) >= 2;
        return new EngineeringReadback(operation, saved, modelHash, modelHash, parameters, holes, solids, featureTypes, linked);
    }

    /// <summary>
    /// The partial method cannot return a value, so it hands the started task back through the ref
    /// parameter.
    /// </summary>
    partial void RunNative(EngineeringContext context, EngineeringState state, string tool, JsonElement args, long generation, CancellationToken cancellationToken, ref Task<JsonElement>? run) =>
        run = RunNativeAsync(context, state, tool, args, generation, cancellationToken);

    /// <summary>
    /// One native run: its intent in the store, the helper's run and an independent readback under the native
    /// control authorization, then artifacts and readback reconciled while the turn is still current, and the
    /// receipt under code-requestId. A helper that left no answer may have written, so the run awaits recovery;
    /// any other failure ends it with its code.
    /// </summary>
    private async Task<JsonElement> RunNativeAsync(EngineeringContext context, EngineeringState state, string tool, JsonElement args, long generation, CancellationToken cancellationToken)
    {
        // The input hash covers the raw argument text, so any change to the arguments yields a
        // different hash for NativeReplay. The code tool always means "create_model" and takes its
        // application from the arguments, while the action tool always targets "solidworks".
        var id = RequiredId(args, "requestId"); var code = tool == "engineering_native_code"; var inputHash = HashText(args.GetRawText());
        var action = code ? "create_model" : RequiredText(args, "action"); var application = code ? RequiredText(args, "application") : "solidworks";
        context.RequireNoHostRecovery();
        // When the store reports that the intent should not execute, the stored status is returned
        // without calling the helper.
        var begun = await Task.Run(() => context.Store().BeginNative(id, state.Revision, action, state.ParameterRevision, state.SourceRevision), cancellationToken);
        if (!begun.ShouldExecute) return NativeOutput(context, id, begun.Operation.Status, inputHash, begun.State);
        // The run folder holds the receipt and a copy of the readback. NativeReplay and RunStatus
        // look for the receipt at this same path.
        var directory = Directory.CreateDirectory(Path.Combine(context.Directory, "code-" + id)).FullName;
        // The plan records the generation and call ids. InspectRecoveryAsync later reads this file
        // to choose a call, and it requires a newer generation than the one stored here.
        var plan = Path.Combine(context.Directory, "native-" + id + ".json"); Atomic(plan, new { generation, calls = new[] { id } });
        var output = "outputs/native-actions/" + id;
        // Every receipt carries the revisions and the input hash, so RunStatus can tell whether it
        // is stale and NativeReplay can detect an argument conflict.
        void Receipt(string status, object[] results) => Atomic(Path.Combine(directory, "receipt.json"),
            new { status, target = application, parameterRevision = state.ParameterRevision, sourceRevision = state.SourceRevision, inputHash, results });
        try
        {
            NativeProgress?.Invoke(context.SessionId, "正在原生软件中建模");
            // Builds the helper tool name from the application, for example "solidworks" with the
            // action tool gives "solidworks_native_action". Submitted code is validated against
            // the state's profile before it is sent.
            var helperTool = application + (code ? "_native_code" : "_native_action"); var request = Common(state, id);
            request[code ? "code" : "action"] = code ? ValidateActionCode(application, RequiredText(args, "code"), state.Profile) : action;
            request["parameters"] = new JsonObject(state.Parameters.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value)));
            request["outputDirectory"] = context.Scope.Resolve(output);
            // Each helper call is authorized for this id, object and generation before it is made.
            // VerifyNativeExecutionBinding then checks the response against the same three values.
            context.Authorize(id, state.ObjectId, generation);
            var result = await transport.CallAsync(context, helperTool, request, generation, cancellationToken);
            Successful(result, helperTool, request); VerifyNativeExecutionBinding(context, id, state.ObjectId, generation, result);
            var documents = result.GetProperty("documents");
            string model = context.Relative(documents.GetProperty("model").GetString()!), drawing = context.Relative(documents.GetProperty("drawing").GetString()!);
            // Both documents are hashed before the readback so that NativeReadback can compare the
            // readback's documents with these hashes.
            string modelHash = HashSavedNativeFile(context.Scope.Resolve(model)), drawingHash = HashSavedNativeFile(context.Scope.Resolve(drawing));
            // The readback is its own helper call that reopens the saved documents, recorded under the run for recovery.
            NativeProgress?.Invoke(context.SessionId, "正在独立读回模型与图纸");
            // The readback id is "readback-" followed by the first 32 characters of HashText(id).
            // The readback call is recorded under the run through AppendRecoveryCall before it is
            // authorized.
            var readbackId = "readback-" + HashText(id)[..32]; var readTool = application + "_readback";
            AppendRecoveryCall(context, id, readbackId); context.Authorize(readbackId, state.ObjectId, generation);
            var query = Common(state, readbackId); query["documents"] = new JsonObject { ["model"] = context.Scope.Resolve(model), ["drawing"] = context.Scope.Resolve(drawing) };
            var read = await transport.CallAsync(context, readTool, query, generation, cancellationToken);
            Successful(read, readTool, query); VerifyNativeExecutionBinding(context, readbackId, state.ObjectId, generation, read);
            var readback = NativeReadback(context, state, read, readbackId, modelHash, drawingHash);
            // The evidence is written into the outputs area and then copied into the run folder,
            // replacing any earlier copy.
            var evidence = output + "/readback.json"; WriteNewEvidence(context, evidence, read);
            File.Copy(context.Scope.Resolve(evidence), Path.Combine(directory, "readback.json"), true);
            context.Register(model, modelHash); context.Register(drawing, drawingHash);
            // Artifact ids join the request id and the kind, for example "<id>-native_part". Every
            // artifact shares the state's revisions and the readback's document revision.
            EngineeringArtifact Artifact(string kind, string path, string sha) => new(id + "-" + kind, state.ObjectId, kind, path, sha, state.ParameterRevision, state.SourceRevision,
                readback.DocumentRevision, "current", EngineeringStateStore.Dependencies(action));
            EngineeringArtifact[] artifacts = [Artifact("native_part", model, modelHash), Artifact("linked_drawing", drawing, drawingHash), Artifact("evidence", evidence, HashFile(context.Scope.Resolve(evidence)))];
            // The store reconciles artifacts and readback only through ReconcileCurrent for this
            // generation. If that throws, no verified receipt is written and the catch block
            // records the failure.
            var reconciled = await Task.Run(() => context.ReconcileCurrent(generation, () => context.Store().ReconcileNative(id, artifacts, readback)), cancellationToken);
            // The order of the results matters: PreviewNativeAsync reads the first entry as the
            // model and the second as the drawing.
            Receipt("verified", [new { path = model, sha256 = modelHash }, new { path = drawing, sha256 = drawingHash }]);
            Notify(context, reconciled.State);
            return NativeOutput(context, id, "verified", inputHash, reconciled.State);
        }
        catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException or OperationCanceledException)
        {
            // The failure code is CANCELLED for cancellation, and the message itself for an
            // IOException whose message is an upper-case code of 3 to 81 characters, such as
            // "READBACK_FAILED". Every other caught exception becomes NATIVE_RESULT_INVALID.
            // Exception types outside the filter propagate unchanged.
            var failure = exception is OperationCanceledException ? "CANCELLED"
                : exception is IOException && Regex.IsMatch(exception.Message, "^[A-Z][A-Z0-9_]{2,80}$") ? exception.Message : "NATIVE_RESULT_INVALID";
            // A run that started and left no receipt may have written its documents: its outcome is unknown.
            var run = AuditRun(context, id); var written = File.Exists(Path.Combine(run, "started.json")) && !File.Exists(Path.Combine(run, "receipt.json"));
            // The store records the failure along with whether the outcome is unknown. Only an
            // unknown outcome writes pending-recovery.json, pointing at this run's plan; otherwise
            // a failed or cancelled receipt with no results is written.
            var failed = context.Store().RecordNativeFailure(id, failure, written);
            if (written) Atomic(Path.Combine(context.Directory, "pending-recovery.json"), new { priorOperationId = id, objectId = state.ObjectId, generation, calls = new[] { id }, planPath = plan });
            else Receipt(failure == "CANCELLED" ? "cancelled" : "failed", []);
            Notify(context, failed.State);
            // The failure code is rethrown as the message of a new IOException, so callers see the
            // same code the store recorded.
            throw new IOException(failure);
        }
        finally { context.Quiesce(generation); }
    }

    /// <summary>
    /// The caller's current state is projected into the output, so a replayed answer shows present
    /// state and not state at the time of the receipt.
    /// </summary>
    private JsonElement NativeOutput(EngineeringContext context, string id, string status, string inputHash, EngineeringState state) =>
        JsonSerializer.SerializeToElement(new { requestId = id, status, inputHash, state = Project(context, state) }, EngineeringStateStore.Json);

    /// <summary>A request id that already has a receipt is answered from it again; the same id with other arguments is refused.</summary>
    private JsonElement? NativeReplay(EngineeringContext context, EngineeringState state, JsonElement args)
    {
        // Returns null when no receipt exists, which lets the caller run the request. The status
        // comes straight from the receipt, without RunStatus's stale check.
        var id = RequiredId(args, "requestId"); var path = Path.Combine(context.Directory, "code-" + id, "receipt.json");
        if (!File.Exists(path)) return null;
        var receipt = JsonNode.Parse(File.ReadAllText(path))!;
        return receipt["inputHash"]?.GetValue<string>() == HashText(args.GetRawText()) ? NativeOutput(context, id, receipt["status"]!.GetValue<string>(), HashText(args.GetRawText()), state)
            : throw new IOException("IDEMPOTENCY_CONFLICT");
    }

    /// <summary>A run's receipt as it stands now: verified only while its revisions are current and its files unchanged.</summary>
    private static JsonElement NativeStatus(EngineeringContext context, JsonElement args)
    {
        // Reads current state so that a verified receipt whose revisions or files changed is
        // reported as "stale". No receipt gives NATIVE_INTENT_NOT_FOUND.
        EngineeringProtocol.Exact(args, "requestId"); var id = RequiredId(args, "requestId");
        var state = context.Store().Read() ?? throw new IOException("STATE_NOT_INITIALIZED");
        var (status, _) = RunStatus(context, state, id);
        return JsonSerializer.SerializeToElement(new { requestId = id, status = status ?? throw new IOException("NATIVE_INTENT_NOT_FOUND") }, EngineeringStateStore.Json);
    }

    /// <summary>A run's receipt status (null without a receipt), stale for a verified run whose revisions or files changed since, and the receipt.</summary>
    private static (string? Status, JsonNode? Receipt) RunStatus(EngineeringContext context, EngineeringState state, string id)
    {
        var path = Path.Combine(context.Directory, "code-" + id, "receipt.json");
        if (!File.Exists(path)) return (null, null);
        var receipt = JsonNode.Parse(File.ReadAllText(path))!;
        var status = receipt["status"]!.GetValue<string>();
        // The receipt is current only when both revisions equal the state's and every listed file
        // still exists with its recorded hash. For example, a verified receipt recorded under
        // parameter revision "p1" reads back as "stale" once the state moves to "p2". A receipt
        // with no results passes the file check.
        var current = receipt["parameterRevision"]?.GetValue<string>() == state.ParameterRevision && receipt["sourceRevision"]?.GetValue<string>() == state.SourceRevision &&
            receipt["results"]!.AsArray().Select(r => (Path: context.Scope.Resolve(r!["path"]!.GetValue<string>()), Sha: r["sha256"]!.GetValue<string>())).All(r => File.Exists(r.Path) && HashSavedNativeFile(r.Path) == r.Sha);
        return (status == "verified" && !current ? "stale" : status, receipt);
    }

    /// <summary>
    /// The views (front, top, right, isometric) of a verified code run's saved files while they are current, drawn by
    /// the CAD helper's preview tool, beside its readback, into the run's folder; any other run is READBACK_FAILED.
    /// </summary>
    private async Task<JsonElement> PreviewNativeAsync(EngineeringContext context, JsonElement args, CancellationToken cancellationToken)
    {
        // Only a receipt that RunStatus still reports as "verified" can be previewed. The tool
        // name comes from the receipt's target, for example "solidworks_preview", and the images
        // go to the code run's own output folder.
        EngineeringProtocol.Exact(args, "requestId", "codeRunId");
        var id = RequiredId(args, "requestId"); var run = RequiredId(args, "codeRunId");
        var state = context.Store().Read() ?? throw new IOException("STATE_NOT_INITIALIZED");
        var (status, receipt) = RunStatus(context, state, run);
        if (status != "verified") throw new IOException("READBACK_FAILED");
        var operation = "preview-" + HashText(id)[..32]; var tool = receipt!["target"]!.GetValue<string>() + "_preview"; var output = "outputs/native-actions/" + run;
        var request = Common(state, operation); var results = receipt["results"]!.AsArray();
        request["documents"] = new JsonObject { ["model"] = context.Scope.Resolve(results[0]!["path"]!.GetValue<string>()), ["drawing"] = context.Scope.Resolve(results[1]!["path"]!.GetValue<string>()) };
        request["outputDirectory"] = context.Scope.Resolve(output);
        // This call captures its own generation, authorizes the preview operation under it, and
        // quiesces it in the finally block.
        var generation = context.CaptureGeneration(); context.Authorize(operation, state.ObjectId, generation);
        try
        {
            var response = await transport.CallAsync(context, tool, request, generation, cancellationToken);
            Successful(response, tool, request); VerifyNativeExecutionBinding(context, operation, state.ObjectId, generation, response);
            var previews = response.GetProperty("previews").EnumerateArray().Select(p => new { view = p.GetProperty("view").GetString()!, path = context.Relative(p.GetProperty("path").GetString()!), sha256 = p.GetProperty("sha256").GetString()! }).ToArray();
            // Every returned preview must name one of the four views, lie under the run's output
            // folder and match its stated hash. An empty previews list passes this check.
            if (previews.Any(p => p.view is not ("front" or "top" or "right" or "isometric") || !p.path.StartsWith(output + "/", StringComparison.Ordinal) || HashFile(context.Scope.Resolve(p.path)) != p.sha256))
                throw new IOException("READBACK_FAILED");
            return JsonSerializer.SerializeToElement(new { requestId = id, codeRunId = run, previews }, EngineeringStateStore.Json);
        }
        finally { context.Quiesce(generation); }
    }

    /// <summary>
    /// Returns null unless both the observation and the pending-recovery file exist, all three
    /// revisions match the current state, and the evidence file is registered with an unchanged
    /// hash. Otherwise it builds a projection that asks for confirmation, copying ids and the hash
    /// from the observation.
    /// </summary>
    private JsonNode? RecoveryProjection(EngineeringContext context, EngineeringState state)
    {
        var evidence = Path.Combine(context.Directory, "recovery-observation.json");
        if (!File.Exists(evidence) || !File.Exists(Path.Combine(context.Directory, "pending-recovery.json"))) return null;
        var root = JsonNode.Parse(File.ReadAllText(evidence))!.AsObject();
        if (root["stateRevision"]!.GetValue<string>() != state.Revision || root["sourceRevision"]!.GetValue<string>() != state.SourceRevision ||
            root["parameterRevision"]!.GetValue<string>() != state.ParameterRevision) return null;
        var relative = root["evidencePath"]!.GetValue<string>();
        if (!context.Registered(relative) || HashFile(context.Scope.Resolve(relative)) != root["evidenceSha256"]!.GetValue<string>()) return null;
        return new JsonObject
        {
            ["priorOperationId"] = root["priorOperationId"]!.DeepClone(),
            ["readbackOperationId"] = root["readbackOperationId"]!.DeepClone(),
            ["evidenceId"] = root["evidenceId"]!.DeepClone(),
            ["evidenceSha256"] = root["evidenceSha256"]!.DeepClone(),
            ["stateRevision"] = state.Revision,
            ["status"] = "awaiting_confirmation",
            ["confirmationRequired"] = true,
            ["executionStoppedConfirmed"] = true,
            ["summary"] = "已独立读取停止后的实际文档与保留证据。确认后关闭旧操作为失败状态，需重新核对参数再发起新的操作。"
        };
    }

    /// <summary>
    /// Inspects the run that pending-recovery.json names, using a new helper call under a newer
    /// generation. It records the result as evidence and as recovery-observation.json for
    /// RecoveryProjection.
    /// </summary>
    private async Task<JsonElement> InspectRecoveryAsync(EngineeringContext context, JsonElement args, CancellationToken cancellationToken)
    {
        EngineeringProtocol.Exact(args, "operationId", "objectId", "expectedRevision", "priorOperationId");
        var operation = RequiredId(args, "operationId"); var root = RequiredId(args, "priorOperationId");
        var state = await Task.Run(() => context.Store().Read() ?? throw new IOException("STATE_NOT_INITIALIZED"), cancellationToken);
        // The caller's object id and expected revision must match the stored state exactly;
        // otherwise REVISION_CONFLICT.
        if (state.ObjectId != RequiredId(args, "objectId") || state.Revision != RequiredId(args, "expectedRevision")) throw new IOException("REVISION_CONFLICT");
        var path = Path.Combine(context.Directory, "pending-recovery.json");
        // Recovery goes ahead only when the pending file and the state's last operation both name
        // the prior operation, and that operation is uncertain, running, failed or cancelled.
        if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path))!["priorOperationId"]!.GetValue<string>() != root || state.LastOperation?.OperationId != root ||
            state.LastOperation.Status is not ("uncertain" or "running" or "failed" or "cancelled")) throw new IOException("RECOVERY_NOT_REQUIRED");
        // The plan path is rebuilt from the prior id in the same way RunNativeAsync wrote it.
        var planPath = Path.Combine(context.Directory, "native-" + root + ".json");
        var plan = JsonNode.Parse(File.ReadAllText(planPath))!.AsObject();
        var calls = plan["calls"]!.AsArray().Select(p => p!.GetValue<string>()).ToArray();
        string? selected = null;
        // Calls are walked newest first, and only those whose run has a started.json count. The
        // newest started call is kept as a fallback. A call that has no receipt, or whose
        // receipt says "uncertain", and that has no resolution file yet replaces it and ends the
        // search.
        foreach (var call in calls.Reverse())
        {
            var run = AuditRun(context, call);
            if (!File.Exists(Path.Combine(run, "started.json"))) continue;
            // The helper for each started call must have exited before the call is considered. For
            // calls [A, B], B is checked first: a verified B becomes the fallback, and a started A
            // with no receipt and no resolution then replaces it.
            EnsureHelperExited(run); selected ??= call;
            var receiptPath = Path.Combine(run, "receipt.json");
            if (File.Exists(receiptPath) && JsonNode.Parse(File.ReadAllText(receiptPath))!["status"]!.GetValue<string>() != "uncertain") continue;
            if (!File.Exists(ResolutionPath(context, call))) { selected = call; break; }
        }
        // No call in the plan has started, so there is nothing to bind the inspection to.
        if (selected == null) throw new IOException("RECOVERY_BINDING_INVALID");
        var generation = context.CaptureGeneration();
        // The inspection must run under a later generation than the plan's. For example, plan
        // generation 5 with captured generation 5 throws, while 6 proceeds.
        if (generation <= plan["generation"]!.GetValue<long>()) throw new IOException("RECOVERY_REQUIRED");
        AppendRecoveryCall(context, root, operation); context.Authorize(operation, state.ObjectId, generation);
        try
        {
            var request = Common(state, operation); request["uncertainOperationId"] = selected;
            var response = await transport.CallAsync(context, "solidworks_inspect_recovery", request, generation, cancellationToken);
            Successful(response, "solidworks_inspect_recovery", request);
            VerifyNativeExecutionBinding(context, operation, state.ObjectId, generation, response);
            // The helper's answer is discarded as CANCELLED if the turn lost its generation while
            // the call ran.
            if (!context.Current(generation)) throw new IOException("CANCELLED");
            var actual = response.GetProperty("evidence").EnumerateArray().Single(e => e.GetProperty("kind").GetString() == "recovery_observation").GetProperty("actual");
            // The observation must confirm that execution stopped, that documents and the solid
            // count were observed, that reconciliation is safe, and that it ran under this exact
            // generation.
            if (!actual.GetProperty("executionStoppedConfirmed").GetBoolean() || !actual.GetProperty("documentsObserved").GetBoolean() || !actual.GetProperty("reconciliationSafe").GetBoolean() ||
                !actual.GetProperty("solidCountObserved").GetBoolean() || actual.GetProperty("solidCount").ValueKind != JsonValueKind.Number || actual.GetProperty("controlGeneration").GetInt64() != generation)
                throw new IOException("RECOVERY_REQUIRED");
            VerifyRecoveryBindings(context, selected, state.ObjectId, actual.GetProperty("bindings"));
            // The evidence file is named after the inspection operation and hashed once it is
            // written, so RecoveryProjection can detect later changes.
            var evidencePath = Path.Combine("outputs", "engineering", "recovery-" + operation + ".json"); WriteNewEvidence(context, evidencePath, response);
            var evidenceSha = HashFile(context.Scope.Resolve(evidencePath));
            var readback = new EngineeringRecoveryReadback(operation, true, actual.GetProperty("nativeDocumentPresent").GetBoolean(), actual.GetProperty("savedAndReopened").GetBoolean(),
                actual.GetProperty("documentRevision").GetString()!,
                actual.GetProperty("parameters").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble(), StringComparer.Ordinal),
                actual.GetProperty("solidCount").GetInt32(), actual.GetProperty("nativeFeatureTypes").EnumerateArray().Select(p => p.GetString()!).ToArray(),
                context.Relative(evidencePath), evidenceSha, true);
            // The pending file is rewritten with the plan's original generation and calls, not the
            // inspection's generation.
            Atomic(path, new { priorOperationId = root, objectId = state.ObjectId, generation = plan["generation"]!.GetValue<long>(), calls, planPath });
            // The observation stores the revisions that RecoveryProjection compares, the evidence
            // path and hash, and a hash of the inspection run's receipt.
            Atomic(Path.Combine(context.Directory, "recovery-observation.json"), new { priorOperationId = root, mcpOperationId = selected, readbackOperationId = operation,
                stateRevision = state.Revision, sourceRevision = state.SourceRevision, parameterRevision = state.ParameterRevision, stopGeneration = generation,
                evidenceId = "recovery-" + operation, evidencePath = context.Relative(evidencePath), evidenceSha256 = evidenceSha, bindings = actual.GetProperty("bindings"),
                observation = readback, mcpResolutionRequired = actual.GetProperty("mcpResolutionRequired").GetBoolean(),
                readbackReceiptSha256 = HashFile(Path.Combine(AuditRun(context, operation), "receipt.json")) });
            // The store's state is not changed here; listeners are notified and the projection is
            // returned.
            Notify(context, state);
            return JsonSerializer.SerializeToElement(new { projection = Project(context, state), pendingRecoveryCreated = true, lockAcquired = true }, EngineeringStateStore.Json);
        }
        finally { context.Quiesce(generation); }
    }
}
