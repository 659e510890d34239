using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Agent;

/// <summary>
/// 料仓中 CAD 尝试的只读记录。
/// </summary>
/// <param name="Label">Step 标签。</param>
/// <param name="Prepared">料仓执行产生的本地预检查记录。</param>
/// <param name="ReceiptHash">执行记录哈希。</param>
/// <param name="Evidence">料仓执行的输出证据。</param>
internal sealed record SiloStep(
    string Label,
    CadPrepared Prepared,
    string ReceiptHash,
    AgentEvidence Evidence);
