/*
 * Computes a lowercase hex SHA-256 that covers the configuration file, the part and assembly
 * templates it names, and two interop assemblies from its interop directory. Each input adds its
 * full path and its content hash, so moving or editing any of them changes the result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering;

public static class ConfigurationFingerprint
{
    public static string Compute(string configuration)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(configuration));
        var root = document.RootElement;
        var interop = root.GetProperty("interopDirectory").GetString();
        string[] inputs = [
            configuration,
            root.GetProperty("partTemplate").GetString()!,
            root.GetProperty("assemblyTemplate").GetString()!,
            Path.Combine(interop!, "SolidWorks.Interop.sldworks.dll"),
            Path.Combine(interop!, "SolidWorks.Interop.swconst.dll")];
        var material = new StringBuilder();
        foreach (var input in inputs)
        {
            // A relative input throws before any resolving, so the fingerprint cannot depend on
            // the process's current directory.
            if (!Path.IsPathFullyQualified(input))
                throw new IOException("CONFIG_PATH_INVALID");
            // The loop climbs from the full path through each parent up to the root. Any existing
            // entry on that chain that is a reparse point, such as a symbolic link or junction,
            // aborts the whole computation.
            for (var current = Path.GetFullPath(input); current is not null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("CONFIG_PATH_REPARSE_POINT");
            // Inputs are appended in fixed array order as path, newline, hash, newline, so the
            // same files at the same paths always yield the same digest.
            material.Append(Path.GetFullPath(input)).Append('\n').Append(PlatePlanStore.HashFile(input)).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()))).ToLowerInvariant();
    }
}
