/*
 * Immutable value record for one software's status, version and message; both flags default to
 * false.
 */
namespace Garsaza.Client.Core.Environment;

public sealed record SoftwareReport(
    string Software,
    string Status,
    string Version,
    string Message,
    bool CadInvoked = false,
    bool ExecutionReady = false);
