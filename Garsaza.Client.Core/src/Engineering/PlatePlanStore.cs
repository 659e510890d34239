using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering;

/// <summary>
/// Plans, start markers, receipts and heads of one workspace under .garsaza/plans. Records are
/// written create-new and never change; only heads are replaced.
/// </summary>
public sealed class PlatePlanStore(WorkspaceScope scope)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string Folder = Path.Combine(".garsaza", "plans");

    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Exclusive for the whole workspace, across processes, until the stream is disposed. A second
    /// holder gets PLAN_STORE_BUSY rather than waiting.
    /// </summary>
    public FileStream Lock()
    {
        var file = scope.Resolve(Path.Combine(Folder, "store.lock"));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try { return new(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("PLAN_STORE_BUSY"); }
    }

    public string FileFor(string id, string suffix)
    {
        if (id is null || !Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$")) throw new IOException("PLAN_ID_INVALID");
        return scope.Resolve(Path.Combine(Folder, id + suffix));
    }

    public T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) ?? throw new IOException("PLAN_RECORD_INVALID");

    public void WriteNew<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    public string? Head(string id)
    {
        var file = FileFor(id, ".head.json");
        return File.Exists(file) ? Read<HeadRecord>(file).Revision : null;
    }

    public void SetHead(string id, string revision)
    {
        var file = FileFor(id, ".head.json");
        var temp = FileFor(Guid.NewGuid().ToString("N"), ".tmp");
        WriteNew(temp, new HeadRecord(id, revision));
        File.Move(temp, file, true);
    }

    /// <summary>
    /// A plan that started and has neither a receipt, a cancellation nor a manual closure, or a
    /// legacy import left pending, blocks every new execution until it is resolved.
    /// </summary>
    public void AssertNoUnresolvedExecution(string? exceptId = null)
    {
        var folder = scope.Resolve(Folder);
        if (Directory.Exists(folder))
            foreach (var started in Directory.EnumerateFiles(folder, "*.started.json"))
            {
                var id = Path.GetFileName(started)[..^".started.json".Length];
                if (id != exceptId && !new[] { ".receipt.json", ".cancelled.json", ".manual-closure.json" }.Any(s => File.Exists(FileFor(id, s))))
                    throw new IOException("UNRESOLVED_EXECUTION");
            }
        var imports = scope.Resolve(Path.Combine(".garsaza", "history", "imports"));
        if (Directory.Exists(imports))
            foreach (var import in Directory.EnumerateDirectories(imports))
                if (Path.GetFileName(import) != exceptId && File.Exists(Path.Combine(import, "pending.json")) && !File.Exists(Path.Combine(import, "completed.json")))
                    throw new IOException("UNRESOLVED_EXECUTION");
    }

    private sealed record HeadRecord(string Id, string Revision);
}
