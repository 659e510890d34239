/*
 * Runs an end-to-end suite of application-launch policy checks against real processes of the given
 * executable, driving the launch broker through JSON request, result and receipt files in
 * per-session folders. Requests are written through Write, the session or broker is polled
 * synchronously, and outcomes are read back through Read and checked by named assertions that
 * RunAsync collects in pass order and returns. Owned launch platforms start and seed the processes
 * and are steered through signal files and hook delegates, so a check can change process or window
 * state between preparation, resolution and commit. A handoff wrapper platform lets hooks bind a
 * launcher process to a separate editor process while the broker is resolving it. Parent pids are
 * read through the native process information query to prove which process started which.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Garsaza.ComputerUse.Applications;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Static holder for the check helpers and the single RunAsync entry point; the only static state
/// is the serializer options, and everything else lives in locals of RunAsync.
/// </summary>
internal static class ApplicationLaunchChecks
{
    /// <summary>
    /// Camel case makes record properties serialize under the lower-case names that the checks read
    /// back and write, such as pid and processStartTicks, so requests written here match the names
    /// the parser is expected to accept.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns true when the action fails with one of the four listed exception types and false
    /// when it completes. Any other exception type is not caught and propagates to the caller, so
    /// an unexpected failure kind fails the whole run rather than counting as a rejection.
    /// </summary>
    internal static bool Reject(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Drives one standalone broker round: publishes the request under the request file name, runs
    /// a single synchronous Poll, then reads whatever result file that poll left in the same
    /// folder. The result is only meaningful because Poll runs to completion before Read is called.
    /// </summary>
    internal static JsonElement PollResult(
        ApplicationLaunchBroker broker,
        string folder,
        ApplicationLaunchRequest request)
    {
        Write(Path.Combine(folder, "application-request.json"), request);
        broker.Poll();
        return Read(Path.Combine(folder, "application-result.json"));
    }

    /// <summary>
    /// Builds the process identity from a result's pid and processStartTicks; GetProperty throws
    /// KeyNotFoundException if either is absent, which fails the calling check.
    /// </summary>
    internal static ApplicationProcess Process(JsonElement result) => new(
        result.GetProperty("pid").GetInt32(),
        result.GetProperty("processStartTicks").GetInt64());

    /// <summary>
    /// The handoff checks use this helper; it performs the same write, single poll and read
    /// sequence against the folder that the broker was constructed with.
    /// </summary>
    internal static JsonElement Result(
        ApplicationLaunchBroker broker,
        string folder,
        ApplicationLaunchRequest request)
    {
        Write(Path.Combine(folder, "application-request.json"), request);
        broker.Poll();
        return Read(Path.Combine(folder, "application-result.json"));
    }

    /// <summary>
    /// Reads the pid and start ticks pair that identifies a reported process; a refused result
    /// carries zeros here, which RefusedWithoutProcess checks for separately.
    /// </summary>
    internal static ApplicationProcess ResultProcess(JsonElement result) => new(
        result.GetProperty("pid").GetInt32(),
        result.GetProperty("processStartTicks").GetInt64());

    /// <summary>
    /// True only for a failed result with the expected error code and a zero pid and zero start
    /// ticks. For example, ok false, errorCode APPLICATION_HANDOFF_NOT_READY, pid 0 and
    /// processStartTicks 0 passes for that code, while the same result with any nonzero pid fails.
    /// </summary>
    internal static bool RefusedWithoutProcess(JsonElement value, string code) => !value.GetProperty("ok").GetBoolean() &&
        value.GetProperty("errorCode").GetString() == code &&
        value.GetProperty("pid").GetInt32() == 0 &&
        value.GetProperty("processStartTicks").GetInt64() == 0;

    /// <summary>
    /// Goes two directory levels up and appends windows. For
    /// root/application-launch/handoff-policy/resolved/computer-use/abc the two parents lead to
    /// root/application-launch/handoff-policy/resolved, so the window directory is
    /// .../resolved/windows.
    /// </summary>
    internal static string Windows(string folder) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(folder))!, "windows");

    /// <summary>
    /// Returns the handle of the current foreground window; checks capture it before a launch and
    /// compare it afterwards to show that starting or reusing a process did not change the
    /// foreground window.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>
    /// Native process information query; with information class 0 it fills the basic-information
    /// block whose layout ProcessInformation mirrors, and it returns an NTSTATUS where zero means
    /// success.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint process,
        int type,
        out ProcessInformation information,
        int size,
        out int returned);

    /// <summary>
    /// Reads the parent pid of a live process so a check can prove which process started it;
    /// GetProcessById throws ArgumentException if the pid no longer exists.
    /// </summary>
    private static int Parent(int pid)
    {
        using var process = System.Diagnostics.Process.GetProcessById(pid);
        // Any nonzero status is treated as failure, and the size passed is the marshalled size of
        // the struct so the native call knows how much it may fill.
        if (NtQueryInformationProcess(process.Handle, 0, out var information, Marshal.SizeOf<ProcessInformation>(), out _) != 0)
        {
            throw new IOException("APPLICATION_FIXTURE_PARENT_QUERY_FAILED");
        }

        // The parent field is pointer-sized; the checked cast throws OverflowException rather than
        // wrapping if the value does not fit an int.
        return checked((int)information.ParentPid);
    }

    /// <summary>
    /// Polls a condition every 10 ms for at most eight seconds. The condition is tested before the
    /// first delay, so an already true condition returns at once; if it is still false when the
    /// token cancels, Task.Delay throws TaskCanceledException and the calling check fails with that
    /// exception.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        while (!condition())
        {
            await Task.Delay(10, timeout.Token);
        }
    }

    /// <summary>
    /// Reads a file through the session snapshot reader with a 128 * 1024 = 131072 byte cap and
    /// parses it as JSON, passing the error code the reader is given for a bad file.
    /// </summary>
    private static JsonElement Read(string path)
    {
        using var document = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(
            path,
            128 * 1024,
            "APPLICATION_TEST_FILE_INVALID"));
        // The document is disposed when the method returns, so the root is cloned to give callers
        // an element that stays valid after disposal.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Serializes the value with the camel-case options into a uniquely named sibling file, then
    /// hands that file to PublishSnapshot for the target path, so the content is fully written
    /// before it is handed over.
    /// </summary>
    private static void Write(string path, object value)
    {
        // For target x/application-request.json the temporary name is
        // x/application-request.json.<32 hex digits>.tmp; the fresh GUID keeps repeated writes
        // from colliding.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
        ComputerUseSession.PublishSnapshot(temporary, path);
    }

    /// <summary>
    /// Builds a request that matches the session's own control file: version 1, a fresh request id,
    /// the given application id, the folder's last name as session id, and the generation, owner
    /// pid and owner start ticks read from control.json. Checks then alter single fields with
    /// with-expressions to make one binding wrong at a time.
    /// </summary>
    private static ApplicationLaunchRequest Request(string folder, string id = "chrome")
    {
        var control = Read(Path.Combine(folder, "control.json"));
        return new(
            1,
            Guid.NewGuid().ToString("N"),
            id,
            Path.GetFileName(folder),
            control.GetProperty("generation").GetString()!,
            control.GetProperty("ownerPid").GetInt32(),
            control.GetProperty("ownerStartTicks").GetInt64());
    }

    /// <summary>
    /// Launch platform that wraps an owned platform which starts processes hidden and adds handoff
    /// support for a single application id. Hooks let checks act at the moment of resolution or
    /// window checking, and the bindings map decides which editor, if any, a launcher resolves to.
    /// </summary>
    private sealed class OwnedHandoffLaunchPlatform : IApplicationLaunchPlatform
    {
        private readonly OwnedApplicationLaunchPlatform windows;
        /// <summary>
        /// Maps a launcher process to the editor it hands off to; Bind fills it, and ResolveHandoff
        /// returns null for any launcher with no entry.
        /// </summary>
        private readonly Dictionary<ApplicationProcess, ApplicationProcess> bindings = [];
        /// <summary>
        /// Every launcher passed to ResolveHandoff, in call order, so checks can prove that
        /// resolution was asked only about the original launcher.
        /// </summary>
        internal readonly List<ApplicationProcess> ResolvedLaunchers = [];
        /// <summary>
        /// Last process returned by a prepared Start, set by Prepared so checks can inspect the
        /// launcher the broker started.
        /// </summary>
        internal ApplicationProcess? Launcher;
        /// <summary>
        /// Invoked inside ResolveHandoff just before the binding lookup, so a hook can close the
        /// launcher, seed an editor and bind it in time for that same call to return the editor.
        /// </summary>
        internal Action<ApplicationProcess>? Resolving;
        /// <summary>
        /// Invoked before each visible-window check, which lets a check make the process exit
        /// between resolution and the broker's window check.
        /// </summary>
        internal Action<ApplicationProcess>? CheckingWindow;
        /// <summary>
        /// Count of ResolveHandoff calls; checks compare it before and after a replay to show that
        /// replaying a stored result does not resolve again.
        /// </summary>
        internal int Resolves;

        public OwnedHandoffLaunchPlatform(string executable, string root)
        {
            // Every process this wrapper starts begins hidden, so resolution, rather than the
            // launcher's own window, has to produce the visible editor.
            windows = new(executable, root) { StartHidden = true };
        }

        /// <summary>
        /// Start and preparation counts come straight from the wrapped platform, so they include
        /// starts made through Prepared.
        /// </summary>
        internal int Starts => windows.Starts;
        internal int Prepares => windows.Prepares;

        /// <summary>
        /// Wraps the inner preparation so that its Start also records the launcher on this
        /// platform.
        /// </summary>
        public IPreparedApplicationLaunch Prepare(string applicationId) =>
            new Prepared(this, windows.Prepare(applicationId));

        public bool IsAlive(ApplicationProcess process) => windows.IsAlive(process);

        /// <summary>
        /// Runs the CheckingWindow hook first, so any change it makes, such as closing the process,
        /// is already visible to the check that follows.
        /// </summary>
        public bool HasVisibleWindow(ApplicationProcess process)
        {
            CheckingWindow?.Invoke(process);
            return windows.HasVisibleWindow(process);
        }

        public bool SupportsHandoff(string applicationId) => applicationId == "wps_spreadsheets";

        /// <summary>
        /// Rejects any id without handoff support, records the launcher and the call count, runs
        /// the Resolving hook, then returns the bound editor or null when the launcher has no
        /// binding yet.
        /// </summary>
        public ApplicationProcess? ResolveHandoff(
            string applicationId,
            ApplicationProcess launcher)
        {
            if (!SupportsHandoff(applicationId))
            {
                throw new IOException("APPLICATION_FIXTURE_HANDOFF_ID_INVALID");
            }
            windows.WindowDirectory(launcher);
            Resolves++;
            ResolvedLaunchers.Add(launcher);
            Resolving?.Invoke(launcher);
            return bindings.TryGetValue(launcher, out var editor) ? editor : null;
        }

        /// <summary>
        /// Binds a launcher to an editor for later resolution. A process bound to itself or a dead
        /// editor is rejected; the launcher itself may already have exited. A second Bind for the
        /// same launcher replaces the earlier editor.
        /// </summary>
        internal void Bind(ApplicationProcess launcher, ApplicationProcess editor)
        {
            windows.WindowDirectory(launcher);
            windows.WindowDirectory(editor);
            if (launcher == editor || !windows.IsAlive(editor))
            {
                throw new IOException("APPLICATION_FIXTURE_HANDOFF_BINDING_INVALID");
            }

            bindings[launcher] = editor;
        }

        internal Task<ApplicationProcess> SeedWindowAsync(bool hidden) => windows.SeedWindowAsync(hidden);

        internal Task CloseWindowAsync(ApplicationProcess process) => windows.CloseWindowAsync(process);

        internal Task CloseAsync() => windows.CloseAsync();

        /// <summary>
        /// Preparation wrapper that forwards every member to the inner preparation and records the
        /// started launcher on the owning platform.
        /// </summary>
        private sealed class Prepared : IPreparedApplicationLaunch
        {
            private OwnedHandoffLaunchPlatform? owner;
            private IPreparedApplicationLaunch? fixture;

            public Prepared(
                OwnedHandoffLaunchPlatform owner,
                IPreparedApplicationLaunch preparedFixture)
            {
                this.owner = owner;
                fixture = preparedFixture;
            }

            public string ExecutableSha256 => fixture!.ExecutableSha256;
            public ApplicationProcess? Existing => fixture!.Existing;

            /// <summary>
            /// Starts through the inner preparation, then stores the result as the owner's
            /// Launcher, so it is set only when a start actually happened.
            /// </summary>
            public ApplicationProcess Start()
            {
                var launcher = fixture!.Start();
                owner!.Launcher = launcher;
                return launcher;
            }

            public void Dispose() => fixture!.Dispose();
        }
    }

    /// <summary>
    /// Runs every launch check in a fixed order and returns the assertion names in the order they
    /// passed. The first failure throws and stops the run. check is called with true once for each
    /// passing assertion before its name is recorded.
    /// </summary>
    internal static async Task<string[]> RunAsync(string root, string executable, Action<bool> check)
    {
        var assertions = new List<string>();
        // Throws an IOException whose message ends in the assertion name when the value is false;
        // otherwise it reports the pass and appends the name.
        void Assert(bool value, string name)
        {
            if (!value)
            {
                throw new IOException("OFFLINE_ASSERTION_FAILED_APPLICATION_LAUNCH_" + name);
            }

            check(true);
            assertions.Add(name);
        }

        // Creates a fresh startup-policy session folder,
        // root/application-launch/startup-policy/<name>/computer-use/<guid>, so each scenario gets
        // its own request, result and receipt files.
        string Folder(string name)
        {
            var folder = Path.Combine(
                root,
                "application-launch",
                "startup-policy",
                name,
                "computer-use",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Same layout as Folder under handoff-policy, which lets Windows derive a per-scenario
        // window directory two levels up.
        string HandoffFolder(string name)
        {
            var folder = Path.Combine(
                root,
                "application-launch",
                "handoff-policy",
                name,
                "computer-use",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The first session lives under application-launch/unit; its session id is also the folder
        // name and is later reused as the generation that StartupPolicyAsync's broker expects.
        var unit = Path.Combine(root, "application-launch", "unit");
        var sessionId = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(unit, "computer-use", sessionId);
        var platform = new OwnedApplicationLaunchPlatform(executable, Path.Combine(unit, "windows"));
        // The session runs on the owned platform so starts and preparations can be counted. Its
        // fifth argument is false; the monitored session below differs in passing true.
        await using (var computer = new ComputerUseSession(
            unit,
            sessionId,
            executable,
            _ => { },
            false,
            null,
            null,
            platform))
        {
            // Holds the background poll while a barrier is in use so the finally block can wait
            // for it to finish before closing windows.
            Task? waiting = null;
            try
            {
                // The trusted catalog must contain exactly these five ids in this order;
                // SequenceEqual fails on any extra, missing or reordered entry.
                Assert(TrustedApplicationDiscovery.Definitions
                        .Select(value => value.Id)
                        .SequenceEqual(new[] { "autocad", "solidworks", "wps_spreadsheets", "wps_writer", "chrome" }),
                    "FIXED_FIVE_IDS_ONLY");
                // Eleven names with eleven distinct values means the tool list has no duplicate
                // entries.
                Assert(ApplicationLaunchBroker.ToolNames.Length == 11 &&
                        ApplicationLaunchBroker.ToolNames.Distinct().Count() == 11,
                    "EXACT_ELEVEN_TOOLS");
                var request = Request(folder, "chrome");
                // raw[..^1] drops the closing brace of the serialized request, so appending
                // ,"exe":"arbitrary.exe"} yields the same object with one extra property, and the
                // parser is expected to refuse it.
                var raw = JsonSerializer.Serialize(request, Json);
                Assert(Reject(() => ApplicationLaunchBroker.Parse(
                        Encoding.UTF8.GetBytes(raw[..^1] + ",\"exe\":\"arbitrary.exe\"}"))),
                    "ARBITRARY_EXECUTABLE_REJECTED");
                Assert(Reject(() => ApplicationLaunchBroker.Parse(
                        Encoding.UTF8.GetBytes(raw[..^1] + ",\"args\":[]}"))),
                    "ARBITRARY_ARGUMENTS_REJECTED");
                // The serialized request already carries a version property, so appending version
                // again produces a duplicate key, which the parser must reject rather than letting
                // the later value win.
                Assert(Reject(() => ApplicationLaunchBroker.Parse(
                        Encoding.UTF8.GetBytes(raw[..^1] + ",\"version\":1}"))),
                    "DUPLICATE_PROPERTY_REJECTED");
                // Changes only the request id to a non-GUID string, so the rejection can only come
                // from id format validation.
                Assert(Reject(() => ApplicationLaunchBroker.Parse(
                        JsonSerializer.SerializeToUtf8Bytes(request with { RequestId = "invalid" }, Json))),
                    "GUID_BINDINGS_REQUIRED");
                Assert(Reject(() => ApplicationLaunchBroker.Parse(
                        JsonSerializer.SerializeToUtf8Bytes(request with { ApplicationId = "powershell" }, Json))),
                    "UNKNOWN_APPLICATION_REJECTED");
                // Before Enable the session is expected to refuse a valid request; the zero start
                // count proves no process was launched while disabled.
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                Assert(!Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean() &&
                        platform.Starts == 0,
                    "DISABLED_LEASE_CANNOT_LAUNCH");

                computer.Enable();
                // Each of the next three requests is valid except for one binding: a foreign
                // session id, owner start ticks of 1, or a new generation. Each must fail with no
                // start.
                request = Request(folder, "chrome") with { SessionId = Guid.NewGuid().ToString("N") };
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                Assert(platform.Starts == 0 &&
                        !Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean(),
                    "CROSS_SESSION_REJECTED");
                request = Request(folder, "chrome") with { OwnerStartTicks = 1 };
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                Assert(platform.Starts == 0 &&
                        !Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean(),
                    "WRONG_OWNER_START_REJECTED");
                request = Request(folder, "chrome") with { Generation = Guid.NewGuid().ToString("N") };
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                Assert(platform.Starts == 0 &&
                        !Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean(),
                    "STALE_GENERATION_CANNOT_LAUNCH");

                // Captured before the first real launch so later reuse can be shown not to change
                // the foreground window.
                var foreground = GetForegroundWindow();
                request = Request(folder, "chrome");
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                var first = Read(Path.Combine(folder, "application-result.json"));
                var firstProcess = Process(first);
                // The first valid request must start a new live process whose parent is this
                // process, which proves the host itself launched it.
                Assert(first.GetProperty("started").GetBoolean() &&
                        !first.GetProperty("reused").GetBoolean() &&
                        platform.IsAlive(firstProcess) &&
                        Parent(firstProcess.Pid) == Environment.ProcessId,
                    "REAL_OWN_WINDOW_STARTED_BY_HOST");
                // The window is waited for first, and a second poll of the same request is then
                // what the assertion expects to leave a receipt marking the window as validated
                // for that request id.
                await Until(() => platform.HasVisibleWindow(firstProcess));
                computer.PollApplications();
                Assert(Read(Path.Combine(folder, "application-receipts.json"))
                        .GetProperty("receipts")
                        .EnumerateArray()
                        .Any(value => value.GetProperty("requestId").GetString() == request.RequestId &&
                            value.GetProperty("validatedWindow").GetBoolean()),
                    "RECEIPT_VISIBLE_WINDOW_IS_ACTUAL_PID");

                // Remembered so the reuse check can show that the repeated request did not even
                // reach preparation.
                var prepares = platform.Prepares;
                // Same content with a new request id must return the running process as reused,
                // with the start count still 1.
                var repeated = request with { RequestId = Guid.NewGuid().ToString("N") };
                Write(Path.Combine(folder, "application-request.json"), repeated);
                computer.PollApplications();
                var reuse = Read(Path.Combine(folder, "application-result.json"));
                Assert(reuse.GetProperty("reused").GetBoolean() &&
                        reuse.GetProperty("pid").GetInt32() == firstProcess.Pid &&
                        platform.Starts == 1 &&
                        platform.Prepares == prepares,
                    "TWO_SECOND_LIVE_PID_DEDUP");
                Assert(GetForegroundWindow() == foreground, "REUSE_DOES_NOT_ACTIVATE_WINDOW");
                // Republishing the first request id replays its stored started result instead of
                // launching again.
                Write(Path.Combine(folder, "application-request.json"), request);
                computer.PollApplications();
                Assert(platform.Starts == 1 &&
                        Read(Path.Combine(folder, "application-result.json")).GetProperty("started").GetBoolean(),
                    "SAME_REQUEST_ID_IS_IDEMPOTENT");
                // The same request id bound to a different application must be refused, not
                // replayed or launched.
                Write(Path.Combine(folder, "application-request.json"), request with { ApplicationId = "autocad" });
                computer.PollApplications();
                Assert(!Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean() &&
                        platform.Starts == 1,
                    "CHANGED_REQUEST_ID_BINDING_REJECTED");
                // Disabling must leave the already launched process running.
                computer.Disable("已停止电脑操作");
                Assert(platform.IsAlive(firstProcess), "STOP_PRESERVES_LAUNCHED_APPLICATION");

                computer.Enable();
                using var preparing = new ManualResetEventSlim();
                using var release = new ManualResetEventSlim();
                // The platform sets preparing when preparation begins and then waits for release,
                // which holds the poll inside preparation while the session is disabled.
                platform.Preparing = preparing;
                platform.ReleasePreparation = release;
                request = Request(folder, "solidworks");
                Write(Path.Combine(folder, "application-request.json"), request);
                // The poll runs on a pool thread because it blocks at the preparation barrier;
                // preparing.Wait allows three seconds for it to get there.
                waiting = Task.Run(computer.PollApplications);
                Assert(preparing.Wait(3000), "PREPARATION_BARRIER_ENTERED");
                // Disabling while preparation is held, then releasing it, must end in a failed
                // result with no new start, so a stop that lands during preparation prevents the
                // commit.
                computer.Disable("已停止电脑操作");
                release.Set();
                await waiting;
                Assert(!Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean() &&
                        platform.Starts == 1,
                    "STOP_DURING_PREPARATION_PREVENTS_COMMIT");
                platform.Preparing = null;
                platform.ReleasePreparation = null;
                // Closes the windows of processes this platform started before the next phase.
                await platform.CloseAsync();

                computer.Enable();
                using var starting = new ManualResetEventSlim();
                using var releaseStart = new ManualResetEventSlim();
                // This barrier holds the poll at the start step instead, so the check can see how
                // Disable behaves once a launch is being committed.
                platform.Starting = starting;
                platform.ReleaseStart = releaseStart;
                request = Request(folder, "autocad");
                Write(Path.Combine(folder, "application-request.json"), request);
                waiting = Task.Run(computer.PollApplications);
                Assert(starting.Wait(3000), "COMMIT_BARRIER_ENTERED");
                // Disable runs on another thread; still being incomplete 50 ms later shows it
                // waits for the held commit instead of cutting it off.
                var stopping = Task.Run(() => computer.Disable("已停止电脑操作"));
                await Task.Delay(50);
                Assert(!stopping.IsCompleted, "DISABLE_SERIALIZED_WITH_LAUNCH_COMMIT");
                releaseStart.Set();
                await waiting;
                await stopping;
                // After release the start completes, with the count going from 1 to 2, and the
                // session then ends disabled with a started result, so the committed start was
                // kept and reported.
                Assert(platform.Starts == 2 &&
                        !computer.Current.Enabled &&
                        Read(Path.Combine(folder, "application-result.json")).GetProperty("started").GetBoolean(),
                    "COMMITTED_START_PRECEDES_STOP_WITHOUT_KILL");
                platform.Starting = null;
                platform.ReleaseStart = null;

                // A definition built from the executable's own version info, with null company or
                // product mapped to empty strings, describes this executable without being a
                // catalog entry.
                var ownedInfo = FileVersionInfo.GetVersionInfo(executable);
                var ownDefinition = new ApplicationDefinition(
                    "owned_fixture",
                    "Owned",
                    Path.GetFileName(executable),
                    ownedInfo.CompanyName ?? "",
                    ownedInfo.ProductName ?? "");
                var identity = TrustedApplicationDiscovery.Inspect(ownDefinition, executable);
                // Verification against the inspected identity with a replaced hash must fail,
                // showing that the hash is checked again rather than taken from the earlier
                // inspection.
                Assert(Reject(() => TrustedApplicationDiscovery.Verify(
                        ownDefinition,
                        identity with { Sha256 = new string('0', 64) })),
                    "ACTUAL_SHARED_HASH_REVALIDATION_REJECTS_CHANGED_IDENTITY");
                // Starting from a definition outside the catalog must be refused even with a
                // freshly inspected identity.
                Assert(Reject(() => TrustedApplicationDiscovery.PrepareStart(ownDefinition, identity)),
                    "PRODUCTION_START_REJECTS_NONCATALOG_DEFINITION");
                await platform.CloseAsync();

                computer.Enable();
                // Replacing the result file with a directory of the same name makes publishing the
                // result fail after the start has been committed.
                var blocked = Path.Combine(folder, "application-result.json");
                File.Delete(blocked);
                Directory.CreateDirectory(blocked);
                request = Request(folder, "solidworks");
                Write(Path.Combine(folder, "application-request.json"), request);
                try
                {
                    // The poll must throw one of the rejected exception types while the start
                    // count still rises to 3, so the start happens even though its result cannot
                    // be written.
                    Assert(Reject(computer.PollApplications) && platform.Starts == 3,
                        "COMMITTED_START_SURVIVES_RESULT_PUBLICATION_FAILURE");
                }
                finally
                {
                    // The directory is removed in finally so the replay below can write a result
                    // file again.
                    Directory.Delete(blocked);
                }

                // The request file is still in place, so this poll replays it; the count staying
                // at 3 and an ok receipt with a 64-character hash show the replay reuses the
                // committed identity instead of relaunching.
                computer.PollApplications();
                Assert(platform.Starts == 3 &&
                        Read(Path.Combine(folder, "application-receipts.json"))
                            .GetProperty("receipts")
                            .EnumerateArray()
                            .Any(value => value.GetProperty("requestId").GetString() == request.RequestId &&
                                value.GetProperty("ok").GetBoolean() &&
                                value.GetProperty("executableSha256").GetString()?.Length == 64),
                    "FAILED_PUBLICATION_REPLAY_PRESERVES_IDENTITY_WITHOUT_RELAUNCH");
                // SetLength extends the new file to 16385 bytes, one byte past 16 KiB, so the poll
                // must reject it by size.
                using (var oversized = new FileStream(
                    Path.Combine(folder, "application-request.json"),
                    FileMode.Create))
                {
                    oversized.SetLength(16385);
                }
                Assert(Reject(computer.PollApplications), "REQUEST_SIZE_LIMIT_REJECTED");

                // The preparation barrier is reused after both events are reset, this time with
                // disposal of the session as the interruption.
                computer.Enable();
                platform.Preparing = preparing;
                platform.ReleasePreparation = release;
                preparing.Reset();
                release.Reset();
                request = Request(folder, "wps_writer");
                Write(Path.Combine(folder, "application-request.json"), request);
                waiting = Task.Run(computer.PollApplications);
                Assert(preparing.Wait(3000), "DISPOSE_PREPARATION_BARRIER_ENTERED");
                // The session is disposed while preparation is held; after release the result must
                // be a failure and the start count must stay at 3.
                await computer.DisposeAsync();
                release.Set();
                await waiting;
                Assert(!Read(Path.Combine(folder, "application-result.json")).GetProperty("ok").GetBoolean() &&
                        platform.Starts == 3,
                    "DISPOSE_DURING_PREPARATION_CANNOT_LAUNCH");
                platform.Preparing = null;
                platform.ReleasePreparation = null;
            }
            finally
            {
                // If an assertion throws while a barrier is held, setting it here lets the blocked
                // poll thread finish, and it is awaited before the windows are closed.
                platform.ReleasePreparation?.Set();
                // Task.WhenAny completes when the poll task completes without rethrowing its
                // exception, so cleanup reaches CloseAsync even when the poll faulted.
                platform.ReleaseStart?.Set();
                if (waiting != null) await Task.WhenAny(waiting);
                await platform.CloseAsync();
            }
        }

        // A second session with its own root and id; its fifth argument is true, which the check
        // below relies on to have the oversized request handled without any poll call.
        var monitoredRoot = Path.Combine(root, "application-launch", "monitored");
        var monitoredId = Guid.NewGuid().ToString("N");
        var monitoredPlatform = new OwnedApplicationLaunchPlatform(
            executable,
            Path.Combine(monitoredRoot, "windows"));
        await using (var monitored = new ComputerUseSession(
            monitoredRoot,
            monitoredId,
            executable,
            _ => { },
            true,
            null,
            null,
            monitoredPlatform))
        {
            monitored.Enable();
            // CreateNew fails if the file already exists, so the oversized request is created in
            // the fresh session folder and not over an earlier one.
            using (var oversized = new FileStream(
                Path.Combine(monitoredRoot, "computer-use", monitoredId, "application-request.json"),
                FileMode.CreateNew))
            {
                oversized.SetLength(16385);
            }
            // No poll is called here; the session has to turn itself off within the eight-second
            // limit, and control.json must then record enabled false with no start.
            await Until(() => !monitored.Current.Enabled);
            Assert(monitoredPlatform.Starts == 0 &&
                    !Read(Path.Combine(monitoredRoot, "computer-use", monitoredId, "control.json"))
                        .GetProperty("enabled").GetBoolean(),
                "OVERSIZED_REQUEST_MONITOR_REVOKES_LEASE");
        }

        // Startup policy checks run against standalone brokers rather than a session, each
        // scenario with its own folder and platform.
        async Task StartupPolicyAsync()
        {
            using var own = System.Diagnostics.Process.GetCurrentProcess();

            // Builds a request for the one handoff-capable id bound to the folder name, the unit
            // session id as generation, and this process's pid and UTC start ticks.
            ApplicationLaunchRequest Startup(string value) => new(
                1,
                Guid.NewGuid().ToString("N"),
                "wps_spreadsheets",
                Path.GetFileName(value),
                sessionId,
                own.Id,
                own.StartTime.ToUniversalTime().Ticks);

            // Constructs a broker whose validator accepts only requests matching that folder,
            // generation and this process. The runner delegate simply invokes the work it
            // receives, and the optional clock lets a check supply timestamps instead of real
            // time.
            ApplicationLaunchBroker Broker(
                string value,
                OwnedApplicationLaunchPlatform fixture,
                Func<long>? clock = null) => new(
                value,
                fixture,
                request => request.SessionId == Path.GetFileName(value) &&
                    request.Generation == sessionId &&
                    request.OwnerPid == own.Id &&
                    request.OwnerStartTicks == own.StartTime.ToUniversalTime().Ticks,
                static (_, run) => run(),
                clock);

            // The current session must be recognized as current, and any other id must not be; the
            // int.MaxValue case picks 0 because adding 1 would otherwise wrap to int.MinValue.
            Assert(TrustedApplicationDiscovery.CurrentWindowsSessionId == own.SessionId &&
                    TrustedApplicationDiscovery.InCurrentWindowsSession(own.SessionId) &&
                    !TrustedApplicationDiscovery.InCurrentWindowsSession(own.SessionId == int.MaxValue
                        ? 0
                        : own.SessionId + 1),
                "CURRENT_WINDOWS_SESSION_MATCH_REQUIRED");
            var ownedInfo = FileVersionInfo.GetVersionInfo(executable);
            var ownDefinition = new ApplicationDefinition(
                "owned_session_fixture",
                "Owned",
                Path.GetFileName(executable),
                ownedInfo.CompanyName ?? "",
                ownedInfo.ProductName ?? "");
            var ownIdentity = TrustedApplicationDiscovery.Inspect(ownDefinition, executable);
            // The running-process scan must find this process with matching start ticks, and every
            // process it returns must be alive and in this process's Windows session.
            var running = TrustedApplicationDiscovery.Running(ownDefinition, ownIdentity);
            Assert(running.Any(value => value.Pid == own.Id &&
                        value.StartTicks == own.StartTime.ToUniversalTime().Ticks) &&
                    running.All(value =>
                    {
                        using var candidate = System.Diagnostics.Process.GetProcessById(value.Pid);
                        return candidate.SessionId == own.SessionId &&
                            TrustedApplicationDiscovery.IsAlive(value);
                    }),
                "ACTUAL_RUNNING_FIXTURE_RESTRICTED_TO_CURRENT_SESSION");

            // The window directory is two levels above the session folder, the same rule Windows
            // applies, so each startup scenario keeps its window markers apart.
            var backgroundFolder = Folder("background");
            var backgroundPlatform = new OwnedApplicationLaunchPlatform(
                executable,
                Path.Combine(
                    Path.GetDirectoryName(Path.GetDirectoryName(backgroundFolder))!,
                    "windows"));
            try
            {
                // Seeds a process of this platform whose window is hidden, so a matching process
                // already exists but shows no window.
                var background = await backgroundPlatform.SeedWindowAsync(true);
                var foreground = GetForegroundWindow();
                var backgroundBroker = Broker(backgroundFolder, backgroundPlatform);
                // A hidden existing process must not count as usable, so the request starts a new
                // process instead of reusing the background one.
                var result = PollResult(backgroundBroker, backgroundFolder, Startup(backgroundFolder));
                var actual = Process(result);
                await Until(() => backgroundPlatform.HasVisibleWindow(actual));
                Assert(result.GetProperty("started").GetBoolean() &&
                        !result.GetProperty("reused").GetBoolean() &&
                        actual != background &&
                        backgroundPlatform.Starts == 1,
                    "BACKGROUND_WITHOUT_WINDOW_TRIGGERS_NORMAL_START");
                // The background process must still be running and hidden, and the foreground
                // window unchanged, so starting a new process did not touch or activate it.
                Assert(backgroundPlatform.IsAlive(background) &&
                        !backgroundPlatform.HasVisibleWindow(background) &&
                        GetForegroundWindow() == foreground,
                    "BACKGROUND_PROCESS_PRESERVED_WITHOUT_ACTIVATION");
            }
            finally
            {
                await backgroundPlatform.CloseAsync();
            }

            var visibleFolder = Folder("visible");
            var visiblePlatform = new OwnedApplicationLaunchPlatform(
                executable,
                Path.Combine(
                    Path.GetDirectoryName(Path.GetDirectoryName(visibleFolder))!,
                    "windows"));
            try
            {
                // Seeds a process with a visible window; a request must then return it as reused
                // with zero starts.
                var existing = await visiblePlatform.SeedWindowAsync(false);
                var foreground = GetForegroundWindow();
                var visibleBroker = Broker(visibleFolder, visiblePlatform);
                var reuse = PollResult(visibleBroker, visibleFolder, Startup(visibleFolder));
                Assert(reuse.GetProperty("reused").GetBoolean() &&
                        !reuse.GetProperty("started").GetBoolean() &&
                        Process(reuse) == existing &&
                        visiblePlatform.Starts == 0 &&
                        GetForegroundWindow() == foreground,
                    "VISIBLE_EXISTING_PROCESS_REUSED_WITHOUT_START");

                // Runs after preparation has chosen the visible process and hides its window
                // through hide.signal before the commit, so the commit sees different window state
                // than preparation did.
                visiblePlatform.AfterPreparation = process =>
                {
                    if (process != existing)
                    {
                        throw new IOException("APPLICATION_FIXTURE_UNEXPECTED_PREPARED_PID");
                    }
                    File.WriteAllText(
                        Path.Combine(visiblePlatform.WindowDirectory(existing), "hide.signal"),
                        "hide own window between preparation and commit");
                    // Waits at most four seconds, sampling every 10 ms, for the window to
                    // disappear; a window that is still visible throws so the check cannot pass on
                    // a stale view.
                    var hideWait = Stopwatch.StartNew();
                    while (visiblePlatform.HasVisibleWindow(existing) &&
                        hideWait.ElapsedMilliseconds < 4000)
                    {
                        Thread.Sleep(10);
                    }
                    if (visiblePlatform.HasVisibleWindow(existing))
                    {
                        throw new IOException("APPLICATION_FIXTURE_WINDOW_DID_NOT_HIDE");
                    }
                };
                // Because the window vanished after preparation, the commit has to check again and
                // start a new process instead of returning the existing one.
                var committed = PollResult(visibleBroker, visibleFolder, Startup(visibleFolder));
                var actual = Process(committed);
                // The hook is cleared immediately so later polls on this platform are not
                // affected.
                visiblePlatform.AfterPreparation = null;
                await Until(() => visiblePlatform.HasVisibleWindow(actual));
                Assert(committed.GetProperty("started").GetBoolean() &&
                        Process(committed) != existing &&
                        visiblePlatform.Starts == 1,
                    "EXISTING_WINDOW_RECHECKED_AT_COMMIT");
                Assert(visiblePlatform.IsAlive(existing) &&
                        !visiblePlatform.HasVisibleWindow(existing) &&
                        GetForegroundWindow() == foreground,
                    "COMMIT_WINDOW_CHANGE_PRESERVES_BACKGROUND_PROCESS");
            }
            finally
            {
                visiblePlatform.AfterPreparation = null;
                await visiblePlatform.CloseAsync();
            }

            // Processes start hidden here, so a launched process stays without a visible window
            // until show.signal reveals it.
            var pendingFolder = Folder("pending");
            var pendingPlatform = new OwnedApplicationLaunchPlatform(
                executable,
                Path.Combine(
                    Path.GetDirectoryName(Path.GetDirectoryName(pendingFolder))!,
                    "windows")) { StartHidden = true };
            // Fixed timestamp returned by the broker clock; adding multiples of
            // Stopwatch.Frequency moves the broker's time forward by whole seconds without
            // waiting.
            long now = Stopwatch.GetTimestamp();
            try
            {
                var foreground = GetForegroundWindow();
                var broker = Broker(pendingFolder, pendingPlatform, () => now);
                var result = PollResult(broker, pendingFolder, Startup(pendingFolder));
                var pending = Process(result);
                // window.json appearing in the process's window directory is the marker this check
                // waits for before looking at the hidden window.
                await Until(() => File.Exists(Path.Combine(
                    pendingPlatform.WindowDirectory(pending),
                    "window.json")));
                Assert(result.GetProperty("started").GetBoolean() &&
                        pendingPlatform.IsAlive(pending) &&
                        !pendingPlatform.HasVisibleWindow(pending) &&
                        pendingPlatform.Starts == 1,
                    "PENDING_REAL_PROCESS_STARTED_WITHOUT_WINDOW");
                // At three seconds after the start, a new request must reuse the pending process
                // with one start and one preparation, so a process without a window is not
                // launched again.
                now += 3 * Stopwatch.Frequency;
                result = PollResult(broker, pendingFolder, Startup(pendingFolder));
                Assert(result.GetProperty("reused").GetBoolean() &&
                        Process(result) == pending &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Prepares == 1,
                    "PENDING_OVER_TWO_SECONDS_HAS_NO_DUPLICATE_START");
                // A visible window from a different process must not be taken as the pending
                // process's window; no receipt may claim a validated window for the pending pid.
                var other = await pendingPlatform.SeedWindowAsync(false);
                result = PollResult(broker, pendingFolder, Startup(pendingFolder));
                Assert(Process(result) == pending &&
                        other != pending &&
                        pendingPlatform.HasVisibleWindow(other) &&
                        !pendingPlatform.HasVisibleWindow(pending) &&
                        !Read(Path.Combine(pendingFolder, "application-receipts.json"))
                            .GetProperty("receipts")
                            .EnumerateArray().Any(value =>
                                value.GetProperty("pid").GetInt32() == pending.Pid &&
                                value.GetProperty("validatedWindow").GetBoolean()),
                    "PENDING_OTHER_PID_WINDOW_NOT_SUBSTITUTED");
                // Adding 117 seconds gives 3 + 117 = 120 seconds since the start, which matches
                // PendingWindowTimeout and produces the not-ready error with zero pid and ticks.
                now += 117 * Stopwatch.Frequency;
                var timedOut = Startup(pendingFolder);
                result = PollResult(broker, pendingFolder, timedOut);
                Assert(ApplicationLaunchBroker.PendingWindowTimeout == TimeSpan.FromSeconds(120) &&
                        !result.GetProperty("ok").GetBoolean() &&
                        result.GetProperty("errorCode").GetString() ==
                            "APPLICATION_WINDOW_NOT_READY" &&
                        result.GetProperty("pid").GetInt32() == 0 &&
                        result.GetProperty("processStartTicks").GetInt64() == 0,
                    "PENDING_120_SECOND_BOUND_IS_EXPLICIT");
                // The timeout only fails the request; both processes stay alive and nothing is
                // relaunched.
                Assert(pendingPlatform.Starts == 1 &&
                        pendingPlatform.IsAlive(pending) &&
                        pendingPlatform.IsAlive(other) &&
                        GetForegroundWindow() == foreground,
                    "PENDING_TIMEOUT_PRESERVES_PROCESS_WITHOUT_RELAUNCH");
                // show.signal makes the pending process reveal its window late; a new request must
                // then succeed by reusing that same pid.
                File.WriteAllText(
                    Path.Combine(pendingPlatform.WindowDirectory(pending), "show.signal"),
                    "reveal own late startup window");
                await Until(() => pendingPlatform.HasVisibleWindow(pending));
                var late = Startup(pendingFolder);
                result = PollResult(broker, pendingFolder, late);
                Assert(result.GetProperty("ok").GetBoolean() &&
                        result.GetProperty("reused").GetBoolean() &&
                        Process(result) == pending &&
                        pendingPlatform.Starts == 1,
                    "PENDING_LATE_SAME_PID_WINDOW_REUSED");
                var receipts = Read(Path.Combine(pendingFolder, "application-receipts.json"))
                    .GetProperty("receipts").EnumerateArray().ToArray();
                // Every ok receipt must name the pending pid and start ticks with a validated
                // window, and the receipt for the late request must exist exactly once with a
                // validated window.
                Assert(receipts.Where(value => value.GetProperty("ok").GetBoolean())
                            .All(value => value.GetProperty("pid").GetInt32() == pending.Pid &&
                                value.GetProperty("processStartTicks").GetInt64() == pending.StartTicks &&
                                value.GetProperty("validatedWindow").GetBoolean()) &&
                        receipts.Single(value =>
                            value.GetProperty("requestId").GetString() == late.RequestId)
                            .GetProperty("validatedWindow").GetBoolean(),
                    "PENDING_RECEIPT_WINDOW_BINDING_REMAINS_EXACT");
                // Replaying the request that timed out must return the same error even though the
                // window is now visible.
                result = PollResult(broker, pendingFolder, timedOut);
                Assert(!result.GetProperty("ok").GetBoolean() &&
                        result.GetProperty("errorCode").GetString() ==
                            "APPLICATION_WINDOW_NOT_READY" &&
                        pendingPlatform.Starts == 1,
                    "PENDING_TIMEOUT_REPLAY_REMAINS_IDEMPOTENT");

                // After both seeded processes are closed and hiding is turned off, the next
                // request has no live pending process and must start a real second process.
                await pendingPlatform.CloseWindowAsync(other);
                await pendingPlatform.CloseWindowAsync(pending);
                pendingPlatform.StartHidden = false;
                result = PollResult(broker, pendingFolder, Startup(pendingFolder));
                var retry = Process(result);
                await Until(() => pendingPlatform.HasVisibleWindow(retry));
                Assert(result.GetProperty("started").GetBoolean() &&
                        !result.GetProperty("reused").GetBoolean() &&
                        retry != pending &&
                        pendingPlatform.Starts == 2 &&
                        !pendingPlatform.IsAlive(pending),
                    "PENDING_PROCESS_EXIT_PERMITS_REAL_RETRY");
            }
            finally
            {
                await pendingPlatform.CloseAsync();
            }
        }

        // Handoff policy checks: a launcher may hand work to a separate editor process, and the
        // broker must bind results to the editor only through the recorded launcher.
        async Task HandoffPolicyAsync()
        {
            using var own = System.Diagnostics.Process.GetCurrentProcess();
            var ownerTicks = own.StartTime.ToUniversalTime().Ticks;
            // Generation comes from a fresh GUID here and is matched by the validator, so these
            // brokers do not depend on any control file.
            var generation = Guid.NewGuid().ToString("N");

            ApplicationLaunchRequest Handoff(string value, string id = "wps_spreadsheets") => new(
                1,
                Guid.NewGuid().ToString("N"),
                id,
                Path.GetFileName(value),
                generation,
                own.Id,
                ownerTicks);

            ApplicationLaunchBroker HandoffBroker(
                string value,
                IApplicationLaunchPlatform fixture,
                Func<long>? clock = null) => new(
                value,
                fixture,
                request => request.SessionId == Path.GetFileName(value) &&
                    request.Generation == generation &&
                    request.OwnerPid == own.Id &&
                    request.OwnerStartTicks == ownerTicks,
                static (_, run) => run(),
                clock);

            // Resolution scenario in which the launcher exits and a bound editor takes over during
            // the first resolve.
            var resolvedFolder = HandoffFolder("resolved");
            var resolvedPlatform = new OwnedHandoffLaunchPlatform(
                executable,
                Windows(resolvedFolder));
            // Failures are captured rather than handled in finally so the platform can be closed
            // first and the original exception rethrown afterwards.
            Exception? resolvedFailure = null;
            try
            {
                ApplicationProcess? editor = null;
                // On the first resolve only, the hook closes the launcher, seeds a visible editor
                // and binds it; the editor guard makes every later resolve leave the existing
                // binding alone.
                resolvedPlatform.Resolving = launcher =>
                {
                    if (editor is not null)
                    {
                        return;
                    }

                    resolvedPlatform.CloseWindowAsync(launcher).GetAwaiter().GetResult();
                    editor = resolvedPlatform.SeedWindowAsync(false).GetAwaiter().GetResult();
                    resolvedPlatform.Bind(launcher, editor);
                };
                var resolvedBroker = HandoffBroker(resolvedFolder, resolvedPlatform);

                var firstRequest = Handoff(resolvedFolder);
                var first = Result(resolvedBroker, resolvedFolder, firstRequest);
                // Launcher is captured from the prepared Start so the check can show that the
                // reported process differs from it and that it has exited.
                var launcher = resolvedPlatform.Launcher;
                var firstProcess = ResultProcess(first);
                var firstReceipt = Read(Path.Combine(
                        resolvedFolder,
                        "application-receipts.json"))
                    .GetProperty("receipts")
                    .EnumerateArray()
                    .Single(value => value.GetProperty("requestId").GetString() ==
                        firstRequest.RequestId);
                // The first result must report the editor, started by this process, rather than
                // the launcher that exited, with a single start.
                Assert(first.GetProperty("ok").GetBoolean() &&
                        first.GetProperty("started").GetBoolean() &&
                        !first.GetProperty("reused").GetBoolean() &&
                        editor is not null &&
                        firstProcess == editor &&
                        firstProcess != launcher &&
                        !resolvedPlatform.IsAlive(launcher!) &&
                        resolvedPlatform.IsAlive(firstProcess) &&
                        Parent(firstProcess.Pid) == Environment.ProcessId &&
                        resolvedPlatform.Starts == 1,
                    "HANDOFF_EXITED_LAUNCHER_FIRST_RESULT_BINDS_REAL_OWN_EDITOR");
                Assert(firstReceipt.GetProperty("pid").GetInt32() == firstProcess.Pid &&
                        firstReceipt.GetProperty("processStartTicks").GetInt64() ==
                            firstProcess.StartTicks &&
                        firstReceipt.GetProperty("validatedWindow").GetBoolean() &&
                        firstReceipt.GetProperty("executableSha256").GetString()?.Length == 64,
                    "HANDOFF_FIRST_RECEIPT_IS_EDITOR_NOT_EXITED_LAUNCHER");
                // Captured so the replay check can show that replaying the stored result does not
                // call ResolveHandoff again.
                var previousResolves = resolvedPlatform.Resolves;
                var second = Result(
                    resolvedBroker,
                    resolvedFolder,
                    Handoff(resolvedFolder));
                // A new request must reuse the same editor with no second start.
                Assert(second.GetProperty("ok").GetBoolean() &&
                        second.GetProperty("reused").GetBoolean() &&
                        !second.GetProperty("started").GetBoolean() &&
                        ResultProcess(second) == firstProcess &&
                        resolvedPlatform.Starts == 1,
                    "HANDOFF_REPEATED_REQUEST_REUSES_EDITOR_WITHOUT_SECOND_START");
                var firstReplay = Result(
                    resolvedBroker,
                    resolvedFolder,
                    firstRequest);
                // Replaying the first request id returns its stored started result for the same
                // editor without another resolve.
                Assert(firstReplay.GetProperty("started").GetBoolean() &&
                        ResultProcess(firstReplay) == firstProcess &&
                        resolvedPlatform.Starts == 1 &&
                        resolvedPlatform.Resolves == previousResolves,
                    "HANDOFF_FIRST_REQUEST_REPLAY_PRESERVES_EDITOR_IDENTITY");
            }
            catch (Exception exception)
            {
                resolvedFailure = exception;
            }

            // Clearing the hook before CloseAsync stops it from firing during cleanup, and
            // ExceptionDispatchInfo rethrows any captured failure with its original stack trace.
            resolvedPlatform.Resolving = null;
            await resolvedPlatform.CloseAsync();
            if (resolvedFailure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(resolvedFailure)
                    .Throw();
            }

            // Pending scenario: no Resolving hook binds an editor here, so resolution finds
            // nothing until the check binds one by hand.
            var pendingFolder = HandoffFolder("pending");
            var pendingPlatform = new OwnedHandoffLaunchPlatform(
                executable,
                Windows(pendingFolder));
            long now = Stopwatch.GetTimestamp();
            Exception? pendingFailure = null;
            try
            {
                var broker = HandoffBroker(pendingFolder, pendingPlatform, () => now);
                var pendingRequest = Handoff(pendingFolder);
                var pending = Result(broker, pendingFolder, pendingRequest);
                var pendingLauncher = pendingPlatform.Launcher;
                // With no editor resolved, the result must be not-ready with a zero pid instead of
                // falsely reporting the launcher, while the launcher itself stays alive.
                Assert(RefusedWithoutProcess(pending, "APPLICATION_HANDOFF_NOT_READY") &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Prepares == 1 &&
                        pendingPlatform.IsAlive(pendingLauncher!),
                    "HANDOFF_UNPROVEN_INITIAL_START_RETURNS_NOT_READY_WITHOUT_FALSE_PID");
                await pendingPlatform.CloseWindowAsync(pendingLauncher!);

                // Three seconds later, and with the launcher closed, a new request must still be
                // not-ready without starting again, and resolution must only ever have been asked
                // about the original launcher.
                now += 3 * Stopwatch.Frequency;
                var newRequestAfterExit = Result(broker, pendingFolder, Handoff(pendingFolder));
                Assert(RefusedWithoutProcess(newRequestAfterExit, "APPLICATION_HANDOFF_NOT_READY") &&
                        !pendingPlatform.IsAlive(pendingLauncher!) &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Prepares == 1 &&
                        pendingPlatform.ResolvedLaunchers.All(value => value == pendingLauncher),
                    "HANDOFF_EXITED_PENDING_LAUNCHER_NEW_REQUEST_CANNOT_RESTART");
                var previousResolves = pendingPlatform.Resolves;
                // Replaying the original request must not resolve again either, so a replay cannot
                // rebind it to a new editor.
                var sameRequestAfterProcessExit = Result(broker, pendingFolder, pendingRequest);
                Assert(RefusedWithoutProcess(sameRequestAfterProcessExit, "APPLICATION_HANDOFF_NOT_READY") &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Resolves == previousResolves,
                    "HANDOFF_UNPROVEN_SAME_REQUEST_REPLAY_CANNOT_RESTART_OR_REBIND");

                // Adding 117 seconds reaches 3 + 117 = 120 seconds, the pending timeout, so the
                // handoff now fails with the timeout code while the committed start is kept.
                now += 117 * Stopwatch.Frequency;
                var timeoutRequest = Handoff(pendingFolder);
                var timedOut = Result(broker, pendingFolder, timeoutRequest);
                Assert(ApplicationLaunchBroker.PendingWindowTimeout == TimeSpan.FromSeconds(120) &&
                        RefusedWithoutProcess(timedOut, "APPLICATION_HANDOFF_TIMEOUT") &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Prepares == 1,
                    "HANDOFF_120_SECOND_TIMEOUT_RETAINS_COMMITTED_START");
                // A second launcher and editor are seeded and bound to each other; because the
                // broker only resolves the original launcher, this editor must not be substituted.
                var otherLauncher = await pendingPlatform.SeedWindowAsync(true);
                var otherEditor = await pendingPlatform.SeedWindowAsync(false);
                pendingPlatform.Bind(otherLauncher, otherEditor);
                var substituted = Result(broker, pendingFolder, Handoff(pendingFolder));
                Assert(RefusedWithoutProcess(substituted, "APPLICATION_HANDOFF_TIMEOUT") &&
                        pendingPlatform.IsAlive(otherLauncher) &&
                        pendingPlatform.HasVisibleWindow(otherEditor) &&
                        pendingPlatform.ResolvedLaunchers.All(value => value == pendingLauncher) &&
                        pendingPlatform.Starts == 1,
                    "HANDOFF_LATE_EDITOR_BOUND_TO_OTHER_LAUNCHER_IS_NOT_SUBSTITUTED");
                // Binding a new editor to the original, already exited, launcher is accepted
                // because Bind checks only that the editor is alive; a new request then reuses
                // that editor.
                var lateEditor = await pendingPlatform.SeedWindowAsync(false);
                pendingPlatform.Bind(pendingLauncher!, lateEditor);
                var lateRequest = Handoff(pendingFolder);
                var lateResult = Result(broker, pendingFolder, lateRequest);
                Assert(lateResult.GetProperty("ok").GetBoolean() &&
                        lateResult.GetProperty("reused").GetBoolean() &&
                        !lateResult.GetProperty("started").GetBoolean() &&
                        ResultProcess(lateResult) == lateEditor &&
                        lateEditor != otherEditor &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.Prepares == 1 &&
                        pendingPlatform.ResolvedLaunchers.All(value => value == pendingLauncher),
                    "HANDOFF_LATE_EDITOR_REUSES_ONLY_ORIGINAL_LAUNCHER_BINDING");
                var lateReceipt = Read(Path.Combine(
                        pendingFolder,
                        "application-receipts.json"))
                    .GetProperty("receipts")
                    .EnumerateArray()
                    .Single(value => value.GetProperty("requestId").GetString() ==
                        lateRequest.RequestId);
                Assert(lateReceipt.GetProperty("pid").GetInt32() == lateEditor.Pid &&
                        lateReceipt.GetProperty("processStartTicks").GetInt64() ==
                            lateEditor.StartTicks &&
                        lateReceipt.GetProperty("validatedWindow").GetBoolean() &&
                        pendingPlatform.IsAlive(otherEditor),
                    "HANDOFF_LATE_RECEIPT_BINDS_EDITOR_AND_PRESERVES_OTHER_WINDOW");
                // The request that timed out must keep returning its timeout error even after a
                // late editor became available.
                var timeoutReplay = Result(broker, pendingFolder, timeoutRequest);
                Assert(RefusedWithoutProcess(timeoutReplay, "APPLICATION_HANDOFF_TIMEOUT") &&
                        pendingPlatform.Starts == 1 &&
                        pendingPlatform.IsAlive(lateEditor),
                    "HANDOFF_TIMEOUT_REPLAY_REMAINS_ERROR_AFTER_LATE_EDITOR");
            }
            catch (Exception exception)
            {
                pendingFailure = exception;
            }

            await pendingPlatform.CloseAsync();
            if (pendingFailure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pendingFailure).Throw();
            }

            // Stop scenario runs through a full session so Disable can be exercised while
            // resolution is blocked.
            var stoppedWorkingDirectory = Path.Combine(
                root,
                "application-launch",
                "handoff-policy",
                "stopped");
            var stoppedSessionId = Guid.NewGuid().ToString("N");
            var stoppedFolder = Path.Combine(stoppedWorkingDirectory, "computer-use", stoppedSessionId);
            var stoppedPlatform = new OwnedHandoffLaunchPlatform(
                executable,
                Path.Combine(stoppedWorkingDirectory, "windows"));
            using var stoppedResolving = new ManualResetEventSlim();
            using var resolutionRelease = new ManualResetEventSlim();
            await using (var computer = new ComputerUseSession(
                stoppedWorkingDirectory,
                stoppedSessionId,
                executable,
                _ => { },
                false,
                null,
                null,
                stoppedPlatform))
            {
                Task? poll = null;
                Task? disable = null;
                ApplicationProcess? editor = null;
                try
                {
                    computer.Enable();
                    // The hook binds a new editor, signals that resolution is in progress, then
                    // blocks for up to four seconds; a release that never comes throws so the poll
                    // cannot hang.
                    stoppedPlatform.Resolving = launcher =>
                    {
                        editor = stoppedPlatform.SeedWindowAsync(false).GetAwaiter().GetResult();
                        stoppedPlatform.Bind(launcher, editor);
                        stoppedResolving.Set();
                        if (!resolutionRelease.Wait(TimeSpan.FromSeconds(4)))
                        {
                            throw new IOException("APPLICATION_FIXTURE_HANDOFF_BARRIER_TIMEOUT");
                        }
                    };
                    Write(
                        Path.Combine(stoppedFolder, "application-request.json"),
                        Request(stoppedFolder, "wps_spreadsheets"));
                    // The poll runs on a pool thread because it blocks in the resolution hook.
                    poll = Task.Run(computer.PollApplications);
                    Assert(stoppedResolving.Wait(8000), "HANDOFF_RESOLUTION_BARRIER_ENTERED_OUTSIDE_COMMIT");
                    // Disable gets up to 500 ms; completing within that time while resolution is
                    // still blocked shows the stop is not held up by resolution.
                    disable = Task.Run(() => computer.Disable("已停止电脑操作"));
                    await Task.WhenAny(disable, Task.Delay(500));
                    var disabledWhileResolving = disable.IsCompletedSuccessfully;
                    resolutionRelease.Set();
                    await poll;
                    await disable;
                    // After release the result must be the lease-stopped refusal with a zero pid,
                    // so the editor resolved during the stop is not reported.
                    Assert(disabledWhileResolving &&
                            !computer.Current.Enabled &&
                            RefusedWithoutProcess(
                                Read(Path.Combine(stoppedFolder, "application-result.json")),
                                "APPLICATION_LEASE_STOPPED"),
                        "HANDOFF_STOP_PROMPTLY_REVOKES_LEASE_DURING_RESOLUTION");
                    // The stop must leave both the launcher and the bound editor alive, with
                    // exactly one start.
                    Assert(stoppedPlatform.Starts == 1 &&
                            stoppedPlatform.IsAlive(stoppedPlatform.Launcher!) &&
                            editor is not null &&
                            stoppedPlatform.IsAlive(editor),
                        "HANDOFF_STOP_REJECTS_RESOLVED_EDITOR_WITHOUT_KILLING_OWN_PROCESSES");
                }
                finally
                {
                    // Setting the release here frees a blocked resolution even if an assertion
                    // failed; OfType skips tasks that were never created, and WhenAll rethrows any
                    // fault they hit.
                    resolutionRelease.Set();
                    try
                    {
                        await Task.WhenAll(new[] { poll, disable }.OfType<Task>());
                    }
                    finally
                    {
                        stoppedPlatform.Resolving = null;
                        await stoppedPlatform.CloseAsync();
                    }
                }
            }

            var deadFolder = HandoffFolder("dead");
            var deadPlatform = new OwnedHandoffLaunchPlatform(
                executable,
                Windows(deadFolder));
            Exception? deadFailure = null;
            try
            {
                ApplicationProcess? editor = null;
                // The editor is bound on resolution, and the window-check hook then closes it, so
                // it exits after resolution but before the broker can commit.
                deadPlatform.Resolving = launcher =>
                {
                    editor = deadPlatform.SeedWindowAsync(false).GetAwaiter().GetResult();
                    deadPlatform.Bind(launcher, editor);
                };
                deadPlatform.CheckingWindow = process =>
                {
                    if (process == editor)
                    {
                        deadPlatform.CloseWindowAsync(process).GetAwaiter().GetResult();
                    }
                };
                var dead = Result(
                    HandoffBroker(deadFolder, deadPlatform),
                    deadFolder,
                    Handoff(deadFolder));
                // The result must be the process-exited refusal with no pid, while the launcher
                // stays alive.
                Assert(RefusedWithoutProcess(dead, "APPLICATION_PROCESS_EXITED") &&
                        editor is not null &&
                        !deadPlatform.IsAlive(editor) &&
                        deadPlatform.IsAlive(deadPlatform.Launcher!) &&
                        deadPlatform.Starts == 1,
                    "HANDOFF_EDITOR_EXIT_BEFORE_COMMIT_CANNOT_REPORT_SUCCESS");
            }
            catch (Exception exception)
            {
                deadFailure = exception;
            }
            deadPlatform.Resolving = null;
            deadPlatform.CheckingWindow = null;
            await deadPlatform.CloseAsync();
            if (deadFailure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(deadFailure).Throw();
            }

            var chromeFolder = HandoffFolder("chrome-default");
            var chromePlatform = new OwnedApplicationLaunchPlatform(
                executable,
                Windows(chromeFolder)) { StartHidden = true };
            Exception? chromeFailure = null;
            try
            {
                // The owned platform must report no handoff support and resolve nothing, while the
                // trusted production platform must support handoff only for the one id that the
                // wrapper also accepts.
                IApplicationLaunchPlatform fixture = chromePlatform;
                var production = new TrustedApplicationLaunchPlatform();
                Assert(!fixture.SupportsHandoff("chrome") &&
                        !fixture.SupportsHandoff("wps_spreadsheets") &&
                        fixture.ResolveHandoff(
                            "chrome",
                            new ApplicationProcess(own.Id, ownerTicks)) is null &&
                        production.SupportsHandoff("wps_spreadsheets") &&
                        TrustedApplicationDiscovery.Definitions
                            .Where(value => value.Id != "wps_spreadsheets")
                            .All(value => !production.SupportsHandoff(value.Id)),
                    "HANDOFF_DEFAULT_PLATFORM_DISABLED_AND_PRODUCTION_OPT_IN_SPREADSHEETS_ONLY");
                var broker = HandoffBroker(chromeFolder, chromePlatform);
                // A non-handoff id on the hidden-start platform takes the normal path: the hidden
                // process is started, and after its window.json marker appears a second request
                // reuses it without a visible window.
                var chrome = Result(
                    broker,
                    chromeFolder,
                    Handoff(chromeFolder, "chrome"));
                var actual = ResultProcess(chrome);
                await Until(() => File.Exists(Path.Combine(
                    chromePlatform.WindowDirectory(actual),
                    "window.json")));
                var reuse = Result(
                    broker,
                    chromeFolder,
                    Handoff(chromeFolder, "chrome"));
                Assert(chrome.GetProperty("ok").GetBoolean() &&
                        chrome.GetProperty("started").GetBoolean() &&
                        reuse.GetProperty("ok").GetBoolean() &&
                        reuse.GetProperty("reused").GetBoolean() &&
                        ResultProcess(reuse) == actual &&
                        chromePlatform.IsAlive(actual) &&
                        !chromePlatform.HasVisibleWindow(actual) &&
                        chromePlatform.Starts == 1,
                    "CHROME_DEFAULT_HIDDEN_START_RETAINS_NORMAL_PENDING_PROCESS_CONTRACT");
            }
            catch (Exception exception)
            {
                chromeFailure = exception;
            }

            await chromePlatform.CloseAsync();
            if (chromeFailure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(chromeFailure).Throw();
            }
        }

        // Runs this executable as a separate broker host process with the fixture flag and
        // directory, then exercises it over standard input and output. With abort set, it also
        // checks that an abort kills the worker tree while the launched application keeps running.
        async Task HostAsync(string name, bool abort)
        {
            var directory = Path.Combine(root, "application-launch", name);
            Directory.CreateDirectory(directory);
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add("--application-broker-host-fixture");
            start.ArgumentList.Add(directory);
            using var child = System.Diagnostics.Process.Start(start)!;
            // Standard error is drained in the background so a full error pipe cannot block the
            // child; the task is awaited in finally.
            var errors = child.StandardError.ReadToEndAsync();
            ApplicationProcess? gui = null;
            try
            {
                // The first output line must arrive within eight seconds; substituting the literal
                // null turns a closed stream into a parse whose GetProperty call throws instead of
                // hanging.
                var readyLine = await child.StandardOutput.ReadLineAsync()
                    .WaitAsync(TimeSpan.FromSeconds(8));
                using var readyDocument = JsonDocument.Parse(readyLine ?? "null");
                var ready = readyDocument.RootElement;
                Assert(ready.GetProperty("fixtureReady").GetBoolean(), name + "_REAL_HOST_READY");
                var id = ready.GetProperty("sessionId").GetString()!;
                var session = Path.Combine(directory, "computer-use", id);
                var codexPid = ready.GetProperty("codexPid").GetInt32();

                // Sends one JSON line request, then reads response lines, skipping any without a
                // matching numeric id, until the one with this id arrives. Its ok flag must be
                // true, for example under the name safety_PUBLIC_chat_send_1. Eight seconds of
                // silence cancels the read, and end of stream throws.
                async Task Rpc(int value, string method)
                {
                    await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                    {
                        id = value,
                        method,
                        @params = new { sessionId = id, text = "fixture:application-launch" }
                    }));
                    await child.StandardInput.FlushAsync();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    while (await child.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                    {
                        using var response = JsonDocument.Parse(line);
                        if (response.RootElement.TryGetProperty("id", out var found) &&
                            found.ValueKind == JsonValueKind.Number &&
                            found.GetInt32() == value)
                        {
                            Assert(response.RootElement.GetProperty("ok").GetBoolean(),
                                name + "_PUBLIC_" + method.Replace('/', '_') + "_" + value);
                            return;
                        }
                    }
                    throw new IOException("APPLICATION_HOST_FIXTURE_RPC_ENDED");
                }

                await Rpc(1, "chat/send");
                var request = Request(session, "chrome");
                // The host polls its own session, so the check only publishes the request and
                // waits for the result file to appear.
                Write(Path.Combine(session, "application-request.json"), request);
                await Until(() => File.Exists(Path.Combine(
                    session,
                    "application-result.json")));
                var result = Read(Path.Combine(session, "application-result.json"));
                gui = new(
                    result.GetProperty("pid").GetInt32(),
                    result.GetProperty("processStartTicks").GetInt64());
                await Until(() => ApplicationWindows.HasVisibleWindow(gui));
                // Both the launched application and the process reported as codexPid must have the
                // host as parent, so the application is started beside it rather than under it.
                Assert(result.GetProperty("started").GetBoolean() &&
                        Parent(gui.Pid) == child.Id && Parent(codexPid) == child.Id &&
                        gui.Pid != codexPid,
                    name + "_APPLICATION_IS_CODEX_SIBLING");
                await Until(() => File.Exists(Path.Combine(directory, "worker.json")));
                var workerInfo = Read(Path.Combine(directory, "worker.json"));
                var worker = new ApplicationProcess(
                    workerInfo.GetProperty("pid").GetInt32(),
                    workerInfo.GetProperty("startTicks").GetInt64());
                // The worker recorded in worker.json must be a child of the codexPid process,
                // which the abort path later expects to die with it.
                Assert(Parent(worker.Pid) == codexPid, name + "_CODEX_OWNS_REAL_CHILD_WORKER");
                await Rpc(2, "chat/stop");
                Assert(TrustedApplicationDiscovery.IsAlive(gui),
                    name + "_STOP_LEAVES_APPLICATION_ALIVE");
                if (abort)
                {
                    // After a new send, abort.signal triggers the abort; the check waits for
                    // aborted.json and the worker to exit, then requires the codexPid process to
                    // be gone and the application alive.
                    await Rpc(3, "chat/send");
                    File.WriteAllText(Path.Combine(directory, "abort.signal"),
                        "owned safety abort");
                    await Until(() => File.Exists(Path.Combine(directory, "aborted.json")) &&
                        !TrustedApplicationDiscovery.IsAlive(worker));
                    Assert(!IsPidAlive(codexPid) && !TrustedApplicationDiscovery.IsAlive(worker) &&
                            TrustedApplicationDiscovery.IsAlive(gui),
                        "SAFETY_ABORT_KILLS_CODEX_TREE_BUT_PRESERVES_APPLICATION");
                }
                // Closing standard input is the shutdown request; the host must exit with code 0
                // within ten seconds, leaving the worker dead, the application alive and
                // control.json disabled.
                child.StandardInput.Close();
                await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                Assert(child.ExitCode == 0 && !TrustedApplicationDiscovery.IsAlive(worker) &&
                        TrustedApplicationDiscovery.IsAlive(gui),
                    name + "_PUBLIC_EOF_SHUTDOWN_PRESERVES_APPLICATION");
                var control = Read(Path.Combine(session, "control.json"));
                Assert(!control.GetProperty("enabled").GetBoolean(),
                    name + "_HOST_EXIT_CONTROL_DISABLED");
            }
            finally
            {
                // Cleanup closes standard input again only if the host is still running, then
                // writes close.signal next to every window.json under the directory so each owned
                // window closes.
                if (!child.HasExited)
                {
                    child.StandardInput.Close();
                    await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                }
                foreach (var marker in Directory.GetFiles(
                    directory,
                    "window.json",
                    SearchOption.AllDirectories))
                {
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(marker)!, "close.signal"),
                        "close owned fixture");
                }
                // The launched application is waited on until it exits, so the next host run or
                // scenario does not see it still running.
                if (gui is { } process)
                {
                    await Until(() => !TrustedApplicationDiscovery.IsAlive(process));
                }
                await errors;
            }
        }

        // Startup policy runs first, then handoff policy, then one host run with abort and one
        // ending at standard input close; the returned array copies the names in the order they
        // passed.
        await StartupPolicyAsync();
        await HandoffPolicyAsync();
        await HostAsync("safety", true);
        await HostAsync("normal-eof", false);
        return [.. assertions];
    }

    /// <summary>
    /// Reports whether a pid still belongs to a running process; GetProcessById throws
    /// ArgumentException for a pid with no process, which counts as not alive.
    /// </summary>
    private static bool IsPidAlive(int pid)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sequential pointer-sized fields matching the basic process information block the native
    /// query fills; only the last field, the parent pid, is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        internal nint ExitStatus;
        internal nint Peb;
        internal nint Affinity;
        internal nint Priority;
        internal nint Pid;
        internal nint ParentPid;
    }
}
