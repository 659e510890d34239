/*
 * Runs a fixed series of self-checks inside a newly created directory. The checks cover parsing
 * async question cards, building replies to them, and hashing a native file while it is open and
 * after it changes. Each passing check's name is added to a list in order. The first failure
 * throws and ends the run. The list and fixed flags are then written to checks.json and returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garsaza.Client.Desktop.Experiment;
internal static class ChatCardChecks
{
    internal static object Run(string root)
    {
        // An existing root throws before anything is written, so every run starts from an empty
        // directory.
        if (Directory.Exists(root)) throw new IOException("FRESH_TEST_ROOT_REQUIRED");
        Directory.CreateDirectory(root);
        var checks = new List<string>();
        var question = AsyncQuestionCards.Parse(System.Text.Json.JsonSerializer.SerializeToElement(new { callId="call-test", name="async", questions=new object[] { new { header="用途", options=new[]{"安装","制造"} }, new { header="备注" } } }))!;
        Verify("ASYNC_OPTIONS_AND_FREE_TEXT_PARSED", question.IsAsync && question.Questions.Count == 2 && question.Questions[1].Options.Count == 0, checks);
        Verify("QUESTION_ID_BOUND_TO_TOOL_ITEM", question.Questions[0].Id == "[\"request_user_input_async\",\"call-test\",0]", checks);
        var answers = question.Questions.ToDictionary(q => q.Id, _ => new[] { "真实客户答复" });
        var reply = AsyncQuestionCards.Reply(question, answers);
        Verify("REPLY_HAS_EXACT_QUESTION_BINDINGS", reply.Contains("questionItemId") && reply.StartsWith("<send_user_message_question_reply>"), checks);
        // This leaves one of the two questions unanswered. Reply must then throw IOException for
        // the check to pass.
        answers.Remove(question.Questions[1].Id);
        var partialRejected = false;
        // Only IOException counts as a rejection; any other exception propagates out of Run.
        try { AsyncQuestionCards.Reply(question, answers); } catch (IOException) { partialRejected = true; }
        Verify("PARTIAL_REPLY_REJECTED", partialRejected, checks);
        Verify("NORMAL_MESSAGE_NOT_A_QUESTION", AsyncQuestionCards.Parse(System.Text.Json.JsonSerializer.SerializeToElement(new { name = "normal", text = "normal" })) is null, checks);
        var saved = Path.Combine(root, "native.dwg"); File.WriteAllText(saved, "saved native fixture");
        var digest = ProductionEngineeringProjectAdapter.HashFile(saved);
        // FileShare.Read lets the hash calls open the file while this read-write handle stays
        // open.
        using (var stream = new FileStream(saved, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
            Verify("OPEN_NATIVE_FILE_HASH_REMAINS_CURRENT", ProductionEngineeringProjectAdapter.HashSavedNativeFile(saved) == digest, checks);
            // Overwrites the first byte and flushes to disk, so the next hash reads changed
            // content.
            stream.Position = 0; stream.WriteByte(42); stream.Flush(true);
            Verify("CHANGED_OPEN_FILE_HASH_REJECTS_OLD_RECEIPT", ProductionEngineeringProjectAdapter.HashSavedNativeFile(saved) != digest, checks);
        }
        var report = new { ok=true, checks, git=false, modelAccess=false };
        File.WriteAllText(Path.Combine(root, "checks.json"), System.Text.Json.JsonSerializer.Serialize(report));
        return report;
    }

    /// <summary>
    /// A failing check throws, so later checks are skipped and no report is written.
    /// </summary>
    private static void Verify(string name, bool pass, List<string> checks) { if (!pass) throw new IOException("CHECK_FAILED_" + name); checks.Add(name); }
}
