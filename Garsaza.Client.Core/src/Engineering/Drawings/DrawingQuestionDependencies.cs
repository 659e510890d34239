/*
 * Decides whether open review questions stop a given operation. A question blocks when it is
 * unanswered and either names the operation or one of the given parameter keys, is malformed, or
 * is tied to nothing; HasBlockers applies this across a whole questions array.
 */
using System.Text.Json;

namespace Garsaza.Client.Core.Engineering.Drawings;

public static class DrawingQuestionDependencies
{
    private static readonly string[] Operations = ["read_sources", "create_base", "create_blank_plate", "plate_geometry", "create_holes", "create_model", "update_model", "create_drawing", "verify_model", "verify_drawing"];
    private static readonly string[] Parameters = ["length", "width", "thickness", "holeDiameter", "holeCount", "holePitch", "widthMm", "heightMm", "thicknessMm"];
    public static readonly string[] BlankPlateParameters = ["length", "width", "thickness", "widthMm", "heightMm", "thicknessMm"];

    public static bool Blocks(JsonElement question, string operation, IEnumerable<string> parameterKeys)
    {
        // A missing or non-string status falls through, so the question is still checked.
        if (question.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String && status.GetString() is "answered" or "superseded") return false;
        var hasOperations = question.TryGetProperty("requiredFor", out var operations);
        var hasParameters = question.TryGetProperty("parameterKeys", out var keys);
        // A requiredFor that is not an array, or holds a non-string or unknown operation, blocks
        // rather than being ignored; parameterKeys is treated the same way below.
        if (hasOperations && operations.ValueKind != JsonValueKind.Array || hasOperations && operations.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String || !Operations.Contains(v.GetString()))) return true;
        if (hasParameters && keys.ValueKind != JsonValueKind.Array || hasParameters && keys.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String || !Parameters.Contains(v.GetString()))) return true;
        // A question tied to no operation and no parameter blocks every operation.
        if ((!hasOperations || operations.GetArrayLength() == 0) && (!hasParameters || keys.GetArrayLength() == 0)) return true;
        if (hasOperations && operations.EnumerateArray().Any(v => v.GetString() == operation)) return true;
        // e.g. for create_blank_plate with BlankPlateParameters, parameterKeys ["holeDiameter"]
        // does not block but ["thickness"] does.
        return hasParameters && keys.EnumerateArray().Any(v => parameterKeys.Contains(v.GetString()));
    }

    public static bool HasBlockers(JsonElement questions, string operation, IEnumerable<string> parameterKeys)
    {
        // A non-array value or any non-object element blocks; an empty array does not.
        return questions.ValueKind != JsonValueKind.Array || questions.EnumerateArray().Any(q => q.ValueKind != JsonValueKind.Object || Blocks(q, operation, parameterKeys));
    }
}
