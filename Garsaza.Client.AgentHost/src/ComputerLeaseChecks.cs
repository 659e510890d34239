/*
 * Runs an offline series of lease checks against a UI host, an engine client and a computer-use
 * session, which are wired together through private fields and methods. A protocol fixture is
 * driven with "fixture:" messages and "fixture/..." requests, and control.json is read after each
 * step to see whether the lease is enabled and which generation it carries. Several scenarios hold
 * the engine's operationGate or the host's lifecycle semaphore to freeze a send mid-dispatch, then
 * complete, stop or take over, checking that leases are revoked and reissued in the right order.
 * Each passed assertion is counted and returned, and the first failed one throws IOException. A
 * second, standalone engine then checks the public send and interrupt methods.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ComputerLeaseChecks {
    /// <summary>
    /// Private instance lookup for host and engine internals; Field's null-forgiving result means a
    /// missing field fails at the first GetValue or SetValue.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    private static FieldInfo Field(Type type, string name) => type.GetField(name, Private)!;
    /// <summary>
    /// Calls the engine's private RequestAsync with an empty parameter object and no cancellation,
    /// so the checks can reach fixture-only methods such as fixture/state and fixture/complete.
    /// </summary>
    private static Task<JsonElement> Rpc(Garsaza.Client.Core.Experiment.CodexExperimentClient client, string method) =>
        (Task<JsonElement>)typeof(Garsaza.Client.Core.Experiment.CodexExperimentClient).GetMethod("RequestAsync", Private)!
            .Invoke(client, [method, new { }, CancellationToken.None])!;
    /// <summary>
    /// Polls about every millisecond; the token makes Task.Delay throw after five seconds, so a
    /// predicate that never turns true fails the run instead of hanging.
    /// </summary>
    private static async Task UntilAsync(Func<bool> predicate) {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (!predicate()) {
            await Task.Delay(1, timeout.Token);
        }
    }
    /// <summary>
    /// Returns the number of assertions that passed; root holds one directory per scenario group.
    /// </summary>
    internal static async Task<int> RunAsync(string root, string executable, Action<bool> check) {
        var checks = 0;
        // A false value throws before check is called, so check only ever receives true.
        void Assert(bool value, string name) {
            if (!value) throw new IOException($"OFFLINE_ASSERTION_FAILED_COMPUTER_LEASE_{name}");
            check(true);
            checks++;
        }
        var stdioRoot = Path.Combine(root, "computer-lease-stdio");
        await using var host = new CodexExperimentUiHost(stdioRoot, Path.Combine(stdioRoot, "projects"),
            executable, "", false, stateRoot: stdioRoot);
        host.SaveSettings(new(executable, Path.Combine(stdioRoot, "projects"), "gpt-6.1-sol",
            "synthetic-lease-key-not-used", "", "", null, "provider_key", "", "", null, null,
            "https://fixture.invalid"));
        var session = host.CreateSession();
        var store = new Garsaza.Client.Core.Experiment.CodexExperimentSessionStore(
            Path.Combine(stdioRoot, "sessions"));
        // The engine is built here with the fixture argument and then injected into the host,
        // replacing whatever engine the host would create itself.
        var engine = new Garsaza.Client.Core.Experiment.CodexExperimentClient(new(
            executable, Path.Combine(stdioRoot, "runtime-home"), session.Workspace,
            Path.Combine(stdioRoot, "sessions"),
            Model: "garsaza-ai", BaseUrl: "https://203.0.113.10/v1/ai") {
                ExecutableArguments = ["--computer-lease-protocol-fixture"]
            }, () => "synthetic-lease-key-not-used");
        await engine.StartOrResumeAsync(store.Read(session.Id), session.Title);
        Field(typeof(CodexExperimentUiHost), "engine").SetValue(host, engine);
        Field(typeof(CodexExperimentUiHost), "activeSession").SetValue(host, session.Id);
        // Copies the host's settingsRevision into engineSettingsRevision so the injected engine's
        // revision matches the saved settings.
        Field(typeof(CodexExperimentUiHost), "engineSettingsRevision").SetValue(
            host, Field(typeof(CodexExperimentUiHost), "settingsRevision").GetValue(host));
        using ManualResetEventSlim releaseTerminalReceipt = new(false);
        // Continuations run asynchronously so awaiting code never resumes inline on the event
        // thread, which is about to block in Wait.
        TaskCompletionSource terminalReceiptEntered =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        int holdNextTerminal = 0;
        // Subscribed before the host's EngineEvent, so it runs first and can delay the host's
        // receipt of turn/completed. Interlocked.Exchange disarms the flag as it reads it, so only
        // one terminal event is held, for at most five seconds.
        void BarrierTerminal(Garsaza.Client.Core.Experiment.CodexExperimentEvent value) {
            if (value.Method == "turn/completed" &&
                Interlocked.Exchange(ref holdNextTerminal, 0) == 1) {
                terminalReceiptEntered.TrySetResult();
                releaseTerminalReceipt.Wait(TimeSpan.FromSeconds(5));
            }
        }
        engine.EventReceived += BarrierTerminal;
        engine.EventReceived += typeof(CodexExperimentUiHost).GetMethod(
            "EngineEvent", Private)!.CreateDelegate<Action<Garsaza.Client.Core.Experiment.CodexExperimentEvent>>(host);
        // The computer session is given a no-op callback and placed in the host's computer field;
        // its control.json sits under computer-use/<session id>.
        var computer = new ComputerUseSession(stdioRoot, session.Id, executable, _ => { });
        Field(typeof(CodexExperimentUiHost), "computer").SetValue(host, computer);
        var controlPath = Path.Combine(stdioRoot, "computer-use", session.Id, "control.json");
        // Re-reads the file on each call; Clone keeps the element valid after the document is
        // disposed.
        JsonElement Control() {
            using var document = JsonDocument.Parse(File.ReadAllText(controlPath));
            return document.RootElement.Clone();
        }
        string? Generation() => Control().GetProperty("generation").GetString();
        bool Enabled() => Control().GetProperty("enabled").GetBoolean();
        ConcurrentQueue<string> events = new();
        // Records the Kind of every host update, so later checks can compare the order of
        // completed and user_message.
        host.Updated += value => events.Enqueue(value.Kind);

        await host.SendAsync(session.Id, "fixture:first");
        var firstGeneration = Generation();
        Assert(Enabled() && engine.IsBusy, "FIRST_START_ENABLED");
        // A second send while the turn is busy should steer rather than start, so starts stays 1
        // and the generation is kept.
        await host.SendAsync(session.Id, "fixture:active-correction");
        var active = await Rpc(engine, "fixture/state");
        Assert(active.GetProperty("starts").GetInt32() == 1 && active.GetProperty("steers").GetInt32() == 1,
            "ACTUAL_ACTIVE_DISPATCH_IS_STEER");
        Assert(Generation() == firstGeneration && Enabled(),
            "ACTIVE_STEER_MUST_KEEP_GENERATION");
        // Completing the turn revokes the lease; the next send starts a new turn under a new
        // generation.
        await Rpc(engine, "fixture/complete");
        Assert(!Enabled() && !engine.IsBusy, "COMPLETION_REVOKES_LEASE");
        await host.SendAsync(session.Id, "fixture:next-start");
        var nextGeneration = Generation();
        Assert(Enabled() && nextGeneration != firstGeneration,
            "NEXT_START_CREATES_NEW_GENERATION");
        var operationGate = Field(typeof(Garsaza.Client.Core.Experiment.CodexExperimentClient),
            "operationGate").GetValue(engine) as SemaphoreSlim;
        // Holding operationGate lets host.SendAsync begin but stalls its dispatch, so a completion
        // can arrive while the message waits.
        await operationGate!.WaitAsync();
        events.Clear();
        Task queued;
        try {
            queued = host.SendAsync(session.Id, "fixture:completed-during-dispatch-wait");
            Assert(!queued.IsCompleted, "DISPATCH_REALLY_WAITING");
            await Rpc(engine, "fixture/complete");
            Assert(!engine.IsBusy && !Enabled(),
                "ENDING_TURN_REVOKED_WHILE_MESSAGE_WAITED");
        } finally {
            operationGate.Release();
        }
        await queued;
        var racedState = await Rpc(engine, "fixture/state");
        // Three starts so far: first, next-start and the queued message. The queued message must
        // become a new start, not a steer into the finished turn.
        Assert(racedState.GetProperty("starts").GetInt32() == 3 &&
               racedState.GetProperty("steers").GetInt32() == 1,
            "ACTUAL_RACE_DISPATCH_IS_NEW_START");
        Assert(Enabled() && Generation() != nextGeneration,
            "RACE_NEW_START_HAS_FRESH_ENABLED_LEASE");
        var raceKinds = events.ToArray();
        // If completed is missing its index is -1 and the first clause fails; if user_message is
        // missing, -1 makes the second clause fail.
        Assert(Array.IndexOf(raceKinds, "completed") >= 0 &&
            Array.IndexOf(raceKinds, "completed") < Array.IndexOf(raceKinds, "user_message"),
            "PREVIOUS_COMPLETION_PRECEDES_NEW_USER_MESSAGE");
        var enabledGeneration = Generation();

        // Stop lands while a send waits on the gate: the lease turns off with its generation
        // unchanged, and the waiting send must then fail rather than turn it back on.
        await operationGate.WaitAsync();
        try {
            queued = host.SendAsync(session.Id, "fixture:queued-before-stop");
            await host.StopAsync(session.Id);
            Assert(!Enabled() && Generation() == enabledGeneration && !engine.IsBusy,
                "STOP_REVOKES_BEFORE_QUEUED_SEND");
        } finally {
            operationGate.Release();
        }
        var rejected = false;
        try { await queued; } catch (IOException) { rejected = true; }
        Assert(rejected && !Enabled(),
            "QUEUED_OLD_SEND_CANNOT_REENABLE");
        var afterStop = await Rpc(engine, "fixture/state");
        // The single interrupt comes from the stop; starts and steers are unchanged, so the
        // rejected send never reached the fixture.
        Assert(afterStop.GetProperty("starts").GetInt32() == 3 &&
               afterStop.GetProperty("steers").GetInt32() == 1 &&
               afterStop.GetProperty("interrupts").GetInt32() == 1,
            "STOPPED_SEND_NOT_DISPATCHED");
        await host.SendAsync(session.Id, "fixture:restart-after-stop");
        Assert(Enabled() && Generation() != enabledGeneration && engine.IsBusy,
            "NEW_SEND_AFTER_STOP_RESTARTS");
        await Rpc(engine, "fixture/complete");

        events.Clear();
        // The fixture finishes this turn before the send is acknowledged, so the lease must end
        // disabled, with user_message still logged before completed.
        await host.SendAsync(session.Id, "fixture:fast-complete");
        Assert(!Enabled() && !engine.IsBusy,
            "FAST_COMPLETION_BEFORE_ACK_STAYS_STOPPED");
        var fastKinds = events.ToArray();
        Assert(Array.IndexOf(fastKinds, "user_message") >= 0 &&
               Array.IndexOf(fastKinds, "user_message") < Array.IndexOf(fastKinds, "completed"),
            "FAST_CURRENT_COMPLETION_FOLLOWS_ACCEPTED_USER_MESSAGE");
        await host.SendAsync(session.Id, "fixture:terminal-receipt-barrier");
        var terminalGeneration = Generation();
        // Arms the barrier before requesting completion, so the resulting turn/completed is held
        // before the host sees it.
        Interlocked.Exchange(ref holdNextTerminal, 1);
        var terminal = Rpc(engine, "fixture/complete");
        await terminalReceiptEntered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The engine already reports not busy, but the lease is still on because the host has not
        // yet received the terminal event.
        Assert(!engine.IsBusy && Enabled(),
            "TERMINAL_OBSERVED_BEFORE_HOST_RECEIPT");
        var blockedSend = Task.Run(() =>
            host.SendAsync(session.Id, "fixture:send-during-terminal-receipt"));
        try {
            // Waits until some caller holds operationGate, then checks the new send has neither
            // finished nor changed the generation. The finally releases the barrier even if the
            // assertion throws.
            await UntilAsync(() => operationGate.CurrentCount == 0);
            Assert(!blockedSend.IsCompleted && Generation() == terminalGeneration,
                "DISPATCH_CANNOT_OVERTAKE_TERMINAL_RECEIPT");
        } finally {
            releaseTerminalReceipt.Set();
        }
        await Task.WhenAll(terminal, blockedSend);
        // Once the held event reaches the host, the blocked send proceeds and gets a fresh lease.
        Assert(Enabled() && Generation() != terminalGeneration && engine.IsBusy,
            "TERMINAL_RECEIPT_PRECEDES_NEW_LEASE");
        await Rpc(engine, "fixture/complete");

        var guard = Field(typeof(CodexExperimentUiHost), "lifecycle").GetValue(host) as SemaphoreSlim;
        var beforeStartupStop = await Rpc(engine, "fixture/state");
        var completedStarts = beforeStartupStop.GetProperty("starts").GetInt32();
        // Holding the host's lifecycle semaphore stalls the send before it can start; the stop
        // issued meanwhile must make that send fail without a new start.
        await guard!.WaitAsync();
        try {
            queued = host.SendAsync(session.Id, "fixture:queued-before-startup-stop");
            await host.StopAsync(session.Id);
        } finally {
            guard.Release();
        }
        rejected = false;
        try { await queued; }
        catch (IOException) { rejected = true; }
        Assert(rejected && !Enabled(),
            "STOP_DURING_LIFECYCLE_WAIT_CANNOT_START");
        var queuedStopped = await Rpc(engine, "fixture/state");
        Assert(queuedStopped.GetProperty("starts").GetInt32() == completedStarts,
            "STARTUP_STOP_DID_NOT_DISPATCH");

        // rejection-target opens a busy turn, so reject-steer is sent as a steer, which the
        // fixture refuses.
        await host.SendAsync(session.Id, "fixture:rejection-target");
        events.Clear();
        var rejectedSteerReachedCaller = false;
        try {
            await host.SendAsync(session.Id, "fixture:reject-steer");
        } catch (IOException) {
            rejectedSteerReachedCaller = true;
        }
        Assert(rejectedSteerReachedCaller && !Enabled(),
            "REJECTED_STEER_FAILS_CLOSED");
        // Real progress notifications are still passed on, but no user_message appears for the
        // refused steer.
        Assert(!events.Contains("user_message") && events.Contains("progress"),
            "REJECTED_STEER_RELEASES_REAL_NOTIFICATIONS_WITHOUT_FAKE_USER_MESSAGE");
        await Rpc(engine, "fixture/complete");
        await host.SendAsync(session.Id, "fixture:takeover-target");
        Assert(Enabled() && engine.IsBusy, "SEND_AFTER_REJECTION_RELEASED_DISPATCH_BUFFER");
        // Sends the takeover through AgentBridge's DispatchAsync over this host.
        var takeover = new AgentBridge(new(stdioRoot, executable, "", false), host);
        Exception? failure = null;
        try {
            await takeover.DispatchAsync("computer/takeover", JsonSerializer.SerializeToElement(
                new { sessionId = session.Id }));
            Assert(!Enabled() && !engine.IsBusy,
                "PUBLIC_TAKEOVER_REVOKES_AND_INTERRUPTS");
            await host.SendAsync(session.Id, "fixture:control-write-failure-target");
            // Replacing control.json with a directory makes the stop's control write fail; the
            // finally removes the directory so disposal can proceed.
            File.Delete(controlPath);
            Directory.CreateDirectory(controlPath);
            var errorPathAborted = false;
            try {
                await host.StopAsync(session.Id);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                errorPathAborted = true;
            } finally {
                Directory.Delete(controlPath);
            }
            Assert(errorPathAborted && !host.HasEngine,
                "CONTROL_WRITE_FAILURE_ABORTS_OWNED_EXECUTION");
            // Reads internals to check that nothing is left mid-dispatch: no sending session, no
            // dispatch flag, and the lifecycle semaphore free.
            var sendGate = Field(typeof(CodexExperimentUiHost), "sendEvents").GetValue(host);
            Assert(Field(typeof(SendEventGate), "sendingSession").GetValue(sendGate) is null &&
                   !(bool)Field(typeof(CodexExperimentUiHost), "dispatchingMessage").GetValue(host)! &&
                   guard.CurrentCount == 1,
                "ERROR_PATH_HAS_NO_SUSPENDED_DISPATCH_BUFFER");
        } catch (Exception exception) {
            failure = exception;
        }
        if (takeover is not null) await takeover.DisposeAsync();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // Disposing the bridge must also leave the host without an engine and remove control.json.
        Assert(!host.HasEngine && !File.Exists(controlPath),
            "DISPOSE_CLOSES_OWNED_FIXTURE_AFTER_CONTROL_FAILURE");

        var publicRoot = Path.Combine(root, "computer-lease-public-api");
        // A separate engine started with no stored session checks the public SendAsync overloads
        // on their own.
        await using var publicEngine = new Garsaza.Client.Core.Experiment.CodexExperimentClient(new(
            executable, Path.Combine(publicRoot, "runtime-home"),
            Path.Combine(publicRoot, "workspace"), Path.Combine(publicRoot, "sessions"),
            Model: "garsaza-ai", BaseUrl: "https://203.0.113.10/v1/ai") {
                ExecutableArguments = ["--computer-lease-protocol-fixture"]
            }, () => "synthetic-lease-key-not-used");
        await publicEngine.StartOrResumeAsync(null, "synthetic public API compatibility");
        await publicEngine.SendAsync("fixture:public-text-overload");
        await publicEngine.SendAsync("fixture:public-image-overload",
            Array.Empty<string>());
        var publicState = await Rpc(publicEngine, "fixture/state");
        // The second send, with an empty image list, arrives while the first turn is busy and is
        // counted as a steer.
        Assert(publicState.GetProperty("starts").GetInt32() == 1 &&
               publicState.GetProperty("steers").GetInt32() == 1,
            "PUBLIC_SEND_OVERLOADS_KEEP_ACTUAL_DISPATCH");
        // InterruptAsync must still lead to a terminal event, leaving the engine not busy.
        await publicEngine.InterruptAsync();
        Assert(!publicEngine.IsBusy, "PUBLIC_INTERRUPT_STILL_REACHES_TERMINAL");
        return checks;
    }
}
