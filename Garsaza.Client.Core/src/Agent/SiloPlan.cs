namespace Garsaza.Client.Core.Agent;

/// <summary>
/// 飞地执行流程目录中的只读引用。
/// </summary>
/// <param name="Id">计划标识。</param>
/// <param name="ProposalFile">提案文件名。</param>
/// <param name="ProposalHash">提案哈希。</param>
/// <param name="Size">飞地尺寸。</param>
/// <param name="ConfigurationHash">预期飞地配置哈希。</param>
/// <param name="HostHash">受试主机二进制哈希。</param>
/// <param name="AdapterHash">连接器二进制哈希。</param>
/// <param name="Directory">飞地绝对路径。</param>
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
