/*
 * Keeps a local, file-backed queue of handoff status summaries for one project and device, sends
 * them through a caller-supplied function, and archives old acknowledged entries. Each summary is
 * a JSON file named from its request id and a seven-digit sequence. Its acknowledgment is a
 * sibling ".ack" file holding that file's hash. Enqueue, FlushAsync, PreviewArchive,
 * ResumeArchive, Archive and NoteFailure each hold the queue.lock file while they work. All of
 * them except PreviewArchive and NoteFailure first finish any archive moves left half-done by an
 * earlier run. Archive takes the hash from an earlier preview, so it moves only the set the caller
 * saw.
 */
using System.Text.Json;
using Garsaza.Client.Core.Workspace;
using System.Security.Cryptography;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.Drawings;

namespace Garsaza.Client.Core.Platform;

public sealed class HandoffOutbox
{
    /// <summary>
    /// Web defaults map properties to camelCase, and disallowing unmapped members makes any extra
    /// JSON property fail deserialization of the binding, requests, events and manifests.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    private readonly WorkspaceScope scope;
    private readonly string directory;
    public const int ArchiveAfterDays = 30;

    public HandoffOutboxBinding Binding { get; }

    public HandoffOutbox(WorkspaceScope scope)
    {
        this.scope = scope;
        // The binding is read once, at construction. A JSON null gives SUMMARY_BINDING_MISSING; a
        // missing file fails inside File.ReadAllBytes instead.
        Binding = JsonSerializer.Deserialize<HandoffOutboxBinding>(File.ReadAllBytes(scope.Resolve(".garsaza/cloud-binding.json")), Json)
            ?? throw new IOException("SUMMARY_BINDING_MISSING");
        AnalysisClient.ValidateEndpoint(Binding.Origin);
        // Both binding ids must be 64 lowercase hex characters, because every event is later
        // compared against them.
        Hex(Binding.ProjectId, 64);
        Hex(Binding.DeviceId, 64);
        directory = scope.Resolve(".garsaza/handoff-outbox");
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Requires exactly length characters, all in 0-9 or a-f. Null, uppercase letters such as "AB",
    /// and wrong lengths all throw SUMMARY_ID_INVALID.
    /// </summary>
    private static void Hex(string? value, int length) { if (value is null || value.Length != length || value.Any(c => !char.IsAsciiHexDigit(c) || char.IsAsciiLetterUpper(c))) throw new IOException("SUMMARY_ID_INVALID"); }
    /// <summary>
    /// FileShare.None makes a second open of queue.lock fail with an IOException rather than wait.
    /// The lock lasts until the returned stream is disposed.
    /// </summary>
    private FileStream Lock() => new(Path.Combine(directory, "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    /// <summary>
    /// Turns an absolute path back into one relative to the scope root and resolves it again, so
    /// every file read and write goes through scope.Resolve.
    /// </summary>
    private string CheckedPath(string path) => scope.Resolve(Path.GetRelativePath(scope.Root, path));
    /// <summary>
    /// A 32-character request id plus "-", seven digits and ".event.json" gives a 51-character
    /// name. Sequence 5 becomes "-0000005". ArchiveTarget depends on this exact shape.
    /// </summary>
    private string EventFile(HandoffSummary value) => Path.Combine(directory, $"{value.RequestId}-{value.Sequence:D7}.event.json");

    private void Validate(HandoffSummary value)
    {
        // Sequences run from 1 to 1,000,000, which always fits the seven-digit D7 file name.
        if (value.ProjectId != Binding.ProjectId || value.DeviceId != Binding.DeviceId || value.Sequence is < 1 or > 1_000_000) throw new IOException("SUMMARY_SCOPE_MISMATCH");
        foreach (var id in new[] { value.DrawingId, value.RequestId, value.PlanId }) Hex(id, 32);
        Hex(value.PlanHash, 64);
        if (value.Status is not ("awaiting_local_confirmation" or "completed" or "cancelled" or "expired" or "source_or_review_changed" or "review_required" or "result_verification_failed")) throw new IOException("SUMMARY_STATUS_INVALID");
        // Only a completed status may carry a result, and all four of its ids and hashes are
        // checked.
        if (value.Status == "completed") { var r = value.Result ?? throw new IOException("SUMMARY_RESULT_MISSING"); Hex(r.DocumentId, 32); Hex(r.Revision, 32); Hex(r.ReceiptHash, 64); Hex(r.EvidenceHash, 64); }
        else if (value.Result is not null) throw new IOException("SUMMARY_UNEXPECTED_RESULT");
    }

    /// <summary>
    /// One bad file fails the whole read. That includes a queue over 10,000 files, a file over 8192
    /// bytes, or a name that no longer matches the name recomputed from the file's contents.
    /// </summary>
    private HandoffSummary[] ReadEvents()
    {
        var files = Directory.GetFiles(directory, "*.event.json");
        if (files.Length > 10_000) throw new IOException("SUMMARY_QUEUE_LIMIT");
        return files.Select(file =>
        {
            if (new FileInfo(file).Length > 8192) throw new IOException("SUMMARY_EVENT_LIMIT");
            var value = JsonSerializer.Deserialize<HandoffSummary>(File.ReadAllBytes(CheckedPath(file)), Json) ?? throw new IOException("SUMMARY_EVENT_INVALID");
            Validate(value);
            if (EventFile(value) != file) throw new IOException("SUMMARY_EVENT_IDENTITY_CHANGED");
            return value;
        }).ToArray();
    }

    /// <summary>
    /// The data is written and flushed to disk in a uniquely named ".pending" file, which the
    /// "*.event.json" pattern never picks up. Only then is it renamed into place. Overwrite is
    /// false, so an existing target makes the move throw.
    /// </summary>
    private void WriteAtomic(string file, object value)
    {
        var temporary = CheckedPath(Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pending"));
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, value, Json); stream.Flush(true); }
        File.Move(temporary, CheckedPath(file), false);
    }

    public void Enqueue(HandoffSummary value)
    {
        using var _ = Lock();
        RecoverArchiveMoves();
        Validate(value);
        var existing = ReadEvents();
        // Only the highest sequence for the request matters when deciding whether this summary is
        // new.
        var latest = existing.Where(e => e.RequestId == value.RequestId).MaxBy(e => e.Sequence);
        if (latest is not null)
        {
            // A request stays bound to its first plan and drawing, and a later summary that
            // changes them is refused.
            if (latest.PlanHash != value.PlanHash || latest.PlanId != value.PlanId || latest.DrawingId != value.DrawingId) throw new IOException("SUMMARY_PLAN_BINDING_CHANGED");
            // A summary that equals the latest one in everything but sequence is a repeat, and
            // nothing is written.
            if (latest with { Sequence = value.Sequence } == value) return;
        }
        // The limit is checked only when a new file would be added.
        if (existing.Length >= 10_000) throw new IOException("SUMMARY_QUEUE_LIMIT");
        // The caller's sequence is ignored. If the latest is 3 the new file gets 4, and a first
        // summary gets 1.
        value = value with { Sequence = (latest?.Sequence ?? 0) + 1 };
        // Validates again because the incremented sequence could pass 1,000,000.
        Validate(value);
        WriteAtomic(EventFile(value), value);
    }

    public void Capture(DrawingHandoffService handoffs)
    {
        // capture.lock keeps captures from running at once. queue.lock is taken separately by each
        // Enqueue call, not for the whole scan.
        using var _ = new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var catalog = scope.Resolve(".garsaza/handoffs");
        if (!Directory.Exists(catalog)) return;
        var files = Directory.GetFiles(catalog, "*.request.json");
        if (files.Length > 2000) throw new IOException("HANDOFF_CATALOG_LIMIT");
        foreach (var file in files)
        {
            var request = JsonSerializer.Deserialize<DrawingHandoffRequest>(File.ReadAllBytes(CheckedPath(file)), Json) ?? throw new IOException("HANDOFF_INVALID");
            // The view is serialized to a JsonElement so its fields can be read by their camelCase
            // names.
            var view = JsonSerializer.SerializeToElement<object>(handoffs.Read(request.Id, request.RequestId), Json);
            // Views without a planId produce no summary.
            if (!view.TryGetProperty("planId", out var planId)) continue;
            // Summaries contain only identifiers and public statuses, never review document content.
            var result = view.GetProperty("result");
            // The view's resultHash becomes the summary's ReceiptHash. A null result stays null,
            // which Validate allows for every status except completed.
            var summaryResult = result.ValueKind == JsonValueKind.Null ? null : new HandoffSummaryResult(result.GetProperty("documentId").GetString(), result.GetProperty("revision").GetString(), result.GetProperty("resultHash").GetString(), result.GetProperty("evidenceHash").GetString());
            // Enqueue gives the summary its real sequence and drops it if it repeats the latest
            // one.
            Enqueue(new HandoffSummary(Binding.ProjectId, Binding.DeviceId, request.Id, request.RequestId, planId.GetString()!, view.GetProperty("planHash").GetString()!, 1, view.GetProperty("status").GetString()!, summaryResult));
        }
    }

    public async Task<int> FlushAsync(Func<HandoffSummary, CancellationToken, Task<HandoffSummaryAck>> send, CancellationToken cancellation = default)
    {
        using var _ = Lock();
        try
        {
            int sent = 0;
            RecoverArchiveMoves();
            // Sorting by request and then by sequence sends each request's statuses in the order
            // they were queued.
            foreach (var value in ReadEvents().OrderBy(e => e.RequestId).ThenBy(e => e.Sequence))
            {
                cancellation.ThrowIfCancellationRequested();
                var file = EventFile(value); var ack = file + ".ack";
                // The hash is taken before sending, so the ack records the contents that were
                // actually sent.
                var hash = PlatePlanStore.HashFile(file);
                if (File.Exists(ack))
                {
                    // An existing ack must still match the file; an event edited after
                    // acknowledgment stops the flush.
                    if (JsonSerializer.Deserialize<string>(File.ReadAllBytes(CheckedPath(ack)), Json) != hash) throw new IOException("SUMMARY_ACK_CHANGED");
                    continue;
                }
                var result = await send(value, cancellation);
                // The reply must echo the same event and must not authorize execution. If it
                // doesn't, no ack is written and the event is retried on the next flush.
                if (result.ExecutionAuthorized || result.Event != value) throw new IOException("SUMMARY_ACK_MISMATCH");
                WriteAtomic(ack, hash);
                sent++;
            }
            return sent;
        }
        catch (Exception error) { RecordFailure(error); throw; }
    }

    private string ArchiveDirectory => CheckedPath(Path.Combine(directory, "archive"));

    private bool HasValidAck(string file) => File.Exists(file + ".ack") && JsonSerializer.Deserialize<string>(File.ReadAllBytes(CheckedPath(file + ".ack")), Json) == PlatePlanStore.HashFile(file);

    private SummaryArchivePreview PreviewUnderLock()
    {
        var events = ReadEvents();
        // The newest event of each request stays in the queue. With sequences 1, 2 and 3, only 1
        // and 2 can be archived.
        var latest = events.GroupBy(e => e.RequestId).ToDictionary(g => g.Key, g => g.Max(e => e.Sequence));
        // Only complete non-final inputs older than 30 days and already ACKed by the platform are archivable.
        var items = events.Where(e => e.Sequence < latest[e.RequestId]).Select(EventFile).Where(file => HasValidAck(file) && File.GetLastWriteTimeUtc(file + ".ack") <= DateTime.UtcNow.AddDays(-ArchiveAfterDays)).Order().Select(file => new SummaryArchiveItem(Path.GetFileName(file), PlatePlanStore.HashFile(file))).ToArray();
        // Items are sorted by path before hashing, so the same set always gives the same preview
        // hash.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(items, Json))).ToLowerInvariant();
        return new(items, hash);
    }

    public SummaryArchivePreview PreviewArchive() { using var _ = Lock(); return PreviewUnderLock(); }

    private string ArchiveTarget(SummaryArchiveItem item)
    {
        // Checks the 51-character name shape built by EventFile, including a positive seven-digit
        // sequence, before the name is used to build a path.
        if (item.File.Length != 51 || item.File[32] != '-' || !item.File.EndsWith(".event.json") || !int.TryParse(item.File.Substring(33, 7), out var sequence) || sequence < 1) throw new IOException("ARCHIVE_NAME_INVALID");
        Hex(item.File[..32], 32); Hex(item.Hash, 64);
        // Each archived event gets its own folder named after its file, holding event.json, its
        // .ack and manifest.json.
        return CheckedPath(Path.Combine(ArchiveDirectory, item.File, "event.json"));
    }

    private void MoveArchive(SummaryArchiveItem item)
    {
        var source = CheckedPath(Path.Combine(directory, item.File));
        var target = ArchiveTarget(item);
        // After a crash the event and its ack may each be in either place, so both are looked for
        // at the target first.
        var artifact = File.Exists(target) ? target : source;
        var ackSource = File.Exists(target + ".ack") ? target + ".ack" : source + ".ack";
        // Both the event's hash and the ack's stored hash must still equal the manifest hash
        // before anything moves.
        if (PlatePlanStore.HashFile(artifact) != item.Hash || JsonSerializer.Deserialize<string>(File.ReadAllBytes(CheckedPath(ackSource)), Json) != item.Hash) throw new IOException("ARCHIVE_HASH_CHANGED");
        if (!File.Exists(target)) File.Move(source, target);
        if (!File.Exists(target + ".ack")) File.Move(source + ".ack", target + ".ack");
    }

    /// <summary>
    /// Archive writes the manifest before moving, so each manifest found here marks a move that
    /// this finishes.
    /// </summary>
    private void RecoverArchiveMoves()
    {
        if (!Directory.Exists(ArchiveDirectory)) return;
        foreach (var manifest in Directory.GetFiles(ArchiveDirectory, "manifest.json", SearchOption.AllDirectories))
        {
            var item = JsonSerializer.Deserialize<SummaryArchiveItem>(File.ReadAllBytes(CheckedPath(manifest)), Json) ?? throw new IOException("ARCHIVE_INVALID");
            // A manifest is honoured only in the folder that its own item names.
            if (Path.GetDirectoryName(ArchiveTarget(item)) != Path.GetDirectoryName(manifest)) throw new IOException("ARCHIVE_IDENTITY_CHANGED");
            MoveArchive(item);
        }
    }

    public void ResumeArchive() { using var _ = Lock(); RecoverArchiveMoves(); }

    public int Archive(string expectedHash, bool confirmed)
    {
        // The confirmation is checked before the lock is taken.
        if (!confirmed) throw new IOException("ARCHIVE_NOT_CONFIRMED");
        using var _ = Lock(); RecoverArchiveMoves();
        var preview = PreviewUnderLock();
        // The preview is rebuilt under the lock, and any change since the caller's preview cancels
        // the whole archive.
        if (preview.Hash != expectedHash) throw new IOException("ARCHIVE_PREVIEW_CHANGED");
        foreach (var item in preview.Items)
        {
            var target = ArchiveTarget(item); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            WriteAtomic(Path.Combine(Path.GetDirectoryName(target)!, "manifest.json"), item);
            MoveArchive(item);
        }
        return preview.Items.Length;
    }

    /// <summary>
    /// A message is kept only if it has at most 100 characters, a known prefix and nothing but A-Z,
    /// 0-9 and "_". So "SUMMARY_ACK_MISMATCH" stays, while a system message with spaces becomes
    /// SUMMARY_SYNC_OR_FILE_FAILED.
    /// </summary>
    private static string SafeFailure(Exception error) => error.Message is { Length: <= 100 } and var m && (m.StartsWith("SUMMARY_") || m.StartsWith("ARCHIVE_") || m.StartsWith("PLATFORM_HTTP_")) && m.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_') ? m : "SUMMARY_SYNC_OR_FILE_FAILED";
    public void NoteFailure(Exception error) { using var _ = Lock(); RecordFailure(error); }
    private void RecordFailure(Exception error)
    {
        var temporary = CheckedPath(Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pending"));
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, new { error = SafeFailure(error), at = DateTimeOffset.UtcNow }, Json); stream.Flush(true); }
        // Overwrite is true, so last-failure.json holds only the most recent failure.
        File.Move(temporary, CheckedPath(Path.Combine(directory, "last-failure.json")), true);
    }
}
