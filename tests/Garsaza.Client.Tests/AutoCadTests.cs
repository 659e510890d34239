/*
 * Exercises CAD preparation from the agent call down to the rectangle and DWG-reader engines, and
 * expects every refusal as an IOException whose message is a code. Each engine is built on a
 * runtime whose console file exists but cannot be version-checked. Any request that passes its own
 * input and receipt checks therefore stops with AUTOCAD_VERSION_NOT_VERIFIED, and the tests read
 * that code as proof the earlier checks passed. Receipts are written through PlatePlanStore with
 * hashes of the files they name, and later edits to those files must surface as SOURCE_CHANGED.
 */
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.AutoCad;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Tests;

public class AutoCadTests
{
    /// <summary>The configuration is parsed strictly, as the agent's adapter does; the console carries no version.</summary>
    static AutoCadRuntime Runtime(TempWorkspace temp, WorkspaceScope scope, string? workspaceRoot = null)
    {
        var install = Path.Combine(temp.Root, "autocad");
        temp.File("autocad/accoreconsole.exe", "MZ not a versioned program");
        // workspaceRoot defaults to the temp root, so the parsed configuration matches the scope
        // the engines are given.
        var config = JsonSerializer.Serialize(new { workspaceRoot = workspaceRoot ?? temp.Root, installRoot = install, readerAssembly = Path.Combine(install, "reader.dll"), rectangleAssembly = Path.Combine(install, "rectangle.dll") });
        return new(scope, AgentJson.Parse<AutoCadConfiguration>(config));
    }

    /// <summary>
    /// Returns the message of whatever IOException subtype the action throws, so tests compare
    /// failure codes directly. ThrowsAny fails the test if nothing is thrown or the exception is
    /// not an IOException.
    /// </summary>
    static string Code(Action action) => Assert.ThrowsAny<IOException>(action).Message;

    [Fact]
    public void CadPrepareStopsAtTheConsoleFingerprintAndWritesNothing()
    {
        using var cad = new CadWorkspace();
        var temp = cad.Temp;
        temp.File("drawings/site.dwg", "AC1032 drawing bytes");
        // Each configuration goes to a new GUID-named file, so later calls never overwrite earlier
        // ones. Only workspaceRoot varies between them.
        string Config(string workspaceRoot) => temp.File("autocad/autocad-" + Guid.NewGuid().ToString("N") + ".json", JsonSerializer.Serialize(new { workspaceRoot, installRoot = Path.Combine(temp.Root, "autocad"), readerAssembly = Path.Combine(temp.Root, "autocad", "reader.dll"), rectangleAssembly = Path.Combine(temp.Root, "autocad", "rectangle.dll") }));
        // The agent takes the configuration path from settings, so a new file changes the runtime
        // while the other CadWorkspace settings stay as they are.
        AgentPlanService Agent(string configuration) => new(cad.Settings with { AutoCadConfiguration = configuration });
        var agent = Agent(Config(temp.Root));
        // A missing console fails on reading its version.
        Assert.ThrowsAny<FileNotFoundException>(() => agent.Call("cad.prepare", cad.Prepare("rectangle.create", new { widthMm = 200.0, heightMm = 100.0 })));
        // Once the console file exists, both the rectangle action and dwg.read fail at version
        // verification instead, so the two paths share that check.
        temp.File("autocad/accoreconsole.exe", "MZ not a versioned program");
        Assert.Equal("AUTOCAD_VERSION_NOT_VERIFIED", Code(() => agent.Call("cad.prepare", cad.Prepare("rectangle.create", new { widthMm = 200.0, heightMm = 100.0 }))));
        Assert.Equal("AUTOCAD_VERSION_NOT_VERIFIED", Code(() => agent.Call("cad.prepare", cad.Prepare("dwg.read", new { sourceFile = "drawings/site.dwg" }))));
        // A configuration whose workspaceRoot is the system temp folder rather than this workspace
        // is refused before the console is consulted.
        Assert.Equal("CONFIG_WORKSPACE_MISMATCH", Code(() => Agent(Config(Path.GetTempPath())).Call("cad.prepare", cad.Prepare("dwg.read", new { sourceFile = "drawings/site.dwg" }))));
        // None of the refused calls may leave a data folder or a saved plan behind.
        Assert.False(Directory.Exists(Path.Combine(temp.Root, "data")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(temp.Root, ".garsaza", "plans"), "*.json"));
    }

    [Fact]
    public void RectangleInputRulesCoverActionsSizesAndSourceReceipts()
    {
        using var temp = new TempWorkspace();
        var scope = new WorkspaceScope(temp.Root);
        var store = new PlatePlanStore(scope);
        var engine = new RectangleEngine(scope, Runtime(temp, scope));
        // An unknown action, a 0.5 width, a NaN height and a resize with no source receipt each
        // fail with their own code.
        Assert.Equal("RECTANGLE_ACTION_INVALID", Code(() => engine.Prepare("delete_rectangle", new(200, 100), null)));
        Assert.Equal("RECTANGLE_SIZE_INVALID", Code(() => engine.Prepare("create_rectangle", new(0.5, 100), null)));
        Assert.Equal("RECTANGLE_SIZE_INVALID", Code(() => engine.Prepare("create_rectangle", new(200, double.NaN), null)));
        Assert.Equal("RECTANGLE_SOURCE_INVALID", Code(() => engine.Prepare("resize_rectangle", new(200, 100), null)));

        // Two saved revisions of one document, as executions leave them: revision = plan id.
        var document = "cad-" + Guid.NewGuid();
        // Writes a DWG in the operation folder for id and records a receipt whose revision equals
        // id and whose hash matches that DWG. It then makes id the document head and returns the
        // receipt path relative to the root. A null previous records a create; otherwise the
        // receipt records a resize.
        string Saved(string id, string? previous, RectangleSize size)
        {
            var file = Path.Combine("data", "autocad", "operations", "op-" + id, "rectangle.dwg");
            temp.File(file, "dwg " + id);
            store.WriteNew(store.FileFor(id, ".receipt.json"), new RectangleReceipt(id, previous is null ? "create_rectangle" : "resize_rectangle", document, "e1", id, previous!, size, null!,
                file, PlatePlanStore.HashFile(Path.Combine(temp.Root, file)), JsonSerializer.SerializeToElement(new { ok = true })));
            store.SetHead(document, id);
            return Path.Combine(".garsaza", "plans", id + ".receipt.json");
        }
        var first = Saved(new string('a', 32), null, new(200, 100));
        // A create must not name a source. A resize from the current head passes every check and
        // stops only at the console.
        Assert.Equal("RECTANGLE_SOURCE_INVALID", Code(() => engine.Prepare("create_rectangle", new(200, 100), first)));
        Assert.Equal("AUTOCAD_VERSION_NOT_VERIFIED", Code(() => engine.Prepare("resize_rectangle", new(300, 100), first)));
        var second = Saved(new string('b', 32), new string('a', 32), new(300, 100));
        // With revision b as head, resizing from a is a REVISION_CONFLICT. Inspecting b at 200 x
        // 100 mismatches its recorded 300 x 100.
        Assert.Equal("REVISION_CONFLICT", Code(() => engine.Prepare("resize_rectangle", new(400, 100), first)));
        Assert.Equal("RECTANGLE_SIZE_MISMATCH", Code(() => engine.Prepare("inspect_rectangle", new(200, 100), second)));
        // Restore may start from an older revision; it then stops only at the console.
        Assert.Equal("AUTOCAD_VERSION_NOT_VERIFIED", Code(() => engine.Prepare("restore_rectangle", new(200, 100), first)));
        // A byte-identical copy of a receipt outside the plans folder is still refused as a
        // source.
        File.Copy(Path.Combine(temp.Root, second), Path.Combine(temp.Root, "copy.receipt.json"));
        Assert.Equal("RECTANGLE_SOURCE_INVALID", Code(() => engine.Prepare("inspect_rectangle", new(300, 100), "copy.receipt.json")));
        // Appending to revision a's DWG makes its hash differ from the receipt, so a restore from
        // a now fails on the changed file.
        File.AppendAllText(Path.Combine(temp.Root, "data", "autocad", "operations", "op-" + new string('a', 32), "rectangle.dwg"), "edited");
        Assert.Equal("SOURCE_CHANGED", Code(() => engine.Prepare("restore_rectangle", new(200, 100), first)));
        // The DWG reader refuses the copied rectangle receipt with its own code.
        Assert.Equal("DWG_SOURCE_INVALID", Code(() => new DwgReaderEngine(scope, Runtime(temp, scope)).Prepare("copy.receipt.json")));
    }

    [Fact]
    public void CompletedDwgReadIsCheckedAgainstTheModelSpaceOfItsDxf()
    {
        using var temp = new TempWorkspace();
        var scope = new WorkspaceScope(temp.Root);
        var store = new PlatePlanStore(scope);
        var source = temp.File("drawings/site.dwg", "AC1032 drawing bytes");
        var id = new string('c', 32); var directory = Path.Combine("data", "autocad", "operations", "op-" + id);
        // The plan records the source hash, the operation directory and an expiry fifteen minutes
        // ahead. Each receipt written below is checked against it.
        store.WriteNew(store.FileFor(id, ".plan.json"), new DwgReadPlan(id, "drawings/site.dwg", PlatePlanStore.HashFile(source), directory, "capability", DateTimeOffset.UtcNow.AddMinutes(15)));
        // Model space: two lines and a polyline with its vertices; one circle on a layout.
        var dxf = temp.File(Path.Combine(directory, "drawing.dxf"), string.Join("\n", "0", "SECTION", "2", "HEADER", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "0", "0", "LINE", "8", "0", "0", "POLYLINE", "8", "0", "0", "VERTEX", "0", "VERTEX", "0", "SEQEND", "0", "CIRCLE", "67", "1", "40", "5", "0", "ENDSEC", "0", "EOF", ""));
        // Replaces the receipt with one whose native result and comparison both report the given
        // DWG counts, while the DXF side stays at two lines and one polyline. The old receipt is
        // deleted first, so each call leaves one fresh receipt.
        void Receipt(object entities)
        {
            var native = JsonSerializer.SerializeToElement(new { ok = true, status = "succeeded", sourceSha256 = PlatePlanStore.HashFile(source), dxfFile = dxf, dxfSha256 = PlatePlanStore.HashFile(dxf), entities });
            var comparison = JsonSerializer.SerializeToElement(new { dwg = entities, dxf = new { LINE = 2, POLYLINE = 1 } });
            File.Delete(store.FileFor(id, ".receipt.json"));
            store.WriteNew(store.FileFor(id, ".receipt.json"), new DwgReadReceipt(id, "drawings/site.dwg", PlatePlanStore.HashFile(source), Path.Combine(directory, "drawing.dxf"), PlatePlanStore.HashFile(dxf), native, comparison));
        }
        var engine = new DwgReaderEngine(scope, Runtime(temp, scope));
        Receipt(new { LINE = 2, POLYLINE = 1 });
        // With true, matching counts let the check finish. With false, the same plan still stops
        // at console verification.
        engine.CheckAgentPlan(id, true);
        Assert.Equal("AUTOCAD_VERSION_NOT_VERIFIED", Code(() => engine.CheckAgentPlan(id, false)));
        Receipt(new { LINE = 2, POLYLINE = 1, CIRCLE = 1 });
        // A DWG count of one circle disagrees with the model-space counts of the DXF, which
        // include no circle.
        Assert.Equal("DWG_DXF_MISMATCH", Code(() => engine.CheckAgentPlan(id, true)));
        File.AppendAllText(source, "edited");
        // The receipt still carries the circle mismatch, yet the edited source is reported as
        // SOURCE_CHANGED, so the source hash is checked before the counts.
        Assert.Equal("SOURCE_CHANGED", Code(() => engine.CheckAgentPlan(id, true)));
    }
}
