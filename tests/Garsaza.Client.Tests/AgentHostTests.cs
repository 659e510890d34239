/*
 * Drives the desktop agent host end to end over JSON lines. Each test starts a Server, which wires
 * a real CodexExperimentUiHost and AgentBridge into a JsonLineServer through anonymous pipes,
 * sends one request at a time and waits for its single reply line. Replies carry ok plus either
 * result or error, and Result asserts ok before handing back result. The tests cover the session
 * lifecycle, refusal codes that leave the server running, keeping a saved key out of every reply
 * across a restart, shutdown while input stays open, and the engineering instruction self-check.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

public class AgentHostTests
{
    /// <summary>
    /// JsonLineServer over the real bridge and host, fed through a pipe read the way Console.In
    /// reads (synchronously), one request at a time.
    /// </summary>
    internal sealed class Server : IAsyncDisposable
    {
        /// <summary>
        /// The test writes to input and the server reads from its client end; output works the
        /// other way round, so each side owns one direction.
        /// </summary>
        readonly AnonymousPipeServerStream input = new(PipeDirection.Out), output = new(PipeDirection.In);
        readonly StreamWriter writer;
        readonly StreamReader reader;
        /// <summary>
        /// Request counter: Call increments it before sending, so ids run 1, 2, 3 within one
        /// server.
        /// </summary>
        int next;
        internal readonly CodexExperimentUiHost Host;
        /// <summary>
        /// Every raw reply is kept so a test can search all output, as the key test does.
        /// </summary>
        internal readonly List<string> Lines = [];
        /// <summary>
        /// The server loop; it completes once the server stops, which a shutdown request brings
        /// about.
        /// </summary>
        internal readonly Task Run;

        internal Server(string root)
        {
            // Session data lives under root, and projects under root/projects; "codex" is what
            // settings/save later reports back as codexExecutable.
            Host = new CodexExperimentUiHost(root, Path.Combine(root, "projects"), "codex");
            var bridge = new AgentBridge(new AgentHostOptions(root, "codex", "", false), Host);
            // TextReader.Synchronized makes the server read synchronously, as it would from
            // Console.In; the server only ever sees the client ends of both pipes.
            var server = new JsonLineServer(bridge, TextReader.Synchronized(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle))),
                new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, output.ClientSafePipeHandle)));
            // Runs the loop on the thread pool so the test can write requests and await replies
            // while it runs.
            Run = Task.Run(() => server.RunAsync());
            // AutoFlush sends each request line at once; otherwise it would sit in the writer's
            // buffer and Send would time out waiting for a reply.
            writer = new StreamWriter(input) { AutoFlush = true };
            reader = new StreamReader(output);
        }

        internal async Task<JsonElement> Send(string line)
        {
            await writer.WriteLineAsync(line);
            // Exactly one reply line is expected per request; the ten-second limit turns a hung
            // server into a failure, and a closed pipe (null line) into IOException.
            var reply = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)) ?? throw new IOException("server closed");
            Lines.Add(reply);
            // Clone gives an element that does not depend on the parsed document.
            return JsonDocument.Parse(reply).RootElement.Clone();
        }

        /// <summary>
        /// Serialises as {id, method, params}; a missing parameter object becomes {}, so every
        /// request carries params.
        /// </summary>
        internal Task<JsonElement> Call(string method, object? parameters = null) =>
            Send(JsonSerializer.Serialize(new { id = ++next, method, @params = parameters ?? new { } }));

        internal async Task<JsonElement> Result(string method, object? parameters = null)
        {
            var reply = await Call(method, parameters);
            // The raw reply is used as the failure message, so a refused call shows its error
            // code.
            Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
            return reply.GetProperty("result");
        }

        public async ValueTask DisposeAsync()
        {
            // Only a server still running is asked to shut down; once the loop has ended, nothing
            // would answer a further request.
            if (!Run.IsCompleted) await Call("shutdown");
            // Awaiting the loop surfaces any exception it threw; the pipes are disposed only after
            // it has stopped.
            await Run.WaitAsync(TimeSpan.FromSeconds(10));
            input.Dispose(); output.Dispose();
        }
    }

    /// <summary>
    /// Sorted, comma-joined ids make list results comparable whatever their order; an empty array
    /// gives "".
    /// </summary>
    static string Ids(JsonElement sessions) => string.Join(",", sessions.EnumerateArray().Select(s => s.GetProperty("id").GetString()).Order());
    /// <summary>
    /// Drops Archived so the rest of a metadata file can be compared before and after archive or
    /// restore.
    /// </summary>
    static JsonNode WithoutArchived(string path) { var node = JsonNode.Parse(File.ReadAllText(path))!.AsObject(); node.Remove("Archived"); return node; }

    [Fact]
    public async Task SessionsAreCreatedListedArchivedAndRestoredOverJsonLines()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        // A fresh root has no current session and no sessions, yet bootstrap has already created
        // the sessions folder.
        var fresh = await server.Result("bootstrap");
        Assert.Equal(JsonValueKind.Null, fresh.GetProperty("session").ValueKind);
        Assert.Equal(0, fresh.GetProperty("sessions").GetArrayLength());
        Assert.True(Directory.Exists(Path.Combine(temp.Root, "sessions")));

        var a = (await server.Result("sessions/create")).GetProperty("id").GetString()!;
        var created = await server.Result("sessions/create");
        var b = created.GetProperty("id").GetString()!;
        Assert.False(created.GetProperty("archived").GetBoolean());
        // Each new session gets a workspace with an outputs folder.
        Assert.True(Directory.Exists(Path.Combine(created.GetProperty("workspace").GetString()!, "outputs")));
        Assert.Equal(string.Join(",", new[] { a, b }.Order()), Ids(await server.Result("sessions/list")));

        // Hand-written UI metadata for session a, so archive and restore can be shown to leave
        // every field except Archived alone.
        var meta = Path.Combine(temp.Root, "sessions", a + ".ui.json");
        File.WriteAllText(meta, JsonSerializer.Serialize(new
        {
            Messages = new[] { new ExperimentUiMessage("user", "history", DateTimeOffset.UtcNow) },
            Attachments = Array.Empty<ExperimentUiAttachment>(), PendingAttachmentPaths = Array.Empty<string>(), ConsentVersion = "v1", UpdatedAt = DateTimeOffset.UtcNow
        }));
        var before = WithoutArchived(meta);
        // The session record's bytes are kept to prove that restore leaves that file untouched.
        var record = File.ReadAllBytes(Path.Combine(temp.Root, "sessions", a + ".session.json"));
        Assert.Equal(a, (await server.Result("sessions/load", new { id = a })).GetProperty("id").GetString());

        var archived = await server.Result("sessions/archive", new { id = a });
        Assert.True(archived.GetProperty("archived").GetBoolean());
        Assert.Equal("history", archived.GetProperty("messages")[0].GetProperty("text").GetString());
        // Archiving changes only the Archived flag; the messages survive and are returned in the
        // reply.
        Assert.True(JsonNode.DeepEquals(before, WithoutArchived(meta)));
        var archivedBytes = File.ReadAllBytes(meta);
        // A second archive leaves the metadata file byte for byte the same.
        await server.Result("sessions/archive", new { id = a });
        Assert.Equal(archivedBytes, File.ReadAllBytes(meta));
        Assert.Equal(b, Ids(await server.Result("sessions/list")));
        // includeArchived=true lists only the archived sessions, not every session.
        Assert.Equal(a, Ids(await server.Result("sessions/list", new { includeArchived = true })));
        // The archived session was the open one; it is not handed back as current.
        Assert.Equal(JsonValueKind.Null, (await server.Result("bootstrap")).GetProperty("session").ValueKind);

        Assert.False((await server.Result("sessions/restore", new { id = a })).GetProperty("archived").GetBoolean());
        Assert.True(JsonNode.DeepEquals(before, WithoutArchived(meta)));
        Assert.Equal(record, File.ReadAllBytes(Path.Combine(temp.Root, "sessions", a + ".session.json")));
        Assert.Equal(string.Join(",", new[] { a, b }.Order()), Ids(await server.Result("sessions/list")));
        // After restore, nothing is archived, so the archived listing is empty.
        Assert.Equal("", Ids(await server.Result("sessions/list", new { includeArchived = true })));
    }

    [Fact]
    public async Task MistakesAreRefusedWithCodesAndTheServerKeepsServing()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        async Task Refused(string code, Task<JsonElement> reply)
        {
            var value = await reply;
            Assert.False(value.GetProperty("ok").GetBoolean());
            Assert.Equal(code, value.GetProperty("error").GetString());
        }
        var id = (await server.Result("sessions/create")).GetProperty("id").GetString()!;
        // An id that is a relative path is refused as invalid.
        await Refused("SESSION_ID_INVALID", server.Call("sessions/archive", new { id = "../outside" }));
        // includeArchived must be a boolean; a string is refused.
        await Refused("ARCHIVED_FILTER_INVALID", server.Call("sessions/list", new { includeArchived = "yes" }));
        // Unknown methods and lines that are not JSON share one code, and later calls still get
        // answers.
        await Refused("PROTOCOL_REQUEST_INVALID", server.Call("no/such/method"));
        await Refused("PROTOCOL_REQUEST_INVALID", server.Send("{not json"));
        // sessions/load expects id, so a sessionId field is a parameter error.
        await Refused("PROTOCOL_PARAMS_INVALID", server.Call("sessions/load", new { sessionId = id }));
        var missing = Guid.NewGuid().ToString("N");
        // A well-formed but unknown id is refused, and no metadata file is created for it.
        await Refused("SESSION_NOT_FOUND", server.Call("sessions/archive", new { id = missing }));
        Assert.False(File.Exists(Path.Combine(temp.Root, "sessions", missing + ".ui.json")));

        // While a send holds the lifecycle gate, archive and restore refuse at once instead of waiting.
        var lifecycle = (SemaphoreSlim)typeof(CodexExperimentUiHost).GetField("lifecycle", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(server.Host)!;
        // Holding the host's private lifecycle semaphore, fetched by reflection, stands in for a
        // running send; it is released in finally so the calls after the block are not refused.
        lifecycle.Wait();
        try
        {
            await Refused("SESSION_BUSY", server.Call("sessions/archive", new { id }));
            await Refused("SESSION_BUSY", server.Call("sessions/restore", new { id }));
        }
        finally { lifecycle.Release(); }
        // The refused calls wrote no metadata, and the session is still listed as active.
        Assert.False(File.Exists(Path.Combine(temp.Root, "sessions", id + ".ui.json")));
        Assert.Equal(id, Ids(await server.Result("sessions/list")));
    }

    [Fact]
    public async Task TheSavedKeyNeverAppearsInOutputEvenAfterARestart()
    {
        using var temp = new TempWorkspace();
        // A recognisable key that is searched for in every reply line.
        const string key = "sk-test-key-0123456789";
        await using (var server = new Server(temp.Root))
        {
            // The reply echoes model and executable; the search below shows the key itself appears
            // in no reply.
            var saved = await server.Result("settings/save", new { apiKey = key, model = "test-model", credentialKind = "provider_key" });
            Assert.Equal("test-model", saved.GetProperty("model").GetString());
            Assert.Equal("codex", saved.GetProperty("codexExecutable").GetString());
            await server.Result("bootstrap");
            Assert.DoesNotContain(server.Lines, line => line.Contains(key));
        }
        // A second server over the same root reads the key back from storage, yet bootstrap still
        // reports only the credential kind.
        await using (var restarted = new Server(temp.Root))
        {
            Assert.Equal(key, restarted.Host.Settings.ApiKey);
            Assert.Equal("provider_key", (await restarted.Result("bootstrap")).GetProperty("settings").GetProperty("credentialKind").GetString());
            Assert.DoesNotContain(restarted.Lines, line => line.Contains(key));
        }
    }

    [Fact]
    public async Task ShutdownEndsTheRunWhileInputStaysOpen()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        // shutdown is answered and then the loop ends by itself, with the input pipe still open.
        await server.Result("shutdown");
        await server.Run.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task TheSelfCheckOfTheEngineeringRulesRunsThroughItsLastAssertion()
    {
        using var temp = new TempWorkspace();
        // The check runs against this test process's executable and reports through Assert.True;
        // the name of the last check that passed shows the run reached its end.
        var passed = await EngineeringInstructionChecks.RunAsync(temp.Root, Environment.ProcessPath!, Assert.True);
        Assert.Equal("ANSWERS_PERSIST_OLD_RESULTS_EXPIRE_NO_UNCERTAIN_REPLAY", passed[^1]);
    }
}
