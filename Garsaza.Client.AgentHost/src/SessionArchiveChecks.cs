/*
 * Drives session archive and restore end to end against real files under a fixture directory, and
 * returns how many boolean checks it reported. It runs four phases in order: a bridge with a
 * loaded session, a second bridge with nothing loaded, a UI host used directly in a new lifetime,
 * and a separate isolation root. The first three share the same root directory and session id, and
 * each phase relies on the archived state the previous one left behind. Every host gets a handler
 * that fails any HTTP request, and the last check proves none was made.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal static class SessionArchiveChecks
{
    /// <summary>
    /// Every result goes to check, and the return value counts them, including the one each
    /// expected rejection adds, so callers can compare it with the number of assertions they
    /// expect.
    /// </summary>
    internal static async Task<int> RunAsync(
        string parent,
        string executable,
        Action<bool> check)
    {
        var checks = 0;
        // The call is counted whether the value is true or false, so a failed assertion still adds
        // to the total.
        void Check(bool value)
        {
            check(value);
            checks++;
        }
        // The check passes only when the operation throws an IOException whose message starts with
        // code, compared ordinally. If the operation completes normally, a false check is
        // recorded. Any other exception type is not caught, so it escapes and ends the whole run.
        async Task ExpectRejectedAsync(Func<Task> operation, string code)
        {
            var rejected = false;
            try { await operation(); }
            catch (IOException error) { rejected = error.Message.StartsWith(code, StringComparison.Ordinal); }
            Check(rejected);
        }
        // The same root holds the sessions, projects and workspaces for the first three phases.
        // CreateDirectory does nothing when the directory already exists.
        var root = Path.Combine(parent, "archive-fixture");
        Directory.CreateDirectory(root);
        // This handler goes to the host as its network handler, and the final assertion requires
        // its Calls to be zero.
        var network = new NoNetwork();
        // These options are reused for the unloaded bridge, and the isolation phase copies them
        // with only Root replaced.
        var options = new AgentHostOptions(
            root,
            executable,
            Path.Combine(root, "absent-tools.json"),
            false);
        AgentBridge? bridge = new(
            options,
            new CodexExperimentUiHost(
                root,
                Path.Combine(root, "projects"),
                executable,
                options.Tools,
                false,
                network,
                root),
            false);
        // The id is declared outside the try so later phases can reach the session created here.
        // It is definitely assigned afterwards, because any exception in the try is rethrown after
        // disposal.
        string id;
        try
        {
            var bootstrap = Json(await bridge.DispatchAsync(
                "bootstrap",
                Parameters(new { })));
            // On an empty root, bootstrap must report no current session and an empty list,
            // without creating any session record.
            Check(bootstrap.GetProperty("session").ValueKind == JsonValueKind.Null
                && bootstrap.GetProperty("sessions").GetArrayLength() == 0);
            Check(!Directory.EnumerateFiles(
                Path.Combine(root, "sessions"),
                "*.session.json").Any());

            var created = Json(await bridge.DispatchAsync(
                "sessions/create",
                Parameters(new { })));
            id = created.GetProperty("id").GetString()!;
            Check(!created.GetProperty("archived").GetBoolean());
            var workspace = created.GetProperty("workspace").GetString()!;
            var source = Path.Combine(root, "synthetic-source.txt");
            File.WriteAllText(source, "archive fixture attachment");
            var imported = Json(await bridge.DispatchAsync(
                "attachments/import",
                Parameters(new { sessionId = id, sourcePath = source })));
            var attachment = imported.GetProperty("fullPath").GetString()!;
            // This write needs the outputs directory to exist already, so it depends on session
            // creation having built the workspace layout.
            var artifact = Path.Combine(workspace, "outputs", "result.txt");
            File.WriteAllText(artifact, "archive fixture result");
            // The UI metadata file is overwritten with exactly one message, one attachment and one
            // pending path, and no Archived property. The counts of one are asserted again after
            // archiving.
            var metaPath = Path.Combine(root, "sessions", id + ".ui.json");
            File.WriteAllText(
                metaPath,
                JsonSerializer.Serialize(new
                {
                    Messages = new[]
                    {
                        new ExperimentUiMessage(
                            "user",
                            "synthetic archive history",
                            DateTimeOffset.UtcNow,
                            null)
                    },
                    Attachments = new[]
                    {
                        new ExperimentUiAttachment(
                            "synthetic-source.txt",
                            attachment,
                            imported.GetProperty("sha256").GetString())
                    },
                    PendingAttachmentPaths = new[] { attachment },
                    ConsentVersion = "synthetic-consent",
                    UpdatedAt = DateTimeOffset.UtcNow
                }));
            JsonElement? payload = null;
            var opened = await bridge.DispatchAsync(
                "sessions/load",
                Parameters(new { id }));
            Check(!Json(opened).GetProperty("archived").GetBoolean());
            // A separate store instance appends an event so the events log exists on disk. Without
            // it, hashing the protected paths would throw on a missing file.
            new CodexExperimentSessionStore(Path.Combine(root, "sessions"))
                .AppendEvent(id, new CodexExperimentEvent(
                    "synthetic/notification", null, null, null,
                    "synthetic event", null, Parameters(new { status = "offline" }),
                    DateTimeOffset.UtcNow));
            // Archive and restore must leave these four files byte-for-byte unchanged. Only the UI
            // metadata may differ.
            var protectedPaths = new[]
            {
                Path.Combine(root, "sessions", id + ".session.json"),
                Path.Combine(root, "sessions", id + ".events.jsonl"),
                attachment, artifact
            };
            var protectedHashes = protectedPaths.ToDictionary(
                path => path,
                path => SHA256.HashData(File.ReadAllBytes(path)));
            // This snapshot, taken before archiving, lets later checks show that archive and
            // restore change nothing but the Archived property.
            var metadata = MetadataExceptArchived(metaPath);
            var archived = Json(await bridge.DispatchAsync(
                "sessions/archive", Parameters(new { id })));
            Check(archived.GetProperty("archived").GetBoolean());
            Check(archived.GetProperty("messages").GetArrayLength() == 1
                && archived.GetProperty("attachments").GetArrayLength() == 1
                && archived.GetProperty("pendingAttachmentPaths").GetArrayLength() == 1);
            Check(JsonNode.DeepEquals(metadata, MetadataExceptArchived(metaPath)));
            Check(protectedPaths.All(path => HashFile(path).SequenceEqual(protectedHashes[path])));
            // A second archive of an already archived session must leave the metadata bytes
            // identical, so archiving is idempotent.
            var archivedBytes = File.ReadAllBytes(metaPath);
            await bridge.DispatchAsync("sessions/archive", Parameters(new { id }));
            Check(File.ReadAllBytes(metaPath).SequenceEqual(archivedBytes));
            opened = await bridge.DispatchAsync("sessions/list", Parameters(new { }));
            Check(Json(opened).GetArrayLength() == 0);
            opened = await bridge.DispatchAsync(
                "sessions/list", Parameters(new { includeArchived = true }));
            Check(Json(opened).EnumerateArray().Single().GetProperty("id").GetString() == id);
            // The filter must be a JSON boolean, so the string "true" is refused.
            await ExpectRejectedAsync(() => bridge.DispatchAsync(
                "sessions/list", Parameters(new { includeArchived = "true" })), "ARCHIVED_FILTER_INVALID");
            // An id that leaves the sessions directory is refused before archiving is attempted.
            await ExpectRejectedAsync(() => bridge.DispatchAsync(
                "sessions/archive", Parameters(new { id = "../outside" })), "SESSION_ID_INVALID");

            // Bootstrapping again after the archive shows no current session and nothing running.
            // The session record still exists, so archiving does not delete it.
            var afterReopen = Json(await bridge.DispatchAsync(
                "bootstrap",
                Parameters(new { })));
            Check(afterReopen.GetProperty("session").ValueKind == JsonValueKind.Null
                && afterReopen.GetProperty("running").GetBoolean() == false);
            Check(Directory.EnumerateFiles(
                    Path.Combine(root, "sessions"),
                    "*.session.json").Count() == 1);
            payload = Json(await bridge.DispatchAsync("sessions/load", Parameters(new { id })));
            Check(payload.Value.GetProperty("archived").GetBoolean()
                && payload.Value.GetProperty("messages")[0]
                    .GetProperty("text").GetString() == "synthetic archive history");
            // Reading an archived session's attachment through open and preview is still allowed,
            // and the preview's dataUrl is asserted to be empty.
            var opening = await bridge.DispatchAsync(
                "attachments/open", Parameters(new { sessionId = id, path = attachment }));
            Check(Json(opening).GetProperty("path").GetString() == attachment);
            var preview = await bridge.DispatchAsync(
                "attachments/preview", Parameters(new { sessionId = id, path = attachment }));
            Check(Json(preview).GetProperty("dataUrl").GetString() == "");
            // Every call that would change the attachment queue is refused with SESSION_ARCHIVED.
            // The clipboard payload is not valid base64, so its rejection shows the archive check
            // runs before the payload is decoded.
            await ExpectRejectedAsync(() => bridge.DispatchAsync(
                "attachments/import", Parameters(new { sessionId = id, sourcePath = source })), "SESSION_ARCHIVED");
            await ExpectRejectedAsync(() => bridge.DispatchAsync(
                "attachments/importClipboardImage",
                Parameters(new { sessionId = id, pngBase64 = "invalid-but-archive-checked-first" })), "SESSION_ARCHIVED");
            await ExpectRejectedAsync(() => bridge.DispatchAsync(
                "attachments/unqueue", Parameters(new { sessionId = id, fullPath = attachment })), "SESSION_ARCHIVED");
            // The refused calls must not have touched any protected file or the archived metadata
            // bytes.
            Check(protectedPaths.All(path => HashFile(path).SequenceEqual(protectedHashes[path]))
                    && File.ReadAllBytes(metaPath).SequenceEqual(archivedBytes));

            // Restore clears the flag, and a second restore must be byte-identical. Apart from
            // Archived, the metadata must equal the snapshot taken before archiving.
            var restored = Json(await bridge.DispatchAsync(
                "sessions/restore", Parameters(new { id })));
            Check(!restored.GetProperty("archived").GetBoolean());
            var restoredBytes = File.ReadAllBytes(metaPath);
            await bridge.DispatchAsync("sessions/restore", Parameters(new { id }));
            Check(File.ReadAllBytes(metaPath).SequenceEqual(restoredBytes));
            Check(JsonNode.DeepEquals(metadata, MetadataExceptArchived(metaPath))
                && protectedPaths.All(path => HashFile(path).SequenceEqual(protectedHashes[path])));
            opened = await bridge.DispatchAsync("sessions/list", Parameters(new { }));
            Check(Json(opened).EnumerateArray().Single().GetProperty("id").GetString() == id);
            opened = await bridge.DispatchAsync(
                "sessions/list", Parameters(new { includeArchived = true }));
            Check(Json(opened).EnumerateArray().Count() == 0);

            // The session is archived again so the unloaded-bridge phase starts from an archived
            // state.
            await bridge.DispatchAsync("sessions/archive", Parameters(new { id }));
        }
        finally
        {
            if (bridge is not null) await bridge.DisposeAsync();
        }

        // Backend unloaded: metadata restore/archive must not start the engine.
        var unloadedNetwork = new NoNetwork();
        // This bridge works over the same root but never bootstraps or loads a session, so restore
        // and archive here act only on the files on disk.
        AgentBridge? unloadedBridge = new(
            options,
            new CodexExperimentUiHost(
                root, Path.Combine(root, "projects"), executable,
                options.Tools, false, unloadedNetwork, root),
            false);
        try
        {
            var restored = Json(await unloadedBridge.DispatchAsync(
                "sessions/restore", Parameters(new { id })));
            Check(!restored.GetProperty("archived").GetBoolean()
                && restored.GetProperty("messages").GetArrayLength() == 1);
            // The restore did not make the session current, so artifact listing for it is refused.
            await ExpectRejectedAsync(() => unloadedBridge.DispatchAsync(
                    "artifacts/list", Parameters(new { sessionId = id })), "CURRENT_SESSION_REQUIRED");
            var archived = Json(await unloadedBridge.DispatchAsync(
                "sessions/archive", Parameters(new { id })));
            Check(archived.GetProperty("archived").GetBoolean());
        }
        finally
        {
            if (unloadedBridge is not null) await unloadedBridge.DisposeAsync();
        }

        // New host lifetime: durable metadata restore/archive paths and the two
        // refusal boundaries are exercised without reloading the current UI.
        var restartNetwork = new NoNetwork();
        {
            // The host is disposed at the end of this block through await using, and the bridge is
            // bypassed.
            await using var host = new CodexExperimentUiHost(
                root, Path.Combine(root, "projects"), executable,
                options.Tools, false, restartNetwork, root);
            // The archived flag survives into a new host instance. The default list is empty, and
            // the archived-only list holds just this id.
            Check(host.LoadSession(id).Archived && host.ListSessions().Count == 0
                && host.ListSessions(true).Single().Id == id);
            // Rewriting the session record with a new Status must not clear the archived flag,
            // because that flag lives in the separate UI metadata file.
            var restartStore = new CodexExperimentSessionStore(
                Path.Combine(root, "sessions"));
            var restartSnapshot = restartStore.Read(id);
            restartStore.Save(restartSnapshot with { Status = "offline" });
            Check(host.LoadSession(id).Archived);
            await ExpectRejectedAsync(() => host.SendAsync(id, "must restore before sending"), "SESSION_ARCHIVED");
            host.RestoreSession(id);
            Check(host.PrepareMessage(id, "can continue after restore", []).Text.Contains(
                "can continue after restore", StringComparison.Ordinal));
            // A second, archived session gives the restore busy-path something to restore.
            var otherSession = host.CreateSession();
            host.ArchiveSession(otherSession.Id);
            // The host's private lifecycle semaphore is read by reflection and held. If the field
            // is renamed, GetField returns null and the next call throws NullReferenceException.
            var lifecycle = (SemaphoreSlim)typeof(CodexExperimentUiHost)
                .GetField("lifecycle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .GetValue(host)!;
            lifecycle.Wait();
            Task pending;
            try
            {
                // While the semaphore is held, the send cannot finish. Archive and restore run on
                // other threads and must fail fast with SESSION_BUSY; if they waited on the
                // semaphore, these awaits would never complete.
                pending = host.SendAsync(id, "synthetic pending send");
                Check(!pending.IsCompleted);
                await ExpectRejectedAsync(() => Task.Run(() => host.ArchiveSession(id)), "SESSION_BUSY");
                await ExpectRejectedAsync(() => Task.Run(() => host.RestoreSession(otherSession.Id)), "SESSION_BUSY");
            }
            finally { lifecycle.Release(); }
            // Once the semaphore is released, the queued send fails with an IOException starting
            // with this message, because no engine is loaded.
            await ExpectRejectedAsync(() => pending, "模型尚未连接");
            // The busy rejections left both archive flags unchanged, and sending did not create an
            // engine.
            Check(!host.LoadSession(id).Archived && host.LoadSession(otherSession.Id).Archived && !host.HasEngine);

            // The engine's private active-turn lease is a distinct busy source.
            await using var engine = new CodexExperimentClient(new CodexExperimentOptions(
                executable, Path.Combine(root, "fixture-home"),
                restartSnapshot.WorkspaceRoot, Path.Combine(root, "sessions"),
                "garsaza-ai", "https://203.0.113.10/v1/ai",
                "GARSAZA_AI_SESSION_TOKEN", 45, null, null),
                () => "not-used");
            typeof(CodexExperimentClient)
                .GetField("session", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .SetValue(engine, restartSnapshot with { ActiveTurnId = "synthetic-active-turn" });
            var engineField = typeof(CodexExperimentUiHost)
                .GetField("engine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            engineField.SetValue(host, engine);
            try
            {
                await ExpectRejectedAsync(() => Task.Run(() => host.ArchiveSession(id)), "SESSION_BUSY");
                await ExpectRejectedAsync(() => Task.Run(() => host.RestoreSession(otherSession.Id)), "SESSION_BUSY");
            }
            finally
            {
                // Both injected fields are cleared before disposal, so later host calls and the
                // client's disposal see no engine and no session.
                engineField.SetValue(host, null);
                typeof(CodexExperimentClient)
                    .GetField("session", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .SetValue(engine, null);
            }
            // With the active turn gone, archiving succeeds again.
            Check(host.ArchiveSession(id).Archived);
            host.RestoreSession(id);
            // After restore, the attachment can be unqueued. Unqueuing removes it from the pending
            // list but leaves the file on disk.
            var restoredAttachment = host.LoadSession(id).Attachments.Single();
            host.UnqueueAttachment(id, restoredAttachment.FullPath);
            Check(host.LoadSession(id).PendingAttachmentPaths.Count == 0
                && File.Exists(restoredAttachment.FullPath));
            // Deleting the other session's UI metadata makes it load as not archived and appear in
            // the default list. Missing metadata therefore means unarchived.
            File.Delete(Path.Combine(root, "sessions", otherSession.Id + ".ui.json"));
            Check(!host.LoadSession(otherSession.Id).Archived
                && host.ListSessions().Any(session => session.Id == otherSession.Id));
            // Archiving an id that has no session record throws FileNotFoundException, and no
            // metadata file is created for that id.
            var missingId = Guid.NewGuid().ToString("N");
            var missingRejected = false;
            try { host.ArchiveSession(missingId); }
            catch (FileNotFoundException) { missingRejected = true; }
            Check(missingRejected && !File.Exists(Path.Combine(
                root, "sessions", missingId + ".ui.json")));
        }

        // A separate root keeps these two sessions out of the first fixture's listings.
        var isolation = Path.Combine(parent, "archive-isolation-fixture");
        var isolationNetwork = new NoNetwork();
        var isolatedOptions = options with { Root = isolation };
        AgentBridge? isolatedBridge = new(
            isolatedOptions,
            new CodexExperimentUiHost(
                isolation,
                Path.Combine(isolation, "projects"),
                executable,
                options.Tools,
                false,
                isolationNetwork,
                isolation),
            false);
        try
        {
            var first = Json(await isolatedBridge.DispatchAsync(
                "sessions/create", Parameters(new { }))).GetProperty("id").GetString()!;
            var otherInIsolation = Json(await isolatedBridge.DispatchAsync(
                "sessions/create", Parameters(new { }))).GetProperty("id").GetString()!;
            await isolatedBridge.DispatchAsync(
                "sessions/archive", Parameters(new { id = first }));
            // Archiving the first session must not stop artifact listing for the other one, which
            // returns an empty array.
            var artifactsAfterArchive = await isolatedBridge.DispatchAsync(
                "artifacts/list", Parameters(new { sessionId = otherInIsolation }));
            Check(Json(artifactsAfterArchive).GetArrayLength() == 0);
            var remaining = await isolatedBridge.DispatchAsync(
                "sessions/list", Parameters(new { }));
            Check(Json(remaining).EnumerateArray().Single().GetProperty("id")
                    .GetString() == otherInIsolation);
            var all = await isolatedBridge.DispatchAsync(
                "sessions/list", Parameters(new { includeArchived = true }));
            Check(Json(all).EnumerateArray().Single().GetProperty("id")
                .GetString() == first);
            // The archived session is not the current one, so unqueuing on it is refused with
            // CURRENT_SESSION_REQUIRED rather than SESSION_ARCHIVED.
            await ExpectRejectedAsync(() => isolatedBridge.DispatchAsync(
                "attachments/unqueue",
                Parameters(new
                {
                    sessionId = first,
                    fullPath = Path.Combine(isolation, "not-an-attachment.txt")
                })), "CURRENT_SESSION_REQUIRED");
            // After the first session is restored, the other session's artifacts are still listed,
            // and both sessions appear in the default list.
            await isolatedBridge.DispatchAsync(
                "sessions/restore", Parameters(new { id = first }));
            var restoredArtifacts = await isolatedBridge.DispatchAsync(
                "artifacts/list", Parameters(new { sessionId = otherInIsolation }));
            Check(Json(restoredArtifacts).GetArrayLength() == 0);
            var both = await isolatedBridge.DispatchAsync(
                "sessions/list", Parameters(new { }));
            Check(Json(both).GetArrayLength() == 2);
        }
        finally
        {
            if (isolatedBridge is not null) await isolatedBridge.DisposeAsync();
        }

        // Each host had its own counting handler, so all four counts must be zero for the run to
        // show that no HTTP request was made.
        Check(network.Calls == 0 && unloadedNetwork.Calls == 0
            && restartNetwork.Calls == 0 && isolationNetwork.Calls == 0);
        return checks;
    }

    /// <summary>
    /// These are default serializer options, so the anonymous members keep their declared names,
    /// such as sessionId and includeArchived.
    /// </summary>
    internal static JsonElement Parameters(object value) =>
        JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Dispatch results are re-serialized with the server's JSON options, so assertions see the
    /// same property names a client would see.
    /// </summary>
    internal static JsonElement Json(object value) =>
        JsonSerializer.SerializeToElement(value, JsonLineServer.Json);

    private sealed class NoNetwork : HttpMessageHandler
    {
        /// <summary>
        /// Interlocked is used because the handler may be invoked from any thread.
        /// </summary>
        internal int Calls;
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            throw new IOException("ARCHIVE_TEST_NETWORK_FORBIDDEN");
        }
    }

    /// <summary>
    /// The whole file is read into memory, which suits these small fixture files.
    /// </summary>
    internal static byte[] HashFile(string path)
    {
        return SHA256.HashData(File.ReadAllBytes(path));
    }

    // Archived exists only in the outer presentation record (Codex DTO and
    // messages/attachments/pending/private state are elsewhere or unchanged).
    internal static JsonNode MetadataExceptArchived(string path)
    {
        // Remove does nothing when the key is absent. So the pre-archive snapshot, which has no
        // Archived property, compares equal to a restored file that holds Archived set to false.
        var metadata = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        metadata.Remove("Archived");
        return metadata;
    }
}
