using System.Security.Cryptography;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>A user message as it will be sent: its text, the image paths and their attachments (null without images).</summary>
internal sealed record PreparedMessage(string Text, string[] ImagePaths, IReadOnlyList<ExperimentUiAttachment>? Attachments);

/// <summary>
/// Attachments live in {workspace}/input, one file a digest; importing queues them in
/// PendingAttachmentPaths until a message takes them. These calls act on the open session only.
/// </summary>
internal sealed partial class CodexExperimentUiHost
{
    /// <summary>Raw paths a message may name; counted before repeats are merged.</summary>
    private const int MaximumMessageFiles = 20;
    private const int MaximumMessageImages = 8;

    internal ExperimentUiAttachment ImportAttachment(string id, string sourcePath)
    {
        var session = OpenSession(id, change: true);
        var source = Path.GetFullPath(sourcePath);
        if (!AttachmentPreview.NoReparse(source)) throw new IOException("ATTACHMENT_PATH_NOT_SAFE");
        var bytes = File.ReadAllBytes(source);
        if (ImageImport.IsImage(source)) ImageImport.Validate(bytes, Path.GetExtension(source).ToLowerInvariant());
        return Attach(session, Path.GetFileName(source), bytes);
    }

    /// <summary>The archived check comes before the image data is looked at.</summary>
    internal ExperimentUiAttachment ImportClipboardImage(string id, string pngBase64)
    {
        var session = OpenSession(id, change: true);
        var bytes = new byte[ImageImport.ClipboardMaximumBytes];
        if (pngBase64.Length > ImageImport.ClipboardMaximumBase64Characters || !Convert.TryFromBase64String(pngBase64, bytes, out var count))
            throw new IOException("CLIPBOARD_IMAGE_INVALID");
        bytes = bytes[..count];
        ImageImport.Validate(bytes, ".png");
        return Attach(session, $"clipboard-{Convert.ToHexStringLower(SHA256.HashData(bytes))[..12]}.png", bytes);
    }

    /// <summary>Takes the path off the queue; the file and the attachment stay.</summary>
    internal ExperimentUiSession UnqueueAttachment(string id, string path)
    {
        OpenSession(id, change: true);
        lock (gate)
        {
            var metadata = Metadata(id);
            if ((metadata.PendingAttachmentPaths ?? []).Contains(path))
                Write(MetadataPath(id), JsonSerializer.Serialize(metadata with { PendingAttachmentPaths = [.. metadata.PendingAttachmentPaths!.Where(item => item != path)] }));
        }
        return Read(id);
    }

    /// <summary>The UI opens the returned path; archived sessions may be read.</summary>
    internal string OpenAttachment(string id, string path) => ValidatedAttachment.Of(OpenSession(id), path).File.FullPath;

    internal Task<AttachmentPreviewResult> PreviewAttachmentAsync(string id, string path, CancellationToken token)
    {
        var session = OpenSession(id);
        return AttachmentPreview.CreateAsync(ValidatedAttachment.Of(session, path), session.Workspace, token);
    }

    /// <summary>The files in {workspace}/outputs, by name.</summary>
    internal IReadOnlyList<ExperimentUiArtifact> ListArtifacts(string id)
    {
        var outputs = new DirectoryInfo(Path.Combine(OpenSession(id).Workspace, "outputs"));
        return outputs.Exists ? [.. outputs.EnumerateFiles().OrderBy(file => file.Name, StringComparer.Ordinal).Select(file =>
            new ExperimentUiArtifact(file.Name, file.FullName, "", AttachmentPreview.NoReparse(file.FullName), file.Length, file.LastWriteTimeUtc))] : [];
    }

    /// <summary>
    /// Image-only text gets a default prompt, and empty text without images is refused. Each image is one
    /// of this session's attachments with the digest it was imported with; attachments not selected are
    /// not looked at.
    /// </summary>
    internal PreparedMessage PrepareMessage(string id, string text, string[]? images = null)
    {
        images ??= [];
        if (images.Length > MaximumMessageFiles) throw new IOException("MESSAGE_FILES_TOO_MANY");
        if (string.IsNullOrWhiteSpace(text) && images.Length == 0) throw new IOException("MESSAGE_EMPTY");
        var distinct = images.Distinct(StringComparer.Ordinal).ToArray();
        if (distinct.Length > MaximumMessageImages) throw new IOException("MESSAGE_IMAGES_TOO_MANY");
        var session = Read(id);
        ExperimentUiAttachment[] selected = [.. distinct.Select(path => ValidatedAttachment.Of(session, path).Attachment)];
        return new(string.IsNullOrWhiteSpace(text) ? "请查看这些图片。" : text, distinct, selected.Length == 0 ? null : selected);
    }

    /// <summary>Throws CURRENT_SESSION_REQUIRED unless the session is the open one, then SESSION_ARCHIVED for a change.</summary>
    private ExperimentUiSession OpenSession(string id, bool change = false)
    {
        if (activeSession != id) throw new IOException("CURRENT_SESSION_REQUIRED");
        var session = Read(id);
        return change && session.Archived ? throw new IOException("SESSION_ARCHIVED") : session;
    }

    /// <summary>Bytes already attached under their digest give the existing attachment; either way it is queued.</summary>
    private ExperimentUiAttachment Attach(ExperimentUiSession session, string name, byte[] bytes)
    {
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        lock (gate)
        {
            var metadata = Metadata(session.Id);
            var attachments = metadata.Attachments ?? [];
            var attachment = attachments.FirstOrDefault(item => item.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase));
            if (attachment is null)
            {
                var input = Directory.CreateDirectory(Path.Combine(session.Workspace, "input")).FullName;
                var target = Path.Combine(input, name);
                for (var n = 2; File.Exists(target); n++) target = Path.Combine(input, $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}");
                var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, target);
                attachment = new(Path.GetFileName(target), target, sha256);
                attachments = [.. attachments, attachment];
            }
            var pending = metadata.PendingAttachmentPaths ?? [];
            Write(MetadataPath(session.Id), JsonSerializer.Serialize(metadata with { Attachments = attachments, UpdatedAt = DateTimeOffset.UtcNow,
                PendingAttachmentPaths = pending.Contains(attachment.FullPath) ? pending : [.. pending, attachment.FullPath] }));
            return attachment;
        }
    }
}
