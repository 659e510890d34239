/*
 * Holds one planned rectangle action as an immutable record compared by value: target document and
 * entity, expected revision, sizes, hashes and expiry time.
 */
using System;
using System.Security.Cryptography;

namespace Garsaza.Client.Core.Engineering.AutoCad;

public sealed record RectanglePlan(
    string Id,
    string Action,
    string DocumentId,
    string EntityId,
    string ExpectedRevision,
    string SourceReceipt,
    RectangleSize Size,
    RectangleSize SourceSize,
    string Directory,
    string RequestHash,
    string CapabilityHash,
    DateTimeOffset ExpiresAt);
