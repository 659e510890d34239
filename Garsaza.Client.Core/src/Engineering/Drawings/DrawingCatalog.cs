/*
 * Lists stored drawings by scanning the id directories under .garsaza/drawings and checking each
 * receipt's id and paths, without rehashing any file. Each directory becomes one entry: no receipt
 * yet, a valid receipt with its creation time, or a damaged record.
 */
using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed class DrawingCatalog
{
    private readonly WorkspaceScope _scope;
    public DrawingCatalog(WorkspaceScope scope) => _scope = scope;
    public IReadOnlyList<DrawingCatalogEntry> Read()
    {
        var root = _scope.Resolve(Path.Combine(".garsaza", "drawings"));
        if (!Directory.Exists(root)) return Array.Empty<DrawingCatalogEntry>();
        var entries = new List<DrawingCatalogEntry>();
        var store = new PlatePlanStore(_scope);
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            // Checked before adding, so a 2,001st directory aborts the whole read.
            if (entries.Count >= 2_000) throw new IOException("DRAWING_CATALOG_LIMIT");
            var id = Path.GetFileName(directory);
            // This call is outside the try, so a directory name the store refuses stops the whole
            // read rather than becoming an entry.
            store.FileFor(id, ".head.json");
            var receipt = _scope.Resolve(Path.Combine(".garsaza", "drawings", id, "receipt.json"));
            if (!File.Exists(receipt))
            {
                entries.Add(new(id, null, "读取未完成，保留现场"));
                continue;
            }
            try
            {
                if (new FileInfo(receipt).Length > 64 * 1024) throw new IOException("DRAWING_RECEIPT_LIMIT");
                var item = store.Read<DrawingAnalysisReceipt>(receipt);
                if (item.Id != id || item.SourceFile != Path.Combine(".garsaza", "drawings", id, "source.dxf")
                    || item.AnalysisFile != Path.Combine(".garsaza", "drawings", id, "analysis.json"))
                    throw new IOException("DRAWING_RECEIPT_INVALID");
                entries.Add(new(id, item.CreatedAt, "已保存，打开时校验原文及解析结果"));
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            { entries.Add(new(id, null, "记录损坏，需人工核查")); }
        }
        // Entries without a time have a null CreatedAt, which sorts last when descending; ties
        // fall back to ordinal id order.
        return entries.OrderByDescending(entry => entry.CreatedAt).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToArray();
    }
}
