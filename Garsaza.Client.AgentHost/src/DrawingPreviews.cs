/*
 * Pulls embedded preview images out of DWG streams and renders drawing attachments to PNG through
 * an external helper process. DwgThumbnail.Read walks the DWG's image directory. It turns BMP
 * entries into complete BMP files through BitmapFromDib, which relies on ValidateDib to check the
 * header and confirm that the pixel array fits. PNG entries pass only after PreviewImage checks.
 * DxfPreview.CreateAsync first tries an in-memory cache, then runs one render at a time: it starts
 * the helper with a trimmed environment, streams the request and the file over stdin, reads
 * bounded stdout and stderr, and checks the PNG against a sidecar hash before caching it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal static class DwgThumbnail
{
    /// <summary>
    /// Limit of 8,388,608 bytes for any image entry or DIB; Read skips larger entries before
    /// reading them.
    /// </summary>
    internal const int MaximumPayload = 8 * 1024 * 1024;
    /// <summary>
    /// Read compares the first 16 bytes of the image-data header against these bytes.
    /// </summary>
    private static readonly byte[] Sentinel = Convert.FromHexString("1F256D07D43628289D57CA3F9D44102B");

    /// <summary>
    /// Accepts either a whole BMP file starting with "BM" or a bare DIB, and returns a whole BMP
    /// file, or null when validation fails.
    /// </summary>
    internal static byte[] BitmapFromDib(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 14 && data[0] == (byte)'B' && data[1] == (byte)'M')
        {
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(10, 4));
            // The pixel offset must lie past the 14-byte file header plus a 40-byte info header,
            // which gives 54, and inside the data.
            if (offset < 54 || offset >= data.Length) return null;
            // The stored offset must equal the computed one shifted by the 14-byte file header.
            // For example, a 40-byte header with a 256-colour palette gives pixelOffset 40 + 1024
            // = 1064, so the stored offset must be 1078.
            return ValidateDib(data[14..], out var pixelOffset) && offset == pixelOffset + 14
                ? data.ToArray() : null;
        }
        // Prepends a 14-byte file header: 'B','M' (66, 77), file size = DIB length + 14, four zero
        // bytes, then pixel offset + 14. For example, a 5000-byte 24-bit DIB with a 40-byte header
        // gets size 5014 and offset 54.
        return ValidateDib(data, out var dibOffset) ? [66, 77,
            ..BitConverter.GetBytes((uint)(data.Length + 14)), 0, 0, 0, 0, ..BitConverter.GetBytes((uint)(dibOffset + 14)), ..data.ToArray()] : null;
    }

    /// <summary>
    /// A DWG keeps the address of its image data at byte 0x0D. The data starts with the sentinel,
    /// the overall size and the entry count; each entry is a code (2 = BMP/DIB, 3 = WMF, 6 = PNG),
    /// the start and the size. Returns the first usable BMP file or PNG, or null.
    /// </summary>
    internal static byte[] Read(Stream dwg)
    {
        // Returns exactly count bytes at offset, or null when the range runs past the stream end.
        // Each call seeks, so the stream position is never relied on between calls.
        byte[] At(long offset, int count)
        {
            if (offset + count > dwg.Length) return null;
            var bytes = new byte[count];
            dwg.Position = offset;
            dwg.ReadExactly(bytes);
            return bytes;
        }
        if (At(0x0D, 4) is not { } address) return null;
        var start = BinaryPrimitives.ReadUInt32LittleEndian(address);
        // The header is 21 bytes: the 16-byte sentinel, then the overall size (not checked), and
        // at byte 20 the entry count. Nine-byte entries follow, so at most 255 × 9 = 2295 bytes.
        if (At(start, 21) is not { } head || !head.AsSpan(0, 16).SequenceEqual(Sentinel) || At(start + 21, head[20] * 9) is not { } entries) return null;
        for (var i = 0; i < head[20]; i++)
        {
            var entry = entries.AsSpan(i * 9, 9);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(entry[5..]);
            // Entry layout: byte 0 is the code, bytes 1–4 the start, bytes 5–8 the size. Entries
            // that are not BMP or PNG, are oversized, or run past the end are skipped without
            // ending the search. The size cap keeps the int cast in range.
            if (entry[0] is not (2 or 6) || size > MaximumPayload || At(BinaryPrimitives.ReadUInt32LittleEndian(entry[1..]), (int)size) is not { } image) continue;
            // The first entry that yields bytes wins; later entries are not read.
            if ((entry[0] == 2 ? BitmapFromDib(image) : PreviewImage.IsPng(image) && PreviewImage.HeaderDimensionsSafe(image) ? image : null) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Checks the info header and computes where the pixels start relative to the DIB. pixelOffset
    /// stays 0 when the check fails.
    /// </summary>
    private static bool ValidateDib(ReadOnlySpan<byte> data, out int pixelOffset)
    {
        pixelOffset = 0;
        if (data.Length < 40 || data.Length > MaximumPayload) return false;
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data[..4]);
        // 40, 108 and 124 are the BITMAPINFOHEADER, V4 and V5 header sizes.
        if (size is not (40 or 108 or 124) || size > data.Length) return false;
        var width = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        // A negative height marks top-down rows. int.MinValue is refused because Math.Abs would
        // overflow on it.
        if (height == int.MinValue || !PreviewImage.SafeDimensions(width, Math.Abs(height))) return false;
        var planes = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(12, 2));
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14, 2));
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(16, 4));
        var colors = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(32, 4));
        // Only uncompressed (0) or bitfields (3) are allowed, and bitfields only at 16 or 32 bits
        // per pixel.
        if (planes != 1 || bits is not (1 or 4 or 8 or 16 or 24 or 32) || compression is not (0 or 3) ||
            (compression == 3 && (bits is 16 or 32) is false)) return false;
        if (bits <= 8)
        {
            // A count of 0 means a full palette, so 8 bits gives 256 entries. Images above 8 bits
            // per pixel must declare no palette.
            if (colors == 0) colors = 1u << bits;
            if (colors > 1 << bits) return false;
        }
        else if (colors != 0) return false;
        // Adds 12 bytes of colour masks when a 40-byte header uses bitfields, since larger headers
        // hold the masks inside. For example, a 40-byte bitfields header with no palette gives 52.
        pixelOffset = checked((int)size + (compression == 3 && size == 40 ? 12 : 0) + checked((int)colors * 4));
        // Rows are padded to 4 bytes. Width 3 at 24 bits is 72 bits, and (72 + 31) / 32 × 4 = 12
        // bytes; long keeps the product from overflowing.
        var bytesPerRow = ((long)width * bits + 31) / 32 * 4;
        return pixelOffset <= data.Length && bytesPerRow * Math.Abs((long)height) <= data.Length - pixelOffset;
    }
}

internal static class DxfPreview
{
    /// <summary>
    /// Single slot, so at most one helper render runs at a time across all callers.
    /// </summary>
    private static readonly SemaphoreSlim RenderGate = new(1, 1);
    /// <summary>
    /// Maps a render key to the PNG path and its upper-case hex SHA-256. It lives only in memory,
    /// so entries do not outlast the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Path, string Sha256)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The only variables passed to the helper; its inherited environment is cleared first.
    /// </summary>
    private static readonly string[] EnvironmentAllowlist =
    [
        "SystemRoot", "WINDIR", "TEMP", "TMP", "PATH", "PATHEXT", "ProgramFiles", "ProgramFiles(x86)",
        "ProgramW6432", "CommonProgramFiles", "CommonProgramFiles(x86)", "CommonProgramW6432", "OS",
        "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE"
    ];

    internal static async Task<AttachmentPreviewResult> CreateAsync(
        ValidatedAttachment attachment, string workspace, CancellationToken token)
    {
        // The key joins a version tag, path, content hash and length with NUL separators. A change
        // in any of these gives a new cache entry and file name.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\0', "agent-drawing-render-v2", attachment.File.FullPath,
            attachment.File.Sha256, attachment.File.Bytes))));
        if (ReadCached(key) is { } png) return Result(png);
        var cache = new DirectoryInfo(Path.Combine(workspace, "composer-attachment-previews"));
        // An existing cache path that is not a plain directory, such as a file or a reparse point,
        // is refused.
        if (cache.Exists && (cache.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            throw new ExperimentCodeException("PREVIEW_CACHE_DIRECTORY_NOT_SAFE");
        cache.Create();
        using var identity = new DirectoryStream(cache, cache.FullName).Safe().Gate();
        var path = Path.Combine(cache.FullName, key + ".png");
        // The wait sits outside the try, so Release runs only once the slot is held. Cancelling
        // during the wait throws without releasing.
        await RenderGate.WaitAsync(token).ConfigureAwait(false);
        var process = new Process();
        // These two flags let the finally block kill a helper that started but did not finish.
        var startedDirectly = false;
        var helperCompleted = false;
        IDisposable job = null;
        EventHandler exit = null;
        try
        {
            // Takes the first candidate directory whose helper exists with a size from 1 byte to
            // 64 MiB.
            var helper = DesktopServices.Executables("drawing-preview-helper")
                .Select(candidate => new FileInfo(Path.Combine(candidate.FullName, "drawing-preview-helper.exe")))
                .FirstOrDefault(candidate => candidate.Exists && candidate.Length is >= 1 and <= 64 * 1024 * 1024);
            if (helper == null || !AttachmentPreview.NoReparse(helper.FullName))
                throw new ExperimentCodeException("PREVIEW_HELPER_UNAVAILABLE");
            process.StartInfo = new ProcessStartInfo(helper.FullName) { WorkingDirectory = helper.DirectoryName,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            process.StartInfo.Environment.Clear();
            foreach (var (name, value) in EnvironmentAllowlist.Select(name =>
                (Name: name, Value: Environment.GetEnvironmentVariable(name))).Where(pair => pair.Value != null))
                process.StartInfo.Environment[name] = value;
            job = process.StartWithProcessJob();
            startedDirectly = true;
            // The job handle is disposed when the render ends, or at the host's exit if that comes
            // first, so the helper tree is torn down with it.
            AppDomain.CurrentDomain.ProcessExit += exit = (_, _) => job.Dispose();
            // Cancellation kills the whole helper process tree.
            await using (token.Register(() => process.Kill(entireProcessTree: true)))
            await using (var input = process.StandardInput.BaseStream)
            await using (identity.Read(CancellationToken.None)) await using (var source = attachment.File.Open())
            {
                await input.WriteAsync(DrawingPreviewProtocol.Encode(new DrawingPreviewRequest(
                    1, attachment.File.FullPath, attachment.File.Sha256, attachment.File.Bytes,
                    attachment.File.DeviceId, attachment.File.FileId, path, 30_000)), token).ConfigureAwait(false);
                await input.FlushAsync(token).ConfigureAwait(false);
                // Both readers start before the file body is written, so the helper does not stall
                // on a full output pipe while the host is still writing. Exceeding the stdout or
                // stderr limit throws IOException.
                var readStdout = ReadBoundedAsync(process.StandardOutput.BaseStream,
                    DrawingPreviewProtocol.MaximumMessage, "STDOUT", token);
                var readStderr = ReadBoundedAsync(process.StandardError.BaseStream, 4096, "STDERR", token);
                await DrawingPreviewProtocol.WriteValidatedFileAsync(input, source, attachment.File.Bytes, token)
                    .ConfigureAwait(false);
                // Released once the whole file has been sent, before waiting for the helper to
                // exit.
                identity.Dispose();
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                var stdout = await readStdout.ConfigureAwait(false);
                // The response may carry the PNG inline; otherwise it is read from the path after
                // exit.
                var content = DrawingPreviewProtocol.TryDecodeResponse(stdout, out var response) ? response!.Content : null;
                var failedCode = response != null && !response.Success ? response.Code : null;
                var stderr = await readStderr.ConfigureAwait(false);
                var diagnostic = Encoding.UTF8.GetString(stderr);
                // Recognised stderr markers override any code from the response.
                if (diagnostic.Contains("MAP_VIEW_INVALID", StringComparison.OrdinalIgnoreCase)) failedCode = "DWG_EMPTY_OR_NO_VISIBLE_PRIMITIVES";
                else if (diagnostic.Contains("0x80004002", StringComparison.OrdinalIgnoreCase) ||
                    diagnostic.Contains("class is not registered", StringComparison.OrdinalIgnoreCase)) failedCode = "AUTOCAD_REQUIRED_FOR_COMPLETE_RENDERING";
                // Checked before the exit code, so a helper killed by cancellation reports
                // cancellation rather than a helper failure.
                token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                    throw new ExperimentCodeException(failedCode is { Length: > 0 } known && Protocol.Diagnostic(known) == known
                        ? known : "PREVIEW_HELPER_FAILED");
                content ??= await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                // A missing sidecar makes ReadHash return null, so the comparison fails and the
                // result is rejected.
                if (!PreviewImage.IsPng(content) ||
                    !string.Equals(Convert.ToHexString(SHA256.HashData(content)), ReadHash(path), StringComparison.Ordinal))
                    throw new ExperimentCodeException("PREVIEW_RESPONSE_INVALID");
                helperCompleted = true;
                Cache[key] = (path, Convert.ToHexString(SHA256.HashData(content)));
                return Result(content);
            }
        }
        finally
        {
            // Killing here covers every exception after the start, including output-limit and
            // validation failures.
            if (startedDirectly && !helperCompleted) process.Kill(entireProcessTree: true);
            // Removing a null handler is a no-op when the helper never started.
            AppDomain.CurrentDomain.ProcessExit -= exit;
            job?.Dispose();
            process.Dispose();
            RenderGate.Release();
        }
    }

    /// <summary>
    /// Wraps the PNG as a base64 data URL, with a fixed kind and note.
    /// </summary>
    private static AttachmentPreviewResult Result(byte[] png) => new("image/png",
        $"data:image/png;base64,{Convert.ToBase64String(png)}", "drawing-render",
        "DXF 模型空间图面预览；字体、外部参照及不支持的图元可能不完整，细节请打开原图。");

    /// <summary>
    /// Serves a cached PNG only if the file still passes every check: no reparse point, 24 bytes to
    /// 1 MiB, a PNG signature and the recorded hash. Any I/O or access error returns null, which
    /// makes the caller render again.
    /// </summary>
    private static byte[] ReadCached(string key)
    {
        if (!Cache.TryGetValue(key, out var cached)) return null;
        try
        {
            if (!AttachmentPreview.NoReparse(cached.Path)) return null;
            using var stream = new FileStream(cached.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length is > 1024 * 1024 or < 24) return null;
            var png = new byte[(int)stream.Length];
            stream.ReadExactly(png);
            return PreviewImage.IsPng(png) && Convert.ToHexString(SHA256.HashData(png)).Equals(cached.Sha256,
                StringComparison.Ordinal) ? png : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The helper records the PNG's SHA-256 beside it in {png}.sha256 (DrawingPreviewProtocol);
    /// returned in upper case like Convert.ToHexString, null when there is no record.
    /// </summary>
    private static string ReadHash(string path) => File.Exists(path + ".sha256") && AttachmentPreview.NoReparse(path + ".sha256")
        ? File.ReadAllText(path + ".sha256").Trim().ToUpperInvariant() : null;

    /// <summary>
    /// Reads to end of stream into memory and throws as soon as the total would pass limit. With a
    /// 4096 limit, 4000 bytes followed by a 200-byte read throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int limit, string name, CancellationToken token)
    {
        using var result = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            if (result.Length + count > limit) throw new IOException("ATTACHMENT_PREVIEW_" + name + "_LIMIT");
            result.Write(buffer, 0, count);
        }
        return result.ToArray();
    }
}
