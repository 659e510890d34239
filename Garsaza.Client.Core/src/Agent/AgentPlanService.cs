/*
 * Runs an agent-driven prepare, review and local-execute workflow for plate plans and CAD plans,
 * keeping its state in per-run files under .garsaza/agent/<runId>. A prepare call fixes the run's
 * revision and input hash in binding.json, then writes an intent record and a prepared record.
 * Status calls rebuild the result from those files and the plan store. Review and the local
 * execute methods both route back through Call, which takes an exclusive lock file, so they call
 * it only while that lock is not held. Every locked step first re-reads the workspace's cloud
 * binding and compares it with the settings.
 */
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Platform;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Agent;

/// <summary>
/// Each instance is tied to one settings object, and every method rejects work whose binding file
/// no longer matches it.
/// </summary>
public sealed class AgentPlanService
{
    /// <summary>
    /// Also compared by equality against the Scope carried by review objects, so a review made
    /// under other settings is refused.
    /// </summary>
    private readonly McpSettings settings;
    /// <summary>
    /// Resolves every agent and plan path inside the workspace root.
    /// </summary>
    private readonly WorkspaceScope scope;
    /// <summary>
    /// The plan store that prepared records point into, by plan id and plan hash.
    /// </summary>
    private readonly PlatePlanStore store;
    /// <summary>
    /// Trusts a CAD result only when cad.status reports completed, the result is not marked as
    /// authorized, and local geometry validation is recorded; anything else throws
    /// AGENT_RESULT_NOT_COMPLETED.
    /// </summary>
    public AgentCadCompletion ReadCompletedCad(string runId)
    {
        AgentJson.Hex(runId, 64);
        CadIntent intent = store.Read<CadIntent>(FileFor(runId, "cad-intent.json"));
        // Builds status arguments from the stored intent: the original call id becomes
        // PrepareCallId, and Cad is cleared because CallCad rejects Cad on non-prepare calls.
        AgentArguments arguments = intent.Arguments with
        {
            CallId = "local_completed_result",
            Cad = null,
            PrepareCallId = intent.Arguments.CallId
        };
        AgentResult status = Call("cad.status", arguments);
        if (status.Status != "completed" || status.ExecutionAuthorized ||
            status.Evidence?.GeometryValidatedLocally != true)
        {
            throw new IOException("AGENT_RESULT_NOT_COMPLETED");
        }
        return new AgentCadCompletion(arguments, status);
    }

    /// <summary>
    /// Tells CAD runs from plate runs by whether cad-intent.json exists.
    /// </summary>
    public bool HasCadPlan(string runId)
    {
        AgentJson.Hex(runId, 64);
        return File.Exists(FileFor(runId, "cad-intent.json"));
    }

    /// <summary>
    /// Serves cad.prepare and cad.status for one run, mirroring the plate path in Call but storing
    /// cad-intent.json and cad-prepared.json and asking CadAdapter for validation and evidence.
    /// </summary>
    private AgentResult CallCad(string tool, AgentArguments args)
    {
        AgentJson.Hex(args.RunId, 64);
        AgentJson.Key(args.CallId);
        AgentJson.Hex(args.InputHash, 64);
        // Revision must lie in 1..32 inclusive, and plate Parameters never belong on a CAD call.
        if (args.Revision is < 1 or > 32 || args.Parameters is not null)
        {
            throw new IOException("AGENT_ARGUMENT_INVALID");
        }
        // Prepare needs a Cad payload and an empty PrepareCallId; status needs no payload and a
        // valid PrepareCallId naming the prepare call.
        bool prepare = tool == "cad.prepare";
        if (prepare)
        {
            if (args.Cad is null || args.PrepareCallId != "")
            {
                throw new IOException("AGENT_ARGUMENT_INVALID");
            }
            CadCatalog.Validate(args.Cad);
        }
        else
        {
            if (args.Cad is not null)
            {
                throw new IOException("AGENT_ARGUMENT_INVALID");
            }
            AgentJson.Key(args.PrepareCallId);
        }
        using FileStream agentLock = Lock();
        // Re-checked under the lock because the binding file may have changed since the
        // constructor ran.
        CheckBinding();
        // One run id holds either a plate plan or a CAD plan, never both; the plate path makes the
        // reverse check.
        if (File.Exists(FileFor(args.RunId, "prepare-intent.json")))
        {
            throw new IOException("AGENT_CALL_CONFLICT");
        }
        string bindingFile = FileFor(args.RunId, "binding.json");
        Binding binding = new(args.RunId, args.Revision, args.InputHash);
        // The first prepare fixes run id, revision and input hash for the run; later calls with
        // any other triple get AGENT_REVISION_CONFLICT, and a status call before any prepare gets
        // AGENT_PREPARE_REQUIRED.
        if (File.Exists(bindingFile))
        {
            if (store.Read<Binding>(bindingFile) != binding)
            {
                throw new IOException("AGENT_REVISION_CONFLICT");
            }
        }
        else
        {
            if (!prepare)
            {
                throw new IOException("AGENT_PREPARE_REQUIRED");
            }
            store.WriteNew(bindingFile, binding);
        }
        string intentFile = FileFor(args.RunId, "cad-intent.json");
        string preparedFile = FileFor(args.RunId, "cad-prepared.json");
        CadAdapter cadAdapter = new(settings);
        if (prepare)
        {
            // The intent stores a hash of the full arguments so a repeated prepare can be matched,
            // and so later reads can detect an edited file.
            CadIntent expectedIntent = new(
                AgentJson.Hash(args),
                args);
            // Repeating the same prepare call is idempotent and falls through to a status answer;
            // different arguments under the same run are a conflict.
            if (File.Exists(intentFile))
            {
                CadIntent existing = store.Read<CadIntent>(intentFile);
                if (existing != expectedIntent)
                {
                    throw new IOException("AGENT_CALL_CONFLICT");
                }
                // Intent is written before the prepared record, so an intent without one means a
                // prepare stopped between the two writes; the outcome is unknown and the call
                // refuses to guess.
                if (!File.Exists(preparedFile))
                {
                    throw new IOException("AGENT_PREPARATION_UNCERTAIN");
                }
            }
            else
            {
                store.WriteNew(intentFile, expectedIntent);
                store.WriteNew(preparedFile, cadAdapter.Prepare(args.Cad!));
            }
        }
        CadIntent intent = store.Read<CadIntent>(intentFile);
        CadPrepared prepared = store.Read<CadPrepared>(preparedFile);
        // Cross-checks the stored files against the caller: the intent must still hash to its own
        // arguments, belong to the prepare call being referenced, match the run's binding, and
        // carry the same Cad as the prepared record.
        if (intent.Hash != AgentJson.Hash(intent.Arguments)
            || intent.Arguments.CallId != (prepare ? args.CallId : args.PrepareCallId)
            || intent.Arguments.RunId != args.RunId || intent.Arguments.Revision != args.Revision
            || intent.Arguments.InputHash != args.InputHash
            || prepared.Cad != intent.Arguments.Cad)
        {
            throw new IOException("AGENT_CALL_CONFLICT");
        }
        using FileStream planStoreLock = store.Lock();
        // The plan file on disk must still hash to the value recorded at prepare time, so any
        // change after approval is refused.
        string planFile = store.FileFor(prepared.PlanId, ".plan.json");
        if (PlatePlanStore.HashFile(planFile) != prepared.PlanHash)
        {
            throw new IOException("APPROVAL_HASH_MISMATCH");
        }
        // Outcomes are tested in priority order: manual closure, then receipt, then authorization
        // or start markers, then cancelled, expired, and finally validation.
        if (File.Exists(store.FileFor(prepared.PlanId, ".manual-closure.json")))
        {
            return new AgentResult("review_required", "", "", null, false, "LOCAL_REVIEW_REQUIRED", null, null);
        }
        if (File.Exists(store.FileFor(prepared.PlanId, ".receipt.json")))
        {
            return new AgentResult("completed", prepared.PlanId, prepared.PlanHash, null, false, "",
                cadAdapter.Evidence(prepared), prepared.Cad);
        }
        // Once execution has been authorized or started but no receipt exists, the outcome is
        // unknown, so a person must review it instead of the agent.
        if (File.Exists(FileFor(args.RunId, "local-authorization.json"))
            || File.Exists(store.FileFor(prepared.PlanId, ".started.json")))
        {
            return new AgentResult("review_required", "", "", null, false, "LOCAL_REVIEW_REQUIRED", null, null);
        }
        string status = "awaiting_local_confirmation";
        if (File.Exists(store.FileFor(prepared.PlanId, ".cancelled.json")))
        {
            status = "cancelled";
        }
        else if (prepared.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            status = "expired";
        }
        else
        {
            // CadAdapter.Validate signals a changed source or review with an IOException, which
            // turns into a status value rather than an error.
            try
            {
                cadAdapter.Validate(prepared, false);
            }
            catch (IOException)
            {
                status = "source_or_review_changed";
            }
        }
        return new AgentResult(status, prepared.PlanId, prepared.PlanHash, null, false, "", null, prepared.Cad);
    }

    /// <summary>
    /// Returns a snapshot of everything a user confirms before a CAD run executes, including the
    /// plan JSON pretty-printed for display.
    /// </summary>
    public AgentCadReview ReviewCad(string runId)
    {
        AgentJson.Hex(runId, 64);
        CadIntent intent = store.Read<CadIntent>(FileFor(runId, "cad-intent.json"));
        AgentArguments arguments = intent.Arguments with
        {
            CallId = "local_review",
            Cad = null,
            PrepareCallId = intent.Arguments.CallId
        };
        // Only a run that is still awaiting confirmation can be reviewed; after authorization its
        // status becomes review_required, so a second review fails.
        if (Call("cad.status", arguments).Status != "awaiting_local_confirmation")
        {
            throw new IOException("AGENT_REVIEW_NOT_READY");
        }
        CadPrepared prepared = store.Read<CadPrepared>(FileFor(runId, "cad-prepared.json"));
        JsonElement plan = store.Read<JsonElement>(store.FileFor(prepared.PlanId, ".plan.json"));
        string planJson = JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true });
        return new AgentCadReview(
            settings,
            arguments,
            prepared.PlanId,
            prepared.PlanHash,
            prepared.Cad,
            prepared.OutputDirectory,
            prepared.ExpiresAt,
            planJson);
    }

    /// <summary>
    /// Local execution needs the explicit flag and confirmations covering the reviewed Cad, and the
    /// review must still equal a freshly built one.
    /// </summary>
    public async Task<AgentResult> ExecuteCadLocallyAsync(
        AgentCadReview reviewed,
        AgentCadConfirmations confirmations,
        bool explicitAuthorization,
        CancellationToken cancellation = default)
    {
        if (!explicitAuthorization || !confirmations.Complete(reviewed.Cad))
        {
            throw new IOException("LOCAL_ITEM_CONFIRMATION_REQUIRED");
        }
        // ReviewCad goes through Call and takes the agent lock, so it has to run before the lock
        // below is acquired.
        if (reviewed.Scope != settings || ReviewCad(reviewed.Arguments.RunId) != reviewed)
        {
            throw new IOException("LOCAL_REVIEW_CHANGED");
        }
        // The stored records are re-read under the lock so that nothing changed between the fresh
        // review and the execution.
        using (Lock())
        {
            CheckBinding();
            CadIntent intent = store.Read<CadIntent>(FileFor(reviewed.Arguments.RunId, "cad-intent.json"));
            CadPrepared prepared = store.Read<CadPrepared>(FileFor(reviewed.Arguments.RunId, "cad-prepared.json"));
            if (intent.Hash != AgentJson.Hash(intent.Arguments)
                || prepared.Cad != reviewed.Cad
                || prepared.PlanId != reviewed.PlanId || prepared.PlanHash != reviewed.PlanHash
                || intent.Arguments.Revision != reviewed.Arguments.Revision
                || intent.Arguments.InputHash != reviewed.Arguments.InputHash)
            {
                throw new IOException("LOCAL_REVIEW_CHANGED");
            }
            // Written before execution starts, so even a failed or interrupted run leaves status
            // at review_required instead of awaiting_local_confirmation.
            store.WriteNew(FileFor(reviewed.Arguments.RunId, "local-authorization.json"),
                new { ReviewedPlan = reviewed, Confirmations = confirmations, At = DateTimeOffset.UtcNow });
            await new CadAdapter(settings).Execute(prepared, cancellation);
        }
        // The final status call runs after the using block because Call reopens the lock file with
        // FileShare.None and would fail while this method still held it.
        return Call("cad.status", reviewed.Arguments);
    }

    /// <summary>
    /// The plate counterpart of ReviewCad; the output directory shown to the user is the folder of
    /// the plan's request file inside the workspace.
    /// </summary>
    public AgentReview Review(string runId)
    {
        AgentJson.Hex(runId, 64);
        Intent existing = store.Read<Intent>(FileFor(runId, "prepare-intent.json"));
        AgentArguments args = existing.Arguments with
        {
            CallId = "local_review",
            Parameters = null,
            PrepareCallId = existing.Arguments.CallId
        };
        AgentResult status = Call("plate.status", args);
        if (status.Status != "awaiting_local_confirmation")
        {
            throw new IOException("AGENT_REVIEW_NOT_READY");
        }
        PlatePlan plan = store.Read<PlatePlan>(store.FileFor(status.PlanId, ".plan.json"));
        // Parameters come from a status that has just reported awaiting_local_confirmation, which
        // returns the prepared parameters.
        return new AgentReview(settings, args, status.PlanId, status.PlanHash, status.Parameters!,
            Path.GetDirectoryName(scope.Resolve(plan.RequestFile))!, plan.ExpiresAt);
    }

    /// <summary>
    /// Runs the reviewed plate plan through PlateEngine with the caller's native runner while the
    /// agent lock is held, and returns its receipt.
    /// </summary>
    public async Task<PlateReceipt> ExecuteLocallyAsync(
        AgentReview reviewed,
        AgentConfirmations items,
        bool explicitAuthorization,
        INativeRunner runner,
        CancellationToken cancellation = default)
    {
        if (!explicitAuthorization || !items.Complete)
        {
            throw new IOException("LOCAL_ITEM_CONFIRMATION_REQUIRED");
        }
        // Review also acquires the agent lock internally, so it must finish before Lock is taken
        // below.
        if (Review(reviewed.Arguments.RunId) != reviewed || reviewed.Scope != settings)
        {
            throw new IOException("LOCAL_REVIEW_CHANGED");
        }
        using FileStream agentLock = Lock();
        CheckBinding();
        // Guards against the prepared or intent records changing between the review check and
        // taking the lock.
        Prepared prepared = store.Read<Prepared>(FileFor(reviewed.Arguments.RunId, "prepared.json"));
        Intent intent = store.Read<Intent>(FileFor(reviewed.Arguments.RunId, "prepare-intent.json"));
        if (prepared.PlanId != reviewed.PlanId || prepared.PlanHash != reviewed.PlanHash
            || intent.Arguments.Revision != reviewed.Arguments.Revision
            || intent.Arguments.InputHash != reviewed.Arguments.InputHash)
        {
            throw new IOException("LOCAL_REVIEW_CHANGED");
        }
        // Recorded before the engine runs, so any later status call on this run reports
        // review_required.
        store.WriteNew(FileFor(reviewed.Arguments.RunId, "local-authorization.json"),
            new { ReviewedPlan = reviewed, Confirmations = items, At = DateTimeOffset.UtcNow });
        PlateEngine plateEngine = new(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost, runner);
        return await plateEngine.ExecuteAsync(reviewed.PlanId, reviewed.PlanHash, cancellation);
    }

    /// <summary>
    /// Fails at construction when the device or project id is malformed or the workspace binding
    /// does not match.
    /// </summary>
    public AgentPlanService(McpSettings settings)
    {
        this.settings = settings;
        AgentJson.Hex(settings.DeviceId, 64);
        AgentJson.Hex(settings.ProjectId, 64);
        scope = new WorkspaceScope(settings.WorkspaceRoot);
        store = new PlatePlanStore(scope);
        CheckBinding();
    }

    /// <summary>
    /// The workspace's cloud binding must name the same origin, device id and project id as the
    /// settings; the origin is compared with the AbsoluteUri of the validated endpoint, so the
    /// stored value must be in that exact form.
    /// </summary>
    private void CheckBinding()
    {
        using JsonDocument binding = JsonDocument.Parse(File.ReadAllBytes(
            scope.Resolve(Path.Combine(".garsaza", "cloud-binding.json"))));
        var root = binding.RootElement;
        if (root.GetProperty("origin").GetString() != AnalysisClient.ValidateEndpoint(settings.Origin).AbsoluteUri
            || root.GetProperty("deviceId").GetString() != settings.DeviceId
            || root.GetProperty("projectId").GetString() != settings.ProjectId)
        {
            throw new IOException("AGENT_SCOPE_MISMATCH");
        }
    }

    /// <summary>
    /// All per-run files live in a directory named after the run id, which callers validate before
    /// use.
    /// </summary>
    private string FileFor(string run, string name) =>
        scope.Resolve(Path.Combine(".garsaza", "agent", run, name));
    /// <summary>
    /// The returned stream is the lock itself: FileShare.None makes any second open fail until it
    /// is disposed, which serializes agent calls.
    /// </summary>
    private FileStream Lock()
    {
        string file = scope.Resolve(Path.Combine(".garsaza", "agent", "agent.lock"));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Single entry point for tool calls: CAD tools go to CallCad, and plate.prepare and
    /// plate.status are handled here with the same binding, intent and prepared-record protocol.
    /// </summary>
    public AgentResult Call(string tool, AgentArguments args)
    {
        if (tool is "cad.prepare" or "cad.status")
        {
            return CallCad(tool, args);
        }
        if (args.Cad is not null)
        {
            throw new IOException("AGENT_ARGUMENT_INVALID");
        }
        AgentJson.Hex(args.RunId, 64);
        AgentJson.Key(args.CallId);
        AgentJson.Hex(args.InputHash, 64);
        // Same 1..32 revision range as the CAD path, though this path reports it with its own
        // error code.
        if (args.Revision is < 1 or > 32)
        {
            throw new IOException("AGENT_REVISION_INVALID");
        }
        if (tool == "plate.prepare")
        {
            if (args.Parameters is null || args.PrepareCallId != "")
            {
                throw new IOException("AGENT_ARGUMENT_INVALID");
            }
            args.Parameters.Validate();
        }
        else if (tool == "plate.status")
        {
            if (args.Parameters is not null)
            {
                throw new IOException("AGENT_ARGUMENT_INVALID");
            }
            AgentJson.Key(args.PrepareCallId);
        }
        else
        {
            throw new IOException("AGENT_TOOL_UNSUPPORTED");
        }
        using FileStream agentLock = Lock();
        CheckBinding();
        // A run that already holds a CAD intent cannot be reused for a plate plan.
        if (File.Exists(FileFor(args.RunId, "cad-intent.json")))
        {
            throw new IOException("AGENT_CALL_CONFLICT");
        }
        string bindingFile = FileFor(args.RunId, "binding.json");
        Binding binding = new(args.RunId, args.Revision, args.InputHash);
        if (File.Exists(bindingFile))
        {
            if (store.Read<Binding>(bindingFile) != binding)
            {
                throw new IOException("AGENT_REVISION_CONFLICT");
            }
        }
        else
        {
            if (tool != "plate.prepare")
            {
                throw new IOException("AGENT_PREPARE_REQUIRED");
            }
            store.WriteNew(bindingFile, binding);
        }
        // The intent must belong to this call when preparing, or to the prepare call named by
        // PrepareCallId when querying status.
        string callId = tool == "plate.prepare" ? args.CallId : args.PrepareCallId;
        string intentFile = FileFor(args.RunId, "prepare-intent.json");
        string preparedFile = FileFor(args.RunId, "prepared.json");
        if (tool == "plate.prepare")
        {
            // Repeating a prepare is accepted only if both the hash and the arguments are
            // identical to the stored intent.
            Intent expected = new(AgentJson.Hash(args), args);
            if (File.Exists(intentFile))
            {
                Intent existing = store.Read<Intent>(intentFile);
                if (existing.Hash != expected.Hash || existing.Arguments != args)
                {
                    throw new IOException("AGENT_CALL_CONFLICT");
                }
                if (!File.Exists(preparedFile))
                {
                    throw new IOException("AGENT_PREPARATION_UNCERTAIN");
                }
            }
            else
            {
                store.WriteNew(intentFile, expected);
                // NoExecution makes sure preparing a plan can never run native work; any run
                // request throws.
                PlateEngine engine = new(scope, settings.SolidWorksConfiguration,
                    settings.SolidWorksHost, new NoExecution());
                PlatePlan newPlan = engine.Prepare("create_plate", args.Parameters!, null);
                // The recorded plan hash is the engine's approval hash, which the status path
                // later compares against HashFile of the plan file.
                store.WriteNew(preparedFile,
                    new Prepared(newPlan.Id, engine.ApprovalHash(newPlan.Id), newPlan.Parameters));
            }
        }
        // Also catches a status call on a run whose prepare never wrote both records.
        if (!File.Exists(intentFile) || !File.Exists(preparedFile))
        {
            throw new IOException("AGENT_PREPARATION_UNCERTAIN");
        }
        Intent intent = store.Read<Intent>(intentFile);
        // Stored intent must match the caller's binding triple and call id, or the call is treated
        // as a conflict.
        if (intent.Arguments.CallId != callId || intent.Arguments.RunId != args.RunId
            || intent.Arguments.Revision != args.Revision || intent.Arguments.InputHash != args.InputHash)
        {
            throw new IOException("AGENT_CALL_CONFLICT");
        }
        Prepared prepared = store.Read<Prepared>(preparedFile);

        using FileStream planStoreLock = store.Lock();
        string planFile = store.FileFor(prepared.PlanId, ".plan.json");
        // The plan must be unchanged since its approval hash was recorded.
        if (PlatePlanStore.HashFile(planFile) != prepared.PlanHash)
        {
            throw new IOException("APPROVAL_HASH_MISMATCH");
        }
        PlatePlan plan = store.Read<PlatePlan>(planFile);
        // An agent plate plan may only be a new create_plate plan with the approved parameters,
        // with no source receipt and no expected revision.
        if (plan.Id != prepared.PlanId || plan.Parameters != prepared.Parameters
            || plan.Parameters != intent.Arguments.Parameters || plan.Action != "create_plate"
            || plan.SourceReceipt is not null || plan.ExpectedRevision is not null)
        {
            throw new IOException("AGENT_PLAN_MISMATCH");
        }
        if (File.Exists(store.FileFor(plan.Id, ".manual-closure.json")))
        {
            return new AgentResult("review_required", "", "", null, false, "LOCAL_REVIEW_REQUIRED", null, null);
        }
        // Completed is reported only when the receipt matches the plan and the document head still
        // equals the receipt's revision, so a document revised later throws
        // AGENT_RECEIPT_MISMATCH.
        if (File.Exists(store.FileFor(plan.Id, ".receipt.json")))
        {
            PlateReceipt receipt = store.Read<PlateReceipt>(store.FileFor(plan.Id, ".receipt.json"));
            if (receipt.PlanId != plan.Id || receipt.DocumentId != plan.DocumentId
                || receipt.Parameters != plan.Parameters || receipt.PreviousRevision != plan.ExpectedRevision
                || store.Head(plan.DocumentId) != receipt.Revision)
            {
                throw new IOException("AGENT_RECEIPT_MISMATCH");
            }
            PlateEvidence.Validate(receipt.Native, plan.Parameters, scope);
            // The evidence carries the receipt's document and revision, a hash of the receipt
            // file, and the sha256 from the native version element, and marks local validation as
            // true.
            return new AgentResult("completed", plan.Id, prepared.PlanHash, prepared.Parameters, false, "",
                new AgentEvidence(receipt.DocumentId, receipt.Revision,
                    PlatePlanStore.HashFile(store.FileFor(plan.Id, ".receipt.json")),
                    receipt.Native.GetProperty("version").GetProperty("sha256").GetString()!, true), null);
        }
        string status = "awaiting_local_confirmation";
        // Authorization or a start marker without a receipt means the outcome is unknown, so the
        // status defers to local review.
        if (File.Exists(FileFor(args.RunId, "local-authorization.json"))
            || File.Exists(store.FileFor(plan.Id, ".started.json"))
            || File.Exists(store.FileFor(plan.Id, ".receipt.json"))
            || File.Exists(store.FileFor(plan.Id, ".manual-closure.json")))
        {
            return new AgentResult("review_required", "", "", null, false, "LOCAL_REVIEW_REQUIRED", null, null);
        }
        else if (File.Exists(store.FileFor(plan.Id, ".cancelled.json")))
        {
            status = "cancelled";
        }
        else if (plan.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            status = "expired";
        }
        else if (plan.ConfigHash != ConfigurationFingerprint.Compute(settings.SolidWorksConfiguration)
            || plan.NativeHostHash != PlatePlanStore.HashFile(settings.SolidWorksHost)
            || plan.RequestHash != PlatePlanStore.HashFile(scope.Resolve(plan.RequestFile))
            || store.Head(plan.DocumentId) != plan.ExpectedRevision)
        {
            // Any drift in the SolidWorks configuration fingerprint, host binary, request file or
            // document head after prepare invalidates the approval.
            status = "source_or_review_changed";
        }
        return new AgentResult(status, plan.Id, prepared.PlanHash, prepared.Parameters, false, "", null, null);
    }

    /// <summary>
    /// Both CAD intent and plate intent store the argument hash next to the arguments it was
    /// computed from.
    /// </summary>
    private sealed record CadIntent(string Hash, AgentArguments Arguments);
    /// <summary>
    /// Run id, revision and input hash, fixed by the first prepare and compared by record equality
    /// on every later call.
    /// </summary>
    private sealed record Binding(string RunId, int Revision, string InputHash);
    private sealed record Intent(string Hash, AgentArguments Arguments);
    /// <summary>
    /// Plan id and approval hash from prepare, plus the parameters the plan must still carry.
    /// </summary>
    private sealed record Prepared(string PlanId, string PlanHash, PlateParameters Parameters);
    /// <summary>
    /// Runner handed to PlateEngine during prepare; every RunAsync call throws
    /// AGENT_NATIVE_EXECUTION_DISABLED.
    /// </summary>
    private sealed class NoExecution : INativeRunner
    {
        public Task<JsonElement> RunAsync(
            string configuration,
            string request,
            string hash,
            CancellationToken cancellation = default) =>
            throw new IOException("AGENT_NATIVE_EXECUTION_DISABLED");
    }
}
