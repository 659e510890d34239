/*
 * Checks that image bytes are a real, decodable PNG or JPEG of bounded size before they are
 * accepted, and fixes the size limit for clipboard images. Validate runs cheap checks first
 * (length, signature, header dimensions) and only then fully decodes the image, turning decoder
 * failures into IOException.
 */
using System;
using System.IO;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ImageImport
{
    // Clipboard bitmaps are bounded by the image importer, count and request limits so the JSON
    // line cannot grow without limit before it reaches the native user-image path.
    internal const int ClipboardMaximumBytes = 8_388_608;
    /// <summary>
    /// Base64 turns every 3 bytes, rounded up, into 4 characters: (8,388,608 + 2) / 3 = 2,796,203
    /// groups × 4 = 11,184,812 characters.
    /// </summary>
    internal const int ClipboardMaximumBase64Characters = ((ClipboardMaximumBytes + 2) / 3) * 4;
    internal static bool IsImage(string path)
    {
        // The comparison ignores case, so "photo.PNG" counts as an image, while a path with no
        // extension gives "" and is refused.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg";
    }
    internal static void Validate(byte[] bytes, string extension)
    {
        // Any extension other than ".png" is checked against the JPEG signature, so the caller
        // must pass a lower-case extension already known to pass IsImage.
        if (bytes.Length == 0 || bytes.Length > 25 * 1024 * 1024 || (extension == ".png" ? !PreviewImage.IsPng(bytes) : !PreviewImage.IsJpeg(bytes)) ||
            !PreviewImage.HeaderDimensionsSafe(bytes))
            throw new IOException("图片格式无效或尺寸过大，请使用有效的 PNG/JPEG 图片（最长边 8192 像素、总像素不超过 3200 万）。");
        try { using var stream = new MemoryStream(bytes, false);
            // Passing true for validateImageData makes the decoder check the image data, not just
            // read the header.
            using var probe = System.Drawing.Image.FromStream(stream, false, true);
            if (!PreviewImage.SafeDimensions(probe.Width, probe.Height)) throw new IOException("图片尺寸超过限制。");
            // Copying into a new Bitmap forces every pixel to be decoded, so a truncated body
            // fails here rather than later.
            using var complete = new System.Drawing.Bitmap(probe);
            if (complete.Width != probe.Width || complete.Height != probe.Height) throw new IOException("图片内容无法解码。");
        } catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException) {
            throw new IOException("图片内容无法解码，请重新保存为 PNG/JPEG 后添加。"); }
    }
}
