/*
 * Holds the outcome of a rectangle action as an immutable record compared by value: plan, entity,
 * new and previous revision, sizes, file with its SHA-256, and a JSON element.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.AutoCad;

public sealed record RectangleReceipt(
    string PlanId,
    string Action,
    string DocumentId,
    string EntityId,
    string Revision,
    string PreviousRevision,
    RectangleSize Size,
    RectangleSize SourceSize,
    string File,
    string Sha256,
    JsonElement Native);
