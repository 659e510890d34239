using System.Security.Cryptography;
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.Parts;

namespace Garsaza.Client.Tests;

/// <summary>
/// A bound workspace with a SolidWorks configuration naming placeholder files and the stand-in host
/// (stubs/cad-host), driven through AgentPlanService as a person would: prepare, review, execute.
/// </summary>
public sealed class CadWorkspace : IDisposable
{
    public TempWorkspace Temp { get; } = new();
    public McpSettings Settings { get; }
    public AgentPlanService Service { get; }
    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters, used here for device, project, run and input
    /// ids.
    /// </summary>
    public static string Hex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public CadWorkspace()
    {
        var repo = StandIns.Repo;
        // The interop assemblies and templates are small text files; the configuration names them
        // by absolute path.
        Temp.File("solidworks/interop/SolidWorks.Interop.sldworks.dll", "sldworks");
        Temp.File("solidworks/interop/SolidWorks.Interop.swconst.dll", "swconst");
        var configuration = Temp.File("solidworks/solidworks.json", JsonSerializer.Serialize(new
        {
            workspaceRoot = Temp.Root, partTemplate = Temp.File("solidworks/part.prtdot", "part"),
            assemblyTemplate = Temp.File("solidworks/assembly.asmdot", "assembly"), interopDirectory = Path.Combine(Temp.Root, "solidworks", "interop"),
        }));
        string device = Hex(), project = Hex();
        // The binding names the same device and project ids as Settings below.
        Temp.File(".garsaza/cloud-binding.json", JsonSerializer.Serialize(new { origin = "https://platform.test/", deviceId = device, projectId = project }));
        Settings = new(Temp.Root, configuration, Path.Combine(repo, "stubs", "cad-host"), "https://platform.test", device, project);
        Service = new(Settings);
    }

    /// <summary>
    /// CAD tasks pass null plate parameters; the task input travels as a JSON string inside
    /// CadTask, under the fixed call id "prepare-1".
    /// </summary>
    public AgentArguments Prepare(string operation, object input) => new(Hex(), "prepare-1", 1, Hex(), null!, "", new CadTask(operation, JsonSerializer.Serialize(input)));

    /// <summary>Prepares, reviews and executes one CAD task with every item confirmed; returns its status and receipt path.</summary>
    public async Task<(AgentResult Status, string Receipt)> RunAsync(string operation, object input)
    {
        var args = Prepare(operation, input);
        // cad.prepare only records a plan and stops, awaiting local confirmation.
        Assert.Equal("awaiting_local_confirmation", Service.Call("cad.prepare", args).Status);
        var review = Service.ReviewCad(args.RunId);
        // ConfirmationKeys lists every item this task needs, and all of them are confirmed.
        var status = await Service.ExecuteCadLocallyAsync(review, new(CadCatalog.ConfirmationKeys(review.Cad)), true);
        Assert.Equal("completed", status.Status);
        // The receipt path is relative to the root, which is the form a later change takes as
        // sourceReceipt.
        return (status, Path.Combine(".garsaza", "plans", status.PlanId + ".receipt.json"));
    }

    public void Dispose() => Temp.Dispose();
}

public class AgentPlanTests
{
    /// <summary>
    /// Eight confirmations, all given; one test turns one of them off to see execution refused.
    /// </summary>
    static readonly AgentConfirmations All = new(true, true, true, true, true, true, true, true);
    /// <summary>
    /// A valid plate; a HoleMm of 12 makes it invalid in the refusal test, and the change test
    /// alters ThicknessMm.
    /// </summary>
    static readonly PlateParameters Plate = new(100, 60, 10, 8, 10);

    [Fact]
    public async Task PlateIsPreparedReviewedExecutedAndChangedThroughTheAgent()
    {
        using var cad = new CadWorkspace();
        var args = new AgentArguments(CadWorkspace.Hex(), "prepare-1", 1, CadWorkspace.Hex(), Plate, "");
        var prepared = cad.Service.Call("plate.prepare", args);
        Assert.Equal("awaiting_local_confirmation", prepared.Status);
        // The plan hash reported by the call is the hash of the plan file on disk.
        Assert.Equal(PlatePlanStore.HashFile(Path.Combine(cad.Temp.Root, ".garsaza", "plans", prepared.PlanId + ".plan.json")), prepared.PlanHash);
        var review = cad.Service.Review(args.RunId);
        Assert.Equal(Plate, review.Parameters);
        var receipt = await cad.Service.ExecuteLocallyAsync(review, All, true, new NativeRunner(cad.Settings.SolidWorksHost, "plate"));
        // Status reuses the prepare arguments with a new call id and no parameters, pointing back
        // at the prepare call.
        var status = cad.Service.Call("plate.status", args with { CallId = "status-1", Parameters = null!, PrepareCallId = "prepare-1" });
        Assert.Equal("completed", status.Status);
        var part = receipt.Native.GetProperty("version").GetProperty("filePath").GetString()!;
        // The part is written under an operation folder named after the plan id.
        Assert.StartsWith(Path.Combine(cad.Temp.Root, "data", "workspace", "operations", "op-" + prepared.PlanId), part);
        Assert.Equal(PlatePlanStore.HashFile(part), status.Evidence!.ArtifactHash);

        // The change is a CAD task naming the first receipt and a new thickness; the other values
        // come from that receipt, as the check below shows.
        var (changed, _) = await cad.RunAsync("plate.change", new { sourceReceipt = Path.Combine(".garsaza", "plans", receipt.PlanId + ".receipt.json"), thicknessMm = 12.0 });
        Assert.Equal(receipt.DocumentId, changed.Evidence!.DocumentId);
        var after = new PlatePlanStore(new(cad.Temp.Root)).Read<PlateReceipt>(Path.Combine(cad.Temp.Root, ".garsaza", "plans", changed.PlanId + ".receipt.json"));
        Assert.Equal(Plate with { ThicknessMm = 12 }, after.Parameters);
        // Receipts chain: the new receipt records the old revision as its previous one.
        Assert.Equal(receipt.Revision, after.PreviousRevision);
        // The first receipt is no longer the head, so its plate status no longer counts as completed.
        Assert.Equal("AGENT_RECEIPT_MISMATCH", Assert.ThrowsAny<IOException>(() => cad.Service.Call("plate.status", args with { CallId = "status-2", Parameters = null!, PrepareCallId = "prepare-1" })).Message);
    }

    [Fact]
    public async Task BlankPlateIsCreatedAndChangedThroughTheCadAgent()
    {
        using var cad = new CadWorkspace();
        var (created, receipt) = await cad.RunAsync("blank.create", new { widthMm = 200.0, heightMm = 100.0, thicknessMm = 5.0 });
        // The evidence states that the blank's geometry was checked locally.
        Assert.True(created.Evidence!.GeometryValidatedLocally);
        var (changed, _) = await cad.RunAsync("blank.change", new { sourceReceipt = receipt, thicknessMm = 8.0 });
        Assert.Equal(created.Evidence.DocumentId, changed.Evidence!.DocumentId);
        // For a blank change, the evidence revision equals the plan id.
        Assert.Equal(changed.PlanId, changed.Evidence.Revision);
    }

    [Fact]
    public async Task EnvelopeIsCreatedChangedAndRestoredThroughTheCadAgent()
    {
        using var cad = new CadWorkspace();
        var (created, receipt) = await cad.RunAsync("envelope.create", new { profile = "cone", lowerDiameterMm = 300.0, upperDiameterMm = 1200.0, heightMm = 900.0 });
        await cad.RunAsync("envelope.change", new { sourceReceipt = receipt, heightMm = 950.0 });
        // Restoring from the first receipt keeps the document, brings back the original parameters
        // and makes the restore plan the document's head.
        var (restored, _) = await cad.RunAsync("envelope.restore", new { sourceReceipt = receipt });
        Assert.Equal(created.Evidence!.DocumentId, restored.Evidence!.DocumentId);
        var store = new PlatePlanStore(new(cad.Temp.Root));
        // Reads the stored part receipt for a result and returns its raw JSON parameters.
        JsonElement Parameters(AgentResult r) => store.Read<PartReceipt>(store.FileFor(r.PlanId, ".receipt.json")).Parameters;
        Assert.True(JsonElement.DeepEquals(Parameters(created), Parameters(restored)));
        Assert.Equal(restored.PlanId, store.Head(restored.Evidence.DocumentId));
    }

    [Fact]
    public async Task MistakesAreRefusedWithTheirCodes()
    {
        using var cad = new CadWorkspace();
        IOException Refused(Action action) => Assert.ThrowsAny<IOException>(action);
        // Each bad input is refused during prepare: a 12 mm hole in this plate, a 150 mm thickness
        // on a 200 by 100 blank, and a cone whose lower diameter exceeds its upper one.
        Assert.Equal("PLATE_GEOMETRY_INVALID", Refused(() => cad.Service.Call("plate.prepare", new(CadWorkspace.Hex(), "p", 1, CadWorkspace.Hex(), Plate with { HoleMm = 12 }, ""))).Message);
        Assert.Equal("CAD_DIMENSION_INVALID", Refused(() => cad.Service.Call("cad.prepare", cad.Prepare("blank.create", new { widthMm = 200.0, heightMm = 100.0, thicknessMm = 150.0 }))).Message);
        Assert.Equal("ENVELOPE_PROFILE_INVALID", Refused(() => cad.Service.Call("cad.prepare", cad.Prepare("envelope.create", new { profile = "cone", lowerDiameterMm = 900.0, upperDiameterMm = 300.0, heightMm = 900.0 }))).Message);

        var args = new AgentArguments(CadWorkspace.Hex(), "prepare-1", 1, CadWorkspace.Hex(), Plate, "");
        var prepared = cad.Service.Call("plate.prepare", args);
        var review = cad.Service.Review(args.RunId);
        // Withholding a single confirmation blocks execution.
        Assert.Equal("LOCAL_ITEM_CONFIRMATION_REQUIRED", (await Assert.ThrowsAnyAsync<IOException>(() => cad.Service.ExecuteLocallyAsync(review, All with { EdgeMargin = false }, true, new NativeRunner(cad.Settings.SolidWorksHost, "plate")))).Message);
        var request = Path.Combine(cad.Temp.Root, "data", "workspace", "operations", "op-" + prepared.PlanId, "request.json");
        // Appending one space to the operation's request file is enough for status to report
        // source_or_review_changed rather than throw.
        File.AppendAllText(request, " ");
        Assert.Equal("source_or_review_changed", cad.Service.Call("plate.status", args with { CallId = "s", Parameters = null!, PrepareCallId = "prepare-1" }).Status);
        // Editing the plan file itself breaks the approval hash, and status then throws instead.
        File.AppendAllText(Path.Combine(cad.Temp.Root, ".garsaza", "plans", prepared.PlanId + ".plan.json"), " ");
        Assert.Equal("APPROVAL_HASH_MISMATCH", Refused(() => cad.Service.Call("plate.status", args with { CallId = "s", Parameters = null!, PrepareCallId = "prepare-1" })).Message);

        var blank = cad.Prepare("blank.create", new { widthMm = 200.0, heightMm = 100.0, thicknessMm = 5.0 });
        cad.Service.Call("cad.prepare", blank);
        var cadReview = cad.Service.ReviewCad(blank.RunId);
        // Skipping only the first confirmation key is enough to be refused.
        Assert.Equal("LOCAL_ITEM_CONFIRMATION_REQUIRED", (await Assert.ThrowsAnyAsync<IOException>(() => cad.Service.ExecuteCadLocallyAsync(cadReview, new(CadCatalog.ConfirmationKeys(cadReview.Cad).Skip(1).ToArray()), true))).Message);
        // Any change to the SolidWorks configuration also counts as a changed source for
        // cad.status.
        File.AppendAllText(cad.Settings.SolidWorksConfiguration, " ");
        Assert.Equal("source_or_review_changed", cad.Service.Call("cad.status", blank with { CallId = "s", Cad = null, PrepareCallId = "prepare-1" }).Status);
    }
}
