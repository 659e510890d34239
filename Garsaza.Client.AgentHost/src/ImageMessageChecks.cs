/*
 * Runs an end-to-end scenario against the agent bridge and UI host covering image attachments:
 * clipboard import, de-duplication, bad input, message preparation, unqueueing, recording a sent
 * message, and sessions written without pending paths. Each condition goes to the caller's check
 * callback, and each action wrapped in the rejected callback is a case the host must refuse. The
 * steps share one session and its imported files, so their order matters: later checks depend on
 * the counts and files that earlier steps leave behind.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ImageMessageChecks
{
    internal static async Task RunAsync(AgentBridge bridge, CodexExperimentUiHost host, string root,
        Action<bool> check, Func<Func<Task>, Task> rejected)
    {
        var session = Element(await bridge.DispatchAsync("sessions/create", Json(new { })));
        check(session.GetProperty("pendingAttachmentPaths").GetArrayLength() == 0);
        // Re-serialising the dispatch result turns it into a typed attachment, and each number
        // produces a different colour, so each number gives different PNG bytes.
        async Task<ExperimentUiAttachment> ImportImageAsync(int number) => JsonSerializer.Deserialize<ExperimentUiAttachment>(
            JsonSerializer.Serialize(await bridge.DispatchAsync("attachments/importClipboardImage",
                Json(new { sessionId = session.GetProperty("id").GetString(), pngBase64 = Convert.ToBase64String(PngBytes(number)) }))))!;
        var one = await ImportImageAsync(1);
        // The stored copy must have the same bytes and sit in the session workspace's "input"
        // folder.
        check(File.ReadAllBytes(one.FullPath).SequenceEqual(PngBytes(1)) && Path.GetDirectoryName(one.FullPath)
            == Path.Combine(host.LoadSession(session.GetProperty("id").GetString()!).Workspace, "input"));
        check(host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.SequenceEqual([one.FullPath]));
        await rejected(() => host.SendAsync(session.GetProperty("id").GetString()!, "", [one.FullPath]));
        // A refused send must leave the pending queue alone and must not start an engine.
        check(host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.SequenceEqual([one.FullPath]) && !host.HasEngine);
        // The same bytes under a different file name must resolve to the existing attachment
        // rather than add a second one.
        var renamed = Path.Combine(root, "renamed-identical.png"); File.WriteAllBytes(renamed, PngBytes(1));
        var sameDigest = Element(await bridge.DispatchAsync("attachments/import", Json(new {
            sessionId = session.GetProperty("id").GetString(), sourcePath = renamed })));
        check(sameDigest.GetProperty("fullPath").GetString() == one.FullPath && sameDigest.GetProperty("name").GetString() == one.Name);
        check(host.LoadSession(session.GetProperty("id").GetString()!).Attachments.Count == 1 &&
            host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.Count == 1);
        await rejected(() => bridge.DispatchAsync("attachments/importClipboardImage", Json(new {
            sessionId = session.GetProperty("id").GetString(), pngBase64 = "not-base64" })));
        await rejected(() => bridge.DispatchAsync("attachments/importClipboardImage", Json(new {
            sessionId = session.GetProperty("id").GetString(), pngBase64 = Convert.ToBase64String("not a PNG"u8.ToArray()) })));
        var headerBomb = PngBytes(2);
        // Offset 16 is the IHDR width field of a PNG (8-byte signature, 4-byte length, 4-byte
        // type), so the header claims 9000 pixels while the real image is 24 wide.
        BinaryPrimitives.WriteInt32BigEndian(headerBomb.AsSpan(16), 9000);
        await rejected(() => bridge.DispatchAsync("attachments/importClipboardImage", Json(new {
            sessionId = session.GetProperty("id").GetString(), pngBase64 = Convert.ToBase64String(headerBomb) })));
        // An image sent with empty text gets a default prompt text, checked by its prefix.
        var imageOnly = host.PrepareMessage(session.GetProperty("id").GetString()!, "", new[] { one.FullPath });
        check(imageOnly.ImagePaths.SequenceEqual([one.FullPath]) && imageOnly.Text.StartsWith("请查看这些图片。", StringComparison.Ordinal));
        check(imageOnly.Attachments!.Single() == one);
        // Refused cases: empty text with no images, a file outside the session's attachments, and
        // 21 paths at once.
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "", Array.Empty<string>())));
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "bad selection", new[] { renamed })));
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "too many files", Enumerable.Repeat(one.FullPath, 21).ToArray())));
        // Clipboard import can be cancelled after the durable bytes are already written.  Remove only the
        // management pointer; the unqueued image remains available for History/preview.
        check(host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.SequenceEqual([one.FullPath]));
        var unqueued = Element(await bridge.DispatchAsync("attachments/unqueue", Json(new {
            sessionId = session.GetProperty("id").GetString(), fullPath = one.FullPath })));
        check(unqueued.GetProperty("pendingAttachmentPaths").GetArrayLength() == 0 && File.Exists(one.FullPath));
        // Sending is armed only after this run is accepted and recorded; a non-image prompt remains pure text.
        check(host.PrepareMessage(session.GetProperty("id").GetString()!, "plain message").ImagePaths.Length == 0);
        // Re-importing the same bytes puts the pointer back in the queue, and it compares equal to
        // the earlier attachment.
        one = await ImportImageAsync(1);
        var events = new List<ExperimentUiEvent>(); host.Updated += events.Add;
        // Recording the earlier prepared image-only message must clear the queue, store the
        // attachment on the message and raise a "user_message" event that carries it.
        host.RecordAcceptedMessage(session.GetProperty("id").GetString()!, "", imageOnly);
        host.Updated -= events.Add;
        check(host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.Count == 0 &&
              host.LoadSession(session.GetProperty("id").GetString()!).Messages.Single().Attachments!.Single() == one);
        check(events.Single(e => e.Kind == "user_message").Attachments!.Single() == one);
        check(Element(await bridge.DispatchAsync("sessions/load", Json(new { id = session.GetProperty("id").GetString() }))).GetProperty("messages")[0]
            .GetProperty("attachments").GetArrayLength() == 1);
        var remaining = new List<ExperimentUiAttachment> { one };
        // Images 2 to 9 join the first, giving nine; sending all nine together must be refused.
        for (var i = 2; i <= 9; i++) remaining.Add(await ImportImageAsync(i));
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "too many",
            remaining.Select(a => a.FullPath).ToArray())));
        var ninth = host.PrepareMessage(session.GetProperty("id").GetString()!, "ninth image", new[] { remaining[8].FullPath });
        // A message names only its selected image; the first image's digest must not appear in its
        // text.
        check(ninth.ImagePaths.Length == 1 && !ninth.Text.Contains(one.Sha256, StringComparison.Ordinal));
        host.RecordAcceptedMessage(session.GetProperty("id").GetString()!, "ninth image", ninth);
        // The record consumes only its selected paths; the other imported pointers remain queued for a later send.
        check(host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.Count == 7 &&
            !host.LoadSession(session.GetProperty("id").GetString()!).PendingAttachmentPaths.Contains(remaining[8].FullPath));
        // A deleted file or a file changed after import must be refused when selected, while a
        // message that selects nothing still succeeds.
        File.Delete(one.FullPath);
        check(host.PrepareMessage(session.GetProperty("id").GetString()!, "unrelated later message", Array.Empty<string>()).ImagePaths.Length == 0);
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "missing selected image", new[] { one.FullPath })));
        File.AppendAllText(remaining[1].FullPath, "changed");
        await rejected(() => Task.Run(() => host.PrepareMessage(session.GetProperty("id").GetString()!, "changed selected image", new[] { remaining[1].FullPath })));

        var other = Element(await bridge.DispatchAsync("sessions/create", Json(new { })));
        // An attachment from one session cannot be selected in another.
        await rejected(() => Task.Run(() => host.PrepareMessage(other.GetProperty("id").GetString()!, "cross session", new[] { remaining[2].FullPath })));
        // The session file is overwritten with a shape that has messages and attachments but no
        // pending list; loading it must give an empty queue and no message attachments.
        File.WriteAllText(Path.Combine(root, "sessions", other.GetProperty("id").GetString() + ".ui.json"), JsonSerializer.Serialize(new {
            messages = new[] { new { role = "user", text = "legacy", createdAt = DateTimeOffset.UtcNow } }, attachments = new[] { remaining[2] }
        }));
        var legacy = host.LoadSession(other.GetProperty("id").GetString()!);
        check(legacy.PendingAttachmentPaths.Count == 0 && legacy.Messages.Single().Attachments == null);
        check(host.PrepareMessage(other.GetProperty("id").GetString()!, "text after legacy").ImagePaths.Length == 0);
        check(!host.HasEngine);
    }

    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Unlike Json, this uses the server's camelCase options, so property names match the wire,
    /// such as "pendingAttachmentPaths".
    /// </summary>
    internal static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, JsonLineServer.Json);
    internal static byte[] PngBytes(int number) {
        // A 24×16 image filled with one colour; for number 1 the channels are (17, 29, 43), each
        // reduced modulo 255.
        using var image = new Bitmap(24, 16);
        using (var gfx = Graphics.FromImage(image)) gfx.Clear(Color.FromArgb(255, number * 17 % 255, number * 29 % 255, number * 43 % 255));
        using var memory = new MemoryStream(); image.Save(memory, ImageFormat.Png); return memory.ToArray();
    }
}
