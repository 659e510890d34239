using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Workflows;

/// <summary>File is stored relative to the workspace root.</summary>
public sealed record FileDependency(string File, string Sha256);

/// <summary>
/// Checks a native workflow result against its request and the files in the operation directory,
/// and returns the report every consumer reads: <c>{status, files:[{name, path, sha256}], …}</c>.
/// </summary>
public interface IWorkflowEvidence
{
    string Kind { get; }
    string Tool { get; }
    string OperationFolder => "workflows";
    JsonElement Validate(JsonElement request, JsonElement result, string directory, WorkspaceScope scope);
}
