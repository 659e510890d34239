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
        _ => null
    };

    private static async Task<int> Completed(Task fixture) { await fixture; return 0; }
}
