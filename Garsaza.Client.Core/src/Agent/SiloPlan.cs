namespace Garsaza.Client.Core.Agent;

/// <summary>
/// 料仓执行流程目录中的只读引用。
/// </summary>
/// <param name="Id">计划标识。</param>
/// <param name="ProposalFile">提案文件名。</param>
/// <param name="ProposalHash">提案哈希。</param>
/// <param name="Size">料仓尺寸。</param>
/// <param name="ConfigurationHash">预期料仓配置哈希。</param>
/// <param name="HostHash">受试主机二进制哈希。</param>
/// <param name="AdapterHash">连接器二进制哈希。</param>
/// <param name="Directory">料仓绝对路径。</param>
/// <param name="ExpiresAt">过期时间。</param>
internal sealed record SiloPlan(
    string Id,
    string ProposalFile,
    string ProposalHash,
    SiloSize Size,
    string ConfigurationHash,
    string HostHash,
    string AdapterHash,
    string Directory,
    DateTimeOffset ExpiresAt);
