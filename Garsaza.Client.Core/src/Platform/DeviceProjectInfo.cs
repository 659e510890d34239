/*
 * Immutable record that pairs a device ID with its CloudProjectInfo.
 */
namespace Garsaza.Client.Core.Platform;

public sealed record DeviceProjectInfo(string DeviceId, CloudProjectInfo Project);
