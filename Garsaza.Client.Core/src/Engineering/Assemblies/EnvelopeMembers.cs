/*
 * Immutable records: a part with its receipt file, and an instance placed at X, Y, Z millimetres.
 */
namespace Garsaza.Client.Core.Engineering.Assemblies;

public sealed record EnvelopePart(string Id, string ReceiptFile);

public sealed record EnvelopeInstance(string Id, string DefinitionId, double XMm, double YMm, double ZMm);
