using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>Signature and header checks that run before any decoder allocates pixels.</summary>
internal static class PreviewImage
{
    internal static bool IsPng(ReadOnlySpan<byte> bytes) => bytes.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
    internal static bool IsJpeg(ReadOnlySpan<byte> bytes) => bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]);

    /// <summary>
    /// PNG: width and height at bytes 16 and 20 of the IHDR header. JPEG: the segments after the start
    /// marker each carry a 2-byte length, and a start-of-frame marker (C0-CF but C4, C8, CC) holds the
    /// height and then the width.
    /// </summary>
    internal static bool HeaderDimensionsSafe(ReadOnlySpan<byte> bytes)
    {
        if (IsPng(bytes)) return bytes.Length >= 24 &&
            SafeDimensions(BinaryPrimitives.ReadInt32BigEndian(bytes[16..]), BinaryPrimitives.ReadInt32BigEndian(bytes[20..]));
        for (var at = 2; at + 9 <= bytes.Length && bytes[at] == 0xFF; at += 2 + BinaryPrimitives.ReadUInt16BigEndian(bytes[(at + 2)..]))
            if (bytes[at + 1] is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                return SafeDimensions(BinaryPrimitives.ReadUInt16BigEndian(bytes[(at + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(bytes[(at + 5)..]));
        return false;
    }

    /// <summary>Both edges positive, the longest at most 8192 pixels and at most 32,000,000 pixels in all.</summary>
    internal static bool SafeDimensions(int width, int height) =>
        width > 0 && height > 0 && Math.Max(width, height) <= 8192 && (long)width * height <= 32_000_000;
}

/// <summary>What the composer shows for an attachment; an empty DataUrl means there is no preview.</summary>
internal sealed record AttachmentPreviewResult(string MediaType, string DataUrl, string Kind, string Note);

/// <summary>An attachment file as validated: its path, digest, length and file identity.</summary>
internal sealed record AttachmentFile(string FullPath, string Sha256, long Bytes, ulong DeviceId, ulong FileId)
{
    /// <summary>Reopens the file; another file in its place or another length is refused.</summary>
    internal Stream Open()
    {
        var stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length == Bytes && DesktopServices.FileIdentity(stream.SafeFileHandle) == (DeviceId, FileId)) return stream;
        stream.Dispose();
        throw new IOException("ATTACHMENT_CHANGED");
    }
}

/// <summary>One of a session's attachments, not behind a link and still holding the bytes it was imported with.</summary>
internal sealed record ValidatedAttachment(ExperimentUiAttachment Attachment, AttachmentFile File)
{
    internal static ValidatedAttachment Of(ExperimentUiSession session, string path)
    {
        var attachment = session.Attachments.FirstOrDefault(item => item.FullPath == path) ?? throw new IOException("ATTACHMENT_NOT_IN_SESSION");
        if (!AttachmentPreview.NoReparse(path)) throw new IOException("ATTACHMENT_PATH_NOT_SAFE");
        if (!System.IO.File.Exists(path)) throw new IOException("ATTACHMENT_MISSING");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        if (!sha256.Equals(attachment.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("ATTACHMENT_CHANGED");
        var (device, file) = DesktopServices.FileIdentity(stream.SafeFileHandle);
        return new(attachment, new(path, sha256, stream.Length, device, file));
    }
}

internal static class AttachmentPreview
{
    private static readonly AttachmentPreviewResult None = new("", "", "none", "");

    /// <summary>False when the path or any existing folder above it is a link or junction.</summary>
    internal static bool NoReparse(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>PNG and JPEG as they are, a DWG's embedded thumbnail as PNG, a DXF through the renderer; nothing for other files.</summary>
    internal static async Task<AttachmentPreviewResult> CreateAsync(ValidatedAttachment attachment, string workspace, CancellationToken token)
    {
        var extension = Path.GetExtension(attachment.File.FullPath).ToLowerInvariant();
        if (extension == ".dxf") return await DxfPreview.CreateAsync(attachment, workspace, token).ConfigureAwait(false);
        if (extension == ".dwg") return Thumbnail(attachment.File);
        if (extension is not (".png" or ".jpg" or ".jpeg")) return None;
        using var memory = new MemoryStream();
        await using (var source = attachment.File.Open()) await source.CopyToAsync(memory, token).ConfigureAwait(false);
        // The digest is the import's, and the import checked that the signature matches the extension.
        var type = extension == ".png" ? "image/png" : "image/jpeg";
        return new(type, $"data:{type};base64,{Convert.ToBase64String(memory.ToArray())}", "image", "");
    }

    private static AttachmentPreviewResult Thumbnail(AttachmentFile file)
    {
        byte[] thumbnail;
        using (var dwg = file.Open()) thumbnail = DwgThumbnail.Read(dwg);
        if (thumbnail is null) return None;
        if (!PreviewImage.IsPng(thumbnail))
        {
            using var bitmap = new Bitmap(new MemoryStream(thumbnail));
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            thumbnail = png.ToArray();
        }
        return new("image/png", $"data:image/png;base64,{Convert.ToBase64String(thumbnail)}", "dwg-thumbnail",
            "DWG 文件内嵌的缩略图，可能与当前图面不一致。");
    }
}
