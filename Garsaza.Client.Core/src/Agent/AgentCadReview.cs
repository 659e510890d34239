/*
 * Immutable records holding a CAD plan with its hash and expiry, a completed run's arguments and
 * result, and confirmations checked against the task's confirmation keys.
 */
namespace Garsaza.Client.Core.Agent;

public sealed record AgentCadReview(
    McpSettings Scope,
    AgentArguments Arguments,
    string PlanId,
    string PlanHash,
    CadTask Cad,
    string OutputDirectory,
    DateTimeOffset ExpiresAt,
    string PlanDetails);

public sealed record AgentCadCompletion(AgentArguments Arguments, AgentResult Result);

public sealed record AgentCadConfirmations(string[] ConfirmedItems)
{
    /// <summary>
    /// True only for a non-null array whose length equals the key count and whose ordinal,
    /// case-sensitive set equals the keys; {a, a} against keys {a, b} passes the length check but
    /// fails set equality.
    /// </summary>
    public bool Complete(CadTask task)
        => ConfirmedItems is not null && ConfirmedItems.Length == CadCatalog.ConfirmationKeys(task).Length &&
            ConfirmedItems.ToHashSet(StringComparer.Ordinal)
                .SetEquals(CadCatalog.ConfirmationKeys(task));
}
