/*
 * Turns an agent CAD task into a stored, hashed plan, then checks, runs and reports on that plan
 * through the engine for its family. Prepare validates the input, splits the operation into family
 * and intent, has the matching engine write a plan file, and returns a CadPrepared holding that
 * file's hash, id, expiry and output directory. Validate recomputes each of these from the plan
 * file and then lets the engine check its own plan. Execute validates again before running, and
 * Evidence validates with completed set before reading the receipt. Engines get a DenyRunner
 * unless Execute passes a NativeRunner, so only Execute can launch a native tool for plate, blank
 * or envelope.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.AutoCad;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Engineering.Assemblies;
using Garsaza.Client.Core.Engineering.Delivery;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Agent;

internal sealed class CadAdapter
{
    private McpSettings settings;
    /// <summary>
    /// Shared workspace root that every engine, store and resolved path in this class uses.
    /// </summary>
    private readonly WorkspaceScope scope;
    public CadAdapter(McpSettings settings) { this.settings = settings; scope = new WorkspaceScope(settings.WorkspaceRoot); }
    /// <summary>
    /// Each access builds a new store over the same scope, so no store state carries between calls
    /// here.
    /// </summary>
    private PlatePlanStore Store => new(scope);
    /// <summary>
    /// Reads and parses the AutoCAD configuration file on every call, and throws
    /// AUTOCAD_NOT_CONFIGURED when no path is set.
    /// </summary>
    private AutoCadRuntime AutoCad() => new(scope, AgentJson.Parse<AutoCadConfiguration>(File.ReadAllText(settings.AutoCadConfiguration ?? throw new IOException("AUTOCAD_NOT_CONFIGURED"))));
    private PlateEngine Plate(INativeRunner? runner = null) => new(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost, runner ?? new DenyRunner());
    /// <summary>
    /// Any family other than "blank" gets the envelope definition.
    /// </summary>
    private PartDefinition Definition(string family) => family == "blank" ? new BlankPlateDefinition() : new EnvelopeDefinition();
    private PartEngine Part(string family, INativeRunner? runner = null) => new(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost, Definition(family), runner ?? new DenyRunner());
    /// <summary>
    /// Maps a plan or receipt kind to its evidence type. Update and migration share one type, told
    /// apart by the flag, and an unknown kind throws CAD_WORKFLOW_INVALID.
    /// </summary>
    private NativeWorkflow Workflow(string kind) => new(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost, kind switch
    {
        "plate_assembly" => new PlateAssemblyEvidence(), "envelope_assembly" => new EnvelopeAssemblyEvidence(), "step_delivery" => new StepEvidence(),
        "drawing_delivery" => new DrawingEvidence(), "drawing_update" => new DrawingRevisionEvidence(false), "drawing_migration" => new DrawingRevisionEvidence(true), _ => throw new IOException("CAD_WORKFLOW_INVALID")
    });
    public CadPrepared Prepare(CadTask task)
    {
        // S and N read properties from the validated input. A missing property throws from
        // GetProperty.
        var input = CadCatalog.Validate(task); string S(string key) => input.GetProperty(key).GetString()!; double N(string key) => input.GetProperty(key).GetDouble();
        // An operation such as "plate.change" gives family "plate" and intent "change".
        // sourceReceipt is optional, and the branches that reference it use source! for it.
        var parts = task.Operation.Split('.'); string family = parts[0], intent = parts[1]; string? source = input.TryGetProperty("sourceReceipt", out var sr) ? sr.GetString() : null;
        // Every branch below must assign all three values or throw.
        string id, directory; DateTimeOffset expires;
        if (family == "silo") { var plan = new SiloWorkflow(settings).Prepare(S("proposalFile")); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; }
        else if (family == "plate") { var parameters = intent == "create" ? JsonSerializer.Deserialize<PlateParameters>(input, AgentJson.Options)! : Store.Read<PlateReceipt>(scope.Resolve(source!)).Parameters; if (intent == "change") parameters = parameters with { ThicknessMm = N("thicknessMm") }; var plan = Plate().Prepare(intent switch { "create" => "create_plate", "change" => "change_thickness", _ => intent }, parameters, source); id = plan.Id; directory = Path.GetDirectoryName(scope.Resolve(plan.RequestFile))!; expires = plan.ExpiresAt; }
        else if (family is "blank" or "envelope") { var definition = Definition(family); var engine = Part(family); var plan = engine.Prepare(intent == "create" ? definition.CreateAction : intent == "change" ? definition.ChangeAction : intent, intent == "create" ? input : JsonSerializer.SerializeToElement(new { }), source, intent == "change" ? N(family == "blank" ? "thicknessMm" : "heightMm") : null); id = plan.Id; directory = Path.GetDirectoryName(scope.Resolve(plan.RequestFile))!; expires = plan.ExpiresAt; }
        else if (family == "rectangle") { var size = intent is "create" or "change" ? new RectangleSize(N("widthMm"), N("heightMm")) : Store.Read<RectangleReceipt>(scope.Resolve(source!)).Size; var plan = new RectangleEngine(scope, AutoCad()).Prepare(intent switch { "create" => "create_rectangle", "change" => "resize_rectangle", "inspect" => "inspect_rectangle", _ => "restore_rectangle" }, size, source); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; }
        else if (family == "dwg") { var plan = new DwgReaderEngine(scope, AutoCad()).Prepare(S("sourceFile")); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; }
        else if (family == "delivery") { var receipt = Store.Read<WorkflowReceipt>(scope.Resolve(source!)); Workflow(receipt.Kind).ReadReceipt(source!); var plan = new BundlePlan(System.Guid.NewGuid().ToString("N"), source!, PlatePlanStore.HashFile(scope.Resolve(source!)), DateTimeOffset.UtcNow.AddMinutes(15)); using var _ = Store.Lock(); Store.AssertNoUnresolvedExecution(); Store.WriteNew(Store.FileFor(plan.Id, ".plan.json"), plan); id = plan.Id; directory = scope.Resolve(".garsaza/bundles"); expires = plan.ExpiresAt; }
        else if (family == "assembly") { var pair = new PlateAssembly(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost); var plan = pair.Prepare(intent, source, intent is "create" or "update" ? N("gapMm") : 0, intent == "create" ? N("upperThicknessMm") : 1); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; family = "workflow"; }
        else if (family == "envelopeAssembly") { var assembly = new EnvelopeAssembly(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost); var plan = intent == "relocate" ? assembly.PrepareRelocation(source!) : assembly.PrepareCreate(JsonSerializer.Deserialize<EnvelopePart[]>(input.GetProperty("definitions"), AgentJson.Options)!, JsonSerializer.Deserialize<EnvelopeInstance[]>(input.GetProperty("instances"), AgentJson.Options)!, S("previousReceipt") == "" ? null : S("previousReceipt")); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; family = "workflow"; }
        else if (family == "step") { var plan = new StepDelivery(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost).Prepare(source!); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; family = "workflow"; }
        else if (family == "drawing" && intent == "create") { var plan = new DrawingDelivery(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost).Prepare(source!, S("templateFile")); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; family = "workflow"; }
        else if (family == "drawing") { var plan = new DrawingRevision(scope, settings.SolidWorksConfiguration, settings.SolidWorksHost, intent == "migrate").Prepare(source!); id = plan.Id; directory = scope.Resolve(plan.Directory); expires = plan.ExpiresAt; family = "workflow"; }
        else throw new IOException("CAD_OPERATION_UNSUPPORTED");
        // The hash of the written plan file becomes the approval token that Validate compares
        // against.
        return new CadPrepared(id, PlatePlanStore.HashFile(Store.FileFor(id, ".plan.json")), task, family, directory, expires);
    }

    /// <summary>
    /// With completed set, the engines and the delivery branch also check the produced receipt and
    /// outputs.
    /// </summary>
    public void Validate(CadPrepared p, bool completed = false)
    {
        // Any byte change to the plan file after Prepare fails here.
        if (PlatePlanStore.HashFile(Store.FileFor(p.PlanId, ".plan.json")) != p.PlanHash) throw new IOException("APPROVAL_HASH_MISMATCH");
        var plan = Store.Read<JsonElement>(Store.FileFor(p.PlanId, ".plan.json")); var family = p.Cad.Operation.Split('.')[0];
        // Same family rewrite that Prepare applies, so the stored Family can be compared.
        if (family is "assembly" or "envelopeAssembly" or "step" or "drawing") family = "workflow";
        // Tries directory, then the requestFile's folder, then the bundles folder, in line with
        // the three ways Prepare sets OutputDirectory.
        var directory = plan.TryGetProperty("directory", out var d) ? scope.Resolve(d.GetString()!) : plan.TryGetProperty("requestFile", out var r) ? Path.GetDirectoryName(scope.Resolve(r.GetString()!))! : scope.Resolve(".garsaza/bundles");
        if (p.Family != family || plan.GetProperty("id").GetString() != p.PlanId || plan.GetProperty("expiresAt").GetDateTimeOffset() != p.ExpiresAt || directory != p.OutputDirectory) throw new IOException("AGENT_PLAN_MISMATCH");
        switch (p.Family)
        {
            case "silo": new SiloWorkflow(settings).Validate(p.PlanId, completed); break;
            case "plate": Plate().CheckAgentPlan(p.PlanId, completed); break;
            case "blank": case "envelope": Part(p.Family).CheckAgentPlan(p.PlanId, completed); break;
            case "rectangle": new RectangleEngine(scope, AutoCad()).CheckAgentPlan(p.PlanId, completed); break;
            case "dwg": new DwgReaderEngine(scope, AutoCad()).CheckAgentPlan(p.PlanId, completed); break;
            // The workflow kind comes from the stored plan, not from the operation string.
            case "workflow": Workflow(Store.Read<WorkflowPlan>(Store.FileFor(p.PlanId, ".plan.json")).Kind).CheckAgentPlan(p.PlanId, completed); break;
            case "delivery":
                var bundlePlan = Store.Read<BundlePlan>(Store.FileFor(p.PlanId, ".plan.json"));
                // Fails if the source receipt changed since Prepare recorded its hash.
                if (PlatePlanStore.HashFile(scope.Resolve(bundlePlan.SourceReceipt)) != bundlePlan.SourceHash) throw new IOException("SOURCE_CHANGED");
                var workflowReceipt = Store.Read<WorkflowReceipt>(scope.Resolve(bundlePlan.SourceReceipt));
                Workflow(workflowReceipt.Kind).ReadReceipt(bundlePlan.SourceReceipt);
                if (completed)
                {
                    var bundle = Store.Read<BundleReceipt>(Store.FileFor(p.PlanId, ".receipt.json"));
                    // The bundle receipt must name this plan, and the bundle file must still match
                    // its recorded hash.
                    if (bundle.PlanId != p.PlanId || PlatePlanStore.HashFile(scope.Resolve(bundle.File)) != bundle.Sha256) throw new IOException("BUNDLE_CHANGED");
                }
                break;
            default: throw new IOException("CAD_FAMILY_INVALID");
        }
    }

    /// <summary>
    /// Validate runs without completed, so only the plan itself is checked before running.
    /// </summary>
    public async Task Execute(CadPrepared p, CancellationToken token)
    {
        Validate(p);
        // A plan whose expiry equals the current time counts as expired.
        if (p.ExpiresAt <= DateTimeOffset.UtcNow) throw new IOException("PLAN_EXPIRED");
        switch (p.Family)
        {
            case "silo": await new SiloWorkflow(settings).Execute(p.PlanId, token); break;
            // Only here does the plate engine get a real runner, named "plate".
            case "plate": await Plate(new NativeRunner(settings.SolidWorksHost, "plate")).ExecuteAsync(p.PlanId, p.PlanHash, token); break;
            // The tool name passed to the runner comes from the family's definition.
            case "blank": case "envelope": await Part(p.Family, new NativeRunner(settings.SolidWorksHost, Definition(p.Family).Tool)).ExecuteAsync(p.PlanId, p.PlanHash, token); break;
            case "rectangle": await new RectangleEngine(scope, AutoCad()).ExecuteAsync(p.PlanId, p.PlanHash, token); break;
            case "dwg": await new DwgReaderEngine(scope, AutoCad()).ExecuteAsync(p.PlanId, p.PlanHash, token); break;
            case "workflow": await Workflow(Store.Read<WorkflowPlan>(Store.FileFor(p.PlanId, ".plan.json")).Kind).ExecuteAsync(p.PlanId, p.PlanHash, token); break;
            // Builds the bundle from the source workflow's receipt. The receipt stores the bundle
            // path relative to the workspace root together with its hash, and is written under the
            // store lock.
            case "delivery": var plan = Store.Read<BundlePlan>(Store.FileFor(p.PlanId, ".plan.json")); var source = Store.Read<WorkflowReceipt>(scope.Resolve(plan.SourceReceipt)); var file = DeliveryBundle.Create(scope, Workflow(source.Kind), plan.SourceReceipt, p.PlanId); using (Store.Lock()) Store.WriteNew(Store.FileFor(p.PlanId, ".receipt.json"), new BundleReceipt(p.PlanId, Path.GetRelativePath(scope.Root, file), PlatePlanStore.HashFile(file))); break;
            default: throw new IOException("CAD_FAMILY_INVALID");
        }
    }

    public AgentEvidence Evidence(CadPrepared p)
    {
        // Evidence demands a completed plan, so the receipt must already exist and pass the
        // engine's checks.
        Validate(p, true); var path = Store.FileFor(p.PlanId, ".receipt.json"); var receipt = Store.Read<JsonElement>(path);
        // Falls back to the plan id when the receipt has no documentId. The revision at the next
        // line uses the same fallback.
        var document = receipt.TryGetProperty("documentId", out var doc) ? doc.GetString()! : p.PlanId;
        var revision = receipt.TryGetProperty("revision", out var rev) ? rev.GetString()! : p.PlanId;
        // A "cad-" prefix is removed and the rest is parsed as a GUID, then re-emitted as 32 hex
        // digits without hyphens. A malformed remainder throws from Guid.Parse.
        if (document.StartsWith("cad-", StringComparison.Ordinal)) { document = System.Guid.Parse(document[4..]).ToString("N"); }
        // Picks the hash that identifies the produced artifact, whose location in the receipt
        // differs by family. Workflow receipts store none, so their report element is hashed
        // instead.
        var nested = p.Family switch
        {
            "silo" => receipt.GetProperty("bundleHash").GetString()!,
            "plate" or "blank" or "envelope" => receipt.GetProperty("native").GetProperty("version").GetProperty("sha256").GetString()!,
            "delivery" or "rectangle" => receipt.GetProperty("sha256").GetString()!,
            "dwg" => receipt.GetProperty("dxfHash").GetString()!,
            "workflow" => AgentJson.Hash(receipt.GetProperty("report")),
            _ => throw new IOException("CAD_FAMILY_INVALID")
        };
        // The receipt file's own hash is returned alongside the artifact hash.
        return new AgentEvidence(document, revision, PlatePlanStore.HashFile(path), nested, true);
    }

    /// <summary>
    /// Default runner for engines built outside Execute. Any attempt to run a native tool throws
    /// AGENT_NATIVE_EXECUTION_DISABLED.
    /// </summary>
    private sealed class DenyRunner : INativeRunner
    {
        public Task<JsonElement> RunAsync(string command, string request, string expectedHash, CancellationToken cancellation = default) => throw new IOException("AGENT_NATIVE_EXECUTION_DISABLED");
    }
}
