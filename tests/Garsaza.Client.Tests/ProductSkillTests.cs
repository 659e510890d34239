using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Garsaza.Client.Desktop.Experiment;

namespace Garsaza.Client.Tests;

public class ProductSkillTests
{
    /// <summary>A pack folder with one skill, its manifest published as ProductSkillChecks publishes it.</summary>
    static string Pack(TempWorkspace temp, string version, string text)
    {
        var source = Path.Combine(temp.Root, "engineering-tools");
        temp.File("engineering-tools/skills/demo-skill/SKILL.md", text);
        temp.File("engineering-tools/skills/demo-skill/references/scope.md", "reference");
        Publish(source, version);
        return source;
    }

    /// <summary>
    /// Builds the manifest from every file under skills: a '/'-separated path relative to the pack,
    /// the size, and the lowercase hex SHA-256. change rewrites entries after hashing, so a test
    /// can publish a manifest that no longer matches the files on disk.
    /// </summary>
    static void Publish(string source, string version, Func<ProductSkills.Entry, ProductSkills.Entry>? change = null)
    {
        var files = Directory.GetFiles(Path.Combine(source, "skills"), "*", SearchOption.AllDirectories).Select(path => new ProductSkills.Entry(
            Path.GetRelativePath(source, path).Replace('\\', '/'), new FileInfo(path).Length, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))))).ToArray();
        File.WriteAllText(Path.Combine(source, "skill-pack-manifest.json"), JsonSerializer.Serialize(new ProductSkills.Pack("garsaza-engineering-skills", version,
            [new("demo-skill", "demo-skill", "skills/demo-skill/SKILL.md")], ["demo-skill"], [.. files.Select(change ?? (entry => entry))])));
    }

    /// <summary>Through the bridge with the real codex CLI and stubs/model-server: each host start makes a new engine at the first send.</summary>
    [Fact]
    public async Task TheEngineStartsWithThePackInItsHomeAndAConflictIsShown()
    {
        using var temp = new TempWorkspace();
        var source = Pack(temp, "1", "first\n");
        var (model, baseUrl) = StandIns.Start("model-server");
        var deployed = Path.Combine(temp.Root, "runtime-home", "skills", "garsaza-product", "demo-skill", "SKILL.md");
        // Stays empty until the first turn creates the session. The second turn reuses it, so only
        // the host is new.
        var id = "";
        async Task<List<ExperimentUiEvent>> Turn()
        {
            // Each turn builds a new bridge, which is what makes the pack deploy again at the next
            // host start.
            await using var bridge = new AgentBridge(new(temp.Root, "codex", "", false), new(temp.Root, Path.Combine(temp.Root, "projects"), "codex", skillSource: source));
            List<ExperimentUiEvent> events = [];
            var ended = new TaskCompletionSource();
            bridge.Updated += value => { lock (events) events.Add(value); if (value.Kind is "completed" or "error") ended.TrySetResult(); };
            Task<object?> Call(string method, object parameters) => bridge.DispatchAsync(method, JsonSerializer.SerializeToElement(parameters));
            await Call("settings/save", new { codexExecutable = "codex", credentialKind = "provider_key", baseUrl, model = "stub-model", apiKey = "test-key" });
            if (id == "") id = ((ExperimentUiSession)(await Call("sessions/create", new { }))!).Id;
            await Call("chat/send", new { sessionId = id, text = "你好" });
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(60));
            return events;
        }
        try
        {
            Assert.Equal("completed", (await Turn())[^1].Kind);
            Assert.Equal("first\n", File.ReadAllText(deployed));

            // Editing the deployed copy before version 2 is published makes a conflict. The turn
            // must still complete, a progress note must name the skill, and the user's edit must
            // stay as it is.
            File.AppendAllText(deployed, "edited\n");
            Pack(temp, "2", "second\n");
            var events = await Turn();
            Assert.Equal("completed", events[^1].Kind);
            Assert.Contains(events, e => e.Kind == "progress" && e.Text.StartsWith("产品技能未更新") && e.Text.Contains("demo-skill"));
            Assert.Equal("first\nedited\n", File.ReadAllText(deployed));
        }
        finally { model.Kill(); }
    }

    [Fact]
    public void InstallsThePackAndReplacesItWithANewerVersion()
    {
        using var temp = new TempWorkspace();
        var home = Path.Combine(temp.Root, "home");
        var source = Pack(temp, "1", "first\n");
        var user = temp.File("home/skills/user-created/SKILL.md", "mine");
        var first = ProductSkills.Install(source, home);
        var deployed = Path.Combine(home, "skills", "garsaza-product", "demo-skill", "SKILL.md");
        Assert.True(first.Ready);
        Assert.Equal(["demo-skill"], first.SkillNames);
        Assert.Equal("first\n", File.ReadAllText(deployed));

        // A read-only deployed file must still be replaced, and the new copy must not be
        // read-only.
        File.SetAttributes(deployed, FileAttributes.ReadOnly);
        Pack(temp, "2", "second\n");
        var second = ProductSkills.Install(source, home);
        Assert.True(second.Ready);
        Assert.NotEqual(first.ManifestSha256, second.ManifestSha256);
        Assert.Equal("second\n", File.ReadAllText(deployed));
        Assert.Equal(0, (int)(File.GetAttributes(deployed) & FileAttributes.ReadOnly));
        Assert.Equal("mine", File.ReadAllText(user));
        // Installs stage in .garsaza-skill-install-* folders, and none may be left behind.
        Assert.Empty(Directory.EnumerateDirectories(home, ".garsaza-skill-install-*"));
    }

    [Fact]
    public void KeepsWhatTheUserChangedInADeployedSkill()
    {
        using var temp = new TempWorkspace();
        var home = Path.Combine(temp.Root, "home");
        var source = Pack(temp, "1", "first\n");
        ProductSkills.Install(source, home);
        var deployed = Path.Combine(home, "skills", "garsaza-product", "demo-skill", "SKILL.md");

        File.AppendAllText(deployed, "edited\n");
        Pack(temp, "2", "second\n");
        var edited = ProductSkills.Install(source, home);
        Assert.False(edited.Ready);
        Assert.Equal(["demo-skill"], edited.Conflicts);
        Assert.Equal("first\nedited\n", File.ReadAllText(deployed));
        // The blocked version is kept under garsaza-skill-conflicts, in a folder named by the
        // first 16 characters of the new manifest hash.
        Assert.Equal("second\n", File.ReadAllText(Path.Combine(home, "garsaza-skill-conflicts", edited.ManifestSha256[..16], "demo-skill", "SKILL.md")));

        // Once the edit is undone the recorded version matches again; a file the user added is kept.
        File.WriteAllText(deployed, "first\n");
        var notes = temp.File("home/skills/garsaza-product/demo-skill/notes.txt", "notes");
        // An added file in the deployed skill still blocks the update after SKILL.md matches
        // again. The update goes through only once that file is gone.
        Assert.False(ProductSkills.Install(source, home).Ready);
        Assert.Equal("notes", File.ReadAllText(notes));
        File.Delete(notes);
        Assert.True(ProductSkills.Install(source, home).Ready);
        Assert.Equal("second\n", File.ReadAllText(deployed));
    }

    [Fact]
    public void RefusesAPackThatIsNotThePublishedOneAndChangesNothing()
    {
        using var temp = new TempWorkspace();
        var home = Path.Combine(temp.Root, "home");
        var source = Pack(temp, "1", "first\n");
        ProductSkills.Install(source, home);
        // Taken after a good install, so the end of the test can show that no refused install
        // rewrote it.
        var state = File.ReadAllText(Path.Combine(home, "garsaza-product-skills-state.json"));
        void Refused(string code, Action change, Action undo, string? at = null)
        {
            change();
            // Each refusal is an IOException whose Message is exactly the code. undo restores the
            // published pack so the next case starts from a valid one.
            Assert.Equal(code, Assert.ThrowsAny<IOException>(() => ProductSkills.Install(source, at ?? home)).Message);
            undo();
        }
        var extra = Path.Combine(source, "skills", "demo-skill", "extra.md");
        Refused("SKILL_PACK_FILE_UNDECLARED", () => File.WriteAllText(extra, "x"), () => File.Delete(extra));
        var reference = Path.Combine(source, "skills", "demo-skill", "references", "scope.md");
        Refused("SKILL_PACK_FILE_MISMATCH", () => File.AppendAllText(reference, "tampered"), () => File.WriteAllText(reference, "reference"));
        // The manifest path is rewritten to climb out of the skill folder, while the files on disk
        // stay as they are.
        Refused("SKILL_PACK_PATH_INVALID", () => Publish(source, "1", entry => entry with { Path = entry.Path.Replace("references/", "../../") }), () => Publish(source, "1"));
        // A home inside the user's own .codex folder is refused even when the pack is unchanged.
        Refused("EXPERIMENT_PERSONAL_ACCOUNT_FORBIDDEN", () => { }, () => { },
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "home"));
        var link = Path.Combine(source, "skills", "demo-skill", "linked");
        Refused("SKILL_PACK_LINK_NOT_ALLOWED", () => Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(temp.Root, "elsewhere")).FullName), () => Directory.Delete(link));

        // No refused install changed the deployed skill or the state file, or left a staging
        // folder behind.
        Assert.Equal("first\n", File.ReadAllText(Path.Combine(home, "skills", "garsaza-product", "demo-skill", "SKILL.md")));
        Assert.Equal(state, File.ReadAllText(Path.Combine(home, "garsaza-product-skills-state.json")));
        Assert.Empty(Directory.EnumerateDirectories(home, ".garsaza-skill-install-*"));
    }
}
