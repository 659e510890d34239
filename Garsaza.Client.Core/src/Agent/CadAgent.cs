using System.Text.Json;

namespace Garsaza.Client.Core.Agent;

/// <summary>
/// CAD 客户端执行的操作任务。
/// Input 为操作相关的 JSON 载荷文本，由具体操作方法（见 <see cref="ICadCoreActions"/>）约定字段，避免无类型包。
/// </summary>
/// <param name="Operation">操作标识（操作码）。</param>
/// <param name="Input">操作载荷（JSON 文本）。</param>
public sealed record CadTask(string Operation, string Input);

/// <summary>
/// 一项模型可用的 CAD 内置操作描述（由 <see cref="ICadCoreActions.ListOperations"/> 返回）。
/// <para>
/// Name 为操作码；Title 为人可读的操作名称；
/// Fields 为调用该操作须提供字段的简短说明（<see cref="CadTask.Input"/> 携带实际载荷）。
/// </para>
/// </summary>
/// <param name="Name">操作码。</param>
/// <param name="Title">人可读的操作名称（模型据此向用户确认）。</param>
/// <param name="Fields">所需字段简述。</param>
public sealed record CadOperation(string Name, string Title, string Fields);
