using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// The offline self-checks: each runs in a fresh root under the temp folder and reports one JSON
/// line; the first failed check ends the run with exit code 1.
/// </summary>
internal static class HostChecks
{
    /// <summary>Checks whose runners wait for their parts of the host, with the part each waits for.</summary>
    private static readonly (string Check, string WaitsFor)[] Waiting = [];

    internal static async Task<int> RunAsync()
    {
        // Runners that start this program as a fixture or as codex get it as their executable: under
        // `dotnet Garsaza.Client.AgentHost.dll` that is the program beside the dll, not the launcher.
        var executable = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet"
            ? Path.ChangeExtension(typeof(HostChecks).Assembly.Location, OperatingSystem.IsWindows() ? ".exe" : null) : Environment.ProcessPath!;
        var count = 0;
        Action<bool> check = value => { if (!value) throw new IOException("OFFLINE_CHECK_FAILED"); count++; };
        // Passes only when the operation is refused with an IOException.
        Func<Func<Task>, Task> rejected = async operation =>
        {
            var refused = false;
            try { await operation(); }
            catch (IOException) { refused = true; }
            check(refused);
        };
        async Task<bool> Run(string name, Func<string, Task<object?>> runner)
        {
            count = 0;
            try
            {
                var result = await runner(Path.Combine(Path.GetTempPath(), "garsaza-agent-host-offline-" + Guid.NewGuid().ToString("N")));
                Report(new { check = name, passed = true, checks = count, result });
                return true;
            }
            catch (Exception exception)
            {
                Report(new { check = name, passed = false, checks = count, error = exception.GetType().Name + ": " + exception.Message });
                return false;
            }
        }

        if (!await Run("SendEventChecks", _ => { SendEventChecks.Run(check); return Task.FromResult<object?>(null); })) return 1;
        if (!await Run("ProductSkillChecks", async root => { await ProductSkillChecks.RunAsync(root, check, rejected); return null; })) return 1;
        if (!await Run("RepairRequirementChecks", RepairRequirementChecks.RunAsync)) return 1;
        if (!await Run("TaskLogChecks", TaskLogChecks.RunAsync)) return 1;
        if (!await Run("ModelFailureChecks", async root => await ModelFailureChecks.RunAsync(root))) return 1;
        if (!await Run("EngineeringInstructionChecks", async root => await EngineeringInstructionChecks.RunAsync(root, executable, check))) return 1;
        if (!await Run("SessionArchiveChecks", async root => await SessionArchiveChecks.RunAsync(root, executable, check))) return 1;
        if (!await Run("ImageMessageChecks", async root =>
        {
            var host = new CodexExperimentUiHost(root, Path.Combine(root, "projects"), executable);
            await using var bridge = new AgentBridge(new(root, executable, "", false), host);
            await ImageMessageChecks.RunAsync(bridge, host, root, check, rejected);
            return null;
        })) return 1;
        if (!await Run("ComputerSnapshotChecks", async root => await ComputerSnapshotChecks.RunAsync(root, executable, check))) return 1;
        if (!await Run("ComputerUseChecks", async root => { await ComputerUseChecks.RunAsync(root, executable, check, rejected); return null; })) return 1;
        if (!await Run("ChatCardChecks", root => Task.FromResult<object?>(ChatCardChecks.Run(root)))) return 1;
        if (!await Run("ComputerLeaseChecks", async root => await ComputerLeaseChecks.RunAsync(root, executable, check))) return 1;
        foreach (var (name, waitsFor) in Waiting) Report(new { check = name, waitsFor });
        // Last: it needs Windows (user32 windows, the Windows Forms window fixture) and elsewhere fails with their own errors.
        return await Run("ApplicationLaunchChecks", async root => await ApplicationLaunchChecks.RunAsync(root, executable, check)) ? 0 : 1;
    }

    private static void Report(object line) => Console.WriteLine(JsonSerializer.Serialize(line, JsonLineServer.Json));
}
