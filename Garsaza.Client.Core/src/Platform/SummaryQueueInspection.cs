namespace Garsaza.Client.Core.Platform;

/// <summary>One summary file's derived, read-only site.</summary>
public sealed record SummaryQueueRow(string File, string State, string Detail);

/// <summary>
/// Derived, read-only queue: the out-box summary rows with their recorded
/// delivery state, the total and archived counts, and the last failure.
/// </summary>
public sealed record SummaryQueueInspection(
    SummaryQueueRow[] Rows,
    int Total,
    int Archived,
    string LastFailure
);
