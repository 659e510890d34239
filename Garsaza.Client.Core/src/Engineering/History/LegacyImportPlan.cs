/*
 * Records describing a planned import of legacy revisions into native documents, tied to the
 * source ledger's hash, with unresolved entries listed and CadInvoked defaulting to false.
 */
using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.History;

public sealed record LegacyImportItem(string Kind, string LegacyDocumentId, string LegacyRevision, string DocumentId,
    string Revision, string ReceiptId, bool IsHead, string NativeFile, string NativeHash, JsonElement Receipt);
public sealed record LegacyImportPlan(string SourceLedger, string SourceLedgerHash, LegacyImportItem[] Items,
    string[] Unresolved, bool CadInvoked = false);
