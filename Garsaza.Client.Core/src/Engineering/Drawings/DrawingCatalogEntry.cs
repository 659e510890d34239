/*
 * Immutable catalog record holding a drawing id, optional creation time, and state text.
 */
using System;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed record DrawingCatalogEntry(
    string Id,
    DateTimeOffset? CreatedAt,
    string State);
