/*
 * Carries plan and document ids, the current and previous revisions, and the parameters and native
 * data as raw JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Parts;

public sealed record PartReceipt(string PlanId, string Kind, string DocumentId, string Revision, string PreviousRevision, JsonElement Parameters, JsonElement Native);
