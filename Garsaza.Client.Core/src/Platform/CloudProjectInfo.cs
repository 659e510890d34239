/*
 * Immutable record with value equality that holds a cloud project's Id and Name.
 */
namespace Garsaza.Client.Core.Platform;

public sealed record CloudProjectInfo(string Id, string Name);
