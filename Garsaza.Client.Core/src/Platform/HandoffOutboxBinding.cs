namespace Garsaza.Client.Core.Platform;

/// <summary>Origin/device/project binding of the hand-off out-box.</summary>
public sealed record HandoffOutboxBinding(string Origin, string DeviceId, string ProjectId);
