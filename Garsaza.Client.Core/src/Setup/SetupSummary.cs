/*
 * Records carrying setup paths in, resolved setup paths out, and an inspection verdict with its
 * messages.
 */
using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Setup;

public sealed record SetupInput(
    string WorkspaceRoot,
    string BundleRoot,
    string SolidWorksExecutable,
    string PartTemplate,
    string AssemblyTemplate,
    string DrawingTemplate,
    string AutoCadExecutable);

public sealed record SetupResult(
    string WorkspaceRoot,
    string HostConfiguration,
    string SolidWorksHost,
    string AutoCadConfiguration,
    string Python,
    string AnalysisDirectory,
    string DrawingTemplate,
    string WorkerConfiguration)
{
    /// <summary>
    /// Derived, so left out of JSON; a null or empty HostConfiguration falls back to
    /// AutoCadConfiguration, and only a null one of that reaches WorkerConfiguration.
    /// </summary>
    [JsonIgnore]
    public string ConnectionConfiguration => string.IsNullOrEmpty(HostConfiguration)
        ? AutoCadConfiguration ?? WorkerConfiguration
        : HostConfiguration;
}

public sealed record SetupInspection(
    bool Valid,
    IReadOnlyList<string> Messages);
