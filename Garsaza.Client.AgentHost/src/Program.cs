namespace Garsaza.Client.Desktop.Experiment;

internal static partial class Program
{
    internal const string SelfCheckFlag = "--self-check";

    /// <summary>
    /// With no argument or a data folder: the JSON-line server on stdin/stdout. With the self-check
    /// flag: the offline checks. With a fixture flag: the fixture the checks start this program as.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        Task<int>? fixture = null;
        RunFixture(args, ref fixture);
        if (fixture is not null) return await fixture;
        if (args is [SelfCheckFlag]) return await HostChecks.RunAsync();
        if (args.Length > 1 || args is [['-', ..]])
        {
            await Console.Error.WriteLineAsync($"用法：Garsaza.Client.AgentHost [数据目录] | {SelfCheckFlag}");
            return 2;
        }
        var root = args is [var folder] ? Path.GetFullPath(folder) : DefaultRoot;
        var options = new AgentHostOptions(root, "codex", "", true);
        var host = new CodexExperimentUiHost(options.Root, Path.Combine(options.Root, "projects"), options.Executable, options.Tools, options.ComputerUse);
        await new JsonLineServer(new AgentBridge(options, host), Console.In, Console.Out).RunAsync();
        return 0;
    }

    /// <summary>The data folder when none is given.</summary>
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garsaza", "agent-host");

    /// <summary>Sets run when args start one of the fixture modes (Program.Fixtures.cs).</summary>
    static partial void RunFixture(string[] args, ref Task<int>? run);
}
