/*
 * A legacy ledger file with its hash and counts, and one document revision, marked head or not,
 * whose file and hash may be absent.
 */
namespace Garsaza.Client.Core.Engineering.History;

public sealed record LegacyLedger(string File, string Sha256, string Project, string Kind, int Documents, int Plans, int Events);

public sealed record LegacyVersion(string Project, string Kind, string DocumentId, string Revision, bool IsHead, string? File, string? Sha256, string Status);
