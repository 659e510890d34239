using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Agent;

/// <summary>
/// 料仓拉取报告时接收的只读执行记录和报告证物。
/// </summary>
/// <param name="PlanId">计划标识。</param>
/// <param name="Steps">CAD 尝试的报告证物。</param>
/// <param name="AssemblyReceipt">料仓装配记录标识。</param>
/// <param name="BundleFile">证物压缩包文件名。</param>
/// <param name="BundleHash">证物压缩包哈希。</param>
/// <param name="ReportFile">报告文件名。</param>
/// <param name="ReportHash">报告哈希。</param>
internal sealed record SiloReceipt(
    string PlanId,
    SiloStep[] Steps,
    string AssemblyReceipt,
    string BundleFile,
    string BundleHash,
    string ReportFile,
    string ReportHash);
