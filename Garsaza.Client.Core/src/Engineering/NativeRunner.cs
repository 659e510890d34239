using System.Diagnostics;
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// Starts the native CAD host program for one operation. The protocol, shared by every caller of
/// the host (parts, plates, native workflows):
/// <c>host TOOL CONFIGURATION REQUEST</c>, where TOOL names the operation family (plate,
/// blank_plate, envelope, assembly, envelope_assembly, step, drawing, drawing_update,
/// drawing_migration), CONFIGURATION is the absolute path of the host configuration JSON and
/// REQUEST the absolute path of <c>request.json</c> in the operation folder. The host writes its
/// files into that folder and its answer, one JSON object, to <c>native-result.json</c> beside
/// the request, then exits with 0. Any other exit code is a failure.
/// </summary>
public sealed class NativeRunner(string hostExecutable, string tool) : INativeRunner
{
    public async Task<JsonElement> RunAsync(string config, string request, string approvedHash, CancellationToken cancellationToken = default)
    {
        // The request is hashed again just before the host starts, so it runs only what was approved.
        if (PlatePlanStore.HashFile(request) != approvedHash) throw new IOException("EXECUTION_REQUEST_CHANGED");
        var result = Path.Combine(Path.GetDirectoryName(request)!, "native-result.json");
        if (File.Exists(result)) throw new IOException("NATIVE_RESULT_EXISTS");
        var start = new ProcessStartInfo(hostExecutable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(request)! };
        foreach (var argument in new[] { tool, config, request }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("NATIVE_HOST_START_FAILED");
        using (cancellationToken.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
            await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0 || !File.Exists(result)) throw new IOException("NATIVE_HOST_FAILED");
        using var document = JsonDocument.Parse(File.ReadAllBytes(result));
        return document.RootElement.Clone();
    }
}
