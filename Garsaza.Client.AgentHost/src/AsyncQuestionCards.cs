using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>Questions the engine put to the user: the call or request item they belong to, how they are answered, and the questions.</summary>
internal sealed record QuestionCard(string CallId, bool IsAsync, IReadOnlyList<ExperimentUiQuestion> Questions);

/// <summary>
/// Question cards. The engine's question request (item/tool/requestUserInput: itemId, questions with
/// their own ids) waits for its answer; a question tool's call (callId) has already returned, so it is
/// asynchronous: its answers go back to the model as a later user message, each bound to its question
/// by the item id ["request_user_input_async", callId, index].
/// </summary>
internal static class AsyncQuestionCards
{
    private static readonly JsonSerializerOptions ReplyJson = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The card, or null for anything without questions (an ordinary message).</summary>
    internal static QuestionCard? Parse(JsonElement call)
    {
        if (call.ValueKind != JsonValueKind.Object || !call.TryGetProperty("questions", out var questions) || questions.ValueKind != JsonValueKind.Array) return null;
        var isAsync = !call.TryGetProperty("itemId", out var item);
        var callId = (isAsync ? Text(call, "callId") : item.GetString()) ?? "";
        return new(callId, isAsync, [.. questions.EnumerateArray().Select((question, index) => new ExperimentUiQuestion(
            isAsync ? JsonSerializer.Serialize<object[]>(["request_user_input_async", callId, index]) : Text(question, "id") ?? "",
            Text(question, "header") ?? "",
            question.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array
                ? [.. options.EnumerateArray().Select(option => option.ValueKind == JsonValueKind.String ? option.GetString()! : Text(option, "label") ?? "")]
                : []))]);
    }

    /// <summary>The user message that answers an asynchronous card; every question needs an answer.</summary>
    internal static string Reply(QuestionCard card, IReadOnlyDictionary<string, string[]> answers) =>
        "<send_user_message_question_reply>" + JsonSerializer.Serialize(new
        {
            callId = card.CallId,
            answers = card.Questions.Zip(Answered(card.Questions, answers), (question, given) => new { questionItemId = question.Id, header = question.Header, answers = given })
        }, ReplyJson) + "</send_user_message_question_reply>";

    /// <summary>The answers in the questions' order; a question without a non-blank answer refuses them all.</summary>
    internal static string[][] Answered(IReadOnlyList<ExperimentUiQuestion> questions, IReadOnlyDictionary<string, string[]> answers) =>
        [.. questions.Select(question => answers.TryGetValue(question.Id, out var given) && given is { Length: > 0 } && given.All(text => !string.IsNullOrWhiteSpace(text))
            ? given : throw new IOException("QUESTION_UNANSWERED"))];

    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;
}
