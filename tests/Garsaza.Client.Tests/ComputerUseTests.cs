/*
 * Tests the computer-use session and its application launch broker through files in a per-session
 * folder: the test writes application-request.json, runs a poll itself, then reads
 * application-result.json and application-receipts.json. TestPlatform takes the launch platform's
 * place, starting real sleep processes and letting each test decide which of them count as having
 * a visible window. It also counts Prepare and Start calls, so tests can prove how often a launch
 * really happened. Request binds each request to the lease fields the session wrote in
 * control.json. The last test drives a whole AgentBridge against a model server to follow the
 * lease across chat turns and a takeover.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Desktop.Experiment;
using Garsaza.ComputerUse.Applications;

namespace Garsaza.Client.Tests;

public class ComputerUseTests
{
    /// <summary>
    /// One set of camelCase options for every request the test serializes, so property names match
    /// what the broker parses and what Receipt and Code read back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// A fresh 32-character hex id with no hyphens; used wherever a request id, session id or
    /// generation must be new, since a reused request id changes the answer.
    /// </summary>
    static string N() => Guid.NewGuid().ToString("N");

    /// <summary>Starts real processes (sleep) as OwnedApplicationLaunchPlatform does; their windows are a set the test controls.</summary>
    sealed class TestPlatform : IApplicationLaunchPlatform, IDisposable
    {
        /// <summary>
        /// Every process Spawn starts is kept here so Dispose can end them all, including ones a
        /// test handed out as editors.
        /// </summary>
        readonly List<System.Diagnostics.Process> processes = [];
        /// <summary>
        /// Pids the test declares to have a window; HasVisibleWindow also requires the process to
        /// be alive, so a listed pid that exited counts as hidden.
        /// </summary>
        internal readonly HashSet<int> Visible = [];
        /// <summary>
        /// Starts is bumped by Prepared.Start and Prepares by Prepare; tests assert the pair to
        /// show a launch ran once and later answers reused it.
        /// </summary>
        internal int Starts, Prepares;
        /// <summary>
        /// Runs inside Prepare before the prepared launch is returned, so a test can change the
        /// session mid-launch, as the stop-wins case does.
        /// </summary>
        internal Action? Preparing;
        /// <summary>
        /// When set, handoff is offered only for the one spreadsheet application id, and
        /// ResolveHandoff returns whatever the function yields, null included.
        /// </summary>
        internal Func<ApplicationProcess?>? Handoff;
        public IPreparedApplicationLaunch Prepare(string applicationId)
        {
            Prepares++;
            Preparing?.Invoke();
            // Existing is the first spawned process that is alive and has a visible window, or
            // null; a fresh Start is needed only when no such process exists.
            return new Prepared(this, processes.Select(Identity).FirstOrDefault(HasVisibleWindow));
        }
        public bool IsAlive(ApplicationProcess process) => TrustedApplicationDiscovery.IsAlive(process);
        public bool HasVisibleWindow(ApplicationProcess process) => IsAlive(process) && Visible.Contains(process.Pid);
        public bool SupportsHandoff(string applicationId) => Handoff is not null && applicationId == "wps_spreadsheets";
        public ApplicationProcess? ResolveHandoff(string applicationId, ApplicationProcess launcher) => Handoff!();
        internal ApplicationProcess Spawn()
        {
            // A real process so liveness checks see a genuine pid and start time; sixty seconds
            // outlasts each test, and Dispose ends it sooner.
            var process = System.Diagnostics.Process.Start("sleep", "60")!;
            processes.Add(process);
            return Identity(process);
        }
        /// <summary>
        /// The identity pairs the pid with its UTC start time in ticks, so a recycled pid with
        /// another start time is a different process.
        /// </summary>
        static ApplicationProcess Identity(System.Diagnostics.Process process) => new(process.Id, process.StartTime.ToUniversalTime().Ticks);
        public void Dispose()
        {
            foreach (var process in processes) using (process) process.Kill();
            processes.Clear();
        }
        sealed class Prepared(TestPlatform owner, ApplicationProcess? existing) : IPreparedApplicationLaunch
        {
            public string ExecutableSha256 => new('a', 64);
            public ApplicationProcess? Existing => existing;
            /// <summary>
            /// Each Start counts and spawns a process with no visible window; it becomes visible
            /// only when a test adds its pid to Visible.
            /// </summary>
            public ApplicationProcess Start() { owner.Starts++; return owner.Spawn(); }
            public void Dispose() { }
        }
    }

    /// <summary>A request bound to the lease the session wrote in control.json.</summary>
    static ApplicationLaunchRequest Request(string folder, string application = "chrome")
    {
        // The lease is read back from the session's own control file, so the generation and owner
        // fields always match its current lease; the folder name is the session id.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "control.json")));
        var control = document.RootElement;
        return new(1, N(), application, Path.GetFileName(folder), control.GetProperty("generation").GetString()!,
            control.GetProperty("ownerPid").GetInt32(), control.GetProperty("ownerStartTicks").GetInt64());
    }

    /// <summary>
    /// Write, poll once, read: the poll runs synchronously, so the result file read afterwards is
    /// the answer to this request.
    /// </summary>
    static JsonElement Ask(string folder, ApplicationLaunchRequest request, Action poll)
    {
        File.WriteAllText(Path.Combine(folder, "application-request.json"), JsonSerializer.Serialize(request, Json));
        poll();
        return Read(folder, "application-result.json");
    }

    static JsonElement Read(string folder, string name)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, name)));
        // Clone so the returned element stays usable after the document is disposed at the end of
        // the method.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Single throws unless exactly one receipt carries the request id, so a duplicate or missing
    /// receipt fails the test.
    /// </summary>
    static JsonElement Receipt(string folder, string requestId) => Read(folder, "application-receipts.json")
        .GetProperty("receipts").EnumerateArray().Single(value => value.GetProperty("requestId").GetString() == requestId);

    /// <summary>
    /// null on success, otherwise the result's errorCode, so refusals can be compared as plain
    /// strings.
    /// </summary>
    static string? Code(JsonElement result) => result.GetProperty("ok").GetBoolean() ? null : result.GetProperty("errorCode").GetString();

    /// <summary>
    /// Rebuilds the process identity from a result in the same shape as TestPlatform's Identity, so
    /// the two compare equal.
    /// </summary>
    static ApplicationProcess Process(JsonElement result) =>
        new(result.GetProperty("pid").GetInt32(), result.GetProperty("processStartTicks").GetInt64());

    /// <summary>A session as the host makes one, polled by the test instead of its timer.</summary>
    static (ComputerUseSession, string) Session(string root, TestPlatform platform)
    {
        var id = N();
        // monitorFiles: false keeps the session from polling on its own; each test calls
        // PollApplications exactly when it wants an answer.
        return (new(root, id, Environment.ProcessPath!, _ => { }, monitorFiles: false, applicationLaunchPlatform: platform),
            Path.Combine(root, "computer-use", id));
    }

    [Fact]
    public async Task LaunchThroughTheSessionStartsOnceThenReusesItsOwnProcess()
    {
        using var temp = new TempWorkspace();
        var platform = new TestPlatform();
        var (computer, folder) = Session(temp.Root, platform);
        await using var _ = computer;
        // The lease must be enabled before requests are answered; the next test shows requests
        // refused before Enable.
        computer.Enable();
        var first = Request(folder);
        // No visible process exists yet, so this first request prepares and starts one.
        var started = Ask(folder, first, computer.PollApplications);
        var process = Process(started);
        Assert.True(started.GetProperty("started").GetBoolean() && platform.IsAlive(process));
        // The started process has no window yet, so its receipt records validatedWindow as false.
        Assert.False(Receipt(folder, first.RequestId).GetProperty("validatedWindow").GetBoolean());

        // The window shows later: the next poll marks the receipt, with the request unchanged.
        platform.Visible.Add(process.Pid);
        // A poll with no new request still updates the earlier receipt once the window appears.
        computer.PollApplications();
        Assert.True(Receipt(folder, first.RequestId).GetProperty("validatedWindow").GetBoolean());
        // A new request id now finds the same process with a window and is answered as reused.
        var reused = Ask(folder, Request(folder), computer.PollApplications);
        Assert.True(reused.GetProperty("reused").GetBoolean());
        Assert.Equal(process, Process(reused));
        // The first request id replays its own answer.
        Assert.True(Ask(folder, first, computer.PollApplications).GetProperty("started").GetBoolean());
        // Three answers but one Prepare and one Start: the reuse and the replay of the first id
        // were answered without preparing a new launch.
        Assert.Equal((1, 1), (platform.Starts, platform.Prepares));
        computer.Disable();
        // Disabling the lease does not end the process it started.
        Assert.True(platform.IsAlive(process));
    }

    [Fact]
    public async Task RequestsOutsideTheLeaseOrMalformedAreRefusedWithoutAStart()
    {
        // A well-formed request; each case below alters it in one way.
        var valid = new ApplicationLaunchRequest(1, N(), "chrome", N(), N(), 1, 1);
        var raw = JsonSerializer.Serialize(valid, Json);
        // Parse refuses each text with IOException: an extra exe property, an extra version
        // property, a malformed request id, an application id outside the allowed set, and valid
        // JSON padded past 16 KiB.
        foreach (var text in new[]
        {
            raw[..^1] + ",\"exe\":\"arbitrary.exe\"}", raw[..^1] + ",\"version\":1}",
            JsonSerializer.Serialize(valid with { RequestId = "invalid" }, Json),
            JsonSerializer.Serialize(valid with { ApplicationId = "powershell" }, Json), raw + new string(' ', 16 * 1024)
        })
            Assert.Throws<IOException>(() => ApplicationLaunchBroker.Parse(Encoding.UTF8.GetBytes(text)));

        using var temp = new TempWorkspace();
        var platform = new TestPlatform();
        var (computer, folder) = Session(temp.Root, platform);
        await using var _ = computer;
        Action poll = computer.PollApplications;
        // Before Enable every request is refused as a stopped lease.
        Assert.Equal("APPLICATION_LEASE_STOPPED", Code(Ask(folder, Request(folder), poll)));
        computer.Enable();
        // A stale generation or wrong owner start time is refused the same way as a stopped lease.
        Assert.Equal("APPLICATION_LEASE_STOPPED", Code(Ask(folder, Request(folder) with { Generation = N() }, poll)));
        Assert.Equal("APPLICATION_LEASE_STOPPED", Code(Ask(folder, Request(folder) with { OwnerStartTicks = 1 }, poll)));
        // A stop while the launch is being prepared wins over the commit.
        platform.Preparing = () => computer.Disable();
        var stopped = Ask(folder, Request(folder), poll);
        // The stop made during Prepare is reported with pid 0, and no process was started for it.
        Assert.Equal(("APPLICATION_LEASE_STOPPED", 0), (Code(stopped), stopped.GetProperty("pid").GetInt32()));
        platform.Preparing = null;
        computer.Enable();
        var request = Request(folder);
        Assert.True(Ask(folder, request, poll).GetProperty("started").GetBoolean());
        // Reusing a request id for a different application is refused rather than replayed.
        Assert.Equal("APPLICATION_REQUEST_ID_REUSED", Code(Ask(folder, request with { ApplicationId = "autocad" }, poll)));
        // Two Prepares, the stopped one and the started one, but only one Start.
        Assert.Equal((1, 2), (platform.Starts, platform.Prepares));
        // One byte over 16 KiB in the request file makes the poll itself throw instead of writing
        // a result.
        File.WriteAllBytes(Path.Combine(folder, "application-request.json"), new byte[16 * 1024 + 1]);
        Assert.Throws<IOException>(poll);
    }

    [Fact]
    public void WindowsThatNeverShowAndUnprovenHandoffsAreRefusedWithoutASecondStart()
    {
        using var temp = new TempWorkspace();
        var folder = Directory.CreateDirectory(Path.Combine(temp.Root, N())).FullName;
        using var platform = new TestPlatform();
        long now = 0;
        // The broker is built directly with a clock the test moves by hand in Stopwatch ticks, so
        // window and handoff deadlines can be crossed without waiting.
        using var broker = new ApplicationLaunchBroker(folder, platform, _ => true, (_, run) => run(), () => now);
        // Every request gets a new request id and generation, so none of them is a replay.
        ApplicationLaunchRequest Next(string application) => new(1, N(), application, Path.GetFileName(folder), N(), 1, 1);
        // The first request starts a process that never shows a window.
        var pending = Process(Ask(folder, Next("chrome"), broker.Poll));
        // At 119 seconds the pending process is still returned to a new request.
        now += Stopwatch.Frequency * 119;
        Assert.Equal(pending, Process(Ask(folder, Next("chrome"), broker.Poll)));
        // At 120 seconds without a window the next request is refused as not ready.
        now += Stopwatch.Frequency;
        Assert.Equal("APPLICATION_WINDOW_NOT_READY", Code(Ask(folder, Next("chrome"), broker.Poll)));
        // Once its window shows, the same pending process is returned again instead of a new
        // start.
        platform.Visible.Add(pending.Pid);
        Assert.Equal(pending, Process(Ask(folder, Next("chrome"), broker.Poll)));

        // The spreadsheet launcher must hand off to a live editor with a window.
        platform.Visible.Clear();
        ApplicationProcess? editor = null;
        platform.Handoff = () => editor;
        // The launcher starts but the handoff names no editor yet.
        Assert.Equal("APPLICATION_HANDOFF_NOT_READY", Code(Ask(folder, Next("wps_spreadsheets"), broker.Poll)));
        // Another 120 seconds with no editor turns the refusal into a timeout.
        now += Stopwatch.Frequency * 120;
        Assert.Equal("APPLICATION_HANDOFF_TIMEOUT", Code(Ask(folder, Next("wps_spreadsheets"), broker.Poll)));
        // A pid and start time that match no running process are reported as exited.
        editor = new(int.MaxValue - 1, 1);
        Assert.Equal("APPLICATION_PROCESS_EXITED", Code(Ask(folder, Next("wps_spreadsheets"), broker.Poll)));
        // A live editor with a window is accepted and returned as reused.
        editor = platform.Spawn();
        platform.Visible.Add(editor.Pid);
        var late = Ask(folder, Next("wps_spreadsheets"), broker.Poll);
        Assert.True(late.GetProperty("reused").GetBoolean());
        Assert.Equal(editor, Process(late));
        // Two Prepares and two Starts: one launch for the first application and one launcher;
        // every later request reused them.
        Assert.Equal((2, 2), (platform.Starts, platform.Prepares));
    }

    [Fact]
    public async Task TheLeaseFollowsTheTurnsAndATakeoverRevokesItAndInterrupts()
    {
        // The component installed as the package lays it out, beside the program's folder.
        foreach (var file in new[] { ComputerUseSession.PackagedExecutable, ComputerUseSession.PackagedHelper })
            File.WriteAllText(Directory.CreateDirectory(Path.GetDirectoryName(file)!).FullName + "/" + Path.GetFileName(file), "");
        // The model server runs as a separate process, ended in finally.
        var (model, baseUrl) = StandIns.Start("model-server");
        using var temp = new TempWorkspace();
        try
        {
            await using var bridge = new AgentBridge(new(temp.Root, "codex", "", true),
                new(temp.Root, Path.Combine(temp.Root, "projects"), "codex", "", true));
            ConcurrentQueue<ExperimentUiEvent> events = new();
            bridge.Updated += events.Enqueue;
            Task<object?> Call(string method, object parameters) => bridge.DispatchAsync(method, JsonSerializer.SerializeToElement(parameters));
            await Call("settings/save", new { codexExecutable = "codex", credentialKind = "provider_key", model = "stub-model", apiKey = "test-key",
                baseUrl });
            var id = ((ExperimentUiSession)(await Call("sessions/create", new { }))!).Id;
            var folder = Path.Combine(temp.Root, "computer-use", id);
            (bool, string) Lease()
            {
                var control = Read(folder, "control.json");
                return (control.GetProperty("enabled").GetBoolean(), control.GetProperty("generation").GetString()!);
            }
            // Drains queued UI events until one matches; the 60 s token makes Task.Delay throw if
            // none arrives.
            async Task<ExperimentUiEvent> Until(Func<ExperimentUiEvent, bool> wanted)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                while (true)
                {
                    while (events.TryDequeue(out var value)) if (wanted(value)) return value;
                    await Task.Delay(20, timeout.Token);
                }
            }

            await Call("chat/send", new { sessionId = id, text = "你好" });
            var (_, first) = Lease();
            await Until(e => e.Kind == "completed");
            // After the first turn completes the lease is disabled but keeps the generation it was
            // given.
            Assert.Equal((false, first), Lease());

            // A slow turn keeps the lease enabled, under a new generation.
            await Call("chat/send", new { sessionId = id, text = "stub:slow 30" });
            var (enabled, generation) = Lease();
            Assert.True(enabled && generation != first);
            // The helper's state for this lease, with its screenshot, reaches the UI.
            using (var bitmap = new Bitmap(8, 4)) bitmap.Save(Path.Combine(folder, "latest.png"), ImageFormat.Png);
            File.WriteAllText(Path.Combine(folder, "state.tmp"), JsonSerializer.Serialize(new { generation, status = "observing", action = "观察窗口",
                windowTitle = "记事本", windowId = "1", screenshotPath = Path.Combine(folder, "latest.png") }));
            File.Move(Path.Combine(folder, "state.tmp"), Path.Combine(folder, "state.json"));
            // The state event carries the screenshot inline as a PNG data URL.
            var seen = (await Until(e => e.Computer?.Status == "observing")).Computer!;
            Assert.StartsWith("data:image/png;base64,", seen.ScreenshotDataUrl);

            var state = (ExperimentComputerState)(await Call("computer/takeover", new { sessionId = id }))!;
            Assert.Equal((false, "用户已接管电脑操作"), (state.Enabled, state.Action));
            // Takeover disables the lease without changing its generation, and the running turn
            // completes as interrupted.
            Assert.Equal((false, generation), Lease());
            Assert.Equal("interrupted", (await Until(e => e.Kind == "completed")).Text);

            // A request for an application that is not trusted stops the lease once, and the next
            // turn's lease is not revoked by the same request.
            const string refusal = "应用启动状态无法校验，已停止电脑操作";
            var refusals = 0;
            // Counts every event with the refusal action, to show the same request file stops the
            // lease only once.
            bridge.Updated += e => { if (e.Computer?.Action == refusal) Interlocked.Increment(ref refusals); };
            await Call("chat/send", new { sessionId = id, text = "stub:slow 2" });
            // With file monitoring on, the session picks up this request without a manual poll.
            File.WriteAllText(Path.Combine(folder, "application-request.json"), JsonSerializer.Serialize(Request(folder, "powershell"), Json));
            await Until(e => e.Computer?.Action == refusal);
            Assert.False(Lease().Item1);
            await Until(e => e.Kind == "completed");
            await Call("chat/send", new { sessionId = id, text = "stub:slow 1" });
            // Gives the next turn's lease time to be revoked if the old request were acted on
            // again.
            await Task.Delay(500);
            Assert.True(Lease().Item1);
            await Until(e => e.Kind == "completed");
            Assert.Equal(1, refusals);
        }
        finally { model.Kill(); }
    }
}
