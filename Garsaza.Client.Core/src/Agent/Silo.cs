/*
 * Immutable records for a silo found in a drawing: SiloCandidate holds one SiloSize plus its
 * SiloView entries, and SiloProposal and SiloChoice each wrap one candidate along with the strings
 * that identify its origin.
 */
namespace Garsaza.Client.Core.Agent;

public sealed record SiloSize(
    double DiameterMm,
    double CylinderHeightMm,
    double ConeHeightMm,
    double OutletDiameterMm);

public sealed record SiloView(
    string[] Edges,
    string DiameterDimension,
    string HeightDimension,
    double CenterX,
    double BottomY,
    string Layout);

public sealed record SiloCandidate(
    string Id,
    SiloSize Size,
    SiloView[] Views,
    string[] NearbyText);

public sealed record SiloProposal(
    int Version,
    string WorkspaceRoot,
    string SourceFile,
    string SourceHash,
    string AnalysisReceipt,
    string AnalysisHash,
    string DwgReceipt,
    SiloCandidate Candidate);

/// <summary>
/// A choice names its proposal by file and hash rather than embedding the whole SiloProposal.
/// </summary>
public sealed record SiloChoice(
    string ProposalFile,
    string ProposalHash,
    SiloCandidate Candidate);
