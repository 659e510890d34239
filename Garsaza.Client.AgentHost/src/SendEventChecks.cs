/*
 * SendEventGate holds back one session's non-response events while a message is being sent and
 * replays them in arrival order on Release. Other sessions and request responses pass straight
 * through. SendEventChecks drives the gate with a callback that re-enters Receive. This shows that
 * events arriving during the replay are still queued behind earlier ones before the window closes.
 */
using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>Holds back session events while a message is being sent.</summary>
internal sealed class SendEventGate
{
    private readonly Action<string, CodexExperimentEvent> deliver;
    private readonly object sync = new();
    private readonly Queue<(string SessionId, CodexExperimentEvent Value)> waiting = new();
    /// <summary>
    /// Null when no send is active; only one session can be sending at a time.
    /// </summary>
    private string? sendingSession;

    public SendEventGate(Action<string, CodexExperimentEvent> deliver)
        => this.deliver = deliver;

    internal void Begin(string sessionId)
    {
        lock (sync)
        {
            // A second Begin before Release throws, even for the same session.
            if (sendingSession is not null) throw new IOException("MESSAGE_DISPATCH_ALREADY_ACTIVE");
            sendingSession = sessionId;
        }
    }

    internal void Receive(string sessionId, CodexExperimentEvent value)
    {
        // Events carrying a RequestId, or the three listed resolution methods, count as responses
        // and are never held.
        bool responseEvent = value.RequestId is not null ||
            value.Method is "serverRequest/resolved" or "garsaza/request/answered" or "garsaza/request/rejected";
        lock (sync)
        {
            if (sendingSession == sessionId && !responseEvent)
            {
                waiting.Enqueue((sessionId, value));
                return;
            }
        }
        // Called outside the lock so the callback may re-enter Receive without deadlocking.
        deliver(sessionId, value);
    }

    internal void Release()
    {
        // Dequeues one event at a time under the lock and delivers outside it. Events queued
        // during delivery are drained in the same loop, and sendingSession is cleared only once
        // the queue is empty.
        while (true)
        {
            (string SessionId, CodexExperimentEvent Value) next;
            lock (sync)
            {
                if (waiting.Count == 0) { sendingSession = null; break; }
                next = waiting.Dequeue();
            }
            deliver(next.SessionId, next.Value);
        }
    }
}

/// <summary>
/// Unit checks for ordered platform-response synchronization, covering
/// session identity and cancelled/completed turn paths.
/// </summary>
internal static class SendEventChecks
{
    internal static void Run(Action<bool> check)
    {
        var received = new List<string>();
        SendEventGate? gate = null;
        // On a delta, the callback feeds another event back in, testing re-entry during Release.
        gate = new((session, value) =>
        {
            received.Add(session + ":" + value.Method);
            if (value.Method == "item/agentMessage/delta") gate!.Receive(session, Event("late-notification"));
        });

        gate.Begin("current");
        gate.Receive("current", Event("turn/started"));
        gate.Receive("current", Event("item/agentMessage/delta"));
        gate.Receive("current", Event("item/completed"));
        gate.Receive("current", Event("turn/completed"));
        // All four events for the sending session are held.
        check(received.Count == 0);
        gate.Receive("other", Event("turn/completed"));
        gate.Receive("current", Event("item/commandExecution/requestApproval", "request-1"));
        gate.Receive("current", Event("serverRequest/resolved"));
        // Another session's event and the request/response pair are delivered at once, in arrival
        // order.
        check(received.SequenceEqual(["other:turn/completed", "current:item/commandExecution/requestApproval", "current:serverRequest/resolved"]));

        received.Clear();
        received.Add("current:user_message");
        gate.Release();
        // late-notification arrives mid-replay yet lands after turn/completed, because the session
        // is still marked sending.
        check(received.SequenceEqual([
            "current:user_message", "current:turn/started", "current:item/agentMessage/delta",
            "current:item/completed", "current:turn/completed", "current:late-notification"]));
        // After Release the gate is closed, so events pass through directly.
        gate.Receive("current", Event("outside-send-window"));
        check(received.Last() == "current:outside-send-window");

        received.Clear();
        // The failure path: held events, including the disconnect, are still replayed in order.
        gate.Begin("failed");
        gate.Receive("failed", Event("turn/completed"));
        gate.Receive("failed", Event("garsaza/engine/disconnected"));
        gate.Release();
        check(received.SequenceEqual(["failed:turn/completed", "failed:garsaza/engine/disconnected"]));
        received.Clear();
        // A Release with nothing queued delivers nothing.
        gate.Release();
        check(received.Count == 0);
    }

    private static CodexExperimentEvent Event(string method, string? requestId = null)
        => new(method, null, null, null, null, requestId, JsonSerializer.SerializeToElement(new { }), DateTimeOffset.UtcNow);
}
