/*
 * Imports document versions from a per-kind JSON ledger into the workspace's plate-plan store as
 * receipts and document heads, in two phases. Prepare reads the ledger, matches each version to
 * the last completed non-inspect plan that produced it, checks that plan's native result file
 * against the ledger values, and builds a receipt, or records the version as unresolved when
 * evidence is missing. Apply accepts a plan only if its fingerprint equals the approved one and
 * nothing is unresolved. Under the store lock it then rebuilds the plan and writes a manifest, a
 * pending marker, the receipts, the heads and a completion record. Files that already exist are
 * checked rather than overwritten, so rerunning the same approved plan can finish an interrupted
 * import.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.History;

public sealed class LegacyModelImport
{
    private readonly Garsaza.Client.Core.Workspace.WorkspaceScope Scope;
    public LegacyModelImport(Garsaza.Client.Core.Workspace.WorkspaceScope scope) => Scope = scope;
    /// <summary>
    /// SHA-256 over the plan serialized with the store's JSON options, so a change to any item,
    /// hash or unresolved entry gives a different lowercase hex string.
    /// </summary>
    public string Fingerprint(LegacyImportPlan plan) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan, PlatePlanStore.Json))).ToLowerInvariant();
    public string Apply(LegacyImportPlan plan, string approvedFingerprint)
    {
        if (approvedFingerprint != Fingerprint(plan) || plan.Unresolved.Length != 0)
            throw new IOException("LEGACY_IMPORT_NOT_APPROVED");
        // The kind is the name of the ledger's parent folder:
        // "data/blank-plate-workspace/state.json" yields "blank-plate-workspace", which Prepare
        // maps back to the same relative path.
        var kind=Path.GetFileName(Path.GetDirectoryName(plan.SourceLedger));
        if(kind==null)throw new IOException("LEGACY_KIND_UNSUPPORTED");
        var store=new PlatePlanStore(Scope);
        using(store.Lock())
        {
            store.AssertNoUnresolvedExecution(approvedFingerprint);
            var fresh=Prepare(kind);
            // Rebuilding the plan under the lock catches ledger or native-file edits made since
            // approval; only a plan that serializes to the same bytes passes.
            if(Fingerprint(fresh)!=approvedFingerprint)throw new IOException("LEGACY_IMPORT_SOURCE_CHANGED");
            var importFolder=Scope.Resolve(Path.Combine(".garsaza","history","imports",approvedFingerprint));
            Directory.CreateDirectory(importFolder);
            var manifest=Path.Combine(importFolder,"verified-plan.json");
            // On a rerun, an existing manifest must hash to the approved fingerprint, otherwise
            // the import stops.
            if(!File.Exists(manifest))store.WriteNew(manifest,fresh);else if(PlatePlanStore.HashFile(manifest)!=approvedFingerprint)throw new IOException("LEGACY_IMPORT_MANIFEST_CHANGED");
            var pending=Path.Combine(importFolder,"pending.json");
            if(!File.Exists(pending))store.WriteNew(pending,new{approved=approvedFingerprint});
            foreach(var item in fresh.Items)
            {
                var receipt=store.FileFor(item.ReceiptId,".receipt.json");
                // An existing receipt must be structurally equal to the planned one; a differing
                // receipt is reported as a conflict and is never replaced.
                if(!File.Exists(receipt))store.WriteNew(receipt,item.Receipt);else{using var d=JsonDocument.Parse(File.ReadAllBytes(receipt));if(!JsonElement.DeepEquals(d.RootElement,item.Receipt))throw new IOException("LEGACY_IMPORT_RECEIPT_CONFLICT");}
            }
            foreach(var item in fresh.Items.Where(i=>i.IsHead))
            {
                // A head may be set only where none exists or where it already names the planned
                // revision.
                var head=store.Head(item.DocumentId);if(head!=null&&head!=item.Revision)throw new IOException("LEGACY_IMPORT_HEAD_CONFLICT");
            }
            // Final ledger check after the receipts are written but before any head moves; a
            // changed ledger asks the caller to retry.
            if(PlatePlanStore.HashFile(Scope.Resolve(fresh.SourceLedger))!=fresh.SourceLedgerHash)throw new IOException("LEGACY_LEDGER_CHANGED_RETRY");
            foreach(var item in fresh.Items.Where(i=>i.IsHead))store.SetHead(item.DocumentId,item.Revision);
            // Written only once, so a rerun returns the existing record's path unchanged.
            var completion=Path.Combine(importFolder,"completed.json");if(!File.Exists(completion))store.WriteNew(completion,new{approved=approvedFingerprint,completedAt=DateTimeOffset.UtcNow,versions=fresh.Items.Length,reportsWritten=false,geometrySetsWritten=false});
            return completion;
        }
    }
    public LegacyImportPlan Prepare(string kind)
    {
        // "workspace" has no part definition and takes the five-value plate path below; the other
        // two kinds validate through their definition.
        Garsaza.Client.Core.Engineering.Parts.PartDefinition? partDefinition=kind switch{"workspace"=>null,"blank-plate-workspace"=>new Garsaza.Client.Core.Engineering.Parts.BlankPlateDefinition(),"revolved-workspace"=>new Garsaza.Client.Core.Engineering.Parts.EnvelopeDefinition(),_=>throw new IOException("LEGACY_KIND_UNSUPPORTED")};
        // Files over 64 MiB are refused before the whole ledger is read into memory.
        var rel=Path.Combine("data",kind,"state.json");var path=Scope.Resolve(rel);if(new FileInfo(path).Length>64L*1024*1024)throw new IOException("LEGACY_LEDGER_LIMIT");
        // Compared again at the end of the scan to detect the ledger changing while versions were
        // read.
        var beforeHash=PlatePlanStore.HashFile(path);
        using var d=JsonDocument.Parse(File.ReadAllBytes(path)); var root=d.RootElement;
        if(root.GetProperty("version").GetInt32()!=1)throw new IOException("LEGACY_SCHEMA_UNSUPPORTED");
        var plans=root.GetProperty("plans").EnumerateObject().Select(p=>p.Value).ToArray();
        var items=new List<LegacyImportItem>();var unresolved=new List<string>();
        foreach(var model in root.GetProperty("documents").EnumerateObject())
        foreach(var version in model.Value.GetProperty("versions").EnumerateObject())
        {
            // Resolved and unresolved versions both count, so at most 100000 versions are
            // processed in total.
            if(items.Count+unresolved.Count>=100000)throw new IOException("LEGACY_VERSION_LIMIT");
            // LastOrDefault keeps the latest matching plan in ledger order; with no match it
            // returns a default element whose ValueKind is Undefined, which the next line treats
            // as missing evidence.
            var evidence=plans.LastOrDefault(p=>
                p.GetProperty("status").GetString()=="completed"&&
                p.GetProperty("command").GetProperty("tool").GetString()!="inspect"&&
                p.TryGetProperty("result",out var result)&&
                result.GetProperty("documentId").GetString()==model.Name&&
                result.GetProperty("revision").GetString()==version.Name);
            if(evidence.ValueKind!=JsonValueKind.Object){unresolved.Add($"{model.Name}/{version.Name}:native_evidence_missing");continue;}
            // Only "op-" followed by 32 to 36 lowercase hex digits or hyphens is accepted, because
            // the id becomes a folder name in the path below.
            var operation=evidence.GetProperty("operationId").GetString();if(!System.Text.RegularExpressions.Regex.IsMatch(operation,"^op-[a-f0-9-]{32,36}$"))throw new IOException("LEGACY_OPERATION_INVALID");
            var nativeRel=Path.Combine("data",kind,"operations",operation,"native-result.json");var nativeFile=Scope.Resolve(nativeRel);
            if(!File.Exists(nativeFile)){unresolved.Add($"{model.Name}/{version.Name}:native_file_missing");continue;}
            if(new FileInfo(nativeFile).Length>2_000_000)throw new IOException("LEGACY_NATIVE_LIMIT");var nativeHash=PlatePlanStore.HashFile(nativeFile);
            using var nativeDocument=JsonDocument.Parse(File.ReadAllBytes(nativeFile));var native=nativeDocument.RootElement;
            if(!SameVersion(native.GetProperty("version"),version.Value))throw new IOException("LEGACY_VERSION_NATIVE_MISMATCH");
            var documentId=Identity(kind,model.Name);var revision=Identity(kind,model.Name,version.Name);var receiptId=Identity(kind,"receipt",evidence.GetProperty("id").GetString());
            JsonElement receipt;
            // A null definition reads five plate dimensions; otherwise blank_plate copies three
            // keys and any other kind copies the profile, both diameters and the height.
            if(partDefinition==null)
            {var config=new PlateParameters(version.Value.GetProperty("widthMm").GetDouble(),version.Value.GetProperty("heightMm").GetDouble(),version.Value.GetProperty("thicknessMm").GetDouble(),version.Value.GetProperty("holeMm").GetDouble(),version.Value.GetProperty("marginMm").GetDouble());config.Validate();PlateEvidence.Validate(native,config,Scope);receipt=JsonSerializer.SerializeToElement(new PlateReceipt(receiptId,documentId,revision,null,config,native.Clone()),PlatePlanStore.Json);}
            else{var cfg=JsonSerializer.SerializeToElement((partDefinition.Kind=="blank_plate"?new[]{"widthMm","heightMm","thicknessMm"}:new[]{"profile","lowerDiameterMm","upperDiameterMm","heightMm"}).ToDictionary(k=>k,k=>version.Value.GetProperty(k).Clone()));partDefinition.ValidateEvidence(native,cfg,Scope);receipt=JsonSerializer.SerializeToElement(new Garsaza.Client.Core.Engineering.Parts.PartReceipt(receiptId,partDefinition.Kind,documentId,revision,null,cfg,native.Clone()),PlatePlanStore.Json);}
            // Rehashing after validation ensures the stored hash belongs to the content that was
            // actually validated.
            if(PlatePlanStore.HashFile(nativeFile)!=nativeHash)throw new IOException("LEGACY_NATIVE_CHANGED");
            // IsHead is true only when the document's "head" property names this version.
            items.Add(new LegacyImportItem(kind,model.Name,version.Name,documentId,revision,receiptId,model.Value.TryGetProperty("head",out var head)&&head.GetString()==version.Name,nativeRel,nativeHash,receipt));
        }
        if(PlatePlanStore.HashFile(path)!=beforeHash)throw new IOException("LEGACY_LEDGER_CHANGED_RETRY");
        return new LegacyImportPlan(rel,beforeHash,items.ToArray(),unresolved.ToArray());
    }
    /// <summary>
    /// Both objects need the same property names; numbers are compared as doubles, so 10 and 10.0
    /// match, while non-finite numbers fail and other values must be deeply equal.
    /// </summary>
    private static bool SameVersion(JsonElement native,JsonElement ledger)
    {
        var a=native.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value);var b=ledger.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value);if(a.Count!=b.Count)return false;
        foreach(var pair in a){if(!b.TryGetValue(pair.Key,out var other))return false;if(pair.Value.ValueKind==JsonValueKind.Number&&other.ValueKind==JsonValueKind.Number){var x=pair.Value.GetDouble();var y=other.GetDouble();if(!double.IsFinite(x)||!double.IsFinite(y)||x!=y)return false;}else if(!JsonElement.DeepEquals(pair.Value,other))return false;}return true;
    }
    /// <summary>
    /// The lowercased workspace root and the parts are joined with newlines and hashed, keeping the
    /// first 32 hex characters, so the same names give different ids in different workspaces.
    /// </summary>
    private string Identity(params string[] parts)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Scope.Root.ToLowerInvariant()+"\n"+string.Join("\n",parts)))).ToLowerInvariant()[..32];
}
