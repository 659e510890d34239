using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>One render: the drawing's path, digest, length and file identity, and where the PNG goes.</summary>
internal sealed record DrawingPreviewRequest(int Version, string Path, string Sha256, long Bytes, ulong DeviceId, ulong FileId,
    string OutputPath, int TimeoutMs);

/// <summary>The helper's answer; Content is the PNG, or null when it is only in the output file.</summary>
internal sealed record DrawingPreviewResponse(bool Success, string? Code, byte[]? Content);

/// <summary>
/// The drawing renderer's pipes. Stdin: a 4-byte little-endian length, the request as camelCase JSON,
/// then exactly Bytes bytes of the drawing (stdin stays open). The helper writes the PNG to
/// OutputPath and its lowercase hex SHA-256 to OutputPath + ".sha256", answers on stdout with one JSON
/// object {success, code, content (base64)} and exits 0, or non-zero with success false and a code.
/// </summary>
internal static class DrawingPreviewProtocol
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>A cached PNG is at most 1 MiB; in base64 with its JSON around it that fits 2 MiB.</summary>
    internal const int MaximumMessage = 2 * 1024 * 1024;

    internal static byte[] Encode(DrawingPreviewRequest request)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>Copies exactly bytes bytes; a source that ends early or runs on has changed since it was validated.</summary>
    internal static async Task WriteValidatedFileAsync(Stream destination, Stream source, long bytes, CancellationToken token)
    {
        var buffer = new byte[81920];
        for (var left = bytes; left > 0;)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), token).ConfigureAwait(false);
            if (read == 0) throw new IOException("ATTACHMENT_CHANGED");
            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            left -= read;
        }
        if (await source.ReadAsync(buffer.AsMemory(0, 1), token).ConfigureAwait(false) != 0) throw new IOException("ATTACHMENT_CHANGED");
        await destination.FlushAsync(token).ConfigureAwait(false);
    }

    internal static bool TryDecodeResponse(byte[] message, out DrawingPreviewResponse? response)
    {
        try { response = message.Length <= MaximumMessage ? JsonSerializer.Deserialize<DrawingPreviewResponse>(message, Json) : null; }
        catch (JsonException) { response = null; }
        return response is not null;
    }
}

internal static class Protocol
{
    private static readonly string[] Diagnostics =
        ["DWG_EMPTY_OR_NO_VISIBLE_PRIMITIVES", "AUTOCAD_REQUIRED_FOR_COMPLETE_RENDERING", "DRAWING_PREVIEW_INPUT_INVALID"];

    /// <summary>A code a helper may pass on to the user as it is; any other becomes the generic failure.</summary>
    internal static string Diagnostic(string code) => Diagnostics.Contains(code) ? code : "PREVIEW_HELPER_FAILED";
}
