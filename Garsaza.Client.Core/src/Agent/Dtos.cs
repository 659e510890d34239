/*
 * Immutable records carrying a DWG analysis request and its result, which pairs that request with
 * a receipt hash, drawing analysis and read receipt.
 */
namespace Garsaza.Client.Core.Agent;

public sealed record AgentDwgAnalysisRequest(
    string RunId,
    int Revision,
    string InputHash,
    string PlanId,
    string PlanHash);

public sealed record AgentDwgAnalysisResult(
    AgentDwgAnalysisRequest Request,
    string ReceiptHash,
    Engineering.Drawings.DrawingAnalysisReceipt Analysis,
    Engineering.AutoCad.DwgReadReceipt Drawing);
