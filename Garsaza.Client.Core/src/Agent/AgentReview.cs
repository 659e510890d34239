/*
 * Defines two immutable records: one carries a plan under review with its expiry, and the other
 * holds the user's eight yes-or-no confirmations.
 */
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Core.Agent;

/// <summary>参数确认：<see cref="PlanHash"/>绑定<b>Scope、传过来的参数与折算后的
/// 参数、输出目录</b>；到<see cref="ExpiresAt"/>即过期。</summary>
public sealed record AgentReview(
    McpSettings Scope,
    AgentArguments Arguments,
    string PlanId,
    string PlanHash,
    PlateParameters Parameters,
    string OutputDirectory,
    DateTimeOffset ExpiresAt);

/// <summary>吸附板 MCP 要求用户明确确认的八个事实组：工程归属、源版本、宽、高、厚、
/// 孔径、边距、范围与输出目录。</summary>
public sealed record AgentConfirmations(
    bool ProjectAndDevice,
    bool SourceRevision,
    bool Width,
    bool Height,
    bool Thickness,
    bool HoleDiameter,
    bool EdgeMargin,
    bool OutputAndScope)
{
    /// <summary>
    /// True only when all eight flags are true; one false flag, such as Thickness, makes the whole
    /// confirmation incomplete.
    /// </summary>
    public bool Complete =>
        ProjectAndDevice && SourceRevision && Width && Height && Thickness &&
        HoleDiameter && EdgeMargin && OutputAndScope;
}
