using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Tasks;
using static Garsaza.Client.Desktop.Experiment.ProductionEngineeringProjectAdapter;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// The native CAD helper: the program the saved settings name (CadBridgeExecutable in hostRoot/settings.json,
/// read at each call), started once a call in the native host protocol (NativeRunner):
/// <c>helper TOOL CONFIGURATION REQUEST</c>. REQUEST is request.json in the operation's audit folder
/// (Audit/op-HashText(operationId), outside the workspace): the adapter's request plus controlGeneration,
/// workspace, auditRoot and recoveryDecisions. The helper writes its documents into the workspace folder the
/// request names and its answer, one JSON object, to native-result.json beside the request. Around it the audit
/// folder gets intent.json (before the start), helper-process.json (pid and start time, then the exit code),
/// started.json, and receipt.json once an answer came back; the answer gets the execution binding. A helper that
/// exits without an answer leaves no receipt: its outcome stays unknown until recovery, whose inspection first
/// writes recovery-inferred-receipt.json for it.
/// </summary>
internal sealed class EngineeringNativeTransport(string hostRoot, Func<string> configuration) : IEngineeringNativeTransport
{
    /// <summary>Set by the acceptance runs' start: the host's data folder, whose saved settings name the helper in place of hostRoot's.</summary>
    internal static string? HostDataFolder { get; set; }

    public async Task<JsonElement> CallAsync(EngineeringContext context, string tool, JsonObject request, long generation, CancellationToken cancellationToken)
    {
        var operation = request["operationId"]!.GetValue<string>(); var objectId = request["objectId"]!.GetValue<string>();
        // Only the operation that native-control.json authorizes, under this generation, reaches the helper.
        using (var control = JsonDocument.Parse(File.ReadAllText(context.Control)))
        {
            var c = control.RootElement;
            if (!c.GetProperty("enabled").GetBoolean() || c.GetProperty("generation").GetInt64() != generation || c.GetProperty("operationId").GetString() != operation || c.GetProperty("objectId").GetString() != objectId)
                throw new IOException("CANCELLED");
        }
        var settings = Path.Combine(HostDataFolder ?? hostRoot, "settings.json"); var config = configuration();
        var helper = File.Exists(settings) ? JsonSerializer.Deserialize<ExperimentUiSettings>(File.ReadAllText(settings), JsonLineServer.Json)!.CadBridgeExecutable : "";
        if (string.IsNullOrEmpty(helper) || !File.Exists(config)) throw new IOException("NATIVE_NOT_AVAILABLE");
        request["controlGeneration"] = generation; request["workspace"] = context.Scope.Root; request["auditRoot"] = context.Audit; request["recoveryDecisions"] = context.RecoveryDecisions;
        if (request["uncertainOperationId"]?.GetValue<string>() is { } uncertain) Infer(AuditRun(context, uncertain));
        var run = AuditRun(context, operation); Directory.CreateDirectory(run);
        CreateNew(Path.Combine(run, "intent.json"), new { tool, operationId = operation, objectId, generation, request });
        var file = Path.Combine(run, "request.json"); Atomic(file, request);
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = run };
        foreach (var argument in new[] { tool, config, file }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("NATIVE_HOST_START_FAILED");
        long? startFileTime = null;
        try { startFileTime = process.StartTime.ToUniversalTime().ToFileTimeUtc(); } catch (InvalidOperationException) { }
        var lifecycle = Path.Combine(run, "helper-process.json");
        Atomic(lifecycle, new { pid = process.Id, startFileTime, exited = false });
        CreateNew(Path.Combine(run, "started.json"), new { operationId = operation, tool, pid = process.Id, generation });
        using (cancellationToken.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
            await process.WaitForExitAsync(CancellationToken.None);
        Atomic(lifecycle, new { pid = process.Id, startFileTime, exited = true, exitCode = process.ExitCode });
        cancellationToken.ThrowIfCancellationRequested();
        var result = Path.Combine(run, "native-result.json");
        if (process.ExitCode != 0 || !File.Exists(result)) throw new IOException("NATIVE_HOST_FAILED");
        var answer = JsonNode.Parse(File.ReadAllBytes(result))!.AsObject();
        var receipt = Path.Combine(run, "receipt.json");
        CreateNew(receipt, new { operationId = operation, tool, status = answer["ok"]?.GetValueKind() == JsonValueKind.True ? "succeeded" : "failed", resultSha256 = HashFile(result) });
        answer["execution"] = new JsonObject { ["operationId"] = operation, ["objectId"] = objectId, ["controlGeneration"] = generation, ["receiptSha256"] = HashFile(receipt) };
        return JsonSerializer.SerializeToElement(answer);
    }

    /// <summary>A started call that left no receipt gets, once, the receipt its exit implies: outcome unknown.</summary>
    private static void Infer(string run)
    {
        var lifecycle = Path.Combine(run, "helper-process.json"); var inferred = Path.Combine(run, "recovery-inferred-receipt.json");
        if (File.Exists(lifecycle) && !File.Exists(Path.Combine(run, "receipt.json")) && !File.Exists(inferred))
            CreateNew(inferred, new { status = "uncertain", helperLifecycleSha256 = HashFile(lifecycle) });
    }

    /// <summary>An audit record is written once: a second call of one operation is refused.</summary>
    private static void CreateNew(string path, object value)
    {
        if (File.Exists(path)) throw new IOException("IDEMPOTENCY_CONFLICT");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(JsonSerializer.SerializeToUtf8Bytes(value, EngineeringStateStore.Json));
    }
}
