/*
 * Supports application-launch tests by running this executable as a small off-screen window, a
 * short-lived worker, or an agent host that is wired up by reflection. Processes talk to each
 * other only through files in their own validated directory. The window polls for close, hide and
 * show signal files and answers with a window.json proof. The host polls for an abort file.
 * OwnedApplicationLaunchPlatform starts window processes, records each one by pid and start ticks,
 * and exposes events and counters so tests can pause and observe the prepare and start steps.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Garsaza.ComputerUse.Applications;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ApplicationLaunchFixture
{
    /// <summary>
    /// Accepts a path only if its full form meets every check: it is under the temp folder, it
    /// passes OrdinaryPath, one segment is "garsaza-agent-host-offline-" followed by a 32-hex-digit
    /// "N" GUID, and it has an "application-launch" segment. Otherwise it throws IOException. The
    /// directory is created and the normalized path returned, so callers work with that form.
    /// </summary>
    internal static string ValidateDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // Trimming and re-adding the separator makes the prefix end in exactly one separator, so a
        // sibling such as "Temp2" does not pass as inside "Temp".
        var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) ||
            !ComputerUseSession.OrdinaryPath(fullPath) ||
            !fullPath.Split(Path.DirectorySeparatorChar).Any(value => value.StartsWith("garsaza-agent-host-offline-", StringComparison.Ordinal) &&
                Guid.TryParseExact(value["garsaza-agent-host-offline-".Length..], "N", out _)) ||
            !fullPath.Contains(Path.DirectorySeparatorChar + "application-launch" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("APPLICATION_FIXTURE_PATH_INVALID");
        Directory.CreateDirectory(fullPath);
        return fullPath;
    }

    /// <summary>
    /// WinForms needs an STA thread with its own message loop, so the window runs on a dedicated
    /// thread and the caller blocks until it exits. result changes from 1 to 0 only after
    /// Application.Run returns.
    /// </summary>
    internal static int RunWindow(string path)
    {
        var folder = ValidateDirectory(path);
        var result = 1;
        var thread = new Thread(() =>
        {
            // start-hidden.signal is read once, here; after that the form stays invisible until
            // Reveal is called.
            var form = new FixtureWindow(File.Exists(Path.Combine(folder, "start-hidden.signal")));
            try
            {
                // Overwrites window.json with the pid, UTC start ticks, visibility and native
                // handle. The pid and start-ticks pair is the identity StartWindow records for
                // this process.
                void WriteProof()
                {
                    File.WriteAllText(Path.Combine(folder, "window.json"), JsonSerializer.Serialize(new
                    {
                        pid = Environment.ProcessId,
                        startTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
                        visible = form.Visible,
                        handle = form.Handle.ToInt64()
                    }));
                }
                // Runs on the UI thread every 50 ms. Close takes priority; hide and show act only
                // when visibility would change, so a signal file that stays on disk does not
                // rewrite the proof on each tick.
                using var poll = new System.Windows.Forms.Timer { Interval = 50 };
                poll.Tick += (_, _) =>
                {
                    if (File.Exists(Path.Combine(folder, "close.signal"))) { form.Close(); return; }
                    if (File.Exists(Path.Combine(folder, "hide.signal")) && form.Visible) { form.Hide(); WriteProof(); }
                    if (File.Exists(Path.Combine(folder, "show.signal")) && !form.Visible) { form.Reveal(); WriteProof(); }
                };
                form.Shown += (_, _) => WriteProof();
                // Reading Handle forces creation of the native window, so the first proof already
                // carries a real handle even when the form starts hidden.
                _ = form.Handle;
                WriteProof();
                poll.Start();
                Application.Run(form);
                result = 0;
            }
            finally { form?.Dispose(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    /// <summary>
    /// Writes its pid and start ticks to worker.json, then stays alive for 60 seconds.
    /// </summary>
    internal static async Task RunWorker(string path)
    {
        var folder = ValidateDirectory(path);
        File.WriteAllText(Path.Combine(folder, "worker.json"), JsonSerializer.Serialize(new
        {
            pid = Environment.ProcessId,
            startTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks
        }));
        await Task.Delay(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Builds a UI host with throwaway settings and starts a Codex client whose child is this
    /// executable with the worker arguments. It then puts the engine, session, revision, computer
    /// session and event handler into the host's private fields. Finally it prints a fixtureReady
    /// line with both pids and serves JSON lines on stdin and stdout through the bridge.
    /// </summary>
    internal static async Task<int> RunHost(string path)
    {
        // Null-forgiving lookup: a missing field name shows up as a NullReferenceException when
        // the field is first used.
        static System.Reflection.FieldInfo HostField(string name) =>
            typeof(CodexExperimentUiHost).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

        var root = ValidateDirectory(path);
        var executable = Environment.ProcessPath!;
        var host = new CodexExperimentUiHost(root, Path.Combine(root, "projects"), executable, stateRoot: root);
        host.SaveSettings(new ExperimentUiSettings(
            executable, Path.Combine(root, "projects"), "gpt-6.1-sol", "synthetic-launch-fixture-key-not-used",
            "", "", null, "provider_key", "", "", null, null, "https://fixture.invalid"));
        var session = host.CreateSession();
        var sessions = new CodexExperimentSessionStore(Path.Combine(root, "sessions"));
        var clientOptions = new CodexExperimentOptions(
            executable, Path.Combine(root, "runtime-home"), session.Workspace, Path.Combine(root, "sessions"),
            "garsaza-ai", "https://203.0.113.10/v1/ai", "GARSAZA_AI_SESSION_TOKEN", 5)
        {
            ExecutableArguments = ["--computer-lease-protocol-fixture", "--application-worker", root]
        };
        var client = new CodexExperimentClient(clientOptions, () => "synthetic-launch-fixture-key-not-used");
        await client.StartOrResumeAsync(sessions.Read(session.Id), session.Title);
        HostField("engine").SetValue(host, client);
        HostField("activeSession").SetValue(host, session.Id);
        // Sets engineSettingsRevision equal to the revision produced by the SaveSettings call
        // above.
        HostField("engineSettingsRevision").SetValue(host, HostField("settingsRevision").GetValue(host));
        // EngineEvent is private, so a delegate is bound to it through reflection and subscribed
        // to the client.
        var events = (Action<CodexExperimentEvent>)Delegate.CreateDelegate(typeof(Action<CodexExperimentEvent>), host, typeof(CodexExperimentUiHost)
            .GetMethod("EngineEvent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!);
        client.EventReceived += events;
        // Launches the computer session hands to this platform start fixture windows under
        // root/windows.
        var applications = new OwnedApplicationLaunchPlatform(executable, Path.Combine(root, "windows"));
        var computer = new ComputerUseSession(root, session.Id, executable, _ => { }, monitorFiles: true, applicationLaunchPlatform: applications);
        HostField("computer").SetValue(host, computer);
        var options = new AgentHostOptions(root, executable, Path.Combine(root, "no-tools.json"), false);
        await using var bridge = new AgentBridge(options, host, false, null);
        await bridge.DispatchAsync("sessions/load", JsonSerializer.SerializeToElement(new { id = session.Id }), CancellationToken.None);
        // The client's private process field gives the pid of the Codex child for the ready line.
        var process = (Process)typeof(CodexExperimentClient).GetField("process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(client)!;
        Console.WriteLine(JsonSerializer.Serialize(new { fixtureReady = true, sessionId = session.Id, pid = Environment.ProcessId, codexPid = process.Id }));
        // Flushing here lets a reader waiting for the ready line receive it before the server
        // starts reading input.
        Console.Out.Flush();
        using var cancellation = new CancellationTokenSource();
        // Polls for abort.signal every 25 ms. When it appears, the watcher disables computer use,
        // aborts the client and writes aborted.json as an acknowledgement. The filter swallows
        // only the cancellation that shutdown causes.
        var abort = Task.Run(async () =>
        {
            try
            {
                while (!File.Exists(Path.Combine(root, "abort.signal"))) await Task.Delay(25, cancellation.Token);
                computer.Disable("已停止电脑操作");
                client.AbortForSafety();
                File.WriteAllText(Path.Combine(root, "aborted.json"), "{\"aborted\":true}");
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        });
        try
        {
            await new JsonLineServer(bridge, Console.In, Console.Out).RunAsync();
            return 0;
        }
        finally
        {
            // Cancelling and awaiting the watcher in finally ends it before the bridge is disposed
            // at the end of the method.
            cancellation.Cancel();
            await abort;
        }
    }

    /// <summary>
    /// A 160x80 window placed at (-20000, -20000), kept out of the taskbar and shown without
    /// activation, so it does not take focus.
    /// </summary>
    private sealed class FixtureWindow : Form
    {
        private bool allowShow;
        protected override bool ShowWithoutActivation => true;
        /// <summary>
        /// While allowShow is false, every attempt to become visible becomes a hide, including the
        /// initial show from Application.Run. Reveal sets the flag before calling Show.
        /// </summary>
        protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && allowShow);
        internal void Reveal() { allowShow = true; Show(); }
        internal FixtureWindow(bool hidden)
        {
            allowShow = !hidden;
            Text = "Garsaza owned launch safety fixture";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(-20000, -20000);
            Size = new System.Drawing.Size(160, 80);
        }
    }
}

internal sealed class OwnedApplicationLaunchPlatform : IApplicationLaunchPlatform
{
    private readonly string executable;
    private readonly string windowRoot;
    /// <summary>
    /// Each process started here, seeded or launched, is added to processes and processDirectories;
    /// WindowDirectory requires a process to be in both.
    /// </summary>
    private readonly List<ApplicationProcess> processes = [];
    /// <summary>
    /// Optional test barriers. Preparing and Starting are set when Prepare or Start reaches its
    /// gate. If ReleasePreparation or ReleaseStart is present, it must be set within 4 seconds or
    /// the call throws.
    /// </summary>
    internal ManualResetEventSlim? Preparing;
    internal ManualResetEventSlim? ReleasePreparation;
    internal ManualResetEventSlim? Starting;
    internal ManualResetEventSlim? ReleaseStart;
    /// <summary>
    /// Starts counts only launches made through Prepared.Start, not seeded windows. Prepares counts
    /// only ids that passed validation.
    /// </summary>
    internal int Starts;
    internal int Prepares;
    internal bool StartHidden;
    internal Action<ApplicationProcess>? AfterPreparation;
    internal readonly List<string> WindowDirectories = [];
    private readonly Dictionary<int, string> processDirectories = [];
    public OwnedApplicationLaunchPlatform(string executable, string root)
    {
        this.executable = executable;
        windowRoot = root;
    }
    /// <summary>
    /// Opens the executable with FileShare.Read and hashes it, so writers are locked out while the
    /// stream is open. It then offers the first visible owned process as Existing. The returned
    /// Prepared owns the stream and closes it in Dispose.
    /// </summary>
    public IPreparedApplicationLaunch Prepare(string applicationId)
    {
        if (TrustedApplicationDiscovery.Definition(applicationId) is null)
            throw new IOException("APPLICATION_FIXTURE_ID_INVALID");
        Interlocked.Increment(ref Prepares);
        Preparing?.Set();
        if (ReleasePreparation is not null && !ReleasePreparation.Wait(TimeSpan.FromSeconds(4)))
            throw new IOException("APPLICATION_FIXTURE_BARRIER_TIMEOUT");
        var identity = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(identity));
        var existing = ApplicationWindows.FirstVisibleProcess(processes);
        // Lets a test act after the existing window has been chosen but before Prepare returns.
        AfterPreparation?.Invoke(existing);
        return new Prepared(this, identity, hash, existing);
    }
    public bool IsAlive(ApplicationProcess process) => TrustedApplicationDiscovery.IsAlive(process);
    public bool HasVisibleWindow(ApplicationProcess process) => ApplicationWindows.HasVisibleWindow(process);
    /// <summary>
    /// Each window gets a new GUID-named subdirectory. That subdirectory must pass
    /// ValidateDirectory, so windowRoot has to satisfy the same rules. The Process object is
    /// disposed at once; from then on the pid and UTC start ticks identify the window.
    /// </summary>
    private ApplicationProcess StartWindow(bool hidden, bool countStart)
    {
        var directory = Path.Combine(windowRoot, Guid.NewGuid().ToString("N"));
        ApplicationLaunchFixture.ValidateDirectory(directory);
        WindowDirectories.Add(directory);
        if (hidden)
            File.WriteAllText(Path.Combine(directory, "start-hidden.signal"), "own hidden startup fixture");
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = directory,
            ArgumentList = { "--application-window-fixture", directory }
        })!;
        var owned = new ApplicationProcess(process.Id, process.StartTime.ToUniversalTime().Ticks);
        processes.Add(owned);
        // Dictionary.Add throws if the pid is already recorded.
        processDirectories.Add(owned.Pid, directory);
        if (countStart) Interlocked.Increment(ref Starts);
        return owned;
    }
    /// <summary>
    /// Starts a window without counting it. It waits up to 8 seconds for window.json and, for a
    /// visible start, for a visible window; on timeout, Task.Delay throws a cancellation exception.
    /// </summary>
    internal async Task<ApplicationProcess> SeedWindowAsync(bool hidden)
    {
        var process = StartWindow(hidden, false);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        while (!File.Exists(Path.Combine(WindowDirectory(process), "window.json")) ||
               (!hidden && !HasVisibleWindow(process))) await Task.Delay(10, timeout.Token);
        return process;
    }
    internal string WindowDirectory(ApplicationProcess process)
    {
        // The pid lookup alone is not enough; the full ApplicationProcess must also match, by ==,
        // an entry in processes.
        if (!processDirectories.TryGetValue(process.Pid, out var directory) || !processes.Any(value => value == process))
            throw new IOException("APPLICATION_FIXTURE_PROCESS_NOT_OWNED");
        return directory;
    }
    /// <summary>
    /// Signals this window to close, then waits up to 8 seconds for it to exit.
    /// </summary>
    internal async Task CloseWindowAsync(ApplicationProcess process)
    {
        File.WriteAllText(Path.Combine(WindowDirectory(process), "close.signal"), "close own selected fixture");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        while (IsAlive(process)) await Task.Delay(10, timeout.Token);
    }
    /// <summary>
    /// Signals every window directory, then polls up to 100 times at 50 ms, about 5 seconds. It
    /// throws if any owned process is still alive.
    /// </summary>
    internal async Task CloseAsync()
    {
        foreach (var directory in WindowDirectories)
            File.WriteAllText(Path.Combine(directory, "close.signal"), "close owned fixture");
        for (var attempt = 0; attempt < 100 && processes.Any(IsAlive); attempt++) await Task.Delay(50);
        if (processes.Any(IsAlive)) throw new IOException("APPLICATION_FIXTURE_NORMAL_CLOSE_FAILED");
    }
    /// <summary>
    /// Start refuses to run once the identity stream is disposed, because CanRead is then false.
    /// Otherwise it passes the start barrier and launches a counted window, hidden or not according
    /// to StartHidden.
    /// </summary>
    private sealed class Prepared(OwnedApplicationLaunchPlatform owner, FileStream identity, string hash, ApplicationProcess? existing)
        : IPreparedApplicationLaunch, IDisposable
    {
        public string ExecutableSha256 => hash;
        public ApplicationProcess? Existing => existing;
        public ApplicationProcess Start()
        {
            if (!identity.CanRead) throw new IOException("APPLICATION_FIXTURE_IDENTITY_UNLOCKED");
            owner.Starting?.Set();
            if (owner.ReleaseStart is not null && !owner.ReleaseStart.Wait(TimeSpan.FromSeconds(4)))
                throw new IOException("APPLICATION_FIXTURE_COMMIT_BARRIER_TIMEOUT");
            return owner.StartWindow(owner.StartHidden, true);
        }
        public void Dispose() => identity.Dispose();
    }
}
