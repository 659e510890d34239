/*
 * Runs the AutoCAD core console headlessly on one per-operation directory inside the workspace,
 * after checking that its dependencies still hash to an approved fingerprint. RunAsync first calls
 * Fingerprint, then copies one command assembly into the directory, writes a script that loads and
 * invokes it, and starts the console with an isolated profile under a two-minute limit. It saves
 * the console output to a log and parses the command's result.json as the return value.
 * PlatePlanStore supplies the file hashes and writes the host-process record.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.AutoCad;

public sealed class AutoCadRuntime
{
    private readonly WorkspaceScope scope;
    private readonly AutoCadConfiguration config;

    public AutoCadRuntime(WorkspaceScope scope, AutoCadConfiguration config)
    {
        this.scope = scope;
        this.config = config;
    }

    /// <summary>
    /// Builds one text of "full path, newline, file hash, newline" for each of five files, then
    /// returns the SHA-256 of it as lowercase hex, so a moved or changed file alters the result. It
    /// throws first on a workspace-root mismatch, a file version other than the expected one, a
    /// relative path, or a reparse point.
    /// </summary>
    public string Fingerprint()
    {
        if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(config.WorkspaceRoot)).Equals(scope.Root, StringComparison.OrdinalIgnoreCase)) throw new IOException("CONFIG_WORKSPACE_MISMATCH");
        var executable = Path.Combine(config.InstallRoot, "accoreconsole.exe");
        if (FileVersionInfo.GetVersionInfo(executable).FileVersion != "26.0.60.0.0") throw new IOException("AUTOCAD_VERSION_NOT_VERIFIED");
        var builder = new StringBuilder();
        foreach (var path in new[] { executable, Path.Combine(config.InstallRoot, "AcDbMgd.dll"), Path.Combine(config.InstallRoot, "AcCoreMgd.dll"), config.ReaderAssembly, config.RectangleAssembly })
        {
            if (!Path.IsPathFullyQualified(path)) throw new IOException("ABSOLUTE_PATH_REQUIRED");
            // Walks from the file up through every ancestor directory, and GetDirectoryName
            // returns null past the root, ending the loop.
            for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("PATH_REPARSE_POINT");
            builder.Append(Path.GetFullPath(path)).Append('\n').Append(PlatePlanStore.HashFile(path)).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    public async Task<JsonElement> RunAsync(string directory, bool readDrawing, string approvedFingerprint, CancellationToken cancellation = default)
    {
        if (Fingerprint() != approvedFingerprint) throw new IOException("ADAPTER_DEPENDENCY_CHANGED");
        // The directory is passed to scope.Resolve relative to the workspace root, and only the
        // resolved path is used below.
        directory = scope.Resolve(Path.GetRelativePath(scope.Root, directory));
        // Quote only wraps the path in double quotes, so a quote or line break here would split or
        // corrupt the script lines.
        if (directory.IndexOfAny(['"', '\r', '\n']) >= 0) throw new IOException("PATH_DENIED");
        var command = Path.Combine(directory, "Garsaza.Command.dll");
        // With overwrite false, and CreateNew for the script, a directory that was already used
        // makes the run fail instead of reusing its files.
        File.Copy(readDrawing ? config.ReaderAssembly : config.RectangleAssembly, command, false);
        var script = string.Join('\n',
            "(setvar \"FILEDIA\" 0)", "(setvar \"SECURELOAD\" 2)", "(setvar \"APPAUTOLOAD\" 0)", "(setvar \"TRUSTEDPATHS\" " + Quote(directory) + ")", "_.NETLOAD", Quote(command),
            readDrawing ? "GOUWEIREADDWG" : "GOUWEIRECTANGLE", "_.QUIT", "_N", "");
        var scriptPath = Path.Combine(directory, "run.scr");
        using (var stream = new FileStream(scriptPath, FileMode.CreateNew, FileAccess.Write)) { stream.Write(Encoding.UTF8.GetBytes(script)); stream.Flush(true); }
        // Each operation gets its own profile folder, named after the last segment of its
        // directory.
        var profile = scope.Resolve(Path.Combine(".garsaza", "autocad-profiles", Path.GetFileName(directory)));
        Directory.CreateDirectory(profile);
        var start = new ProcessStartInfo(Path.Combine(config.InstallRoot, "accoreconsole.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "/s", scriptPath, "/isolate", "garsaza_" + Path.GetFileName(directory), profile, "/l", "en-US", "/readonly" }) start.ArgumentList.Add(argument);
        start.Environment["GARSAZA_DWG_OPERATION"] = directory;
        // The linked token fires on caller cancellation or after two minutes, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var process = new Process { StartInfo = start };
        if (!process.Start()) throw new IOException("AUTOCAD_START_FAILED");
        var storage = new PlatePlanStore(scope);
        storage.WriteNew(Path.Combine(directory, "host-process.json"), new { process.Id, KillOnClose = true, LaunchedAt = DateTimeOffset.UtcNow });
        try
        {
            // Both redirected streams are read while waiting for exit, so the console cannot stall
            // on a full output pipe.
            var output = Drain(process.StandardOutput, timeout.Token); var error = Drain(process.StandardError, timeout.Token); var waiting = process.WaitForExitAsync(timeout.Token);
            await Task.WhenAll(output, error, waiting);
            var hostLog = Path.Combine(directory, "host.log");
            await File.WriteAllTextAsync(hostLog, await output + "\n" + await error, cancellation);
            if (process.ExitCode != 0) throw new IOException("AUTOCAD_PROCESS_FAILED");
            var resultPath = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(directory, "result.json")));
            // The size is checked before reading, so a result over 100000 bytes is never loaded.
            if (new FileInfo(resultPath).Length > 100000L) throw new IOException("ADAPTER_RESULT_LIMIT");
            using var result = JsonDocument.Parse(File.ReadAllBytes(resultPath));
            // Clone keeps the element usable after the JsonDocument is disposed.
            return result.RootElement.Clone();
        }
        catch { if (!process.HasExited) process.Kill(); throw; }
    }

    /// <summary>
    /// Turns backslashes into forward slashes, e.g. C:\w\op becomes "C:/w/op".
    /// </summary>
    internal static string Quote(string path) => "\"" + path.Replace('\\', '/') + "\"";
    private static async Task<string> Drain(StreamReader reader, CancellationToken cancellation)
    {
        var output = new StringBuilder(); var buffer = new char[4096]; int count;
        while ((count = await reader.ReadAsync(buffer, cancellation)) > 0)
            if (output.Length < 200000) output.Append(buffer, 0, Math.Min(count, 200000 - output.Length));
        return output.ToString();
    }
}
