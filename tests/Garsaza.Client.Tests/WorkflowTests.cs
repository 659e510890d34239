/*
 * Drives the plate, assembly, STEP, drawing and envelope operations through CadWorkspace.RunAsync.
 * Each step passes the previous receipt's path on as sourceReceipt. The tests then read receipts,
 * zip bundles and run evidence to compare revisions, document ids, hashes and files. The last test
 * checks that cad.prepare refuses a superseded receipt or a bad gap, with the code as the
 * IOException message.
 */
using System.IO.Compression;
using System.Text.Json;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Tests;

public class WorkflowTests
{
    /// <summary>
    /// Shared plate input; every chain here starts from plate.create with these millimetre values.
    /// </summary>
    static readonly object Plate = new { widthMm = 100.0, heightMm = 60.0, thicknessMm = 10.0, holeMm = 8.0, marginMm = 10.0 };
    /// <summary>
    /// Input for operations that take only an earlier receipt.
    /// </summary>
    static object Source(string receipt) => new { sourceReceipt = receipt };

    [Fact]
    public async Task PlateAssemblyIsCreatedUpdatedInspectedRestoredAndBundled()
    {
        using var cad = new CadWorkspace();
        var (_, plate) = await cad.RunAsync("plate.create", Plate);
        var (created, assembly) = await cad.RunAsync("assembly.create", new { sourceReceipt = plate, gapMm = 5.0, upperThicknessMm = 6.0 });
        // The update starts from the create receipt and changes the gap from 5 to 8 mm.
        var (updated, update) = await cad.RunAsync("assembly.update", new { sourceReceipt = assembly, gapMm = 8.0 });
        var (inspected, _) = await cad.RunAsync("assembly.inspect", Source(update));
        // Inspecting the update's receipt must see the revision that update produced.
        Assert.Equal(updated.Evidence!.Revision, inspected.Evidence!.Revision);
        // Restores from the first assembly receipt, after the update; the document id must not
        // change.
        var (restored, _) = await cad.RunAsync("assembly.restore", Source(assembly));
        Assert.Equal(created.Evidence!.DocumentId, restored.Evidence!.DocumentId);

        var (bundled, _) = await cad.RunAsync("delivery.bundle", Source(assembly));
        // Finds the receipt by PlanId under .garsaza/plans and takes the zip path from its "file"
        // property.
        var receipt = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(cad.Temp.Root, ".garsaza", "plans", bundled.PlanId + ".receipt.json"))).RootElement;
        using var zip = ZipFile.OpenRead(Path.Combine(cad.Temp.Root, receipt.GetProperty("file").GetString()!));
        // Both names and order are checked.
        Assert.Equal(["XCAD-stack.SLDASM", "XCAD-base.SLDPRT", "XCAD-upper.SLDPRT", "manifest.json", "bom.csv"], zip.Entries.Select(e => e.Name));
        var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open()).RootElement;
        Assert.Equal("verified", manifest.GetProperty("status").GetString());
        foreach (var file in manifest.GetProperty("files").EnumerateArray())
        {
            using var entry = zip.GetEntry(file.GetProperty("name").GetString()!)!.Open();
            // Each manifest hash must equal the lowercase hex SHA-256 of that zip entry.
            Assert.Equal(file.GetProperty("sha256").GetString(), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(entry)).ToLowerInvariant());
        }
        Assert.Contains("UPPER-001", new StreamReader(zip.GetEntry("bom.csv")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task StepAndDrawingAreDeliveredUpdatedAndMigrated()
    {
        using var cad = new CadWorkspace();
        // Written first, since drawing.create names this template by relative path.
        cad.Temp.File("templates/a4.drwdot", "drawing template");
        var (_, plate) = await cad.RunAsync("plate.create", Plate);
        var (step, _) = await cad.RunAsync("step.export", Source(plate));
        var (_, drawing) = await cad.RunAsync("drawing.create", new { sourceReceipt = plate, templateFile = "templates/a4.drwdot" });
        var (_, update) = await cad.RunAsync("drawing.update", Source(drawing));
        await cad.RunAsync("drawing.migrate", Source(update));
        var stepReceipt = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(cad.Temp.Root, ".garsaza", "plans", step.PlanId + ".receipt.json"))).RootElement;
        var file = stepReceipt.GetProperty("report").GetProperty("files")[0];
        // The path is hashed as stored in the receipt, and must match the sha256 beside it.
        Assert.Equal(PlatePlanStore.HashFile(file.GetProperty("path").GetString()!), file.GetProperty("sha256").GetString());
        var updated = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(cad.Temp.Root, update))).RootElement;
        // The update receipt reports 12 mm, not the 10 mm the plate was created with.
        Assert.Equal(12, updated.GetProperty("report").GetProperty("thicknessMm").GetDouble());
    }

    [Fact]
    public async Task EnvelopeAssemblyIsCreatedFromTwoEnvelopesAndRelocated()
    {
        using var cad = new CadWorkspace();
        // A cone from 300 to 1200 mm across, 900 mm tall.
        var (_, cone) = await cad.RunAsync("envelope.create", new { profile = "cone", lowerDiameterMm = 300.0, upperDiameterMm = 1200.0, heightMm = 900.0 });
        // A cylinder 1200 mm across, 2000 mm tall.
        var (_, cylinder) = await cad.RunAsync("envelope.create", new { profile = "cylinder", lowerDiameterMm = 1200.0, upperDiameterMm = 1200.0, heightMm = 2000.0 });
        // The body instance's yMm of 900 equals the cone's height.
        var (created, assembly) = await cad.RunAsync("envelopeAssembly.create", new
        {
            definitions = new[] { new { id = "cone", receiptFile = cone }, new { id = "body", receiptFile = cylinder } },
            instances = new[] { new { id = "cone-1", definitionId = "cone", xMm = 0.0, yMm = 0.0, zMm = 0.0 }, new { id = "body-1", definitionId = "body", xMm = 0.0, yMm = 900.0, zMm = 0.0 } },
            previousReceipt = "",
        });
        var (relocated, moved) = await cad.RunAsync("envelopeAssembly.relocate", Source(assembly));
        // Relocating keeps the document id.
        Assert.Equal(created.Evidence!.DocumentId, relocated.Evidence!.DocumentId);
        string Directory(string receipt) => JsonDocument.Parse(File.ReadAllBytes(Path.Combine(cad.Temp.Root, receipt))).RootElement.GetProperty("directory").GetString()!;
        // The relocated receipt's directory is a new one under
        // data/reconstruction-assembly/operations.
        Assert.StartsWith(Path.Combine("data", "reconstruction-assembly", "operations"), Directory(moved));
        Assert.NotEqual(Directory(assembly), Directory(moved));
    }

    [Fact]
    public async Task StaleSourcesAndOutOfRangeGapsAreRefused()
    {
        using var cad = new CadWorkspace();
        var (_, plate) = await cad.RunAsync("plate.create", Plate);
        // Changing the thickness gives the plate a new revision, so the first plate receipt is
        // stale.
        await cad.RunAsync("plate.change", new { sourceReceipt = plate, thicknessMm = 12.0 });
        // Both operations reject the stale receipt at prepare.
        foreach (var (operation, input) in new (string, object)[] { ("assembly.create", new { sourceReceipt = plate, gapMm = 5.0, upperThicknessMm = 6.0 }), ("step.export", Source(plate)) })
            Assert.Equal("REVISION_CONFLICT", Assert.ThrowsAny<IOException>(() => cad.Service.Call("cad.prepare", cad.Prepare(operation, input))).Message);
        // The receipt is just as stale here, yet the code is CAD_DIMENSION_INVALID, so the 101 mm
        // gap is refused before the revision check.
        Assert.Equal("CAD_DIMENSION_INVALID", Assert.ThrowsAny<IOException>(() => cad.Service.Call("cad.prepare", cad.Prepare("assembly.create", new { sourceReceipt = plate, gapMm = 101.0, upperThicknessMm = 6.0 }))).Message);
    }
}
