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
        "CURRENT_SESSION_REQUIRED" => "请先打开这个会话。",
        "CLIPBOARD_IMAGE_INVALID" => "剪贴板图片无效，请使用 PNG 图片。",
        "ATTACHMENT_NOT_IN_SESSION" or "ATTACHMENT_MISSING" or "ATTACHMENT_CHANGED" or "ATTACHMENT_PATH_NOT_SAFE" => "附件已变化或不可用，请重新添加。",
        "MESSAGE_EMPTY" => "请输入消息内容。",
        "MESSAGE_FILES_TOO_MANY" or "MESSAGE_IMAGES_TOO_MANY" => "一条消息最多附带 8 张图片。",
        "MESSAGE_STOPPED" => "已停止，消息未发送。",
        _ => "操作未能完成，请稍后重试。"
    };
}
