using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static partial class Program
{
    /// <summary>
    /// The fixture modes the checks start this program in. The lease fixture stands in for codex,
    /// so codex's own arguments (-c …, app-server --listen stdio://) follow its flag.
    /// </summary>
    static partial void RunFixture(string[] args, ref Task<int>? run) => run = args switch
    {
        ["--computer-lease-protocol-fixture", "--application-worker", var worker, ..] => Completed(ComputerLeaseProtocolFixture.RunAsync(worker)),
        ["--computer-lease-protocol-fixture", ..] => Completed(ComputerLeaseProtocolFixture.RunAsync()),
        ["--application-worker-fixture", var folder] => Completed(ApplicationLaunchFixture.RunWorker(folder)),
        ["--application-window-fixture", var folder] => Task.FromResult(ApplicationLaunchFixture.RunWindow(folder)),
        ["--application-broker-host-fixture", var folder] => ApplicationLaunchFixture.RunHost(folder),
        ["--computer-snapshot-mutex-fixture", var path] => Task.FromResult(ComputerSnapshotMutexFixture.Run(path)),
        ["--drawing-read-check", var root, var input, var template] => Report(() => DrawingPlanChecks.ReadAsync(root, input, template)),
        ["--drawing-plan-check", var root, var plan] => Report(() => DrawingPlanChecks.RunAsync(root, plan)),
        ["--drawing-plan-check", var root, var plan, var template] => Report(() => DrawingPlanChecks.RunAsync(root, plan, template)),
        ["--native-code-acceptance", var root, var application, var template] => Report(() => NativeCodeAcceptance.RunAsync(root, application, template)),
        _ => null
    };

    private static async Task<int> Completed(Task fixture) { await fixture; return 0; }

    /// <summary>
    /// An acceptance run, whose CAD helper is the one the host's saved settings name (the default data folder): its
    /// object as one JSON line, exit code 0 when ok; else its error, exit code 1.
    /// </summary>
    private static async Task<int> Report(Func<Task<object>> check)
    {
        EngineeringNativeTransport.HostDataFolder = DefaultRoot;
        try
        {
            var result = JsonSerializer.SerializeToElement(await check(), JsonLineServer.Json);
            Console.WriteLine(result.GetRawText());
            return result.GetProperty("ok").GetBoolean() ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = exception.GetType().Name + ": " + exception.Message }, JsonLineServer.Json));
            return 1;
        }
    }
}
