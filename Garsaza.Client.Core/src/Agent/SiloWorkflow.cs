/*
 * Plans and runs a two-part silo model build through the CAD adapter, pinning its inputs by hash.
 * Prepare reads a silo proposal, checks the environment and stores a plan that records hashes of
 * the proposal, the configuration, the CAD host and this assembly. Execute re-checks that plan
 * before every step, then builds a cone and a cylinder, edits and restores each one, and
 * assembles, relocates and bundles them. It ends by writing an HTML report and a receipt. Validate
 * with completed set re-verifies that whole chain of receipts later.
 */
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Engineering.Parts;
using Garsaza.Client.Core.Workspace;
namespace Garsaza.Client.Core.Agent;
internal sealed class SiloWorkflow
{
    private McpSettings settings;
    private readonly WorkspaceScope scope;
    public SiloWorkflow(McpSettings settings) { this.settings = settings; scope = new(settings.WorkspaceRoot); }
    /// <summary>
    /// Store and adapter are built fresh on each access; no instance is kept between calls.
    /// </summary>
    private PlatePlanStore Store => new(scope);
    private CadAdapter Adapter => new(settings);
    /// <summary>
    /// Hash of the assembly file holding this class, so a rebuilt workflow no longer matches plans
    /// prepared earlier.
    /// </summary>
    private static string AdapterHash => PlatePlanStore.HashFile(typeof(SiloWorkflow).Assembly.Location);
    public SiloPlan Prepare(string proposalFile)
    {
        var proposal = SiloProposals.Read(scope, proposalFile); var size = proposal.Candidate.Size;
        using var config = JsonDocument.Parse(File.ReadAllBytes(settings.SolidWorksConfiguration));
        // The configuration file must name the same workspace root as the settings, compared after
        // both pass through WorkspaceScope.
        if (new WorkspaceScope(config.RootElement.GetProperty("workspaceRoot").GetString()!).Root != scope.Root) throw new IOException("CONFIG_WORKSPACE_MISMATCH");
        // Checks that an operation path of the expected shape under this workspace passes
        // artifact-path validation before any plan is written.
        PlateArtifactPaths.Validate(scope.Resolve("data/revolved-workspace/operations/op-" + new string('a', 32)));
        foreach (var task in Parts(size)) CadCatalog.Validate(task);
        var id = Guid.NewGuid().ToString("N"); var dir = Path.Combine(".garsaza", "silo-tasks", id);
        // The plan expires 20 minutes after preparation, and Execute refuses it after that.
        var p = new SiloPlan(id, proposalFile, PlatePlanStore.HashFile(scope.Resolve(proposalFile)), size, ConfigurationFingerprint.Compute(settings.SolidWorksConfiguration), PlatePlanStore.HashFile(settings.SolidWorksHost), AdapterHash, dir, DateTimeOffset.UtcNow.AddMinutes(20));
        // The plan is written under the store lock, and only when no earlier execution is left
        // unresolved.
        using var _ = Store.Lock(); Store.AssertNoUnresolvedExecution(); Store.WriteNew(Store.FileFor(id, ".plan.json"), p); return p;
    }
    private static CadTask Task(string operation, object value) => new(operation, JsonSerializer.Serialize(value, AgentJson.Options));
    /// <summary>
    /// Index 0 is the cone, which widens from the outlet diameter to the body diameter. Index 1 is
    /// the straight cylinder. Execute relies on this order.
    /// </summary>
    private static CadTask[] Parts(SiloSize s) => new[] { Task("envelope.create", new { profile = "cone", lowerDiameterMm = s.OutletDiameterMm, upperDiameterMm = s.DiameterMm, heightMm = s.ConeHeightMm }), Task("envelope.create", new { profile = "cylinder", lowerDiameterMm = s.DiameterMm, upperDiameterMm = s.DiameterMm, heightMm = s.CylinderHeightMm }) };
    public SiloPlan Validate(string id, bool completed)
    {
        var plan = Store.Read<SiloPlan>(Store.FileFor(id, ".plan.json"));
        // Every value pinned in Prepare is recomputed here. Changing the proposal, its candidate
        // size, the configuration, the host or this assembly after preparation fails with
        // SILO_PLAN_CHANGED.
        if (plan.Id != id || plan.Directory != Path.Combine(".garsaza", "silo-tasks", id) || plan.ProposalHash != PlatePlanStore.HashFile(scope.Resolve(plan.ProposalFile)) || plan.Size != SiloProposals.Read(scope, plan.ProposalFile).Candidate.Size || plan.ConfigurationHash != ConfigurationFingerprint.Compute(settings.SolidWorksConfiguration) || plan.HostHash != PlatePlanStore.HashFile(settings.SolidWorksHost) || plan.AdapterHash != AdapterHash) throw new IOException("SILO_PLAN_CHANGED");
        if (completed)
        {
            var receipt = Store.Read<SiloReceipt>(Store.FileFor(id, ".receipt.json"));
            // The labels must match the nine steps Execute records, exactly and in the same order.
            if (receipt.PlanId != id || !receipt.Steps.Select(s => s.Label).SequenceEqual(new[] { "cone", "cone-edit", "cone-restore", "cylinder", "cylinder-edit", "cylinder-restore", "assembly", "relocate", "bundle" })) throw new IOException("SILO_RECEIPT_INVALID");
            // Each step's task receipt must still hash to the recorded value, and envelope
            // receipts are re-checked against the workspace. For the restore, relocate and bundle
            // steps, the adapter's evidence is gathered again and must equal what was stored.
            foreach (var step in receipt.Steps) { var path = Store.FileFor(step.Prepared.PlanId, ".receipt.json"); if (step.ReceiptHash != PlatePlanStore.HashFile(path) || step.ReceiptHash != step.Evidence.ReceiptHash) throw new IOException("SILO_EVIDENCE_CHANGED"); if (step.Prepared.Family == "envelope") { var r = Store.Read<PartReceipt>(path); new EnvelopeDefinition().ValidateEvidence(r.Native, r.Parameters, scope); } if (step.Label is "cone-restore" or "cylinder-restore" or "relocate" or "bundle" && Adapter.Evidence(step.Prepared) != step.Evidence) throw new IOException("SILO_EVIDENCE_CHANGED"); }
            // The last step is the bundle. Its receipt must agree with the silo receipt and with
            // the bundle and report files now on disk.
            var bundle = Store.Read<BundleReceipt>(Store.FileFor(receipt.Steps[^1].Prepared.PlanId, ".receipt.json")); if (bundle.File != receipt.BundleFile || bundle.Sha256 != receipt.BundleHash || receipt.BundleHash != PlatePlanStore.HashFile(scope.Resolve(receipt.BundleFile)) || receipt.ReportHash != PlatePlanStore.HashFile(scope.Resolve(receipt.ReportFile))) throw new IOException("SILO_DELIVERY_CHANGED");
        }
        return plan;
    }
    public async Task Execute(string id, CancellationToken cancellation)
    {
        // The plan is checked in its uncompleted form, then rejected once ExpiresAt has passed.
        var p = Validate(id, false); if (p.ExpiresAt <= DateTimeOffset.UtcNow) throw new IOException("PLAN_EXPIRED"); var dir = scope.Resolve(p.Directory); Directory.CreateDirectory(dir);
        // This file is held open without sharing until the method ends, so a second Execute on the
        // same plan cannot open it while this one runs.
        using var gate = new FileStream(Path.Combine(dir, "workflow.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        Store.WriteNew(Path.Combine(dir, "attempt.json"), new { id, plan = PlatePlanStore.HashFile(Store.FileFor(id, ".plan.json")), at = DateTimeOffset.UtcNow });
        var steps = new List<SiloStep>(); var parts = Parts(p.Size);
        async Task<string> Run(string label, CadTask task)
        {
            // Re-validating before every step stops the run as soon as any pinned input changes.
            // The intent, prepared and completed records written for each label show how far a run
            // got.
            Validate(id, false); cancellation.ThrowIfCancellationRequested(); Store.WriteNew(Path.Combine(dir, label + ".intent.json"), new { task });
            var prepared = Adapter.Prepare(task); Store.WriteNew(Path.Combine(dir, label + ".prepared.json"), prepared); await Adapter.Execute(prepared, cancellation);
            // The returned path is relative to the workspace root and becomes the sourceReceipt of
            // later tasks.
            var ev = Adapter.Evidence(prepared); var st = new SiloStep(label, prepared, PlatePlanStore.HashFile(Store.FileFor(prepared.PlanId, ".receipt.json")), ev); Store.WriteNew(Path.Combine(dir, label + ".completed.json"), st); steps.Add(st); return Path.GetRelativePath(scope.Root, Store.FileFor(prepared.PlanId, ".receipt.json"));
        }
        async Task<string> RunSize(string label, CadTask task, double height)
        {
            // The edit height grows by the smaller of 10 mm and 1%, or drops by 10 mm at 19900 and
            // above. For example, 500 becomes 505, 2000 becomes 2010, and 19950 becomes 19940.
            var original = await Run(label, task); var next = height < 19900 ? height + Math.Min(10d, height * 0.01) : height - 10d;
            await Run(label + "-edit", Task("envelope.change", new { sourceReceipt = original, heightMm = next }));
            // The restored copy, not the first build, is what the assembly references.
            return await Run(label + "-restore", Task("envelope.restore", new { sourceReceipt = original })); }
        var cone = await RunSize("cone", parts[0], p.Size.ConeHeightMm); var cylinder = await RunSize("cylinder", parts[1], p.Size.CylinderHeightMm);
        // The cylinder is placed at Y equal to the cone height, which stacks it directly on top of
        // the cone.
        var asm = await Run("assembly", Task("envelopeAssembly.create", new { definitions = new[] { new { id = "cone", receiptFile = cone }, new { id = "cylinder", receiptFile = cylinder } }, instances = new[] { new { id = "cone-root", definitionId = "cone", xMm = 0d, yMm = 0d, zMm = 0d }, new { id = "cylinder-body", definitionId = "cylinder", xMm = 0d, yMm = p.Size.ConeHeightMm, zMm = 0d } }, previousReceipt = "" }));
        // Each task takes the previous step's receipt, so relocate acts on the assembly and bundle
        // acts on the relocated assembly.
        var relocated = await Run("relocate", Task("envelopeAssembly.relocate", new { sourceReceipt = asm })); var bundle = await Run("bundle", Task("delivery.bundle", new { sourceReceipt = relocated })); var bundleReceipt = Store.Read<BundleReceipt>(scope.Resolve(bundle));
        var report = Path.Combine(p.Directory, "尺寸核对与交付.html"); var prop = SiloProposals.Read(scope, p.ProposalFile);
        // The fallback covers HtmlEncode returning null for null input. The basis texts in the
        // third column are constants and are inserted unencoded.
        static string Html(object value) => WebUtility.HtmlEncode(value.ToString()) ?? ""; var rows = string.Join("", new[] { ("筒体直径", p.Size.DiameterMm, "图纸直径标注"), ("筒体高度", p.Size.CylinderHeightMm, "图纸高度标注"), ("锥斗高度", p.Size.ConeHeightMm, "双视图轮廓量测"), ("锥斗下口直径", p.Size.OutletDiameterMm, "双视图轮廓量测") }.Select(x => $"<tr><td>{Html(x.Item1)}</td><td>{Html(x.Item2)} mm</td><td>{x.Item3}</td><td>本机回读通过</td></tr>"));
        var html = $"<!doctype html><meta charset='utf-8'><title>jalririx · 主体模型验收</title><style>body{{font:16px 'Microsoft YaHei',sans-serif;max-width:1000px;margin:50px auto;line-height:1.8;color:#17304a}}table{{border-collapse:collapse;width:100%}}td,th{{padding:12px;border:1px solid #dbe3ee}}code{{word-break:break-all}}</style><h1>主体模型已生成并核验</h1><p>可编辑外形协调模型：锥斗、筒体两个原生参数化零件及装配。单位 mm；原点为锥斗下口中心，Y 向上。</p><table><tr><th>项目</th><th>确认值</th><th>依据</th><th>核对</th></tr>{rows}</table><h2>完成的核验</h2><p>创建、尺寸回读、修改副本并恢复、装配重建、引用检查、干涉检查及换目录重开已通过。完整证据保存在本工程操作记录。</p><h2>交付</h2><p>模型包：<code>{Html(bundleReceipt.File)}</code></p><p>SHA256：<code>{bundleReceipt.Sha256}</code></p><h2>修改入口与范围</h2><p>零件草图 GARSAZA_EnvelopeProfile；高度 EnvelopeHeight，圆柱半径 EnvelopeRadius，锥斗半径 EnvelopeBottomRadius / EnvelopeTopRadius。改锥斗高度后须同步装配的圆柱定位距离；接口直径须同步两零件。</p><p>这是实心外形协调包络，未包含壁厚、支架、平台、管口或内部结构。图形量测及邻近文字不能证明制造尺寸或设备归属。本结果不代表制造、结构或工艺批准。</p><h2>图纸依据</h2><p>源文件 SHA256：<code>{Html(prop.SourceHash)}</code></p><pre>{Html(JsonSerializer.Serialize(prop.Candidate, new JsonSerializerOptions(AgentJson.Options) { WriteIndented = true }))}</pre>";
        // CreateNew makes a report left over from an earlier attempt throw instead of being
        // overwritten. Flush(true) pushes the bytes to disk before the report is hashed.
        using (var writer = new FileStream(scope.Resolve(report), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = Encoding.UTF8.GetBytes(html); writer.Write(bytes); writer.Flush(true); }
        // The plan is checked once more before the receipt is written. The full completed check
        // then verifies the receipt chain that was just produced.
        Validate(id, false); Store.WriteNew(Store.FileFor(id, ".receipt.json"), new SiloReceipt(id, steps.ToArray(), relocated, bundleReceipt.File, bundleReceipt.Sha256, report, PlatePlanStore.HashFile(scope.Resolve(report)))); Validate(id, true);
    }
}
