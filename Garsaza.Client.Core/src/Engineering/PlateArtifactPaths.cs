namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// The native host saves and reopens its documents by full path, and Windows refuses paths longer
/// than 259 characters: an operation folder must be absolute and leave room for the longest
/// document name a run writes there, an assembly part named by a 41-character id.
/// </summary>
public static class PlateArtifactPaths
{
    public static void Validate(string operationDirectory)
    {
        if (!Path.IsPathFullyQualified(operationDirectory) || Path.Combine(operationDirectory, new string('x', 41) + ".SLDPRT").Length > 259)
            throw new IOException("ARTIFACT_PATH_TOO_LONG");
    }
}
