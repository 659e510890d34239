namespace Garsaza.Client.Desktop.Experiment;

internal sealed partial class ProductionEngineeringProjectAdapter
{
    /// <summary>The customer-facing text for a refusal code; it never carries the text of the failure itself.</summary>
    internal static string SafeMessage(string code) => code switch
    {
        "PROTOCOL_REQUEST_INVALID" or "PROTOCOL_PARAMS_INVALID" => "请求格式无效。",
        "PROTOCOL_INPUT_TOO_LARGE" or "PROTOCOL_RESPONSE_TOO_LARGE" => "请求或结果过大。",
        "REQUEST_CANCELLED" => "请求已取消。",
        "SESSION_ID_INVALID" => "会话编号无效。",
        "SESSION_NOT_FOUND" => "会话不存在。",
        "SESSION_BUSY" => "会话正在运行，请稍后再试。",
        "SESSION_ARCHIVED" => "会话已归档，请先恢复。",
        "ARCHIVED_FILTER_INVALID" => "归档筛选条件无效。",
        "LOCAL_FILE_ACCESS_DENIED" => "没有访问本地文件的权限。",
        "CUSTOMER_MESSAGE_REQUIRED" => "工程任务只能依据客户本人的消息建立。",
        "STATE_NOT_INITIALIZED" => "工程任务尚未建立。",
        "REVISION_CONFLICT" => "工程状态已更新，请刷新后重试。",
        "IDEMPOTENCY_CONFLICT" => "同一操作编号已用于不同内容。",
        "PARAMETERS_NOT_CONFIRMED" => "参数尚未经客户确认。",
        "PARAMETER_OUT_OF_RANGE" => "参数超出允许范围。",
        "ENGINEERING_PARAMETER_INVALID" or "PARAMETER_UNIT_INVALID" or "PARAMETER_VALUE_INVALID" or "COMMAND_PAYLOAD_INVALID" => "工程参数无效。",
        "ENGINEERING_ACTION_NOT_SUPPORTED" or "TOOL_NOT_SUPPORTED" or "ACTION_CODE_NOT_SUPPORTED" => "不支持该工程操作。",
        "QUESTION_NOT_FOUND" or "QUESTION_ALREADY_ANSWERED" => "该问题不存在或已回答。",
        "MISSING_PARAMETER" => "当前操作所需参数尚未明确。",
        "SOURCE_CHANGED" => "来源资料已变更，请核对当前依据。",
        "RECOVERY_REQUIRED" => "上次操作状态尚未核实，请先完成恢复检查。",
        "NATIVE_NOT_AVAILABLE" => "原生建模软件当前不可用。",
        "CANCELLED" => "操作已停止。",
        "PLAN_UNRESOLVED" => "方案仍有未解决的结构，暂不能执行。",
        "PLAN_REQUIRES_NATIVE_CODE" => "按图方案须通过原生动作代码执行。",
        _ when code.StartsWith("PLAN_", StringComparison.Ordinal) => "建模方案不符合契约。",
        "CURRENT_SESSION_REQUIRED" => "请先打开这个会话。",
        "CLIPBOARD_IMAGE_INVALID" => "剪贴板图片无效，请使用 PNG 图片。",
        "ATTACHMENT_NOT_IN_SESSION" or "ATTACHMENT_MISSING" or "ATTACHMENT_CHANGED" or "ATTACHMENT_PATH_NOT_SAFE" => "附件已变化或不可用，请重新添加。",
        "MESSAGE_EMPTY" => "请输入消息内容。",
        "MESSAGE_FILES_TOO_MANY" or "MESSAGE_IMAGES_TOO_MANY" => "一条消息最多附带 8 张图片。",
        "MESSAGE_STOPPED" => "已停止，消息未发送。",
        "SKILL_PACK_LINK_NOT_ALLOWED" or "SKILL_PACK_MANIFEST_INVALID" or "SKILL_PACK_PATH_INVALID" or "SKILL_PACK_FILE_UNDECLARED" or "SKILL_PACK_FILE_MISMATCH" => "产品技能包已损坏或被改动，请重新安装客户端。",
        "EXPERIMENT_REQUEST_UNKNOWN" => "该请求不存在或已处理。",
        "QUESTION_UNANSWERED" => "请回答全部问题。",
        _ => "操作未能完成，请稍后重试。"
    };
}
