/*
 * Tests the client's foundation pieces against throwaway workspaces: the engineering state store's
 * task lifecycle, the configuration fingerprint, confinement of paths to the workspace, and the
 * plate plan store. Each test builds its own TempWorkspace and disposes it, so no state carries
 * from one test to the next. The engineering test drives one store through initialize, answer,
 * confirm and a refused update, then reads an older revision back. Each step passes the revision
 * that the previous step returned. The plan-store test uses records with one id and different
 * suffixes (.plan, .started, .receipt) to decide whether a run is unresolved.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Tasks;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Tests;

public class FoundationTests
{
    /// <summary>
    /// Turns an anonymous object into a JsonElement so that command payloads can be written inline.
    /// Default serializer options apply, so property names stay exactly as written.
    /// </summary>
    static JsonElement J(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void EngineeringStoreRunsABracketTaskAsTheHostDrivesIt()
    {
        using var temp = new TempWorkspace();
        var drawing = temp.File("input/bracket.txt", "L 120 W 40 T 6 hole 10 pitch 60");
        var scope = new WorkspaceScope(temp.Root);
        // The store is bound to session-1, and every command below names the same session.
        var store = new EngineeringStateStore(scope, "session-1", [drawing]);
        var source = store.FileSource("drawing", drawing, "input/bracket.txt");
        // Local factory for parameters. A null value gets no source ids; any other value cites the
        // drawing source. Thickness is made this way as missing, so the task starts with an open
        // question.
        EngineeringParameter P(string key, double? value, string status = "known", string unit = "mm") => new(key, value, unit, value is null ? [] : ["drawing"], status, "");
        // There are six parameters, and thickness is missing. There is also one open question on
        // thickness that blocks create_model, so the task must start out awaiting an answer.
        var state = store.Initialize("bracket-1", "init-1", [source],
            [P("length", 120), P("width", 40), P("thickness", null, "missing"), P("holeDiameter", 10), P("holeCount", 2, unit: "count"), P("holePitch", 60)],
            [new EngineeringQuestion("q-thickness", ["thickness"], "板厚是多少？", [], [], ["create_model"], "open")]);
        Assert.Equal("awaiting_answer", state.Status);
        // Initialize saves the state: reading the store back gives the same revision.
        Assert.Equal(state.Revision, store.Read().Revision);

        // Each command carries the revision it expects, here the initial one. Answering the
        // thickness question fills in the value and moves the task to awaiting_confirmation.
        var answered = store.ApplyCustomerCommand(new("session-1", "bracket-1", "answer-1", state.Revision, "answer_question",
            J(new { questionId = "q-thickness", answerId = "a-1", value = "6 mm", unit = "mm", sourceIds = Array.Empty<string>() }))).State;
        Assert.Equal("awaiting_confirmation", answered.Status);
        // The answer is given as the text "6 mm", but the parameter is stored as the number 6.
        Assert.Equal(6, answered.Parameters.Single(p => p.Key == "thickness").Value);

        // Confirmation cites the parameter revision, the source revision and every parameter key
        // of the answered state, which ties it to exactly that state.
        var confirmed = store.ApplyCustomerCommand(new("session-1", "bracket-1", "confirm-1", answered.Revision, "confirm_parameters",
            J(new { parameterRevision = answered.ParameterRevision, sourceRevision = answered.SourceRevision, parameterKeys = answered.Parameters.Select(p => p.Key).ToArray() }))).State;
        Assert.Equal("ready", confirmed.Status);
        // Readiness is static and checks a state against one action, here create_model, which the
        // question listed as blocked.
        Assert.True(EngineeringStateStore.Readiness(confirmed, "create_model").Ready);

        // Raising the hole pitch from 60 to 150 is refused, and the error code arrives as the
        // message of the IOException.
        var refused = Assert.ThrowsAny<IOException>(() => store.ApplyCustomerCommand(new("session-1", "bracket-1", "update-1", confirmed.Revision, "update_parameter",
            J(new { key = "holePitch", value = 150, unit = "mm", reason = "更宽", sourceIds = Array.Empty<string>() }))));
        Assert.Equal("PARAMETER_OUT_OF_RANGE", refused.Message);
        // A refused command writes nothing: the current revision is still the one from the
        // confirmation.
        Assert.Equal(confirmed.Revision, store.Read().Revision);

        // Earlier revisions stay readable: the initial one still shows thickness as unset.
        var past = store.ReadRevision(state.Revision);
        Assert.Equal("awaiting_answer", past.Status);
        Assert.Null(past.Parameters.Single(p => p.Key == "thickness").Value);
    }

    [Fact]
    public void ConfigurationFingerprintHashesTheNamedFilesAndRefusesRelativePaths()
    {
        using var temp = new TempWorkspace();
        var part = temp.File("templates/part.prtdot", "part");
        var assembly = temp.File("templates/assembly.asmdot", "assembly");
        temp.File("interop/SolidWorks.Interop.sldworks.dll", "a");
        var constants = temp.File("interop/SolidWorks.Interop.swconst.dll", "b");
        // Writes a config that uses absolute paths for the templates and the interop folder. The
        // partTemplate argument lets the last check pass a relative path instead.
        string Config(string name, string partTemplate) => temp.File(name, JsonSerializer.Serialize(new { workspaceRoot = temp.Root, partTemplate, assemblyTemplate = assembly, interopDirectory = Path.Combine(temp.Root, "interop") }));
        var configuration = Config("solidworks.json", part);
        var first = ConfigurationFingerprint.Compute(configuration);
        // The fingerprint is 64 lowercase hex characters, and it gives the same value on repeated
        // calls while the files stay unchanged.
        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Equal(first, ConfigurationFingerprint.Compute(configuration));
        // Changing a file inside the interop directory changes the fingerprint, even though the
        // config names only the folder and not the file.
        File.WriteAllText(constants, "changed");
        Assert.NotEqual(first, ConfigurationFingerprint.Compute(configuration));
        // A relative template path is refused with CONFIG_PATH_INVALID.
        Assert.Equal("CONFIG_PATH_INVALID", Assert.ThrowsAny<IOException>(() => ConfigurationFingerprint.Compute(Config("relative.json", "templates/part.prtdot"))).Message);
    }

    [Fact]
    public void WorkspaceScopeKeepsEveryPathInsideTheRoot()
    {
        using var temp = new TempWorkspace();
        var scope = new WorkspaceScope(temp.Root);
        // Backslash separators are accepted and mapped to the platform's separator.
        Assert.Equal(Path.Combine(temp.Root, "data", "a.json"), scope.Resolve("data\\a.json"));
        // A ".." that stays inside the root is normalised away.
        Assert.Equal(Path.Combine(temp.Root, "b.json"), scope.Resolve("data/../b.json"));
        // Leaving the root is refused, both directly and after a subfolder. An absolute path is
        // refused too, even one that points inside the root.
        Assert.ThrowsAny<IOException>(() => scope.Resolve("../outside.json"));
        Assert.ThrowsAny<IOException>(() => scope.Resolve("data/../../outside.json"));
        Assert.ThrowsAny<IOException>(() => scope.Resolve(Path.Combine(temp.Root, "a.json")));
        // The link target is made in the system temp folder, outside the workspace, and is deleted
        // in the finally block.
        var outside = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garsaza-link-target-" + Guid.NewGuid().ToString("N")));
        try
        {
            Directory.CreateSymbolicLink(Path.Combine(temp.Root, "link"), outside.FullName);
            // A path that passes through a symbolic link is refused with WORKSPACE_REPARSE_POINT,
            // and the link is not followed.
            Assert.Equal("WORKSPACE_REPARSE_POINT", Assert.ThrowsAny<IOException>(() => scope.Resolve("link/file.json")).Message);
        }
        finally { outside.Delete(true); }
    }

    [Fact]
    public void PlanStoreWritesRecordsOnceAndFindsUnresolvedRuns()
    {
        using var temp = new TempWorkspace();
        var store = new PlatePlanStore(new WorkspaceScope(temp.Root));
        var id = Guid.NewGuid().ToString("N");
        // FileFor maps an id and a suffix to a record file in the store, and it refuses an id that
        // contains "..".
        var plan = store.FileFor(id, ".plan.json");
        store.WriteNew(plan, new { id });
        // WriteNew never overwrites, so the first record stays in place.
        Assert.ThrowsAny<IOException>(() => store.WriteNew(plan, new { id = "other" }));
        Assert.Equal(id, store.Read<JsonElement>(plan).GetProperty("id").GetString());
        Assert.ThrowsAny<IOException>(() => store.FileFor("../escape", ".plan.json"));

        // A plan on its own does not count as an unresolved run.
        store.AssertNoUnresolvedExecution();
        store.WriteNew(store.FileFor(id, ".started.json"), new { id });
        // A started marker without a receipt makes the check fail with UNRESOLVED_EXECUTION.
        Assert.Equal("UNRESOLVED_EXECUTION", Assert.ThrowsAny<IOException>(() => store.AssertNoUnresolvedExecution()).Message);
        // Passing the run's own id leaves that run out of the check.
        store.AssertNoUnresolvedExecution(id);
        // A receipt with the same id resolves the run.
        store.WriteNew(store.FileFor(id, ".receipt.json"), new { id });
        store.AssertNoUnresolvedExecution();
    }
}
