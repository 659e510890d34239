/*
 * Keeps one engineering session's state as a JSON snapshot in the workspace: the current state
 * plus a log entry for each operation, and each public call holds an exclusive lock file while it
 * runs. Most mutating calls follow the same path: lock, load head.json, re-check file sources and
 * artifacts against their hashes (which may itself commit a blocked or stale state), replay a
 * repeated operation ID by input hash, check the expected revision and idle status, validate,
 * build the new state with fresh revision IDs, derive its status, then commit. Native work has two
 * steps: BeginNative logs a running entry tied to the calling process, and a later failure,
 * reconcile or stopped-reconcile call closes it. Read turns running entries whose owner process is
 * gone into uncertain ones that need recovery.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Tasks;

public sealed class EngineeringStateStore
{
    /// <summary>
    /// Built from PlatePlanStore's options, so snapshot files, revision files and every hashed JSON
    /// value are serialized with the same settings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(PlatePlanStore.Json);
    /// <summary>
    /// The six keys of the bracket profile. Initialize requires exactly these under that profile,
    /// Number rejects any other key there, Dependencies returns all six for model and drawing
    /// operations, and ReconcileNative requires each artifact's DependsOn to come from this list.
    /// </summary>
    private static readonly string[] BracketParameters = ["length", "width", "thickness", "holeDiameter", "holeCount", "holePitch"];
    private readonly WorkspaceScope scope;
    private readonly PlatePlanStore files;
    private readonly string sessionId;
    private readonly string directory;
    /// <summary>
    /// Workspace-relative paths compared case-insensitively. Only paths in this set may back a file
    /// source, an artifact or recovery evidence; Registered throws UNREGISTERED_PATH for any other.
    /// </summary>
    private readonly HashSet<string> registeredPaths;
    /// <summary>
    /// Commit refuses a snapshot whose log holds more entries than this. Entries are only appended
    /// or replaced in place, so a session accepts at most 512 logged operations.
    /// </summary>
    private const int MaxOperations = 512;

    public EngineeringStateStore(WorkspaceScope scope, string sessionId, IEnumerable<string>? registeredPaths = null)
    {
        // The session ID becomes a directory name, so it is checked first: one to 128 letters,
        // digits, underscores or hyphens, and it always stays a single path segment.
        Id(sessionId);
        this.scope = scope;
        this.sessionId = sessionId;
        files = new(scope);
        // Kept relative and passed through scope.Resolve on each use by FileFor and Lock.
        directory = Path.Combine(".garsaza", "tasks", "engineering", sessionId);
        this.registeredPaths = new((registeredPaths ?? []).Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A rooted path is first made relative to the workspace root, then resolved through the scope
    /// and made relative again. For example, with root C:\ws, both "C:\ws\parts\a.step" and
    /// "parts\a.step" end as "parts\a.step", so both forms match one registered entry.
    /// </summary>
    private string NormalizePath(string path) => Path.GetRelativePath(scope.Root, scope.Resolve(Path.IsPathRooted(path) ? Path.GetRelativePath(scope.Root, path) : path));
    private string FileFor(string name) => scope.Resolve(Path.Combine(directory, name));

    /// <summary>
    /// FileShare.None makes a second open of the lock file fail while one call holds it, and that
    /// failure is reported as STATE_BUSY with no wait or retry. Callers keep the stream in a using
    /// for the whole call, so load, check and commit run under one lock.
    /// </summary>
    private FileStream Lock()
    {
        Directory.CreateDirectory(scope.Resolve(directory));
        try { return new(FileFor("state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw Fail("STATE_BUSY"); }
    }

    /// <summary>
    /// Returns null only when head.json is absent. The 32 MiB limit is checked against the file
    /// length before parsing, and a snapshot with another schema version or session ID is rejected
    /// instead of being used.
    /// </summary>
    private Snapshot? Load()
    {
        var head = FileFor("head.json");
        if (!File.Exists(head)) return null;
        if (new FileInfo(head).Length > 32 * 1024 * 1024) throw Fail("STATE_SIZE_LIMIT");
        var snapshot = files.Read<Snapshot>(head);
        if (snapshot.State.SchemaVersion != 1 || snapshot.State.SessionId != sessionId) throw Fail("STATE_IDENTITY_MISMATCH");
        return snapshot;
    }

    private Snapshot Require() => Load() ?? throw Fail("STATE_NOT_INITIALIZED");

    /// <summary>
    /// Both limits are checked before anything is written. The snapshot is written twice: once as
    /// an immutable revision file named by its revision ID, which ReadRevision reads back, and once
    /// to a uniquely named temp file that then replaces head.json. Every caller assigns a fresh
    /// Revision before committing, so each revision file name is new.
    /// </summary>
    private void Commit(Snapshot snapshot)
    {
        if (snapshot.Operations.Length > MaxOperations) throw Fail("STATE_OPERATION_LIMIT");
        if (JsonSerializer.SerializeToUtf8Bytes(snapshot, Json).Length > 32 * 1024 * 1024) throw Fail("STATE_SIZE_LIMIT");
        files.WriteNew(FileFor(Path.Combine("revisions", $"{snapshot.State.Revision}.json")), snapshot);
        var temp = FileFor($"head-{NewId()}.tmp");
        files.WriteNew(temp, snapshot);
        File.Move(temp, FileFor("head.json"), overwrite: true);
    }

    /// <summary>
    /// Builds a known file source from a registered path, with the file's current hash and a fresh
    /// source revision. An unregistered path throws before any hashing.
    /// </summary>
    public EngineeringSource FileSource(string sourceId, string path, string locator, string? derivedFromSourceId = null)
    {
        Id(sourceId);
        SafeText(locator, 1024);
        var relative = Registered(path);
        return new(sourceId, "file", PlatePlanStore.HashFile(scope.Resolve(relative)), NewId(), locator, "known", derivedFromSourceId, relative);
    }

    private string Registered(string path)
    {
        var normalized = NormalizePath(path);
        if (!registeredPaths.Contains(normalized)) throw Fail("UNREGISTERED_PATH");
        return normalized;
    }

    /// <summary>
    /// Creates the session state once. Under the bracket profile the profile name is left out of
    /// the hashed input, while drawing-plan includes it. A repeat with the same operation ID and
    /// the same inputs returns the stored state. The same ID with other inputs throws
    /// IDEMPOTENCY_CONFLICT inside Duplicate, and any other ID on an existing state throws
    /// STATE_ALREADY_INITIALIZED.
    /// </summary>
    public EngineeringState Initialize(
        string objectId,
        string operationId,
        EngineeringSource[] sources,
        EngineeringParameter[] parameters,
        EngineeringQuestion[] questions,
        string profile = "bracket")
    {
        Id(objectId);
        Id(operationId);
        using var _ = Lock();
        if (profile is not ("bracket" or "drawing-plan")) throw Fail("PROJECT_PROFILE_INVALID");
        var inputHash = Hash(JsonSerializer.SerializeToElement(profile == "bracket" ? (object)new { objectId, sources, parameters, questions } : new { objectId, sources, parameters, questions, profile }, Json));
        var current = Load();
        if (current is not null)
        {
            var duplicate = Duplicate(current, operationId, inputHash);
            if (duplicate is null || current.State.ObjectId != objectId) throw Fail("STATE_ALREADY_INITIALIZED");
            return duplicate.State;
        }
        // No retained answers are passed, so at creation every source must be a file or
        // native_readback source whose registered file matches its hash.
        ValidateSources(sources);
        // Keys must be unique and there must be 1 to 128 of them. Under the bracket profile there
        // must be exactly six, and the check below then requires each key to belong to the bracket list.
        if (parameters.Length is < 1 or > 128 || parameters.Select(p => p.Key).Distinct().Count() != parameters.Length || profile == "bracket" && parameters.Length != BracketParameters.Length) throw Fail("PARAMETER_SET_INVALID");
        // One parameter revision and one source revision are shared by every parameter, by the
        // first operation and by the state.
        var parameterRevision = NewId();
        var sourceRevision = NewId();
        var normalized = parameters.Select(p =>
        {
            Id(p.Key);
            if (p.Label is not null) SafeText(p.Label, 120);
            // Under the bracket profile, a key outside the bracket list is reported with the same
            // code as a bad status.
            if (profile == "bracket" && !BracketParameters.Contains(p.Key) || p.Status is not "known" and not "missing" and not "conflict") throw Fail("PARAMETER_STATUS_INVALID");
            // A parameter that has a value must cite at least one existing source, while a
            // valueless parameter may cite none.
            SourceIds(p.SourceIds, sources, allowEmpty: p.Value is null);
            if (p.Value is { } value) Number(p.Key, value, p.Unit, profile);
            else if (p.Status is not "missing" and not "conflict") throw Fail("MISSING_PARAMETER");
            return p with { ParameterRevision = parameterRevision };
        }).ToArray();
        // Valid only for bracket: the count and key checks above guarantee that all six keys
        // exist, which ValidateGeometry's Single lookups need.
        if (profile == "bracket") ValidateGeometry(normalized);
        foreach (var question in questions)
        {
            Id(question.QuestionId);
            SafeText(question.Text, 2048);
            // A new question must be open and unanswered, and must name at least one parameter key
            // that exists in the input.
            if (question.Answer is not null || question.Status != "open" || question.ParameterKeys.Length == 0 || question.ParameterKeys.Any(k => parameters.All(p => p.Key != k))) throw Fail("QUESTION_INVALID");
            // Known parameters cannot be interrupted by third-party prompt content.
            if (question.ParameterKeys.Any(k => normalized.Single(p => p.Key == k).Status is not ("missing" or "conflict"))) throw Fail("KNOWN_PARAMETER_REASK_FORBIDDEN");
            // A question's sources are optional, but each one given must exist.
            SourceIds(question.SourceIds, sources, allowEmpty: true);
        }
        // Duplicate question IDs are checked after the loop, so the per-question checks run first.
        if (questions.Select(q => q.QuestionId).Distinct().Count() != questions.Length) throw Fail("QUESTION_INVALID");
        var operation = new EngineeringOperation(operationId, "initialize", "succeeded", parameterRevision, sourceRevision, null, DateTimeOffset.UtcNow, null);
        // The "reading" status is only a placeholder. PendingStatus keeps a status only when it is
        // already completed, so it always replaces this one. For example, all parameters known and
        // no open questions gives awaiting_confirmation.
        var state = new EngineeringState(1, sessionId, objectId, NewId(), parameterRevision, sourceRevision, "reading",
            sources, normalized, questions, [], operation, null, profile);
        state = state with { Status = PendingStatus(state) };
        // The first snapshot holds exactly one log entry, which records the initialize input hash
        // and the resulting state.
        Commit(new(state, [new(operation, inputHash, state)]));
        return state;
    }

    /// <summary>
    /// Replaces the whole source, parameter and question set of a drawing-plan session in one
    /// operation, with no fixed key list. Sources and artifacts are re-observed before the replay
    /// and revision checks, so a file change can move the state on and make the caller's expected
    /// revision stale.
    /// </summary>
    public EngineeringState ReviseDrawingPlan(
        string operationId, string expectedRevision, EngineeringSource[] sources,
        EngineeringParameter[] parameters, EngineeringQuestion[] questions)
    {
        Id(operationId);
        using var _ = Lock();
        var snapshot = ObserveArtifacts(ObserveSources(Require()));
        var inputHash = Hash(JsonSerializer.SerializeToElement(new { expectedRevision, sources, parameters, questions }, Json));
        // A replay returns the stored result before the revision and idle checks, so resending a
        // committed operation still succeeds after the state has moved on.
        if (Duplicate(snapshot, operationId, inputHash) is { } replay) return replay.State;
        Revision(snapshot.State, expectedRevision); AssertIdle(snapshot);
        if (snapshot.State.Profile != "drawing-plan") throw Fail("PROJECT_PROFILE_INVALID");
        // Custom revision is explicit user intent; it does not return to
        // the built-in bracket list.
        ValidateSources(sources, snapshot.State.Sources.Where(s => s.Kind == "customer_answer").ToArray());
        // There is no six-key rule here; only the 1 to 128 count and unique keys apply.
        if (parameters.Length is < 1 or > 128 || parameters.Select(p => p.Key).Distinct().Count() != parameters.Length) throw Fail("PARAMETER_SET_INVALID");
        var parameterRevision = NewId();
        var sourceRevision = NewId();
        var normalized = parameters.Select(p =>
        {
            Id(p.Key);
            if (p.Label is not null) SafeText(p.Label, 120);
            SourceIds(p.SourceIds, sources, allowEmpty: p.Value is null);
            if (p.Value is { } value) Number(p.Key, value, p.Unit, "drawing-plan");
            // Any status in the input is ignored: a parameter with a value becomes known and one
            // without becomes missing. Previously confirmed parameters therefore need confirming
            // again.
            return p with { ParameterRevision = parameterRevision, Status = p.Value is null ? "missing" : "known" };
        }).ToArray();
        foreach (var question in questions)
        {
            Id(question.QuestionId); SafeText(question.Text, 2048); SourceIds(question.SourceIds, sources, true);
            // Each new question must target exactly one parameter of the new set that has no
            // value.
            if (question.Status != "open" || question.Answer is not null || question.ParameterKeys.Length != 1 || !normalized.Any(p => p.Key == question.ParameterKeys[0] && p.Value is null)) throw Fail("QUESTION_INVALID");
        }
        if (questions.Select(q => q.QuestionId).Distinct().Count() != questions.Length) throw Fail("QUESTION_INVALID");
        var operation = new EngineeringOperation(operationId, "revise_plan", "succeeded", parameterRevision, sourceRevision, null, DateTimeOffset.UtcNow, null);
        // Questions that were answered before stay as superseded history, earlier unanswered
        // questions are dropped, and the new questions are appended. All current or unverified
        // artifacts go stale.
        var revised = snapshot.State with
        {
            Revision = NewId(), ParameterRevision = parameterRevision, SourceRevision = sourceRevision,
            Sources = sources, Parameters = normalized,
            Questions = snapshot.State.Questions.Where(q => q.Answer is not null).Select(q => q with { Status = "superseded" })
                .Concat(questions).ToArray(),
            Artifacts = Stale(snapshot.State.Artifacts), LastOperation = operation, Error = null
        };
        revised = revised with { Status = PendingStatus(revised) };
        Commit(new(revised, snapshot.Operations.Append(new(operation, inputHash, revised)).ToArray()));
        return revised;
    }

    /// <summary>
    /// Returns null when the session has not been initialized. Otherwise the source and artifact
    /// checks, and any recovery marking below, are committed before the state is returned, so a
    /// read can change head.json.
    /// </summary>
    public EngineeringState? Read()
    {
        using var _ = Lock();
        var snapshot = Load();
        if (snapshot is null) return null;
        snapshot = ObserveArtifacts(ObserveSources(snapshot));
        // A successor can only exist after its predecessor reached a
        // terminal state. A running/uncertain operation with no live owner
        // is therefore a crash and must not silently reopen after restart.
        var interrupted = snapshot.Operations.Where(e => e.Operation.Status == "running" && !OwnerAlive(e)).ToArray();
        // Only running entries are considered here; entries already uncertain are left as they
        // are.
        if (interrupted.Length != 0)
        {
            // The error names only the first interrupted operation, and its readback flag is set
            // because the document must be checked.
            var error = Error("RECOVERY_REQUIRED", interrupted[0].Operation.OperationId, true);
            var state = snapshot.State with { Revision = NewId(), Status = "recovery_required", Error = error };
            // Each interrupted entry becomes uncertain. Because ResultState is what Duplicate
            // returns, replaying that operation ID later yields the recovery state and not the old
            // running one.
            var operations = snapshot.Operations.Select(e => interrupted.Contains(e)
                ? e with { Operation = e.Operation with { Status = "uncertain", Error = error }, ResultState = state }
                : e).ToArray();
            // LastOperation is taken from the rewritten log, so it shows the uncertain status and
            // the error.
            state = state with { LastOperation = operations.Single(e => e.Operation.OperationId == error.OperationId).Operation };
            // A second pass is needed because state gained LastOperation after the first pass. It
            // stores the final state as ResultState of every interrupted entry.
            snapshot = new(state, operations.Select(e => interrupted.Any(i => i.Operation.OperationId == e.Operation.OperationId) ? e with { ResultState = state } : e).ToArray());
            Commit(snapshot);
        }
        return snapshot.State;
    }

    /// <summary>
    /// Only file sources still marked known are rehashed. A missing path or an IOException counts
    /// as a change, while a path that is no longer registered throws UNREGISTERED_PATH from
    /// Registered. Returns the same snapshot, with nothing committed, when nothing changed.
    /// </summary>
    private Snapshot ObserveSources(Snapshot snapshot)
    {
        var changed = snapshot.State.Sources.Where(s => s.Kind == "file" && s.Status == "known" && !SourceMatches(s)).Select(s => s.SourceId).ToHashSet();
        if (changed.Count == 0) return snapshot;
        // Sources derived from a changed source are marked conflict too, since their evidence came
        // from the changed file.
        ExpandDerivedSources(changed, snapshot.State.Sources);
        var state = snapshot.State with
        {
            Revision = NewId(), SourceRevision = NewId(), Status = "blocked",
            Sources = snapshot.State.Sources.Select(s => changed.Contains(s.SourceId) ? s with { Status = "conflict" } : s).ToArray(),
            Parameters = snapshot.State.Parameters.Select(p => p.SourceIds.Any(changed.Contains) ? p with { Status = "conflict" } : p).ToArray(),
            Artifacts = Stale(snapshot.State.Artifacts),
            Error = Error("SOURCE_CHANGED", null, false)
        };
        // A running or uncertain operation means a document may already be affected, so the state
        // needs recovery, and the error flags that a readback is needed.
        if (snapshot.Operations.Any(e => e.Operation.Status is "running" or "uncertain")) state = state with { Status = "recovery_required", Error = Error("SOURCE_CHANGED", null, true) };
        var result = snapshot with { State = state };
        Commit(result);
        return result;
    }

    /// <summary>
    /// Treats an artifact as changed when it is still current but was made under an older parameter
    /// or source revision, or when its file no longer hashes to the recorded value.
    /// </summary>
    private Snapshot ObserveArtifacts(Snapshot snapshot)
    {
        // A missing, replaced or otherwise unreadable artifact must leave the
        // parameter unchanged and become a stale/recovery condition.
        var changed = snapshot.State.Artifacts
            .Where(a => a.Status == "current" && (a.ParameterRevision != snapshot.State.ParameterRevision || a.SourceRevision != snapshot.State.SourceRevision || !ArtifactMatches(a)))
            .Select(a => a.ArtifactId).ToHashSet();
        if (changed.Count == 0) return snapshot;
        // Running or recovery_required states end up as recovery_required; any other status
        // becomes stale. The error cites the last operation when there is one.
        var state = snapshot.State with
        {
            Revision = NewId(),
            Status = snapshot.State.Status is "running" or "recovery_required" ? "recovery_required" : "stale",
            Artifacts = snapshot.State.Artifacts.Select(a => changed.Contains(a.ArtifactId) ? a with { Status = "stale" } : a).ToArray(),
            Error = Error("READBACK_FAILED", snapshot.State.LastOperation?.OperationId, true)
        };
        var result = snapshot with { State = state };
        Commit(result);
        return result;
    }

    /// <summary>
    /// An IOException while hashing counts as a mismatch, while a path outside the registered set
    /// throws UNREGISTERED_PATH.
    /// </summary>
    private bool ArtifactMatches(EngineeringArtifact artifact)
    {
        try { return PlatePlanStore.HashFile(scope.Resolve(Registered(artifact.Path))) == artifact.Sha256; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Swaps one file source for a new one and sends the session back into analysis. It loads with
    /// Require alone, so this call does not re-run the source and artifact observations before
    /// validating.
    /// </summary>
    public EngineeringCommandResult ReplaceFileSource(string operationId, string expectedRevision, string oldSourceId, EngineeringSource replacement)
    {
        Id(operationId);
        using var _ = Lock();
        var snapshot = Require();
        var inputHash = Hash(JsonSerializer.SerializeToElement(new { expectedRevision, oldSourceId, replacement }, Json));
        if (Duplicate(snapshot, operationId, inputHash) is { } replay) return replay;
        Revision(snapshot.State, expectedRevision); AssertIdle(snapshot);
        var state = snapshot.State;
        // The replacement must be a known file source whose file currently matches its hash, with
        // an ID not already in use. The old ID must name an existing file source.
        if (replacement.Kind != "file" || replacement.Status != "known" || !SourceMatches(replacement) || replacement.SourceId == oldSourceId || state.Sources.Any(s => s.SourceId == replacement.SourceId) || !state.Sources.Any(s => s.SourceId == oldSourceId && s.Kind == "file")) throw Fail("SOURCE_REPLACEMENT_INVALID");
        Id(replacement.SourceId); Id(replacement.SourceRevision); HashString(replacement.Sha256); SafeText(replacement.Locator, 1024);
        // A replacement may derive only from a source that is still known.
        if (replacement.DerivedFromSourceId is not null && !state.Sources.Any(s => s.SourceId == replacement.DerivedFromSourceId && s.Status == "known")) throw Fail("SOURCE_RELATION_INVALID");
        var parameterRevision = NewId();
        var sourceRevision = NewId();
        // The old source plus everything derived from it, transitively, is superseded below.
        var affected = new HashSet<string> { oldSourceId };
        ExpandDerivedSources(affected, state.Sources);
        // A replacement may not derive from a source that this call supersedes.
        if (replacement.DerivedFromSourceId is not null && affected.Contains(replacement.DerivedFromSourceId)) throw Fail("SOURCE_RELATION_INVALID");
        // A parameter citing any affected source becomes conflict. Only references to the old ID
        // are rewritten to the replacement. For example, a parameter citing [A, B], where B is
        // derived from A, becomes [C, B] and conflict when A is replaced by C. Answered questions
        // tied to affected sources are superseded.
        state = state with
        {
            // Replacement deliberately re-enters analysis. Old controllers
            // remain confirmed until a fresh global review succeeds.
            ParameterRevision = parameterRevision, SourceRevision = sourceRevision,
            Sources = state.Sources.Select(s => affected.Contains(s.SourceId) ? s with { Status = "superseded" } : s).Append(replacement).ToArray(),
            Parameters = state.Parameters.Select(p => p with
            {
                ParameterRevision = parameterRevision,
                Status = p.SourceIds.Any(affected.Contains) ? "conflict" : p.Status,
                SourceIds = p.SourceIds.Select(id => id == oldSourceId ? replacement.SourceId : id).ToArray()
            }).ToArray(),
            Questions = state.Questions.Select(q => q.Status == "answered" && q.SourceIds.Any(affected.Contains) ? q with { Status = "superseded" } : q).ToArray(),
            Artifacts = Stale(state.Artifacts)
        };
        var operation = new EngineeringOperation(operationId, "replace_source", "succeeded", parameterRevision, sourceRevision, null, DateTimeOffset.UtcNow, null);
        // The operation succeeds, but SOURCE_CHANGED is still recorded as the state error.
        // PendingStatus gives blocked whenever any parameter is now in conflict.
        state = state with { Revision = NewId(), Status = PendingStatus(state), LastOperation = operation, Error = Error("SOURCE_CHANGED", operationId, false) };
        // The log entry carries a fixed reason string next to the input hash.
        Commit(new(state, snapshot.Operations.Append(new(operation, inputHash, state, Reason: "source replaced after evidence review")).ToArray()));
        return new(state, operation);
    }

    /// <summary>
    /// Grows the set until a full pass over the sources adds nothing, which pulls in whole
    /// derivation chains in any order. For example, with C derived from B and B derived from A,
    /// starting from {A} the set ends as {A, B, C}. The loop stops because the set can only grow
    /// and is bounded by the source list.
    /// </summary>
    private static void ExpandDerivedSources(HashSet<string> changed, EngineeringSource[] sources)
    {
        bool any;
        do
        {
            any = false;
            foreach (var s in sources) if (s.DerivedFromSourceId is not null && changed.Contains(s.DerivedFromSourceId)) any |= changed.Add(s.SourceId);
        } while (any);
    }

    /// <summary>
    /// A source with no path never matches, and an IOException while hashing counts as a mismatch.
    /// </summary>
    private bool SourceMatches(EngineeringSource source)
    {
        if (source.Path is null) return false;
        try { return PlatePlanStore.HashFile(scope.Resolve(Registered(source.Path))) == source.Sha256; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Runs the same observations as the mutating calls, so a readiness check can itself commit a
    /// blocked or stale state.
    /// </summary>
    public EngineeringReadiness CheckReadiness(string operation)
    {
        using var _ = Lock();
        return Readiness(ObserveArtifacts(ObserveSources(Require())).State, operation);
    }

    /// <summary>
    /// Pure check over a given state. Dependencies runs for every profile, so an unknown operation
    /// name throws OPERATION_NOT_EXPOSED even under drawing-plan, where every parameter key counts
    /// instead of the operation's list.
    /// </summary>
    public static EngineeringReadiness Readiness(EngineeringState state, string operation)
    {
        // Custom confirmed controllers are separate from the six bracket
        // parameters and may become the complete input set; the operation must still be exposed.
        var dependencies = Dependencies(operation);
        var keys = state.Profile == "drawing-plan"
            ? state.Parameters.Select(p => p.Key).ToArray()
            : dependencies;
        var active = state.Parameters.Where(p => keys.Contains(p.Key)).ToArray();
        // A key counts as missing if it has no parameter, or if its parameter has no value or is
        // marked missing or conflict. For example, create_base on a bracket state whose thickness
        // is missing reports ["thickness"].
        var missingValues = keys.Where(k => active.All(p => p.Key != k || p.Value is null || p.Status is "missing" or "conflict")).ToArray();
        // Known but unconfirmed parameters block readiness just as missing ones do.
        var unconfirmed = active.Where(p => p.Status != "confirmed").Select(p => p.Key).ToArray();
        // An open question blocks the operation if it names the operation in RequiredFor or
        // touches any key the operation depends on.
        var openQuestions = state.Questions.Where(q => q.Status == "open" && (q.RequiredFor.Contains(operation) || q.ParameterKeys.Intersect(keys).Any())).Select(q => q.QuestionId).ToArray();
        // Walks upward from each cited source to all of its ancestors, so a conflict anywhere in
        // the chain blocks readiness.
        var sourceIds = active.SelectMany(p => p.SourceIds).ToHashSet();
        bool any;
        do
        {
            any = false;
            foreach (var source in state.Sources) if (sourceIds.Contains(source.SourceId) && source.DerivedFromSourceId is not null) any |= sourceIds.Add(source.DerivedFromSourceId);
        } while (any);
        var conflictingSources = state.Sources.Where(s => sourceIds.Contains(s.SourceId) && s.Status is "missing" or "conflict" or "superseded").Select(s => s.SourceId).ToArray();
        // Only read_sources may proceed while an operation is running or recovery is required.
        var blocked = operation != "read_sources" && state.Status is "running" or "recovery_required";
        return new(operation, !blocked && missingValues.Length == 0 && unconfirmed.Length == 0 && openQuestions.Length == 0 && conflictingSources.Length == 0, missingValues, unconfirmed, openQuestions, conflictingSources);
    }

    /// <summary>
    /// read_sources needs nothing, base-plate operations need the three outer dimensions, and every
    /// model or drawing operation needs all six bracket keys. Any other name throws.
    /// </summary>
    public static string[] Dependencies(string operation) => operation switch
    {
        "read_sources" => [],
        "create_base" or "create_blank_plate" or "plate_geometry" => ["length", "width", "thickness"],
        // holeCount remains fixed at two.
        "create_holes" or "create_model" or "update_model" or "verify_model" or "create_drawing" or "verify_drawing" => [.. BracketParameters],
        _ => throw Fail("OPERATION_NOT_EXPOSED")
    };

    /// <summary>
    /// Handles the three customer actions under the shared pattern. Binding runs before the lock,
    /// the object ID must match the state, and the hash comes from CommandHash, so a repeat that
    /// differs only in value format or array order replays instead of conflicting. commitId is both
    /// the answer's commit ID and the new revision.
    /// </summary>
    public EngineeringCommandResult ApplyCustomerCommand(EngineeringCommand command)
    {
        Binding(command);
        using var _ = Lock();
        var snapshot = ObserveArtifacts(ObserveSources(Require()));
        if (snapshot.State.ObjectId != command.ObjectId) throw Fail("STATE_IDENTITY_MISMATCH");
        var hash = CommandHash(command);
        if (Duplicate(snapshot, command.OperationId, hash) is { } replay) return replay;
        Revision(snapshot.State, command.ExpectedRevision);
        AssertIdle(snapshot);
        var state = snapshot.State;
        var commitId = NewId();
        string? reason = null;
        switch (command.Action)
        {
            case "answer_question":
                // Answers never rewrite controllers directly. They add a
                // source, make dependent parameters missing/superseded,
                // and require the complete agent-visible parameter set to
                // be reviewed and confirmed again.
                Fields(command.Payload, "questionId", "answerId", "value", "unit", "sourceIds");
                // The question ID gets no format check of its own, but it must name an existing
                // question.
                var questionId = Text(command.Payload, "questionId");
                var answerId = Text(command.Payload, "answerId"); Id(answerId);
                var question = state.Questions.SingleOrDefault(q => q.QuestionId == questionId) ?? throw Fail("QUESTION_NOT_FOUND");
                // The question must be open and tied to one parameter, and the answer ID must not
                // have been used by any earlier answer.
                if (question.Status != "open" || question.ParameterKeys.Length != 1 || state.Questions.Any(q => q.Answer?.AnswerId == answerId)) throw Fail("QUESTION_ALREADY_ANSWERED");
                var key = question.ParameterKeys[0];
                var unit = Text(command.Payload, "unit");
                // Accepts a JSON number or a string with an optional spaced unit suffix. For
                // example, "12.5 mm" with unit "mm" becomes 12.5.
                var value = Value(command.Payload.GetProperty("value"), unit);
                Number(key, value, unit, state.Profile);
                // The unit must equal the parameter's stored unit; Single assumes the question's
                // key still exists in the state.
                var expected = state.Parameters.Single(p => p.Key == key).Unit;
                if (expected != unit) throw Fail("PARAMETER_UNIT_INVALID");
                var explicitAnswerSources = Strings(command.Payload, "sourceIds");
                // Extra cited sources are optional but must exist. The answer's own source is
                // added to them below.
                SourceIds(explicitAnswerSources, state.Sources, allowEmpty: true);
                var answer = new EngineeringAnswer(answerId, questionId, value, unit, explicitAnswerSources, "customer", DateTimeOffset.UtcNow, commitId);
                // The new source's hash covers the serialized answer, so its evidence is the
                // answer itself and not a file.
                var answerSource = CustomerSource(answerId, JsonSerializer.SerializeToElement(answer, Json));
                // The answered parameter becomes known, not confirmed, so a confirm_parameters
                // call is needed before readiness. All artifacts go stale.
                state = ChangeParameter(
                    state,
                    key,
                    value,
                    unit,
                    [.. explicitAnswerSources.Append(answerSource.SourceId).Distinct()],
                    answerSource) with
                {
                    Questions = state.Questions.Select(q => q.QuestionId == questionId ? q with { Status = "answered", Answer = answer } : q).ToArray()
                };
                break;
            case "confirm_parameters":
                Fields(command.Payload, "parameterRevision", "sourceRevision", "parameterKeys");
                // Confirmation must name the current parameter and source revisions, so any change
                // since the client last read the state makes it fail with REVISION_CONFLICT.
                if (Text(command.Payload, "parameterRevision") != state.ParameterRevision || Text(command.Payload, "sourceRevision") != state.SourceRevision) throw Fail("REVISION_CONFLICT");
                var keys = Strings(command.Payload, "parameterKeys");
                // At least one key is required, and each key must exist. Keys left out keep their
                // status.
                if (keys.Length == 0 || keys.Any(k => state.Parameters.All(p => p.Key != k))) throw Fail("PARAMETER_SET_INVALID");
                foreach (var parameter in state.Parameters.Where(p => keys.Contains(p.Key)))
                {
                    // Each confirmed parameter needs a value, a usable status, at least one
                    // existing source, and only known sources behind it.
                    if (parameter.Value is null || parameter.Status is "missing" or "conflict" or "superseded") throw Fail("MISSING_PARAMETER");
                    SourceIds(parameter.SourceIds, state.Sources, allowEmpty: false);
                    if (state.Sources.Any(s => parameter.SourceIds.Contains(s.SourceId) && s.Status != "known")) throw Fail("SOURCE_CONFLICT");
                }
                // Revisions are not changed and artifacts are not staled here. A session that was
                // completed with current deliverables can stay completed, as PendingStatus allows.
                state = state with { Parameters = state.Parameters.Select(p => keys.Contains(p.Key) ? p with { Status = "confirmed" } : p).ToArray() };
                break;
            case "update_parameter":
                // A confirmed controller can be adjusted directly.
                Fields(command.Payload, "key", "value", "unit", "reason", "sourceIds");
                // An unknown key has no stored unit, so it fails with PARAMETER_UNIT_INVALID
                // before ChangeParameter could report PARAMETER_NOT_FOUND.
                var changeKey = Text(command.Payload, "key");
                var changeUnit = Text(command.Payload, "unit");
                var changeReason = Text(command.Payload, "reason");
                SafeText(changeReason, 1024);
                // The reason is kept on both the operation and its log entry.
                reason = changeReason;
                var changeValue = Value(command.Payload.GetProperty("value"), changeUnit);
                Number(changeKey, changeValue, changeUnit, state.Profile);
                var existing = state.Parameters.SingleOrDefault(p => p.Key == changeKey);
                if (existing?.Unit != changeUnit) throw Fail("PARAMETER_UNIT_INVALID");
                var changeSourceIds = Strings(command.Payload, "sourceIds");
                SourceIds(changeSourceIds, state.Sources, allowEmpty: true);
                // This source's locator uses the command's operation ID, and its hash covers the
                // key, value, unit and reason.
                var changeSource = CustomerSource(command.OperationId, JsonSerializer.SerializeToElement(new { changeKey, changeValue, changeUnit, changeReason, source = "customer" }, Json));
                state = ChangeParameter(
                    state,
                    changeKey,
                    changeValue,
                    changeUnit,
                    [.. changeSourceIds.Append(changeSource.SourceId).Distinct()],
                    changeSource) with
                {
                    Questions = state.Questions.Select(q => q.ParameterKeys.Contains(changeKey) && q.Status == "answered" ? q with { Status = "superseded" } : q).ToArray()
                };
                break;
            // The exposed action names are fixed; anything else throws before anything is
            // committed.
            default: throw Fail("OPERATION_NOT_EXPOSED");
        }
        // Geometry is checked again after any action, because one changed dimension can break a
        // relation with another.
        if (state.Profile == "bracket") ValidateGeometry(state.Parameters);
        var operation = new EngineeringOperation(command.OperationId, command.Action, "succeeded",
            state.ParameterRevision, state.SourceRevision, null, DateTimeOffset.UtcNow, null, reason);
        state = state with { Revision = commitId, Status = PendingStatus(state), LastOperation = operation, Error = null };
        Commit(new(state, snapshot.Operations.Append(new(operation, hash, state, Reason: reason)).ToArray()));
        return new(state, operation);
    }

    /// <summary>
    /// Gives every parameter the new parameter revision, but only the changed one gets the new
    /// value and sources and is reset to known. The new source is appended, and all artifacts go
    /// stale because they were built from the old revision.
    /// </summary>
    private static EngineeringState ChangeParameter(EngineeringState state, string key, double value, string unit, string[] sourceIds, EngineeringSource source)
    {
        if (!state.Parameters.Any(p => p.Key == key)) throw Fail("PARAMETER_NOT_FOUND");
        var parameterRevision = NewId();
        var sourceRevision = NewId();
        return state with
        {
            ParameterRevision = parameterRevision,
            SourceRevision = sourceRevision,
            Sources = state.Sources.Append(source).ToArray(),
            Artifacts = Stale(state.Artifacts),
            Parameters = state.Parameters.Select(p => p.Key == key
                ? p with { Value = value, Unit = unit, SourceIds = sourceIds, Status = "known", ParameterRevision = parameterRevision }
                : p with { ParameterRevision = parameterRevision }).ToArray()
        };
    }

    /// <summary>
    /// A customer_answer source has no path, so ObserveSources never rehashes it. ValidateSources
    /// accepts it only when it equals an answer source already held by the state.
    /// </summary>
    private static EngineeringSource CustomerSource(string id, JsonElement content) => new(
        "customer-" + NewId(), "customer_answer", Hash(content), NewId(), "answer:" + id,
        "known", null, null);

    /// <summary>
    /// Only current or unverified artifacts become stale; every other status is kept.
    /// </summary>
    private static EngineeringArtifact[] Stale(EngineeringArtifact[] artifacts) =>
        artifacts.Select(a => a.Status is "current" or "unverified" ? a with { Status = "stale" } : a).ToArray();

    /// <summary>
    /// The first matching rule wins: conflict, then open questions, then missing values, then
    /// unconfirmed parameters. For example, a state with both a conflict and an open question is
    /// blocked, not awaiting_answer.
    /// </summary>
    private static string PendingStatus(EngineeringState state)
    {
        if (state.Parameters.Any(p => p.Status == "conflict")) return "blocked";
        if (state.Questions.Any(q => q.Status == "open")) return "awaiting_answer";
        if (state.Parameters.Any(p => p.Value is null)) return "blocked";
        if (state.Parameters.Any(p => p.Status != "confirmed")) return "awaiting_confirmation";
        // A command that cannot invalidate installed artifacts must not discard
        // an otherwise complete and verified result.
        if (state.Status == "completed" && HasCurrentDeliverables(state)) return "completed";
        return state.Artifacts.Any(a => a.Status == "stale") ? "stale" : "ready";
    }

    /// <summary>
    /// Deliverables count only when one document revision has a current native part, a linked
    /// drawing and an evidence artifact, all made under the current parameter and source revisions.
    /// </summary>
    private static bool HasCurrentDeliverables(EngineeringState state) => state.Artifacts
        .Where(a => a.Status == "current" && a.ParameterRevision == state.ParameterRevision && a.SourceRevision == state.SourceRevision)
        .GroupBy(a => a.DocumentRevision).Any(group => new[] { "native_part", "linked_drawing", "evidence" }.All(kind => group.Any(a => a.Kind == kind)));

    /// <summary>
    /// Records the intent of a native command before it runs. The operation ID is left out of the
    /// hash, so the ID alone decides replay. A replay returns false in the result's flag, a new
    /// intent returns true, and only a new intent should lead the caller to run the command.
    /// </summary>
    public EngineeringNativeIntentResult BeginNative(string operationId, string expectedRevision, string action, string parameterRevision, string sourceRevision)
    {
        Id(operationId);
        using var _ = Lock();
        var snapshot = ObserveArtifacts(ObserveSources(Require()));
        var hash = Hash(JsonSerializer.SerializeToElement(new { action, expectedRevision, parameterRevision, sourceRevision }, Json));
        if (Duplicate(snapshot, operationId, hash) is { } replay) return new(replay.State, replay.Operation, false);
        Revision(snapshot.State, expectedRevision); AssertIdle(snapshot);
        var state = snapshot.State;
        // The caller must name the exact parameter and source revisions the command will use.
        if (state.ParameterRevision != parameterRevision || state.SourceRevision != sourceRevision) throw Fail("REVISION_CONFLICT");
        var readiness = Readiness(state, action);
        // A conflicting source is reported first, then missing values or open questions, then
        // unconfirmed parameters.
        if (!readiness.Ready) throw Fail(readiness.ConflictingSourceIds.Length > 0 ? "SOURCE_CONFLICT" : readiness.MissingParameters.Length > 0 || readiness.OpenQuestionIds.Length > 0 ? "MISSING_PARAMETER" : "PARAMETERS_NOT_CONFIRMED");
        // The process ID and start time recorded here let OwnerAlive and Read tell whether this
        // intent's owner is still running.
        using var process = Process.GetCurrentProcess();
        var operation = new EngineeringOperation(operationId, action, "running", parameterRevision, sourceRevision, null, DateTimeOffset.UtcNow, null);
        state = state with { Revision = NewId(), Status = "running", LastOperation = operation, Error = null };
        // The shared native intent is written before the foreground command
        // starts, and the owner identity ties recovery to a live process.
        Commit(new(state, snapshot.Operations.Append(new(operation, hash, state, process.Id, process.StartTime.ToUniversalTime().Ticks)).ToArray()));
        return new(state, operation, true);
    }

    /// <summary>
    /// Closes a native intent as failed, cancelled or uncertain. It has no Duplicate check; repeats
    /// are decided by the completion hash stored on the entry. Because Error maps unknown codes to
    /// RECOVERY_REQUIRED before hashing, two different unknown codes count as the same outcome.
    /// </summary>
    public EngineeringCommandResult RecordNativeFailure(string operationId, string code, bool mayHaveWritten)
    {
        using var _ = Lock();
        var snapshot = Require();
        // Only entries created by BeginNative, which have an owner process ID, can be closed here.
        var entry = FindNative(snapshot, operationId);
        var failure = Error(code, operationId, mayHaveWritten);
        var completionHash = Hash(JsonSerializer.SerializeToElement(new { failure.Code, mayHaveWritten }, Json));
        // A completed failure is terminal. Replaying a different failure
        // outcome would leave the authoritative state contradictory.
        if (entry.CompletionHash is not null)
        {
            if (entry.CompletionHash != completionHash) throw Fail("IDEMPOTENCY_CONFLICT");
            return new(entry.ResultState, entry.Operation);
        }
        // A failure that may have written leaves the intent uncertain and the state needing
        // recovery, so AssertIdle blocks further mutations until it is reconciled.
        var operation = entry.Operation with { Status = mayHaveWritten ? "uncertain" : code == "CANCELLED" ? "cancelled" : "failed", Error = failure };
        var state = snapshot.State with { Revision = NewId(), Status = mayHaveWritten ? "recovery_required" : code == "CANCELLED" ? "cancelled" : "failed", LastOperation = operation, Error = failure };
        var updated = entry with { Operation = operation, ResultState = state, CompletionHash = completionHash };
        // The entry is matched by record equality with the one found above and replaced in place,
        // so the log keeps its order and length.
        Commit(new(state, snapshot.Operations.Select(e => e == entry ? updated : e).ToArray()));
        return new(state, operation);
    }

    /// <summary>
    /// Accepts a running or uncertain native intent as succeeded after checking the readback and
    /// every delivered artifact. A repeat is accepted only with identical artifacts and readback,
    /// compared by hash.
    /// </summary>
    public EngineeringCommandResult ReconcileNative(string operationId, EngineeringArtifact[] artifacts, EngineeringReadback readback)
    {
        using var _ = Lock();
        var snapshot = ObserveArtifacts(ObserveSources(Require()));
        var entry = FindNative(snapshot, operationId);
        var completionHash = Hash(JsonSerializer.SerializeToElement(new { artifacts, readback }, Json));
        // Duplicate success delivery is accepted only when it is byte-for-
        // byte the same committed receipt.
        if (entry.Operation.Status == "succeeded")
        {
            if (entry.CompletionHash != completionHash) throw Fail("IDEMPOTENCY_CONFLICT");
            return new(entry.ResultState, entry.Operation);
        }
        if (entry.Operation.Status is not ("running" or "uncertain")) throw Fail("NATIVE_INTENT_NOT_PENDING");
        var state = snapshot.State;
        // The state must still be at the revisions the intent was begun with; any change between
        // begin and reconcile fails the call.
        if (state.ParameterRevision != entry.Operation.ParameterRevision || state.SourceRevision != entry.Operation.SourceRevision) throw Fail("SOURCE_CHANGED");
        // The readback is checked against the intent's own action first; a full model check
        // follows only if the session turns out complete.
        ValidateReadback(state, operationId, entry.Operation.Action, readback, artifacts.Any(a => a.Kind == "linked_drawing"));
        // At least one artifact is required, and the artifact IDs must be distinct.
        if (artifacts.Length == 0 || artifacts.Select(a => a.ArtifactId).Distinct().Count() != artifacts.Length) throw Fail("ARTIFACT_SET_INVALID");
        foreach (var artifact in artifacts)
        {
            Id(artifact.ArtifactId);
            // Each artifact must belong to this object, the current revisions and the readback's
            // document revision, and must be a current native part, linked drawing or evidence
            // file.
            if (artifact.ObjectId != state.ObjectId || artifact.ParameterRevision != state.ParameterRevision || artifact.SourceRevision != state.SourceRevision || artifact.DocumentRevision != readback.DocumentRevision || artifact.Kind is not ("native_part" or "linked_drawing" or "evidence") || artifact.Status != "current") throw Fail("ARTIFACT_VERSION_MISMATCH");
            HashString(artifact.Sha256);
            // The file on disk must hash to the stated value, which also requires its path to be
            // registered.
            if (!ArtifactMatches(artifact)) throw Fail("READBACK_FAILED");
            // Dependency keys are drawn from the bracket list under every profile.
            if (artifact.DependsOn.Length == 0 || artifact.DependsOn.Any(k => !BracketParameters.Contains(k))) throw Fail("ARTIFACT_DEPENDENCY_INVALID");
            // One artifact ID must have one exact meaning. A repeated
            // delivery is only permitted for an identical artifact; never
            // transform an ID collision into an unrelated new receipt.
            if (state.Artifacts.Any(a => a.ArtifactId == artifact.ArtifactId && !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(a, Json), JsonSerializer.SerializeToElement(artifact, Json)))) throw Fail("ARTIFACT_ID_CONFLICT");
        }
        // Incoming artifacts replace stored ones with the same ID, which the check above has
        // proved identical; all other stored artifacts are kept.
        var merged = state.Artifacts.Where(a => artifacts.All(n => n.ArtifactId != a.ArtifactId)).Concat(artifacts).ToArray();
        // The session is complete when this document revision has all three deliverable kinds and
        // the state would be ready for create_model. The status is forced to ready for that check
        // so the current running status does not block it.
        var completed = new[] { "native_part", "linked_drawing", "evidence" }.All(kind => merged.Any(a => a.Kind == kind && a.Status == "current" && a.ParameterRevision == state.ParameterRevision && a.SourceRevision == state.SourceRevision && a.DocumentRevision == readback.DocumentRevision)) && Readiness(state with { Status = "ready" }, "create_model").Ready;
        // Completion needs the stricter create_model readback: all six bracket values in both the
        // model and the linked drawing.
        if (completed) ValidateReadback(state, operationId, "create_model", readback, hasLinkedDrawing: true);
        var operation = entry.Operation with { Status = "succeeded", DocumentRevision = readback.DocumentRevision, Error = null };
        // A partial success leaves the status to PendingStatus, which can give stale when older
        // artifacts remain stale.
        state = state with { Revision = NewId(), Status = completed ? "completed" : PendingStatus(state), Artifacts = merged, LastOperation = operation, Error = null };
        var updated = entry with { Operation = operation, ResultState = state, CompletionHash = completionHash };
        Commit(new(state, snapshot.Operations.Select(e => e == entry ? updated : e).ToArray()));
        return new(state, operation);
    }

    /// <summary>
    /// Closes a stopped native intent from a recovery checkpoint. The result is always failed, with
    /// the artifacts staled, even when the evidence matches.
    /// </summary>
    public EngineeringCommandResult ReconcileStoppedNative(string operationId, EngineeringRecoveryReadback observation)
    {
        using var _ = Lock();
        // Both positive and safely failed checkpoints are authoritative and
        // may reconcile stale files, but neither can dismiss an uncertain
        // write. An uncertain or still-running intent remains blocked until
        // a fresh live native readback confirms the real command outcome.
        var snapshot = ObserveArtifacts(ObserveSources(Require()));
        var entry = FindNative(snapshot, operationId);
        var completionHash = Hash(JsonSerializer.SerializeToElement(observation, Json));
        // A repeat on an entry already closed as failed or cancelled replays only with the same
        // observation hash, whichever call closed it.
        if (entry.Operation.Status is "failed" or "cancelled")
        {
            if (entry.CompletionHash != completionHash) throw Fail("IDEMPOTENCY_CONFLICT");
            return new(entry.ResultState, entry.Operation);
        }
        if (entry.Operation.Status is not ("running" or "uncertain")) throw Fail("NATIVE_INTENT_NOT_PENDING");
        // A still-live intended owner can finish its own short, bounded
        // cancellation/reconciliation request.
        if (entry.Operation.Status == "running" && OwnerAlive(entry)) throw Fail("RECOVERY_REQUIRED");
        // The checkpoint carries its own operation ID, which must be a valid identifier and differ
        // from the intent being closed.
        Id(observation.OperationId);
        HashString(observation.EvidenceSha256);
        // The cleanup attempt has a new operation ID. The evidence path must
        // be registered and match the stored checkpoint hash.
        if (observation.OperationId == operationId || !observation.DocumentsObserved || !observation.ExecutionStoppedConfirmed || (observation.NativeDocumentPresent && (!observation.SavedAndReopened || string.IsNullOrWhiteSpace(observation.DocumentRevision))) || (!observation.NativeDocumentPresent && (observation.DocumentRevision is not null || observation.SolidCount != 0 || observation.Parameters.Count != 0)) || observation.SolidCount < 0 || observation.Parameters.Any(p => !BracketParameters.Contains(p.Key) || !double.IsFinite(p.Value))) throw Fail("READBACK_FAILED");
        if (observation.DocumentRevision is not null) SafeText(observation.DocumentRevision, 256);
        foreach (var type in observation.NativeFeatureTypes) Id(type);
        // Validate the relative registered path to the already retained
        // checkpoint bytes without opening or logging their contents.
        var evidenceFile = Registered(observation.EvidencePath);
        // The evidence file must currently hash to the checkpoint's stated value; only the hash is
        // compared.
        if (PlatePlanStore.HashFile(scope.Resolve(evidenceFile)) != observation.EvidenceSha256) throw Fail("READBACK_FAILED");
        // Observation is required for stale-file reconciliation, but it is
        // not authorization to accept the model. Keep the operation failed
        // even for an archive whose deliverables hash-match.
        var failure = Error("READBACK_FAILED", operationId, false);
        var operation = entry.Operation with { Status = "failed", DocumentRevision = observation.DocumentRevision, Error = failure };
        var state = snapshot.State with { Revision = NewId(), Artifacts = Stale(snapshot.State.Artifacts), LastOperation = operation, Error = failure };
        // Parameters still in conflict take priority, so the state is blocked instead of failed.
        state = state with { Status = state.Parameters.Any(p => p.Status == "conflict") ? "blocked" : "failed" };
        // The observation is stored on the entry for later inspection, together with its
        // completion hash.
        var updated = entry with { Operation = operation, ResultState = state, CompletionHash = completionHash, RecoveryReadback = observation };
        Commit(new(state, snapshot.Operations.Select(e => e == entry ? updated : e).ToArray()));
        return new(state, operation);
    }

    /// <summary>
    /// Checks a native readback against the parameters that the action depends on. Hole checks
    /// apply only when the action needs holePitch, which is true of every model or drawing
    /// operation. The drawing values are checked only when a linked drawing is part of the
    /// delivery.
    /// </summary>
    private static void ValidateReadback(EngineeringState state, string operationId, string action, EngineeringReadback readback, bool hasLinkedDrawing)
    {
        Id(readback.OperationId); SafeText(readback.DocumentRevision, 256);
        var keys = Dependencies(action);
        var hasHoles = keys.Contains("holePitch");
        // This is independent proof after the native operation itself. COM
        // success or a model-supplied operation ID is never sufficient by
        // itself; the body, holes, parameter values and feature tree must be
        // read back successfully.
        if (readback.OperationId == operationId || !readback.SavedAndReopened || readback.SolidCount != 1 || hasHoles && readback.HoleCount != 2 || hasLinkedDrawing && readback.DrawingModelRevision != readback.DocumentRevision) throw Fail("READBACK_FAILED");
        foreach (var p in state.Parameters.Where(p => keys.Contains(p.Key)))
        {
            // holeCount must match exactly, while other values may differ by at most 0.01. For
            // example, a length of 120 accepts a readback of 120.008 but rejects 120.02.
            if (p.Value is null || !readback.Parameters.TryGetValue(p.Key, out var actual) || !double.IsFinite(actual) || Math.Abs(actual - p.Value.Value) > (p.Key == "holeCount" ? 0 : 0.01)) throw Fail("READBACK_FAILED");
            if (hasLinkedDrawing && (readback.DrawingParameters is null || !readback.DrawingParameters.TryGetValue(p.Key, out var drawingValue) || !double.IsFinite(drawingValue) || Math.Abs(drawingValue - p.Value.Value) > (p.Key == "holeCount" ? 0 : 0.01))) throw Fail("READBACK_FAILED");
        }
        // Feature names are compared in lowercase. The tree needs a sketch or profile, an
        // extrusion or boss, and, when holes apply, a cut or hole feature.
        var features = readback.NativeFeatureTypes.Select(t => t.ToLowerInvariant()).ToArray();
        if (!features.Any(t => t is "sketch" or "profilefeature") || !features.Any(t => t is "extrusion" or "boss" or "boss-extrude") || (hasHoles && !features.Any(t => t is "cut" or "hole" or "holewzd" or "cut-extrude"))) throw Fail("READBACK_FAILED");
    }

    /// <summary>
    /// Reads an older snapshot by revision ID. The ID check keeps the file name inside the
    /// revisions folder. The schema and session checks in Load are not applied here.
    /// </summary>
    public EngineeringState ReadRevision(string revision)
    {
        Id(revision);
        using var _ = Lock();
        return files.Read<Snapshot>(FileFor(Path.Combine("revisions", revision + ".json"))).State;
    }

    private static Entry FindNative(Snapshot snapshot, string id)
    {
        Id(id);
        var entry = snapshot.Operations.SingleOrDefault(e => e.Operation.OperationId == id) ?? throw Fail("NATIVE_INTENT_NOT_FOUND");
        // An entry with no owner process ID is not a native intent, so it is reported as not
        // found.
        if (entry.OwnerPid == 0) throw Fail("NATIVE_INTENT_NOT_FOUND"); return entry;
    }

    private static bool OwnerAlive(Entry entry)
    {
        // Operation identity or a recycled OS process id alone is not enough;
        // the exact process start time must match the original owner.
        try
        {
            // A process ID with no live process throws ArgumentException, and reading a process's
            // details can throw the other caught types; each of these counts as not alive.
            using var process = Process.GetProcessById(entry.OwnerPid);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == entry.OwnerStartTicks;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// Returns null for a new operation ID. The same ID with the same input hash returns the stored
    /// result, and the same ID with another hash throws.
    /// </summary>
    private static EngineeringCommandResult? Duplicate(Snapshot snapshot, string id, string hash)
    {
        var entry = snapshot.Operations.SingleOrDefault(e => e.Operation.OperationId == id); if (entry is null) return null;
        if (entry.InputHash != hash) throw Fail("IDEMPOTENCY_CONFLICT");
        return new(entry.ResultState, entry.Operation);
    }

    private void Binding(EngineeringCommand command)
    {
        // Checks the operation ID format, that the command belongs to this session, and that the
        // payload is a JSON object, before any lock is taken.
        Id(command.OperationId); if (command.SessionId != sessionId) throw Fail("STATE_IDENTITY_MISMATCH"); if (command.Payload.ValueKind != JsonValueKind.Object) throw Fail("COMMAND_PAYLOAD_INVALID");
    }

    private static void Revision(EngineeringState state, string expected) { if (state.Revision != expected) throw Fail("REVISION_CONFLICT"); }
    /// <summary>
    /// Mutations are refused while the state needs recovery or any logged operation is still
    /// running or uncertain.
    /// </summary>
    private static void AssertIdle(Snapshot snapshot) { if (snapshot.State.Status == "recovery_required" || snapshot.Operations.Any(e => e.Operation.Status is "running" or "uncertain")) throw Fail("RECOVERY_REQUIRED"); }

    /// <summary>
    /// The limits are 1 to 128 sources with unique IDs. Customer answers are accepted only when
    /// passed in retainedAnswers; every other source must be a file or native readback source that
    /// matches its registered file.
    /// </summary>
    private void ValidateSources(EngineeringSource[] sources, EngineeringSource[]? retainedAnswers = null)
    {
        if (sources.Length == 0 || sources.Length > 128 || sources.Select(s => s.SourceId).Distinct().Count() != sources.Length) throw Fail("SOURCE_SET_INVALID");
        foreach (var source in sources)
        {
            Id(source.SourceId); Id(source.SourceRevision); SafeText(source.Locator, 1024); HashString(source.Sha256);
            // Only unchanged customer answers from the previous model generation may
            // be carried through revision. Arbitrary unverifiable evidence remains forbidden.
            if (!(source.Kind == "customer_answer" && retainedAnswers is not null && retainedAnswers.Contains(source)))
            {
                if (source.Kind is not ("file" or "native_readback") || source.Status is not ("known" or "conflict" or "missing")) throw Fail("SOURCE_INVALID");
                // Every other source is verified against its registered file.
                // Model text cannot make an arbitrary hash "known" evidence.
                if (source.Path is null || !SourceMatches(source)) throw Fail("SOURCE_CHANGED");
                if (source.DerivedFromSourceId is not null && (source.DerivedFromSourceId == source.SourceId || sources.All(s => s.SourceId != source.DerivedFromSourceId))) throw Fail("SOURCE_RELATION_INVALID");
            }
        }
        // Walks each source's parent chain and fails if any ID repeats, so derivation cycles such
        // as A from B and B from A are rejected.
        foreach (var source in sources)
        {
            var seen = new HashSet<string>();
            for (EngineeringSource? current = source; current is not null; current = current.DerivedFromSourceId is null ? null : sources.Single(s => s.SourceId == current.DerivedFromSourceId))
            {
                if (!seen.Add(current.SourceId)) throw Fail("SOURCE_RELATION_INVALID");
            }
        }
    }

    /// <summary>
    /// At most 128 references, each naming a source in the given set. An empty list is accepted
    /// only when allowEmpty is set.
    /// </summary>
    private static void SourceIds(string[] ids, EngineeringSource[] sources, bool allowEmpty = false)
    { if ((!allowEmpty && ids.Length == 0) || ids.Length > 128 || ids.Any(id => sources.All(s => s.SourceId != id))) throw Fail("SOURCE_REFERENCE_INVALID"); }

    private static void ValidateGeometry(EngineeringParameter[] parameters)
    {
        // Missing values are null, and comparisons with null are false, so checks that involve an
        // unknown dimension pass for now. For example, length 100, pitch 60 and hole 45 fail
        // because 60 + 45 > 100.
        double? P(string key) => parameters.Single(p => p.Key == key).Value;
        var length = P("length"); var width = P("width"); var hole = P("holeDiameter"); var pitch = P("holePitch");
        // Constants and first-stage checks only. holeDiameter, holeCount and
        // holePitch are mutually dependent; independently matching every legal
        // range can still create a two-hole overlap. The native transaction
        // therefore sets all dimensions and clearances together, then requires
        // a 0.01 mm geometric readback before success.
        if (hole > width || hole > length || pitch + hole > length || P("thickness") > Math.Min(length ?? double.MaxValue, width ?? double.MaxValue)) throw Fail("PARAMETER_OUT_OF_RANGE");
    }

    /// <summary>
    /// The drawing-plan profile takes any identifier key, with a finite value within ±1,000,000 and
    /// one of four units; counts must be non-negative whole numbers. The bracket profile fixes
    /// holeCount at 2 and requires every other value in mm, above 0 and at most 10000, with
    /// holePitch between 20 and 100.
    /// </summary>
    private static void Number(string key, double value, string unit, string profile = "bracket")
    {
        // Bounded custom drawing controllers: only numbers with a known
        // length/angle/count/ratio unit are accepted.
        if (profile == "drawing-plan")
        {
            Id(key);
            if (!double.IsFinite(value) || Math.Abs(value) > 1_000_000) throw Fail("PARAMETER_OUT_OF_RANGE");
            if (unit is not ("mm" or "deg" or "count" or "ratio")) throw Fail("PARAMETER_UNIT_INVALID");
            if (unit == "count" && (value < 0 || value != Math.Truncate(value))) throw Fail("PARAMETER_OUT_OF_RANGE");
            return;
        }
        if (!BracketParameters.Contains(key) || !double.IsFinite(value)) throw Fail("PARAMETER_VALUE_INVALID");
        if (key == "holeCount") { if (unit != "count" || value != 2) throw Fail("PARAMETER_OUT_OF_RANGE"); return; }
        if (unit != "mm") throw Fail("PARAMETER_UNIT_INVALID");
        if (value <= 0 || value > 10000 || key == "holePitch" && (value < 20 || value > 100)) throw Fail("PARAMETER_OUT_OF_RANGE");
    }

    /// <summary>
    /// Accepts a finite JSON number, or a string holding an invariant-culture number with an
    /// optional suffix of a space and the unit. "100 mm" gives 100, but "100mm" is rejected.
    /// </summary>
    private static double Value(JsonElement value, string unit)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && double.IsFinite(d)) return d;
        if (value.ValueKind == JsonValueKind.String)
        {
            var s = (value.GetString() ?? "").Trim();
            if (s.EndsWith(" " + unit, StringComparison.Ordinal)) s = s[..^(unit.Length + 1)].Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d)) return d;
        }
        throw Fail("PARAMETER_VALUE_INVALID");
    }

    /// <summary>
    /// The key must be present with a string value; a missing key or any other type fails with
    /// COMMAND_PAYLOAD_INVALID.
    /// </summary>
    private static string Text(JsonElement element, string key) => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw Fail("COMMAND_PAYLOAD_INVALID");
    /// <summary>
    /// Returns at most 128 distinct strings in their first-seen order. A non-string item fails the
    /// whole payload.
    /// </summary>
    private static string[] Strings(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 128) throw Fail("COMMAND_PAYLOAD_INVALID");
        return value.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()! : throw Fail("COMMAND_PAYLOAD_INVALID")).Distinct().ToArray();
    }

    /// <summary>
    /// The payload must hold exactly the listed property names, each once, with no extras.
    /// </summary>
    private static void Fields(JsonElement payload, params string[] fields)
    {
        if (payload.EnumerateObject().Count() != fields.Length || payload.EnumerateObject().Select(p => p.Name).Distinct().Count() != fields.Length || payload.EnumerateObject().Any(p => !fields.Contains(p.Name)) || fields.Any(f => !payload.TryGetProperty(f, out _))) throw Fail("COMMAND_PAYLOAD_INVALID");
    }

    /// <summary>
    /// Hashes the whole command with a normalized payload. The value becomes the parsed number, and
    /// the sourceIds and parameterKeys arrays are deduplicated and sorted ordinally. For example,
    /// ["b","a","a"] hashes as ["a","b"], and "100 mm" hashes like 100.
    /// </summary>
    private static string CommandHash(EngineeringCommand command)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(command.Payload.GetRawText())!;
        // Numeric idempotency is unit aware: 100, "100" and "100 mm" form
        // the same customer command.
        if (command.Action is "answer_question" or "update_parameter" && command.Payload.TryGetProperty("value", out var v)) node["value"] = Value(v, Text(command.Payload, "unit"));
        // Source order and duplicates are not a change in customer intent.
        // Parameter-set order is also canonicalized, while its membership and
        // every current revision/value field remain strict.
        foreach (var name in new[] { "sourceIds", "parameterKeys" }) if (node[name] is System.Text.Json.Nodes.JsonArray values)
        {
            var strings = values.Select(v => v?.GetValue<string>() ?? throw Fail("COMMAND_PAYLOAD_INVALID")).Distinct().Order(StringComparer.Ordinal).Select(v => System.Text.Json.Nodes.JsonValue.Create(v)!).ToArray();
            node[name] = new System.Text.Json.Nodes.JsonArray(strings);
        }
        return Hash(JsonSerializer.SerializeToElement(command with { Payload = JsonSerializer.SerializeToElement(node, Json) }, Json));
    }

    /// <summary>
    /// Gives 64 lowercase hex digits, the same form HashString accepts, taken over the canonical
    /// JSON bytes.
    /// </summary>
    private static string Hash(JsonElement value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) Canonical(value, writer);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Objects are written with their properties sorted by ordinal name, arrays keep their order,
    /// and scalars are written as they are, so reordered object properties hash the same.
    /// </summary>
    private static void Canonical(JsonElement value, Utf8JsonWriter writer)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); Canonical(property.Value, writer); }
            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var item in value.EnumerateArray()) Canonical(item, writer); writer.WriteEndArray(); }
        else value.WriteTo(writer);
    }

    /// <summary>
    /// Identifiers are limited to 1 to 128 ASCII letters, digits, underscores and hyphens.
    /// </summary>
    private static void Id(string id) { if (id is null || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,128}$")) throw Fail("IDENTIFIER_INVALID"); }
    /// <summary>
    /// Accepts only 64 lowercase hex digits.
    /// </summary>
    private static void HashString(string hash) { if (hash is null || !Regex.IsMatch(hash, "^[a-f0-9]{64}$")) throw Fail("SOURCE_HASH_INVALID"); }

    private sealed record Snapshot(EngineeringState State, Entry[] Operations);
    /// <summary>
    /// InputHash and ResultState drive replay in Duplicate. The owner process ID and start ticks
    /// are set only for native intents. CompletionHash is set once a native intent is closed.
    /// RecoveryReadback is kept from ReconcileStoppedNative.
    /// </summary>
    private sealed record Entry(EngineeringOperation Operation, string InputHash, EngineeringState ResultState, int OwnerPid = 0, long OwnerStartTicks = 0, string? CompletionHash = null, string? Reason = null, EngineeringRecoveryReadback? RecoveryReadback = null);

    /// <summary>
    /// Rejects empty or whitespace text, text longer than the limit, and text that matches the
    /// pattern below.
    /// </summary>
    private static void SafeText(string text, int limit)
    {
        // Length controls context pressure and the blocklist prevents source-
        // extracted lines from obviously becoming a credential-bearing receipt.
        if (string.IsNullOrWhiteSpace(text) || text.Length > limit || Regex.IsMatch(text, "(?i)(bearer\\s|sk-[a-z0-9]{8,}|api[_-]?key\\s*[=:]|authorization\\s*:)")) throw Fail("UNSAFE_TEXT");
    }

    private static EngineeringStateException Fail(string code) => new(code);
    /// <summary>
    /// Codes outside the listed set are stored as RECOVERY_REQUIRED. Each listed code gets its own
    /// fixed user-facing message, and every other code gets a default message; the readback flag is
    /// passed through unchanged.
    /// </summary>
    private static EngineeringError Error(string code, string? operationId, bool readback) => new(
        code is "SOURCE_CHANGED" or "SOURCE_CONFLICT" or "READBACK_FAILED" or "MISSING_PARAMETER" or "RECOVERY_REQUIRED" or "NATIVE_NOT_AVAILABLE" or "WINDOW_NOT_READY" or "FOCUS_LOST" or "TIMEOUT" or "CANCELLED" ? code : "RECOVERY_REQUIRED",
        code switch
        {
            "SOURCE_CHANGED" => "来源资料已变更，请核对当前依据。", "SOURCE_CONFLICT" => "参数来源存在冲突，请确认依据。", "MISSING_PARAMETER" => "当前操作所需参数尚未明确。",
            "NATIVE_NOT_AVAILABLE" => "原生建模软件当前不可用。", "WINDOW_NOT_READY" => "目标软件窗口尚未准备好。", "FOCUS_LOST" => "目标窗口失去焦点，操作已停止。",
            "TIMEOUT" => "操作超时，需要先核对实际文档。", "CANCELLED" => "操作已停止，请核对已保存的状态。", "READBACK_FAILED" => "独立读回未通过，请核对文档。", _ => "操作状态尚未核实，需要先读取实际文档。"
        }, operationId, false, readback);
}
