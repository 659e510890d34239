/*
 * Tests reading and importing a legacy plate ledger into the .garsaza history, and the manual
 * closure of a plate run that stopped without a receipt. LedgerAsync builds the legacy layout that
 * the catalog and import tests start from. It writes a project registry and one operation folder
 * per plate, whose native result is produced by running NativeRunner. It then writes a state.json
 * ledger that points at those results. The import tests take a plan from
 * LegacyModelImport.Prepare, approve it by its fingerprint and apply it, and check that a second
 * apply changes no byte. The review test drives a failed local execution through
 * LocalExecutionReview's inspect, close and validate steps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.History;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Tests;

public class LegacyTests
{
    /// <summary>
    /// Plate dimensions shared by the ledger and the review test. In the ledger, plate-b differs
    /// only in its thickness of 6.
    /// </summary>
    static readonly PlateParameters Plate = new(100, 60, 10, 8, 10);

    /// <summary>
    /// A legacy plate ledger at data/workspace/state.json: plate-a (head r1) and plate-b (no head), each
    /// saved by a completed plan whose operation folder holds the stand-in host's native-result.json.
    /// </summary>
    static async Task<WorkspaceScope> LedgerAsync(CadWorkspace cad)
    {
        // A registry with one project under a random name. That project's ledgers are never
        // written, and the catalog test counts them as missing.
        cad.Temp.File("data/project-registry/projects.json", JsonSerializer.Serialize(new { version = 1, projects = new Dictionary<string, object> { ["project-" + Guid.NewGuid()] = new { } } }));
        var documents = new Dictionary<string, object>(); var plans = new Dictionary<string, object>();
        foreach (var (document, plate) in new[] { ("plate-a", Plate), ("plate-b", Plate with { ThicknessMm = 6 }) })
        {
            var operation = "op-" + Guid.NewGuid().ToString("N");
            // The request is serialized with the PlatePlanStore.Json options, and the hash of its
            // file goes to the runner along with it.
            var request = cad.Temp.File($"data/workspace/operations/{operation}/request.json", JsonSerializer.Serialize(new { operation = "create_plate", source = (object?)null, parameters = plate }, PlatePlanStore.Json));
            // The version object of the host's result becomes the ledger's r1 entry, so the ledger
            // records exactly what the run produced.
            var native = await new NativeRunner(cad.Settings.SolidWorksHost, "plate").RunAsync(cad.Settings.SolidWorksConfiguration, request, PlatePlanStore.HashFile(request));
            var versions = new Dictionary<string, JsonElement> { ["r1"] = native.GetProperty("version") };
            // Only plate-a gets a head, so the tests can check a document both with and without
            // one.
            documents[document] = document == "plate-a" ? new { head = "r1", versions } : new { versions };
            // Each document gets a completed save plan that ties it to its operation folder and to
            // revision r1.
            plans[document + "-save"] = new { id = document + "-save", status = "completed", command = new { tool = "plate" }, operationId = operation, result = new { documentId = document, revision = "r1" } };
        }
        cad.Temp.File("data/workspace/state.json", JsonSerializer.Serialize(new { version = 1, documents, plans, events = Array.Empty<object>() }));
        return new(cad.Temp.Root);
    }

    /// <summary>
    /// Maps every file below a folder to its hash. The tests use this to show that a repeated
    /// import writes nothing.
    /// </summary>
    static Dictionary<string, string> Hashes(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, PlatePlanStore.HashFile);

    [Fact]
    public async Task CatalogListsTheLedgerAndSavesTheInventory()
    {
        using var cad = new CadWorkspace();
        var scope = await LedgerAsync(cad);
        var snapshot = new LegacyCatalog(scope).Inspect();
        var ledger = Assert.Single(snapshot.Ledgers);
        // Inspect finds the one ledger and counts 2 documents, 2 plans and 0 events. It reports
        // the project as legacy and the kind as workspace.
        Assert.Equal((Path.Combine("data", "workspace", "state.json"), "legacy", "workspace", 2, 2, 0), (ledger.File, ledger.Project, ledger.Kind, ledger.Documents, ledger.Plans, ledger.Events));
        // Versions come out in document order, and each one says whether it is the head.
        Assert.Equal([("plate-a", true), ("plate-b", false)], snapshot.Versions.Select(v => (v.DocumentId, v.IsHead)));
        Assert.All(snapshot.Versions, v => Assert.Equal("hash_verified_pending_native_review", v.Status));
        // The other three legacy kinds and all four of the registered project's ledgers are missing.
        Assert.Equal(7, snapshot.MissingLedgers.Length);
        // SaveInventory returns the path of the file it wrote, which is read back through the plan
        // store for comparison.
        var saved = new PlatePlanStore(scope).Read<LegacySnapshot>(new LegacyCatalog(scope).SaveInventory(scope));
        Assert.Equal(snapshot.Versions, saved.Versions);
        // A stored path relative to the workspace root is checked there, not in the process's working folder.
        var ledgerPath = Path.Combine(cad.Temp.Root, "data", "workspace", "state.json");
        var ledgerNode = JsonNode.Parse(File.ReadAllText(ledgerPath))!;
        var stored = ledgerNode["documents"]!["plate-b"]!["versions"]!["r1"]!;
        // Rewrites plate-b's stored file path to one relative to the root, then inspects the
        // ledger again.
        stored["filePath"] = Path.GetRelativePath(cad.Temp.Root, stored["filePath"]!.GetValue<string>());
        File.WriteAllText(ledgerPath, ledgerNode.ToJsonString());
        Assert.All(new LegacyCatalog(scope).Inspect().Versions, v => Assert.Equal("hash_verified_pending_native_review", v.Status));
    }

    [Fact]
    public async Task ImportWritesReceiptsAndHeadsOnceForTheApprovedPlan()
    {
        using var cad = new CadWorkspace();
        var scope = await LedgerAsync(cad);
        var import = new LegacyModelImport(scope);
        // Prepare takes the name of the legacy kind. An empty Unresolved list means every version
        // in it could be mapped.
        var plan = import.Prepare("workspace");
        Assert.Empty(plan.Unresolved);
        // The fingerprint is the approval that Apply requires, and the completed marker is written
        // under a folder named after it.
        var fingerprint = import.Fingerprint(plan);
        var completed = import.Apply(plan, fingerprint);
        Assert.Equal(scope.Resolve(Path.Combine(".garsaza", "history", "imports", fingerprint, "completed.json")), completed);
        var store = new PlatePlanStore(scope);
        foreach (var item in plan.Items)
        {
            var receipt = store.Read<PlateReceipt>(store.FileFor(item.ReceiptId, ".receipt.json"));
            // Each receipt's native evidence has to validate against that receipt's own parameters
            // within the scope.
            PlateEvidence.Validate(receipt.Native, receipt.Parameters, scope);
            Assert.Equal((item.DocumentId, item.Revision), (receipt.DocumentId, receipt.Revision));
            // The document without a head is imported without one.
            Assert.Equal(item.IsHead ? item.Revision : null, store.Head(item.DocumentId));
        }
        // Items keep the ledger's order: plate-a, which is the head, then plate-b.
        Assert.Equal([true, false], plan.Items.Select(i => i.IsHead));
        var before = Hashes(Path.Combine(cad.Temp.Root, ".garsaza"));
        // A fresh Prepare of the unchanged ledger, with the same fingerprint, returns the existing
        // completed file and leaves every file under .garsaza unchanged.
        Assert.Equal(completed, import.Apply(import.Prepare("workspace"), fingerprint));
        Assert.Equal(before, Hashes(Path.Combine(cad.Temp.Root, ".garsaza")));
    }

    [Fact]
    public async Task ImportRefusesAnotherFingerprintAndAChangedLedger()
    {
        using var cad = new CadWorkspace();
        var scope = await LedgerAsync(cad);
        var import = new LegacyModelImport(scope);
        var plan = import.Prepare("workspace");
        // A fingerprint other than the plan's own is refused with LEGACY_IMPORT_NOT_APPROVED.
        Assert.Equal("LEGACY_IMPORT_NOT_APPROVED", Assert.Throws<IOException>(() => import.Apply(plan, new string('0', 64))).Message);
        // Appending a newline changes the ledger's bytes but not its JSON content. That is enough
        // for Apply to report LEGACY_IMPORT_SOURCE_CHANGED, even with the correct fingerprint.
        File.AppendAllText(Path.Combine(cad.Temp.Root, "data", "workspace", "state.json"), "\n");
        Assert.Equal("LEGACY_IMPORT_SOURCE_CHANGED", Assert.Throws<IOException>(() => import.Apply(plan, import.Fingerprint(plan))).Message);
        // Neither refusal leaves an imports folder behind.
        Assert.False(Directory.Exists(Path.Combine(cad.Temp.Root, ".garsaza", "history", "imports")));
    }

    [Fact]
    public async Task StartedPlateWithoutReceiptIsClosedAfterReview()
    {
        using var cad = new CadWorkspace();
        // Run ids are random hex from CadWorkspace.Hex. The call id prepare-1 is cited later as
        // PrepareCallId.
        var args = new AgentArguments(CadWorkspace.Hex(), "prepare-1", 1, CadWorkspace.Hex(), Plate, "");
        var prepared = cad.Service.Call("plate.prepare", args);
        // The host exits before it writes its result.
        var failed = await Assert.ThrowsAsync<IOException>(() => cad.Service.ExecuteLocallyAsync(cad.Service.Review(args.RunId), new(true, true, true, true, true, true, true, true), true, new NativeRunner("false", "plate")));
        Assert.Equal("NATIVE_HOST_FAILED", failed.Message);
        var review = new LocalExecutionReview(new(cad.Temp.Root));
        // This snapshot is taken before the late file appears, so its hash goes stale.
        var stale = review.Inspect(prepared.PlanId);
        // Places a file in the run's operation folder after the failure.
        cad.Temp.File($"data/workspace/operations/op-{prepared.PlanId}/part.SLDPRT", "written late");
        const string reason = "主机在写出结果前退出，已确认没有零件被保存";
        // Close compares the given hash with the folder's current contents and refuses to close on
        // a mismatch.
        Assert.Equal("LOCAL_REVIEW_FILES_CHANGED", Assert.Throws<IOException>(() => review.Close(prepared.PlanId, stale.Hash, reason, true)).Message);
        var snapshot = review.Inspect(prepared.PlanId);
        Assert.Contains(snapshot.Files, f => f.Path.EndsWith("part.SLDPRT"));
        // Closing with the fresh hash writes a manual-closure record beside the plan.
        var closure = review.Close(prepared.PlanId, snapshot.Hash, reason, true);
        Assert.True(File.Exists(Path.Combine(cad.Temp.Root, ".garsaza", "plans", prepared.PlanId + ".manual-closure.json")));
        // ValidateClosure returns a closure equal to the one Close produced.
        Assert.Equal(closure, review.ValidateClosure(prepared.PlanId));
        // The closed run still reports LOCAL_REVIEW_REQUIRED on status, while a new run id can be
        // prepared.
        Assert.Equal("LOCAL_REVIEW_REQUIRED", cad.Service.Call("plate.status", args with { CallId = "status-1", Parameters = null!, PrepareCallId = "prepare-1" }).ErrorCode);
        // The closed run no longer blocks a new plan.
        Assert.Equal("awaiting_local_confirmation", cad.Service.Call("plate.prepare", args with { RunId = CadWorkspace.Hex() }).Status);
    }
}
