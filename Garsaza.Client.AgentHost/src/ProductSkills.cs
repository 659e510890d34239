using System.Security.Cryptography;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Installs the product's skill pack (`skills/**` of a source folder, declared in
/// skill-pack-manifest.json, default PascalCase JSON) into an engine home under
/// skills/garsaza-product/&lt;skill&gt;. The whole source is verified before anything in the home
/// changes. A deployed skill whose files differ from what the last install recorded (a user edit,
/// a file the user added) is kept as it is: the new package for it goes to
/// garsaza-skill-conflicts/&lt;manifest sha[..16]&gt;/ and the result is not Ready.
/// </summary>
internal static class ProductSkills
{
    internal sealed record Pack(string Name, string Version, Skill[] Skills, string[] SkillNames, Entry[] Files);
    /// <summary>Path is relative to the source folder, with '/' (skills/&lt;skill id&gt;/…).</summary>
    internal sealed record Entry(string Path, long Size, string Sha256);
    internal sealed record Skill(string Id, string Name, string EntryPath);
    internal sealed record Result(bool Ready, string[] SkillNames, string[] Conflicts, string ManifestSha256);
    /// <summary>The deployed files the installs so far have written, in the manifest's paths.</summary>
    private sealed record State(Entry[] Files);

    internal static Result Install(string sourceDir, string runtimeHome)
    {
        var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeHome));
        var personal = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"));
        if (home.Equals(personal, StringComparison.OrdinalIgnoreCase) || home.StartsWith(personal + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("EXPERIMENT_PERSONAL_ACCOUNT_FORBIDDEN");
        var source = Path.GetFullPath(sourceDir);
        foreach (var node in Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories).Prepend(source))
            if ((File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0) throw new IOException("SKILL_PACK_LINK_NOT_ALLOWED");
        var manifest = File.ReadAllBytes(Path.Combine(source, "skill-pack-manifest.json"));
        var sha = Hash(manifest);
        var pack = JsonSerializer.Deserialize<Pack>(manifest);
        if (pack is not { Skills: not null, SkillNames: not null, Files: not null }) throw new IOException("SKILL_PACK_MANIFEST_INVALID");
        // Every path is skills/<declared skill>/…, plain segments only, each declared once; every skill's entry file is declared.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in pack.Files)
            if (entry?.Path?.Split('/') is not ["skills", var id, _, ..] segments || segments.Any(s => s is "" or "." or ".." || s.Contains('\\') || s.Contains(':'))
                || !pack.Skills.Any(skill => skill.Id == id) || !declared.Add(entry.Path)) throw new IOException("SKILL_PACK_PATH_INVALID");
        if (pack.Skills.Any(skill => !declared.Contains(skill.EntryPath ?? "") || !skill.EntryPath.StartsWith("skills/" + skill.Id + "/", StringComparison.Ordinal)))
            throw new IOException("SKILL_PACK_PATH_INVALID");
        if (Directory.EnumerateFiles(Path.Combine(source, "skills"), "*", SearchOption.AllDirectories).Any(file => !declared.Contains(Relative(source, file))))
            throw new IOException("SKILL_PACK_FILE_UNDECLARED");

        var product = Path.Combine(home, "skills", "garsaza-product");
        var statePath = Path.Combine(home, "garsaza-product-skills-state.json");
        var state = File.Exists(statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath))! : new([]);
        Directory.CreateDirectory(product);
        var staging = Directory.CreateDirectory(Path.Combine(home, ".garsaza-skill-install-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // The bytes that were hashed are the bytes that are written, so a source changed
            // meanwhile cannot slip in; new files carry no attribute of the source.
            foreach (var entry in pack.Files)
            {
                var file = Path.Combine(source, entry.Path);
                var bytes = File.Exists(file) ? File.ReadAllBytes(file) : [];
                if (!File.Exists(file) || bytes.LongLength != entry.Size || Hash(bytes) != entry.Sha256) throw new IOException("SKILL_PACK_FILE_MISMATCH");
                var staged = Path.Combine(staging, "new", entry.Path["skills/".Length..]);
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                File.WriteAllBytes(staged, bytes);
            }
            List<string> conflicts = [];
            foreach (var skill in pack.Skills)
            {
                var deployed = Path.Combine(product, skill.Id);
                var staged = Path.Combine(staging, "new", skill.Id);
                if (Directory.Exists(deployed) && !Recorded(state, skill.Id).SetEquals(Directory.EnumerateFiles(deployed, "*", SearchOption.AllDirectories)
                        .Select(file => "skills/" + skill.Id + "/" + Relative(deployed, file) + "|" + Hash(File.ReadAllBytes(file)))))
                {
                    conflicts.Add(skill.Id);
                    var kept = Path.Combine(home, "garsaza-skill-conflicts", sha[..16], skill.Id);
                    if (Directory.Exists(kept)) Remove(kept);
                    Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                    Directory.Move(staged, kept);
                    continue;
                }
                if (Directory.Exists(deployed)) Directory.Move(deployed, Path.Combine(staging, "old-" + skill.Id));
                Directory.Move(staged, deployed);
            }
            bool Installed(Entry entry) => pack.Skills.Any(skill => skill.Id == SkillOf(entry) && !conflicts.Contains(skill.Id));
            var next = new State([.. state.Files.Where(entry => !Installed(entry)), .. pack.Files.Where(Installed)]);
            var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(next));
            File.Move(temp, statePath, true);
            return new(conflicts.Count == 0, pack.SkillNames, [.. conflicts], sha);
        }
        finally { Remove(staging); }
    }

    private static HashSet<string> Recorded(State state, string id) => [.. state.Files.Where(entry => SkillOf(entry) == id).Select(entry => entry.Path + "|" + entry.Sha256)];
    private static string SkillOf(Entry entry) => entry.Path.Split('/')[1];
    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Read-only files are cleared first: Windows refuses to delete them.</summary>
    private static void Remove(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(directory, true);
    }
}
