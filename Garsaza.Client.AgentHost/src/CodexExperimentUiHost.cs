using System.Text.Json;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Positional record: Artifacts, PendingAttachmentPaths, ConsentVersion and UpdatedAt come from the
/// session's .ui.json; a session without that file is not archived.
/// </summary>
internal sealed record ExperimentUiSession(string Id, string Title, string Workspace, IReadOnlyList<ExperimentUiMessage> Messages,
    IReadOnlyList<ExperimentUiAttachment> Attachments, IReadOnlyList<ExperimentUiArtifact> Artifacts,
    IReadOnlyList<string>? PendingAttachmentPaths = null, bool Archived = false, string? ConsentVersion = null, DateTimeOffset? UpdatedAt = null);

/// <summary>
/// The UI's view of the chat sessions under root/sessions: the engine's record through
/// CodexExperimentSessionStore ({id}.session.json) and the presentation record {id}.ui.json.
/// </summary>
internal sealed partial class CodexExperimentUiHost : IAsyncDisposable
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly string root, projectsRoot, sessions, stateRoot, skillSource;
    private readonly CodexExperimentSessionStore store;
    /// <summary>Held by a send from start to dispatch; archive and restore refuse rather than wait.</summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object gate = new();
    private CodexExperimentClient? engine;
    private string? activeSession;
    private ExperimentUiSettings settings;
    /// <summary>Counts saves; an engine made under an older revision no longer matches the settings.</summary>
    private long settingsRevision;
    private int disposed;

    /// <summary>
    /// tools, computerUse, network and skillSource are the engine's tool file, the computer-use
    /// switch, the account service's HTTP handler and the product skill pack's folder; the sessions
    /// and settings kept here use none of them, the computer-use leases the switch. stateRoot
    /// (default: root) holds per-session state and the engine's home; skillSource defaults to the
    /// engineering-tools folder beside the host's own folder.
    /// </summary>
    internal CodexExperimentUiHost(string root, string projectsRoot, string codexExecutable, string tools = "", bool computerUse = false,
        HttpMessageHandler? network = null, string? stateRoot = null, string? skillSource = null)
    {
        this.root = Path.GetFullPath(root); this.projectsRoot = Path.GetFullPath(projectsRoot);
        accountService = network is null ? new() : new(network, false);
        this.stateRoot = Path.GetFullPath(stateRoot ?? root);
        this.skillSource = skillSource ?? Path.Combine(AppContext.BaseDirectory, "..", "engineering-tools");
        sendEvents = new(ProcessEngineEvent);
        sessions = Path.Combine(this.root, "sessions");
        Directory.CreateDirectory(sessions);
        store = new(sessions);
        computerRoot = computerUse ? this.stateRoot : null;
        var saved = Path.Combine(this.root, "settings.json");
        settings = File.Exists(saved) ? JsonSerializer.Deserialize<ExperimentUiSettings>(File.ReadAllText(saved), JsonLineServer.Json)!
            : new(codexExecutable, this.projectsRoot, "garsaza-ai", "");
    }

    internal event Action<ExperimentUiEvent>? Updated;
    internal ExperimentUiSettings Settings { get { lock (gate) return settings; } }
    internal bool HasEngine => engine is not null;
    internal bool Running => engine?.IsBusy == true;
    /// <summary>The session the UI has open; an archived one is never current.</summary>
    internal ExperimentUiSession? Current => activeSession is { } id && Read(id) is { Archived: false } session ? session : null;

    internal void SaveSettings(ExperimentUiSettings value)
    {
        lock (gate)
        {
            Write(Path.Combine(root, "settings.json"), JsonSerializer.Serialize(value, JsonLineServer.Json));
            settings = value; settingsRevision++;
        }
    }

    internal ExperimentUiSession CreateSession()
    {
        var id = Guid.NewGuid().ToString("N");
        var workspace = Path.Combine(projectsRoot, id);
        Directory.CreateDirectory(Path.Combine(workspace, "outputs"));
        var now = DateTimeOffset.UtcNow;
        store.Save(new(id, "新对话", workspace, null, null, "idle", now, now));
        OpenComputer(id);
        activeSession = id;
        return Read(id);
    }

    /// <summary>Reads the session and makes it current; archived sessions open read-only and no engine starts.</summary>
    internal ExperimentUiSession LoadSession(string id)
    {
        var session = Read(id);
        if (!session.Archived) OpenComputer(id);
        activeSession = id;
        return session;
    }

    /// <summary>Only in the flag's default direction (false) are archived sessions left out.</summary>
    internal IReadOnlyList<ExperimentUiSession> ListSessions(bool archived = false) =>
        [.. Directory.EnumerateFiles(sessions, "*.session.json").Select(path => Path.GetFileName(path)[..^".session.json".Length])
            .Where(id => Guid.TryParseExact(id, "N", out _)).Select(Read).Where(session => session.Archived == archived)
            .OrderByDescending(session => session.UpdatedAt)];

    internal ExperimentUiSession ArchiveSession(string id) => SetArchived(id, true);
    internal ExperimentUiSession RestoreSession(string id) => SetArchived(id, false);

    /// <summary>
    /// Only Archived in {id}.ui.json changes; the session record, its events and its files stay as
    /// they are, and setting the flag it already has writes nothing.
    /// </summary>
    private ExperimentUiSession SetArchived(string id, bool archived)
    {
        Existing(id);
        if (!lifecycle.Wait(0)) throw new IOException("SESSION_BUSY");
        try
        {
            if (engine?.IsBusy == true) throw new IOException("SESSION_BUSY");
            var metadata = Metadata(id);
            if (metadata.Archived != archived) Write(MetadataPath(id), JsonSerializer.Serialize(metadata with { Archived = archived }));
            if (archived && activeSession == id) activeSession = null;
            return Read(id);
        }
        finally { lifecycle.Release(); }
    }

    private ExperimentUiSession Read(string id)
    {
        Existing(id);
        var session = store.Read(id);
        var metadata = Metadata(id);
        return new(id, session.Title, session.WorkspaceRoot, metadata.Messages ?? [], metadata.Attachments ?? [], [],
            metadata.PendingAttachmentPaths ?? [], metadata.Archived, metadata.ConsentVersion, metadata.UpdatedAt ?? session.UpdatedAt);
    }

    /// <summary>Ids are "N" Guids, so no id can name a path outside root/sessions.</summary>
    private string Existing(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new IOException("SESSION_ID_INVALID");
        var path = Path.Combine(sessions, id + ".session.json");
        return File.Exists(path) ? path : throw new FileNotFoundException("SESSION_NOT_FOUND", path);
    }

    private string MetadataPath(string id) => Path.Combine(sessions, id + ".ui.json");
    /// <summary>Written PascalCase; read case-insensitively so older camelCase records still load.</summary>
    private SessionMetadata Metadata(string id) => File.Exists(MetadataPath(id))
        ? JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(MetadataPath(id)), ReadOptions)! : new([], [], [], null, null);

    private static void Write(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        try { if (Interlocked.Exchange(ref computer, null) is { } lease) await lease.DisposeAsync(); }
        finally { if (Interlocked.Exchange(ref engine, null) is { } running) await running.DisposeAsync(); }
    }

    private sealed record SessionMetadata(IReadOnlyList<ExperimentUiMessage>? Messages, IReadOnlyList<ExperimentUiAttachment>? Attachments,
        IReadOnlyList<string>? PendingAttachmentPaths, string? ConsentVersion, DateTimeOffset? UpdatedAt, bool Archived = false);
}
