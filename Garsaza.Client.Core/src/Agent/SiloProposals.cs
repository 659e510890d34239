using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Agent;

/// <summary>
/// Reads a <c>.silo.json</c> proposal strictly: version 1, made for this workspace, its source
/// drawing and analysis receipt still the files it hashed, and its candidate's cone and cylinder
/// within the revolved envelope's limits.
/// </summary>
public static class SiloProposals
{
    public static SiloProposal Read(WorkspaceScope scope, string proposalFile)
    {
        var file = scope.Resolve(proposalFile);
        if (new FileInfo(file).Length > 64 * 1024) throw new IOException("SILO_PROPOSAL_LIMIT");
        var proposal = AgentJson.Parse<SiloProposal>(File.ReadAllText(file));
        if (proposal.Version != 1) throw new IOException("SILO_PROPOSAL_VERSION");
        if (proposal.WorkspaceRoot != scope.Root) throw new IOException("SILO_PROPOSAL_SCOPE");
        if (PlatePlanStore.HashFile(scope.Resolve(proposal.SourceFile)) != proposal.SourceHash || PlatePlanStore.HashFile(scope.Resolve(proposal.AnalysisReceipt)) != proposal.AnalysisHash)
            throw new IOException("SILO_SOURCE_CHANGED");
        var size = proposal.Candidate.Size;
        foreach (var part in new[] { new { profile = "cone", lowerDiameterMm = size.OutletDiameterMm, upperDiameterMm = size.DiameterMm, heightMm = size.ConeHeightMm }, new { profile = "cylinder", lowerDiameterMm = size.DiameterMm, upperDiameterMm = size.DiameterMm, heightMm = size.CylinderHeightMm } })
            new EnvelopeDefinition().Validate(JsonSerializer.SerializeToElement(part));
        return proposal;
    }
}
