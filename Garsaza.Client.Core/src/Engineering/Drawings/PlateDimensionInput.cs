/*
 * Immutable record bundling a key, optional numeric value, unit, entity id and reason.
 */
namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>
/// Value may be null; record equality compares all five fields.
/// </summary>
public sealed record PlateDimensionInput(
    string Key,
    double? Value,
    string Unit,
    string EntityId,
    string Reason);
