/*
 * Drives a bracket task through ProductionEngineeringProjectAdapter. The steps are: initialize
 * from a chat message, confirm the parameters, run native code, read back and preview the result,
 * and recover from a run that the host stopped. ConfirmedBracket writes the host settings, creates
 * a session, enables a turn and confirms the parameters. Each test then continues from the
 * adapter, session and confirmed state that it returns. Each model call returns JSON whose state
 * supplies the revision fields for the next call, so each step depends on the one before.
 * Model-call failures come back inside the output as error.code rather than as exceptions.
 */
using System.Text.Json;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

/// <summary>Native runs of a confirmed bracket task through the adapter and the stand-in host (stubs/cad-host) the saved settings name.</summary>
public class NativeRunTests
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    static string Text(JsonElement value, string name) => value.GetProperty(name).GetString()!;
    /// <summary>
    /// Builds a native code request bound to the state's revision, parameter revision and source
    /// revision. Its code creates a part and a drawing, then verifies them.
    /// </summary>
    static JsonElement Code(string requestId, JsonElement state) => Json(new { requestId, objectId = "bracket", revision = Text(state, "revision"),
        parameterRevision = Text(state, "parameterRevision"), sourceRevision = Text(state, "sourceRevision"), application = "solidworks", code = "ctx.CreatePart();\nctx.CreateDrawing();\nctx.Verify();" });

    static async Task<(ProductionEngineeringProjectAdapter, ExperimentUiSession, JsonElement)> ConfirmedBracket(TempWorkspace temp)
    {
        // Walks up from the test binaries until it finds the solution file, so that the
        // stubs/cad-host folder can be located.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Garsaza.Client.slnx"))) repo = Path.GetDirectoryName(repo)!;
        // The settings are saved under host/, the folder handed to the adapter, and they name the
        // cad-host directory.
        temp.File("host/settings.json", JsonSerializer.Serialize(new ExperimentUiSettings("codex", temp.Root, "m", "", Path.Combine(repo, "stubs", "cad-host")), JsonLineServer.Json));
        var configuration = temp.File("native-configuration.json", JsonSerializer.Serialize(new { workspaceRoot = temp.Root }));
        var session = new ExperimentUiSession("s1", "支架", Directory.CreateDirectory(Path.Combine(temp.Root, "project")).FullName,
            [new("user", "固定支架：长120 mm、宽80 mm、厚8 mm、孔径10 mm、孔数2个、孔距60 mm", DateTimeOffset.UtcNow)], [], []);
        // The adapter gets the native configuration path through this delegate.
        var adapter = new ProductionEngineeringProjectAdapter(Path.Combine(temp.Root, "host"), () => configuration);
        // Enables a turn for the session before any model call is made.
        adapter.EnableTurn(session);
        // Initialization reads its parameters from message 0, the user's description of the
        // dimensions.
        var state = (await adapter.ModelCallAsync(session, "engineering_initialize_requirement", Json(new { operationId = "init", objectId = "bracket", messageIndex = 0 }))).GetProperty("state");
        // Confirms every key the adapter lists, using the revisions that initialization just
        // returned.
        var confirmed = await adapter.CommandAsync(session, new("bracket", "confirm", Text(state, "revision"), "confirm_parameters",
            Json(new { parameterRevision = Text(state, "parameterRevision"), sourceRevision = Text(state, "sourceRevision"), parameterKeys = ProductionEngineeringProjectAdapter.ParameterKeys })));
        return (adapter, session, confirmed.State);
    }

    [Fact]
    public async Task ANativeRunCompletesTheTaskWithItsFilesAndTheReadbackOfTheConfirmedDimensions()
    {
        using var temp = new TempWorkspace();
        var (adapter, session, state) = await ConfirmedBracket(temp);
        var run = Code("run-1", state);
        var output = await adapter.ModelCallAsync(session, "engineering_native_code", run);
        Assert.Equal("verified", Text(output, "status"));
        state = output.GetProperty("state");
        Assert.Equal("completed", Text(state, "status"));
        var artifacts = state.GetProperty("artifacts").EnumerateArray().ToArray();
        // Three artifacts come out in fixed order, and each one's sha256 has to match the file on
        // disk.
        Assert.Equal(["native_part", "linked_drawing", "evidence"], artifacts.Select(a => Text(a, "kind")));
        Assert.All(artifacts, a => Assert.Equal(Text(a, "sha256"), ProductionEngineeringProjectAdapter.HashFile(Path.Combine(session.Workspace, Text(a, "path")))));
        // The readback is of the reopened files: the part's dimensions and the drawing's linked ones are the confirmed values.
        var readback = JsonDocument.Parse(File.ReadAllText(Path.Combine(session.Workspace, "outputs/native-actions/run-1/readback.json"))).RootElement;
        // Picks the readback object whose full name is Length@BaseSketch.
        Assert.Equal(120, readback.GetProperty("nativeObjects").EnumerateArray().Single(o => o.TryGetProperty("fullName", out var name) && name.GetString() == "Length@BaseSketch").GetProperty("value").GetDouble());
        Assert.Equal(60, readback.GetProperty("evidence").EnumerateArray().Single(e => Text(e, "kind") == "linked_drawing").GetProperty("actual").GetProperty("linkedDimensions").GetProperty("holePitch").GetDouble());

        // The helper draws the saved part's views into the run's folder: the top view shows its length and width.
        var previews = (await adapter.ModelCallAsync(session, "engineering_preview_native_result", Json(new { requestId = "preview-1", codeRunId = "run-1" }))).GetProperty("previews").EnumerateArray().ToArray();
        // Four views in a fixed order; index 1 is the top view checked below.
        Assert.Equal(["front", "top", "right", "isometric"], previews.Select(p => Text(p, "view")));
        Assert.All(previews, p => Assert.StartsWith("outputs/native-actions/run-1/", Text(p, "path")));
        using (var top = new System.Drawing.Bitmap(Path.Combine(session.Workspace, Text(previews[1], "path"))))
        {
            // Treats every pixel whose red channel is below 128 as part of the drawn outline.
            var dark = Enumerable.Range(0, top.Width).SelectMany(x => Enumerable.Range(0, top.Height).Select(y => (x, y))).Where(p => top.GetPixel(p.x, p.y).R < 128).ToArray();
            // The width-to-height ratio of the dark pixels' bounding box must match 120/80 = 1.5,
            // with both values rounded to one decimal.
            Assert.Equal(120.0 / 80, (dark.Max(p => p.x) - dark.Min(p => p.x)) / (double)(dark.Max(p => p.y) - dark.Min(p => p.y)), 1);
        }

        // The same request again is answered from its receipt; a changed dimension leaves the run stale, and its views are refused.
        Assert.Equal(Text(output, "inputHash"), Text(await adapter.ModelCallAsync(session, "engineering_native_code", run), "inputHash"));
        // Changing the hole pitch to 70 moves the task past the revision that run-1 was bound to.
        await adapter.CommandAsync(session, new("bracket", "pitch-70", Text(state, "revision"), "update_parameter", Json(new { key = "holePitch", value = 70, unit = "mm", reason = "改孔距", sourceIds = Array.Empty<string>() })));
        Assert.Equal("stale", Text(await adapter.ModelCallAsync(session, "engineering_native_code_status", Json(new { requestId = "run-1" })), "status"));
        // Previewing the stale run fails, and the error is reported as READBACK_FAILED inside the
        // output.
        Assert.Equal("READBACK_FAILED", (await adapter.ModelCallAsync(session, "engineering_preview_native_result", Json(new { requestId = "preview-2", codeRunId = "run-1" }))).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task ARunStoppedBeforeItsReceiptIsInspectedAndTheCustomersConfirmationClosesIt()
    {
        using var temp = new TempWorkspace();
        var (adapter, session, state) = await ConfirmedBracket(temp);
        JsonElement stopped;
        // This variable makes the host exit before it writes its receipt. It is cleared in finally
        // so later runs are unaffected.
        Environment.SetEnvironmentVariable("GARSAZA_CAD_HOST_EXIT_BEFORE_RECEIPT", "1");
        try { stopped = await adapter.ModelCallAsync(session, "engineering_native_code", Code("run-1", state)); }
        finally { Environment.SetEnvironmentVariable("GARSAZA_CAD_HOST_EXIT_BEFORE_RECEIPT", null); }
        Assert.Equal("NATIVE_HOST_FAILED", stopped.GetProperty("error").GetProperty("code").GetString());
        state = adapter.Read(session)!.Value;
        // After the stopped run, the task needs recovery before it can go on.
        Assert.Equal("recovery_required", Text(state, "status"));

        // Inspection runs in a later turn than the stopped run.
        adapter.DisableTurn(session.Id);
        adapter.EnableTurn(session);
        // Inspection names the stopped run and the current revision. The returned card carries the
        // readback id, evidence id and evidence hash that the confirmation must cite.
        var inspected = await adapter.ModelCallAsync(session, "engineering_inspect_recovery", Json(new { operationId = "inspect-1", objectId = "bracket", expectedRevision = Text(state, "revision"), priorOperationId = "run-1" }));
        var card = inspected.GetProperty("projection").GetProperty("recovery");
        Assert.Equal(("run-1", "awaiting_confirmation"), (Text(card, "priorOperationId"), Text(card, "status")));

        var closed = await adapter.CommandAsync(session, new("bracket", "recover-1", Text(state, "revision"), "confirm_recovery", Json(new { priorOperationId = "run-1",
            readbackOperationId = Text(card, "readbackOperationId"), evidenceId = Text(card, "evidenceId"), evidenceSha256 = Text(card, "evidenceSha256"), decision = "accept_observed_state" })));
        // Accepting the observed state ends recovery: the task is marked failed and has no
        // recovery entry.
        Assert.Equal("failed", Text(closed.State, "status"));
        Assert.False(closed.State.TryGetProperty("recovery", out _));
        // The closed run no longer holds the task: the next run goes through.
        Assert.Equal("verified", Text(await adapter.ModelCallAsync(session, "engineering_native_code", Code("run-2", closed.State)), "status"));
    }
}
