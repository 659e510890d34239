using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>A customer command as the UI sends it; the session comes from the call.</summary>
internal sealed record EngineeringCommand(string ObjectId, string OperationId, string ExpectedRevision, string Action, JsonElement Payload);
/// <summary>The projected state after a command and the operation that made it.</summary>
internal sealed record EngineeringCommandOutcome(JsonElement State, JsonElement Operation, JsonElement? Detail = null);

/// <summary>The engineering task of a chat session as the host and the UI use it.</summary>
internal interface IEngineeringProjectAdapter
{
    /// <summary>Session id and the new state revision.</summary>
    event Action<string, string>? Changed;
    Task<JsonElement> ModelCallAsync(ExperimentUiSession session, string tool, JsonElement args, CancellationToken cancellationToken = default);
    Task<EngineeringCommandOutcome> CommandAsync(ExperimentUiSession session, EngineeringCommand command, CancellationToken cancellationToken = default);
    Task AnswerAsync(ExperimentUiSession session, string requestId, string questionId, string answer, CancellationToken cancellationToken);
    JsonElement? Read(ExperimentUiSession session);
    void EnableTurn(ExperimentUiSession session);
    void DisableTurn(string sessionId);
}

/// <summary>The native CAD helper: one helper tool called for one operation under a control generation.</summary>
internal interface IEngineeringNativeTransport
{
    Task<JsonElement> CallAsync(EngineeringContext context, string tool, JsonObject request, long generation, CancellationToken cancellationToken);
}

/// <summary>
/// The model's engineering_* tools and the customer's commands over Core's EngineeringStateStore,
/// one task per chat session; trusted state lives in EngineeringContext, outside the workspace.
/// </summary>
internal sealed partial class ProductionEngineeringProjectAdapter(string hostRoot, Func<string> nativeConfigPath, IEngineeringNativeTransport? transport = null) : IEngineeringProjectAdapter
{
    internal static readonly string[] ParameterKeys = ["length", "width", "thickness", "holeDiameter", "holeCount", "holePitch"];
    private static readonly Dictionary<string, string> Labels = new() { ["length"] = "长度", ["width"] = "宽度", ["thickness"] = "厚度", ["holeDiameter"] = "孔径", ["holeCount"] = "孔数", ["holePitch"] = "孔中心距" };
    private readonly Dictionary<string, EngineeringContext> contexts = [];
    /// <summary>The native CAD helper; by default the one the saved settings name (EngineeringNativeTransport).</summary>
    private readonly IEngineeringNativeTransport transport = transport ?? new EngineeringNativeTransport(hostRoot, nativeConfigPath);

    public event Action<string, string>? Changed;
    /// <summary>Session id and the step a native run has reached.</summary>
    internal event Action<string, string>? NativeProgress;

    /// <summary>The native host configuration the runs use (JSON: workspaceRoot, templates, interop folder).</summary>
    internal Func<string> NativeConfigPath { get; } = nativeConfigPath;

    /// <summary>The tools as the engine's dynamic tools: name, description and the argument names each requires.</summary>
    internal static JsonElement[] Tools =>
    [
        Tool("engineering_plan_schema", "读取按图建模方案的字段契约。"),
        Tool("engineering_project_read", "读取本会话已保存的工程状态、方案、参数、问题和答案。"),
        Tool("engineering_initialize_requirement", "仅旧固定支架任务：以客户消息建立工程任务。", "operationId", "objectId", "messageIndex"),
        Tool("engineering_propose_drawing_plan", "登记按图建模方案、动态参数与原图依据。", "operationId", "objectId", "messageIndex", "attachmentPaths", "plan"),
        Tool("engineering_revise_drawing_plan", "修订已有方案，保留已知尺寸和答案。", "operationId", "objectId", "expectedRevision", "messageIndex", "attachmentPaths", "plan"),
        Tool("engineering_native_code", "客户确认参数后，以受支持的动作代码在原生软件中建模并读回。", "requestId", "objectId", "revision", "parameterRevision", "sourceRevision", "application", "code"),
        Tool("engineering_native_code_status", "读取一次原生执行的当前状态；参数或文件变化后为 stale。", "requestId"),
        Tool("engineering_native_action", "旧固定支架任务的原生动作。", "requestId", "objectId", "revision", "parameterRevision", "sourceRevision", "action"),
        Tool("engineering_inspect_recovery", "停止或中断后只读检查实际文档，等待客户确认恢复。", "operationId", "objectId", "expectedRevision", "priorOperationId"),
        Tool("engineering_read_drawing", "读取已登记的图纸附件（DWG/DXF/PNG/JPEG），返回各图页的预览图片；读取不等于理解图纸。", "operation", "path", "pageIndex", "maxPages"),
        Tool("engineering_preview_native_result", "原生执行核验后，获取该次保存文件的正视、俯视、右视和等轴视图。", "requestId", "codeRunId")
    ];
    private static JsonElement Tool(string name, string description, params string[] required) => JsonSerializer.SerializeToElement(new
    {
        type = "function", name, description,
        inputSchema = new { type = "object", properties = required.ToDictionary(p => p, _ => new { }), required, additionalProperties = false }
    });

    internal EngineeringContext Context(ExperimentUiSession session) { lock (contexts) return contexts.TryGetValue(session.Id, out var found) ? found : contexts[session.Id] = new(hostRoot, session); }

    public void EnableTurn(ExperimentUiSession session) => Context(session).EnableTurn();
    public void DisableTurn(string sessionId) { EngineeringContext? context; lock (contexts) contexts.TryGetValue(sessionId, out context); context?.DisableTurn(); }

    public JsonElement? Read(ExperimentUiSession session) { var context = Context(session); return context.Store().Read() is { } state ? Project(context, state) : null; }

    /// <summary>The callers' name for AnswerAsync.</summary>
    internal Task PersistRuntimeAnswerAsync(ExperimentUiSession session, string requestId, string questionId, string answer, CancellationToken cancellationToken = default) =>
        AnswerAsync(session, requestId, questionId, answer, cancellationToken);

    /// <summary>
    /// confirm_recovery closes a stopped native run (and announces it); the other actions go to the
    /// store's customer command, announced by the caller (AnswerAsync, or the UI's command below).
    /// </summary>
    public async Task<EngineeringCommandOutcome> CommandAsync(ExperimentUiSession session, EngineeringCommand command, CancellationToken cancellationToken = default)
    {
        var context = Context(session); context.RegisterAttachments(session);
        if (command.Action == "confirm_recovery") return await Task.Run(() => ConfirmRecovery(context, command), cancellationToken);
        var result = await Task.Run(() => context.Store().ApplyCustomerCommand(new(session.Id, command.ObjectId, command.OperationId, command.ExpectedRevision, command.Action, command.Payload)), cancellationToken);
        return new(Project(context, result.State), JsonSerializer.SerializeToElement(result.Operation, EngineeringStateStore.Json));
    }

    /// <summary>The customer's command from the UI: its change is announced once.</summary>
    async Task<EngineeringCommandOutcome> IEngineeringProjectAdapter.CommandAsync(ExperimentUiSession session, EngineeringCommand command, CancellationToken cancellationToken)
    {
        var outcome = await CommandAsync(session, command, cancellationToken);
        if (command.Action != "confirm_recovery") Changed?.Invoke(session.Id, outcome.State.GetProperty("revision").GetString()!);
        return outcome;
    }

    /// <summary>One engineering_* tool for the model; a refusal is answered as {error:{code, message}}.</summary>
    public async Task<JsonElement> ModelCallAsync(ExperimentUiSession session, string tool, JsonElement args, CancellationToken cancellationToken = default)
    {
        try
        {
            var context = Context(session); context.RegisterAttachments(session);
            return tool switch
            {
                "engineering_plan_schema" => DrawingPlanContract.Describe(),
                "engineering_project_read" => JsonSerializer.SerializeToElement(new { state = Read(session), plan = File.Exists(PlanFile(context)) ? StoredPlan(context) : (JsonElement?)null }, EngineeringStateStore.Json),
                "engineering_initialize_requirement" => await Task.Run(() => Initialize(context, session, args), cancellationToken),
                "engineering_propose_drawing_plan" or "engineering_revise_drawing_plan" => await Task.Run(() => Plan(context, session, args, tool == "engineering_revise_drawing_plan"), cancellationToken),
                "engineering_native_code" or "engineering_native_action" => await NativeAsync(context, tool, args, cancellationToken),
                "engineering_native_code_status" => await Task.Run(() => NativeStatus(context, args), cancellationToken),
                "engineering_inspect_recovery" => await InspectRecoveryAsync(context, args, cancellationToken),
                "engineering_read_drawing" => await ReadDrawingAsync(context, session, args, cancellationToken),
                "engineering_preview_native_result" => await PreviewNativeAsync(context, args, cancellationToken),
                _ => throw new IOException("TOOL_NOT_SUPPORTED")
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            var code = exception is UnauthorizedAccessException ? "LOCAL_FILE_ACCESS_DENIED"
                : exception is IOException && Regex.IsMatch(exception.Message, "^[A-Z][A-Z0-9_]{2,80}$") ? exception.Message
                : exception is IOException ? "LOCAL_OPERATION_FAILED" : "ENGINEERING_PARAMETER_INVALID";
            return JsonSerializer.SerializeToElement(new { error = new { code, message = SafeMessage(code) } });
        }
    }

    /// <summary>
    /// A fixed bracket task from one customer message: the values the message states plainly are
    /// known, each other key gets an open question.
    /// </summary>
    private JsonElement Initialize(EngineeringContext context, ExperimentUiSession session, JsonElement args)
    {
        EngineeringProtocol.Exact(args, "operationId", "objectId", "messageIndex");
        var operation = RequiredId(args, "operationId");
        var (source, text) = MessageSource(context, session, args, operation);
        var values = ExplicitRequirementValues(text);
        EngineeringParameter[] parameters = [.. ParameterKeys.Select(key => values.TryGetValue(key, out var value)
            ? new EngineeringParameter(key, value, Unit(key), [source.SourceId], "known", "", Labels[key])
            : new EngineeringParameter(key, null, Unit(key), [], "missing", "", Labels[key]))];
        var state = context.Store().Initialize(RequiredId(args, "objectId"), operation, [source], parameters, Questions(parameters));
        Notify(context, state);
        return JsonSerializer.SerializeToElement(new { state = Project(context, state) }, EngineeringStateStore.Json);
        static string Unit(string key) => key == "holeCount" ? "count" : "mm";
    }

    /// <summary>
    /// A model-proposed drawing plan: its numbers stay unconfirmed, a null value gets a question. A
    /// revision keeps the current value (and its sources) of every key the new plan leaves null.
    /// </summary>
    private JsonElement Plan(EngineeringContext context, ExperimentUiSession session, JsonElement args, bool revise)
    {
        EngineeringProtocol.Exact(args, ["operationId", "objectId", .. revise ? ["expectedRevision"] : Array.Empty<string>(), "messageIndex", "attachmentPaths", "plan"]);
        var plan = args.GetProperty("plan"); DrawingPlanContract.Validate(plan);
        var operation = RequiredId(args, "operationId"); var objectId = RequiredId(args, "objectId");
        // The plan is kept create-new under its operation id: a repeat with another plan is refused.
        var record = Path.Combine(context.Directory, "plan-" + operation + ".json");
        if (!File.Exists(record)) Atomic(record, plan);
        else if (!JsonElement.DeepEquals(JsonDocument.Parse(File.ReadAllText(record)).RootElement, plan)) throw new IOException("IDEMPOTENCY_CONFLICT");
        var (message, _) = MessageSource(context, session, args, operation);
        EngineeringSource[] given = [message, .. args.GetProperty("attachmentPaths").EnumerateArray().Select(p => FileSource(context, p.GetString()!, "attachment:" + Path.GetFileName(p.GetString()!)))];
        var store = context.Store();
        var current = revise ? store.Read() ?? throw new IOException("STATE_NOT_INITIALIZED") : null;
        if (current is not null && current.ObjectId != objectId) throw new IOException("STATE_IDENTITY_MISMATCH");
        EngineeringParameter[] parameters = [.. plan.GetProperty("parameters").EnumerateArray().Select(p =>
        {
            var key = p.GetProperty("key").GetString()!; var unit = p.GetProperty("unit").GetString()!; var label = p.GetProperty("label").GetString();
            var kept = current?.Parameters.SingleOrDefault(c => c.Key == key && c.Value is not null && c.Unit == unit);
            return p.GetProperty("value").ValueKind == JsonValueKind.Number ? new EngineeringParameter(key, p.GetProperty("value").GetDouble(), unit, [.. given.Select(s => s.SourceId)], "known", "", label)
                : kept is not null ? kept with { Label = label } : new EngineeringParameter(key, null, unit, [], "missing", "", label);
        })];
        var cited = parameters.SelectMany(p => p.SourceIds).ToHashSet();
        EngineeringSource[] sources = [.. given, .. (current?.Sources ?? []).Where(s => cited.Contains(s.SourceId) && given.All(g => g.SourceId != s.SourceId))];
        var state = revise ? store.ReviseDrawingPlan(operation, RequiredText(args, "expectedRevision"), sources, parameters, Questions(parameters))
            : store.Initialize(objectId, operation, sources, parameters, Questions(parameters), "drawing-plan");
        // The plan in force is the one whose state is the current head.
        if (store.Read()?.Revision == state.Revision) Atomic(PlanFile(context), new { operationId = operation, plan });
        Notify(context, state);
        return JsonSerializer.SerializeToElement(new { state = Project(context, state) }, EngineeringStateStore.Json);
    }

    private static EngineeringQuestion[] Questions(EngineeringParameter[] parameters) =>
        [.. parameters.Where(p => p.Value is null).Select(p => new EngineeringQuestion("q-" + p.Key, [p.Key], $"请提供{p.Label ?? p.Key}（{p.Unit}）。", [], [], [], "open"))];

    /// <summary>
    /// The customer message at messageIndex, kept as a registered requirement file in the workspace
    /// so the task's source is the customer's text and not the model's.
    /// </summary>
    private static (EngineeringSource Source, string Text) MessageSource(EngineeringContext context, ExperimentUiSession session, JsonElement args, string operation)
    {
        var index = args.GetProperty("messageIndex").GetInt32();
        if (index < 0 || index >= session.Messages.Count || session.Messages[index].Role != "user") throw new IOException("CUSTOMER_MESSAGE_REQUIRED");
        var relative = ".garsaza/requirements/" + operation + ".json";
        var path = context.Scope.Resolve(relative);
        var content = JsonSerializer.SerializeToUtf8Bytes(new { sessionId = session.Id, messageIndex = index, text = session.Messages[index].Text }, EngineeringStateStore.Json);
        if (!File.Exists(path)) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); using var stream = new FileStream(path, FileMode.CreateNew); stream.Write(content); }
        else if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(content)) throw new IOException("IDEMPOTENCY_CONFLICT");
        context.Register(relative, HashFile(path));
        return (FileSource(context, relative, "message:" + index), session.Messages[index].Text);
    }

    /// <summary>A registered file as a source; its ids come from its path and bytes, so a repeated call builds the same source.</summary>
    private static EngineeringSource FileSource(EngineeringContext context, string path, string locator)
    {
        var relative = context.Relative(path);
        if (!context.Registered(relative)) throw new IOException("UNREGISTERED_PATH");
        var sha = HashFile(context.Scope.Resolve(relative));
        return new("file-" + HashText(relative)[..32], "file", sha, HashText(sha)[..32], locator, "known", null, relative);
    }

    /// <summary>
    /// A registered attachment drawn as the host draws attachments (AttachmentPreview), one page a file; the page's
    /// image goes into the workspace under a name made of the source's hash and the page, so the same call gives the
    /// same answer. It reads only: the drawing is not understood and no state is made.
    /// </summary>
    private static async Task<JsonElement> ReadDrawingAsync(EngineeringContext context, ExperimentUiSession session, JsonElement args, CancellationToken cancellationToken)
    {
        EngineeringProtocol.Exact(args, "operation", "path", "pageIndex", "maxPages");
        if (RequiredText(args, "operation") != "read" || args.GetProperty("pageIndex").GetInt32() != 0 || args.GetProperty("maxPages").GetInt32() < 1) throw new IOException("ENGINEERING_PARAMETER_INVALID");
        var relative = context.Relative(RequiredText(args, "path"));
        var attachment = session.Attachments.FirstOrDefault(a => context.Relative(a.FullPath) == relative);
        if (attachment is null || !context.Registered(relative)) throw new IOException("UNREGISTERED_PATH");
        RequireRegistered(context, relative, attachment.Sha256);
        var preview = await AttachmentPreview.CreateAsync(ValidatedAttachment.Of(session, attachment.FullPath), session.Workspace, cancellationToken);
        string? image = null, sha256 = null;
        if (preview.DataUrl.Length > 0)
        {
            image = $".garsaza/drawing-pages/{attachment.Sha256[..32]}-0{(preview.MediaType == "image/jpeg" ? ".jpg" : ".png")}";
            var path = context.Scope.Resolve(image); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temp, Convert.FromBase64String(preview.DataUrl[(preview.DataUrl.IndexOf(',') + 1)..])); File.Move(temp, path, true);
            sha256 = HashFile(path);
        }
        return JsonSerializer.SerializeToElement(new { path = relative, pages = new[] { new { pageIndex = 0, preview.Kind, preview.MediaType, image, sha256, preview.Note } },
            nextPageStart = (int?)null, drawingUnderstood = false }, EngineeringStateStore.Json);
    }

    private static string PlanFile(EngineeringContext context) => Path.Combine(context.Directory, "drawing-plan.json");
    private static JsonElement StoredPlan(EngineeringContext context) => JsonDocument.Parse(File.ReadAllText(PlanFile(context))).RootElement.GetProperty("plan").Clone();

    /// <summary>
    /// The gate before any native process: the arguments name the current state, every parameter
    /// is confirmed by the customer, a drawing plan has nothing unresolved, the turn is still
    /// allowed and the action code is one the host supports. The run itself is RunNative's.
    /// </summary>
    private async Task<JsonElement> NativeAsync(EngineeringContext context, string tool, JsonElement args, CancellationToken cancellationToken)
    {
        var code = tool == "engineering_native_code";
        EngineeringProtocol.Exact(args, ["requestId", "objectId", "revision", "parameterRevision", "sourceRevision", .. code ? ["application", "code"] : new[] { "action" }]);
        RequiredId(args, "requestId");
        var state = await Task.Run(() => context.Store().Read() ?? throw new IOException("STATE_NOT_INITIALIZED"), cancellationToken);
        if (NativeReplay(context, state, args) is { } replay) return replay;
        if (!code && state.Profile == "drawing-plan") throw new IOException("PLAN_REQUIRES_NATIVE_CODE");
        if (state.ObjectId != RequiredId(args, "objectId") || state.Revision != RequiredText(args, "revision") || state.ParameterRevision != RequiredText(args, "parameterRevision") || state.SourceRevision != RequiredText(args, "sourceRevision")) throw new IOException("REVISION_CONFLICT");
        if (EngineeringStateStore.Readiness(state, code ? "create_model" : RequiredText(args, "action")).UnconfirmedParameters.Length > 0) throw new IOException("PARAMETERS_NOT_CONFIRMED");
        if (code && state.Profile == "drawing-plan" && StoredPlan(context).GetProperty("unresolved").GetArrayLength() > 0) throw new IOException("PLAN_UNRESOLVED");
        var generation = context.CaptureGeneration();
        if (code) ValidateActionCode(RequiredText(args, "application"), RequiredText(args, "code"), state.Profile);
        Task<JsonElement>? run = null;
        RunNative(context, state, tool, args, generation, cancellationToken, ref run);
        return await (run ?? throw new IOException("NATIVE_NOT_AVAILABLE"));
    }

    /// <summary>Sets run to the native run of a tool that passed the gate (the native part of this class).</summary>
    partial void RunNative(EngineeringContext context, EngineeringState state, string tool, JsonElement args, long generation, CancellationToken cancellationToken, ref Task<JsonElement>? run);

    /// <summary>Only these action programs reach the compiler: the fixed steps of a drawing plan, or of a bracket in its application.</summary>
    internal static string ValidateActionCode(string application, string code, string profile)
    {
        var normalized = code.Replace("\r\n", "\n");
        var allowed = profile == "drawing-plan" ? "ctx.BuildPlan();\nctx.CreateDrawing();\nctx.Verify();"
            : application == "solidworks" ? "ctx.CreatePart();\nctx.CreateDrawing();\nctx.Verify();"
            : application == "autocad" ? "ctx.CreateDrawing();\nctx.Verify();" : null;
        return normalized == allowed ? normalized : throw new IOException("ACTION_CODE_NOT_SUPPORTED");
    }

    /// <summary>
    /// The state as the UI and the model see it: a verified native receipt of the current revisions
    /// whose files are unchanged completes the task with its files, a changed file makes it stale,
    /// a receipt of unknown outcome requires recovery; a recovery awaiting the customer is added.
    /// </summary>
    internal JsonElement Project(EngineeringContext context, EngineeringState state)
    {
        var node = JsonSerializer.SerializeToNode(state, EngineeringStateStore.Json)!.AsObject();
        foreach (var directory in Directory.EnumerateDirectories(context.Directory, "code-*"))
        {
            var path = Path.Combine(directory, "receipt.json");
            if (!File.Exists(path)) continue;
            var receipt = JsonNode.Parse(File.ReadAllText(path))!;
            var status = receipt["status"]?.GetValue<string>();
            if (status is "uncertain" or "running") { node["status"] = "recovery_required"; continue; }
            if (status != "verified" || receipt["parameterRevision"]?.GetValue<string>() != state.ParameterRevision || receipt["sourceRevision"]?.GetValue<string>() != state.SourceRevision) continue;
            var id = Path.GetFileName(directory)["code-".Length..];
            var evidence = "outputs/native-actions/" + id + "/readback.json";
            var trusted = Path.Combine(directory, "readback.json");
            (string Kind, string Path, string? Sha)[] files = [.. receipt["results"]!.AsArray().Select(r => ("native_document", r!["path"]!.GetValue<string>(), (string?)r["sha256"]!.GetValue<string>())),
                ("evidence", evidence, File.Exists(trusted) ? HashFile(trusted) : null)];
            var current = files.All(f => f.Sha is not null && File.Exists(context.Scope.Resolve(f.Path)) && HashSavedNativeFile(context.Scope.Resolve(f.Path)) == f.Sha);
            if (node["status"]?.GetValue<string>() == "recovery_required") continue;
            node["status"] = current ? "completed" : "stale";
            // A file the store already lists as an artifact (a run reconciled there) is not listed twice.
            if (current) foreach (var file in files.Where(f => node["artifacts"]!.AsArray().All(a => a!["path"]!.GetValue<string>() != f.Path))) node["artifacts"]!.AsArray().Add(new JsonObject { ["artifactId"] = id + "-" + file.Kind, ["objectId"] = state.ObjectId, ["kind"] = file.Kind, ["path"] = file.Path, ["sha256"] = file.Sha, ["status"] = "current" });
        }
        if (RecoveryProjection(context, state) is { } recovery) node["recovery"] = recovery;
        var session = new ExperimentUiSession(context.SessionId, "", context.Scope.Root, [], [], []);
        return EngineeringProtocol.ValidateState(session, JsonSerializer.SerializeToElement(node))!.Value;
    }

    internal void Notify(EngineeringContext context, EngineeringState state) => Changed?.Invoke(context.SessionId, state.Revision);

    internal static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    internal static string HashFile(string path) => PlatePlanStore.HashFile(path);
    /// <summary>A native file may still be open in its application, so it is read sharing writes.</summary>
    internal static string HashSavedNativeFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>JSON (the store's options) to a temp file, then moved over the target.</summary>
    internal static void Atomic(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, EngineeringStateStore.Json));
        File.Move(temp, path, true);
    }

    /// <summary>An id as the store accepts it.</summary>
    internal static string RequiredId(JsonElement args, string name) =>
        RequiredText(args, name) is var id && Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$") ? id : throw new IOException("ENGINEERING_PARAMETER_INVALID");
    private static string RequiredText(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : throw new IOException("ENGINEERING_PARAMETER_INVALID");

    /// <summary>Evidence is written create-new into the workspace and registered with its hash.</summary>
    internal static void WriteNewEvidence(EngineeringContext context, string relative, JsonElement value)
    {
        var path = context.Scope.Resolve(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(JsonSerializer.SerializeToUtf8Bytes(value, EngineeringStateStore.Json));
        context.Register(relative, HashFile(path));
    }

    internal static void RequireRegistered(EngineeringContext context, string path, string sha256)
    {
        if (!context.Registered(path) || HashFile(context.Scope.Resolve(context.Relative(path))) != sha256) throw new IOException("SOURCE_CHANGED");
    }

    /// <summary>What every helper request carries: the operation and the state revisions it acts on.</summary>
    internal static JsonObject Common(EngineeringState state, string operationId) => new()
    {
        ["operationId"] = operationId, ["sessionId"] = state.SessionId, ["objectId"] = state.ObjectId, ["revision"] = state.Revision,
        ["parameterRevision"] = state.ParameterRevision, ["sourceRevision"] = state.SourceRevision
    };

    /// <summary>A helper answer counts only as a success of this tool for this request's operation; else its own code, or NATIVE_RESULT_INVALID.</summary>
    internal static void Successful(JsonElement response, string tool, JsonObject request)
    {
        if (response.ValueKind == JsonValueKind.Object && response.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
            Member(response, "tool") == tool && Member(response, "operationId") == request["operationId"]!.GetValue<string>()) return;
        throw new IOException(response.ValueKind == JsonValueKind.Object && response.TryGetProperty("error", out var error) && Member(error, "code") is { } code && Regex.IsMatch(code, "^[A-Z][A-Z0-9_]{2,80}$") ? code : "NATIVE_RESULT_INVALID");
    }

    /// <summary>The answer is bound to the operation, object and control generation it was authorized for, and to the audit receipt of that call.</summary>
    internal static void VerifyNativeExecutionBinding(EngineeringContext context, string operationId, string objectId, long generation, JsonElement response)
    {
        var binding = response.GetProperty("execution");
        var receipt = Path.Combine(AuditRun(context, operationId), "receipt.json");
        if (Member(binding, "operationId") != operationId || Member(binding, "objectId") != objectId || binding.GetProperty("controlGeneration").GetInt64() != generation ||
            !File.Exists(receipt) || Member(binding, "receiptSha256") != HashFile(receipt)) throw new IOException("TOOL_RESULT_SCOPE_MISMATCH");
    }

    /// <summary>The saved model (and drawing, when required) named by the result are the files with the given hashes, inside the workspace.</summary>
    internal static void ValidateDocuments(EngineeringContext context, EngineeringState state, JsonElement result, string modelHash, string drawingHash, bool requireDrawing)
    {
        var documents = result.GetProperty("documents");
        foreach (var (kind, sha) in requireDrawing ? new[] { ("model", modelHash), ("drawing", drawingHash) } : [("model", modelHash)])
        {
            var path = documents.GetProperty(kind).GetString()!;
            if (HashSavedNativeFile(context.Scope.Resolve(context.Relative(path))) != sha) throw new IOException("READBACK_FAILED");
        }
        if (Member(result, "objectId") != state.ObjectId) throw new IOException("TOOL_RESULT_SCOPE_MISMATCH");
    }

    private static string? Member(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;
}
