using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Classifies a failed turn's error (the object holding an "error" property, as a turn of
/// turn/completed does) into a code, and gives the customer a message for it that never repeats
/// the provider's own text.
/// </summary>
internal static class ModelFailure
{
    /// <summary>The history check comes before the rate limit, so a rejected history is never taken for one.</summary>
    internal static string Code(JsonElement value)
    {
        var error = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("error", out var found) ? found : default;
        var text = error.ValueKind is JsonValueKind.Object or JsonValueKind.String ? error.GetRawText() : "";
        return text.Contains("UPSTREAM_CHANGED", StringComparison.Ordinal) ? "UPSTREAM_CHANGED"
            : text.Contains("invalid_encrypted_content", StringComparison.Ordinal) ? "UPSTREAM_HISTORY_REJECTED"
            : Regex.IsMatch(text, @"rateLimitExceeded|rate[ _]limit|""httpStatusCode"":429", RegexOptions.IgnoreCase) ? "UPSTREAM_RATE_LIMIT"
            : "MODEL_FAILED";
    }

    internal static string Message(string code) => code switch
    {
        "UPSTREAM_RATE_LIMIT" => "模型服务触发速率限制，请稍后再试。",
        "UPSTREAM_CHANGED" => "模型服务已变更，当前对话无法继续，请新建对话后重试。",
        "UPSTREAM_HISTORY_REJECTED" => "模型服务不再接受本对话的历史记录，请新建对话后继续。",
        _ => "模型服务未能完成本次回复，请稍后重试。"
    };
}
