namespace Garsaza.Client.Core.Agent;

/// <summary>源版本校验通过之后、源零偏导出之前的预备任务。</summary>
internal sealed record CadPrepared(
    string PlanId,
    string PlanHash,
    CadTask Cad,
    string Family,
    string OutputDirectory,
    DateTimeOffset ExpiresAt);

/// <summary>产物包的规划：绑定<b>所消费的源 receipt 路径与哈希</b>。</summary>
internal sealed record BundlePlan(
    string Id,
    string SourceReceipt,
    string SourceHash,
    DateTimeOffset ExpiresAt);

/// <summary>产物包的回执：记<b>包文件名与 SHA-256</b>。</summary>
internal sealed record BundleReceipt(string PlanId, string File, string Sha256);
