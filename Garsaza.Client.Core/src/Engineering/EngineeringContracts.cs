/*
 * Immutable records with value equality: a review snapshot lists files, each with a nullable
 * SHA-256, plus a hash; closures and task entries record local state.
 */
using System;

namespace Garsaza.Client.Core.Engineering;

public sealed record ReviewFile(string Path, string? Sha256);
public sealed record ReviewSnapshot(string PlanId, string DocumentId, ReviewFile[] Files, string Hash);
public sealed record LocalClosure(string PlanId, string SnapshotHash, string Reason, string WindowsUser, DateTimeOffset ClosedAt);
public sealed record LocalTaskEntry(string Id, string PlanFile, string Operation, string State, DateTime UpdatedUtc);
