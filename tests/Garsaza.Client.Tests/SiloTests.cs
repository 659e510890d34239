/*
 * Exercises the silo.create CAD operation through CadWorkspace. A helper writes a source drawing,
 * its analysis and a JSON proposal that names both by relative path and records their hashes. One
 * test runs the operation and checks the receipt's step labels, report hash and bundle hash. The
 * other calls cad.prepare directly and reads the refusal code from the IOException message.
 */
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Tests;

public class SiloTests
{
    /// <summary>
    /// Baseline size, kept valid; the refusal test changes one property at a time with `with`, and
    /// the report check looks for its 1200 mm figure.
    /// </summary>
    static readonly SiloSize Size = new(1200, 2000, 900, 300);

    /// <summary>Writes a source drawing, its analysis and a proposal naming them; returns the proposal's relative path.</summary>
    static string Proposal(CadWorkspace cad, SiloSize size, string? root = null)
    {
        var source = cad.Temp.File("drawings/silo.dwg", "AC1032 silo");
        var analysis = cad.Temp.File("drawings/silo.analysis.json", "{\"outline\":[]}");
        var view = new SiloView(["e1", "e2"], "Ø1200", "2000", 0, 0, "front");
        // Both hashes are taken here, so a later edit to either file no longer matches the
        // proposal. Passing root lets a test aim the proposal outside the workspace.
        var proposal = new SiloProposal(1, root ?? cad.Temp.Root, "drawings/silo.dwg", PlatePlanStore.HashFile(source), "drawings/silo.analysis.json",
            PlatePlanStore.HashFile(analysis), "drawings/silo.dwg-read.json", new("candidate-1", size, [view], ["料仓"]));
        cad.Temp.File("proposals/silo-1.silo.json", JsonSerializer.Serialize(proposal, AgentJson.Options));
        return "proposals/silo-1.silo.json";
    }

    [Fact]
    public async Task SiloRunsItsNineStepsOnTheHostAndWritesTheReport()
    {
        using var cad = new CadWorkspace();
        // RunAsync yields the run status and the receipt path relative to the workspace root.
        var (status, receiptFile) = await cad.RunAsync("silo.create", new { proposalFile = Proposal(cad, Size) });
        var receipt = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(cad.Temp.Root, receiptFile))).RootElement;
        // Assert.Equal compares sequences in order, so the nine labels must also come back in this
        // order.
        Assert.Equal(["cone", "cone-edit", "cone-restore", "cylinder", "cylinder-edit", "cylinder-restore", "assembly", "relocate", "bundle"],
            receipt.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("label").GetString()));
        var report = Path.Combine(cad.Temp.Root, receipt.GetProperty("reportFile").GetString()!);
        // Ties the receipt to the report file actually on disk.
        Assert.Equal(receipt.GetProperty("reportHash").GetString(), PlatePlanStore.HashFile(report));
        Assert.Contains("1200 mm", File.ReadAllText(report));
        // The evidence's artifact hash must be the bundle's hash, not the report's.
        Assert.Equal(receipt.GetProperty("bundleHash").GetString(), status.Evidence!.ArtifactHash);
    }

    [Fact]
    public void ProposalsThatNoLongerHoldAreRefused()
    {
        using var cad = new CadWorkspace();
        // Stops at cad.prepare, so each case is refused before anything runs, and the refusal code
        // is the exception message.
        string Refused(string proposal) => Assert.ThrowsAny<IOException>(() => cad.Service.Call("cad.prepare", cad.Prepare("silo.create", new { proposalFile = proposal }))).Message;
        Assert.Equal("DIMENSION_OUT_OF_RANGE", Refused(Proposal(cad, Size with { DiameterMm = 12000 })));
        Assert.Equal("ENVELOPE_PROFILE_INVALID", Refused(Proposal(cad, Size with { OutletDiameterMm = 1500 })));
        // Path.GetTempPath() is the parent of the workspace root that TempWorkspace creates, so
        // this root lies outside the workspace.
        Assert.Equal("SILO_PROPOSAL_SCOPE", Refused(Proposal(cad, Size, Path.GetTempPath())));
        var proposal = Proposal(cad, Size);
        // Changes the drawing after its hash went into the proposal, so the hashes no longer
        // match.
        File.AppendAllText(Path.Combine(cad.Temp.Root, "drawings", "silo.dwg"), " edited");
        Assert.Equal("SILO_SOURCE_CHANGED", Refused(proposal));
    }
}
