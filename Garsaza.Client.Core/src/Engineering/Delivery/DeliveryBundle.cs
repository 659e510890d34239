/*
 * Builds a zip bundle from a workflow receipt that lists files, each with a name, path and
 * SHA-256. `Create` runs under the plate plan store's lock. It checks the file list, copies each
 * file into a `.pending` archive after re-hashing it, and adds `manifest.json` and an optional
 * `bom.csv`. It then reopens the archive to verify every entry before renaming it to its final
 * `.zip` name. `DrawingDelivery` wraps a `NativeWorkflow` built with `DrawingEvidence`, and
 * `Prepare` validates a plate receipt and template before handing that workflow its inputs and the
 * files they depend on.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Engineering.Drawings;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Delivery;

public static class DeliveryBundle
{
    /// <summary>
    /// Returns the absolute path of the finished archive; the lock taken below stays held until the
    /// method returns, so bundling and the started marker happen inside one locked section.
    /// </summary>
    public static string Create(Garsaza.Client.Core.Workspace.WorkspaceScope scope,
        Garsaza.Client.Core.Engineering.Workflows.NativeWorkflow workflow,
        string receiptFile, string? agentPlanId = null)
    {
        var store = new PlatePlanStore(scope);
        using var _ = store.Lock();
        // Checked before anything is written, while the lock is already held.
        store.AssertNoUnresolvedExecution(null);
        var receipt = workflow.ReadReceipt(receiptFile);
        // The started marker is written before the bundle is built and is not removed in this
        // method if bundling later fails.
        if (agentPlanId is not null)
            store.WriteNew(store.FileFor(agentPlanId, ".started.json"), new { startedAt = DateTimeOffset.UtcNow });
        var files = receipt.Report.GetProperty("files").EnumerateArray().ToArray();
        // The receipt must list between 1 and 64 files.
        if (files.Length is < 1 or > 64) throw new IOException("BUNDLE_FILE_LIMIT");
        var names = files.Select(f => f.GetProperty("name").GetString()!).ToArray();
        // Names must be unique ignoring case and must be bare file names: "out/a.dxf" fails
        // because `GetFileName` yields "a.dxf". They may not contain ':' or take the two entry
        // names the bundle adds itself.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length ||
            names.Any(n => n != Path.GetFileName(n) || n.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
            n.Equals("bom.csv", StringComparison.OrdinalIgnoreCase) || n.Contains(':')))
            throw new IOException("BUNDLE_NAME_INVALID");
        Directory.CreateDirectory(scope.Resolve(Path.Combine(".garsaza", "bundles")));
        // A fresh 32-hex-digit GUID keeps repeated bundles of one plan from colliding.
        var path = scope.Resolve(Path.Combine(".garsaza", "bundles",
            receipt.PlanId + "-" + Guid.NewGuid().ToString("N") + ".zip"));
        // The archive is built under this name, and the `finally` block deletes it on any failure,
        // so a partial zip never appears under the final name.
        var pending = path + ".pending";
        long total = 0;
        try
        {
            using (var zip = ZipFile.Open(pending, ZipArchiveMode.Create))
            {
                foreach (var item in files)
                {
                    // Receipt paths are made relative to the workspace root and resolved again
                    // through the scope.
                    var file = scope.Resolve(Path.GetRelativePath(scope.Root,
                        item.GetProperty("path").GetString()!));
                    total += new FileInfo(file).Length;
                    // The running size is capped at 512 MiB (536,870,912 bytes), and each file's
                    // hash must still match the receipt before it is added.
                    if (total > 512L * 1048576 || PlatePlanStore.HashFile(file) !=
                        item.GetProperty("sha256").GetString()) throw new IOException("BUNDLE_DEPENDENCY_CHANGED");
                    zip.CreateEntryFromFile(file, item.GetProperty("name").GetString()!,
                        CompressionLevel.Optimal);
                }
                // `completeLineage` is always written as false; the manifest repeats each file's
                // name and receipt hash.
                var manifest = new
                {
                    format = "1.0", planId = receipt.PlanId, kind = receipt.Kind,
                    documentId = receipt.DocumentId, revision = receipt.Revision,
                    status = receipt.Report.GetProperty("status").GetString()!, completeLineage = false,
                    files = files.Select(f => new { name = f.GetProperty("name").GetString()!,
                        sha256 = f.GetProperty("sha256").GetString()! }).ToArray()
                };
                using (var stream = zip.CreateEntry("manifest.json").Open())
                    JsonSerializer.Serialize(stream, manifest, new JsonSerializerOptions { WriteIndented = true });
                if (receipt.Report.TryGetProperty("bom", out var bom))
                using (var writer = new StreamWriter(zip.CreateEntry("bom.csv").Open(), new UTF8Encoding(true)))
                {
                    var rows = bom.EnumerateArray().ToArray();
                    if (rows.Length > 0)
                    {
                        // Column headers come from the first row; every later row must have each
                        // of those keys or `GetProperty` throws, and extra keys are dropped.
                        var keys = rows[0].EnumerateObject().Select(p => p.Name).ToArray();
                        writer.WriteLine(string.Join(',', keys.Select(Cell)));
                        foreach (var row in rows)
                            writer.WriteLine(string.Join(',', keys.Select(key =>
                                Cell(row.GetProperty(key).ToString()))));
                    }
                }
            }
            // Re-reading the written archive proves each entry's stored bytes hash to the
            // receipt's value.
            using (var zip = ZipFile.OpenRead(pending))
                foreach (var item in files)
                {
                    using var stream = zip.GetEntry(item.GetProperty("name").GetString()!)?.Open()
                        ?? throw new IOException("BUNDLE_FILE_MISSING");
                    if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()
                        != item.GetProperty("sha256").GetString()) throw new IOException("BUNDLE_HASH_MISMATCH");
                }
            // The rename happens only after every entry has been verified.
            File.Move(pending, path);
            return path;
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
    /// <summary>
    /// Quotes a CSV field. A leading =, +, - or @ gets a ' prefix so spreadsheets do not read it as
    /// a formula. For example, "=SUM(A1)" becomes "'=SUM(A1)" and a"b becomes "a""b". A negative
    /// number such as -5 also gains the prefix.
    /// </summary>
    private static string Cell(string value)
    {
        if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}

public sealed class DrawingDelivery
{
    private readonly WorkspaceScope scope;
    public DrawingDelivery(WorkspaceScope scope, string configuration, string host)
    {
        this.scope = scope;
        Workflow = new NativeWorkflow(this.scope, configuration, host, new DrawingEvidence());
    }
    public NativeWorkflow Workflow { get; }
    /// <summary>
    /// Reads the plate receipt and checks its evidence. It requires the receipt's revision to equal
    /// the document's current head and requires a `.drwdot` template. It passes the source version,
    /// template path and hash, and any environment, plus the receipt, source file, template and
    /// head file paths.
    /// </summary>
    public WorkflowPlan Prepare(string sourceReceipt, string templateRelative, JsonElement? environment = null)
    {
        var store = new PlatePlanStore(scope);
        var receipt = store.Read<PlateReceipt>(scope.Resolve(sourceReceipt));
        PlateEvidence.Validate(receipt.Native, receipt.Parameters, scope);
        if (store.Head(receipt.DocumentId) != receipt.Revision) throw new IOException("REVISION_CONFLICT");
        var template = scope.Resolve(templateRelative);
        if (!template.EndsWith(".drwdot", StringComparison.OrdinalIgnoreCase))
            throw new IOException("DRAWING_TEMPLATE_REQUIRED");
        if (environment.HasValue) DrawingFields.Validate(environment.Value);
        var version = receipt.Native.GetProperty("version");
        return Workflow.Prepare(new JsonObject
        {
            ["source"] = JsonNode.Parse(version.GetRawText()),
            ["template"] = template,
            ["templateHash"] = PlatePlanStore.HashFile(template),
            ["environment"] = environment.HasValue ? JsonNode.Parse(environment.Value.GetRawText()) : null,
        }, [scope.Resolve(sourceReceipt), version.GetProperty("filePath").GetString()!, template,
            store.FileFor(receipt.DocumentId, ".head.json")], null, null, true);
    }
}
