/*
 * Tests attachment handling in the agent host over the same JSON-lines Server. It covers importing
 * files and clipboard PNGs into a session's input folder and pending queue, previews of images,
 * text, DWG thumbnails and DXF drawings, listing output artifacts, and refusal codes. Helpers
 * build the test data in memory: Picture renders a solid-colour image, Dwg wraps a DIB in a small
 * DWG-shaped layout, and Dxf writes LINE entities. The last test calls the host directly to check
 * which images a message may carry.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using Server = Garsaza.Client.Tests.AgentHostTests.Server;

namespace Garsaza.Client.Tests;

#pragma warning disable CA1416 // System.Drawing runs here through libgdiplus (EnableUnixSupport).
public class AttachmentTests
{
    /// <summary>
    /// A solid-colour image of the given size in the chosen format; previews are checked against
    /// that colour.
    /// </summary>
    static byte[] Picture(Color color, ImageFormat format, int width = 24, int height = 16)
    {
        using var image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        // The Graphics object is disposed before Save, so the fill is complete.
        using (var graphics = Graphics.FromImage(image)) graphics.Clear(color);
        using var memory = new MemoryStream();
        image.Save(memory, format);
        return memory.ToArray();
    }

    /// <summary>
    /// Returns the full path, which import takes as sourcePath.
    /// </summary>
    static string Write(TempWorkspace temp, string name, byte[] bytes)
    {
        var path = Path.Combine(temp.Root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Previews arrive as a PNG data URL; decoding it lets a test check size and pixels.
    /// </summary>
    static Bitmap Decode(JsonElement preview)
    {
        const string prefix = "data:image/png;base64,";
        var url = preview.GetProperty("dataUrl").GetString()!;
        Assert.StartsWith(prefix, url);
        return new Bitmap(new MemoryStream(Convert.FromBase64String(url[prefix.Length..])));
    }

    static async Task<string> Open(Server server) => (await server.Result("sessions/create")).GetProperty("id").GetString()!;
    static async Task<string> Import(Server server, string session, string path) =>
        (await server.Result("attachments/import", new { sessionId = session, sourcePath = path })).GetProperty("fullPath").GetString()!;
    static Task<JsonElement> Preview(Server server, string session, string path) =>
        server.Result("attachments/preview", new { sessionId = session, path });

    /// <summary>A DWG-shaped file: the image data's address at 0x0D, there the sentinel, size, one entry (code 2, a DIB).</summary>
    static byte[] Dwg(byte[] dib)
    {
        // The image section starts at 0x20, past the six-byte version string and the address
        // stored at 0x0D.
        const int at = 0x20;
        // Header layout after the section start: 16 sentinel bytes, a 4-byte size, a 1-byte count,
        // then one 9-byte entry (1 code, 4 offset, 4 size), which is 30 bytes before the DIB.
        var file = new byte[at + 30 + dib.Length];
        "AC1032"u8.CopyTo(file);
        // The little-endian 32-bit value at 0x0D holds the image section's address.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(0x0D), at);
        // The sentinel expected at that address.
        Convert.FromHexString("1F256D07D43628289D57CA3F9D44102B").CopyTo(file, at);
        // The size counts the 14 bytes after the sentinel (4 + 1 + 9) plus the DIB.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at + 16), 14 + dib.Length);
        // One entry, of code 2, whose data starts right after the header at 0x20 + 30 = 0x3E.
        file[at + 20] = 1;
        file[at + 21] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at + 22), at + 30);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at + 26), dib.Length);
        dib.CopyTo(file, at + 30);
        return file;
    }

    /// <summary>
    /// Each tuple becomes a LINE on layer 0, with its start under group codes 10/20 and its end
    /// under 11/21; with no tuples the ENTITIES section is empty.
    /// </summary>
    static string Dxf(params (double X1, double Y1, double X2, double Y2)[] lines) =>
        "0\nSECTION\n2\nENTITIES\n" + string.Concat(lines.Select(l => $"0\nLINE\n8\n0\n10\n{l.X1}\n20\n{l.Y1}\n11\n{l.X2}\n21\n{l.Y2}\n")) + "0\nENDSEC\n0\nEOF\n";

    [Fact]
    public async Task FilesAndClipboardImagesAreCopiedQueuedAndUnqueued()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var session = await Open(server);
        var png = Write(temp, "part.png", Picture(Color.Red, ImageFormat.Png));
        var jpeg = Write(temp, "photo.jpg", Picture(Color.Blue, ImageFormat.Jpeg));
        // Three imports: a PNG file, a JPEG whose reply carries its SHA-256, and a clipboard PNG
        // sent as base64.
        var pngCopy = await Import(server, session, png);
        var jpegImport = await server.Result("attachments/import", new { sessionId = session, sourcePath = jpeg });
        var jpegCopy = jpegImport.GetProperty("fullPath").GetString()!;
        var clipboard = await server.Result("attachments/importClipboardImage",
            new { sessionId = session, pngBase64 = Convert.ToBase64String(Picture(Color.Green, ImageFormat.Png)) });
        var loaded = await server.Result("sessions/load", new { id = session });
        // Imports are copied into the session workspace's input folder under their file names.
        Assert.Equal(Path.Combine(loaded.GetProperty("workspace").GetString()!, "input", "part.png"), pngCopy);
        Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(pngCopy));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(jpeg))), jpegImport.GetProperty("sha256").GetString());
        // The pending queue keeps import order.
        Assert.Equal([pngCopy, jpegCopy, clipboard.GetProperty("fullPath").GetString()!],
            loaded.GetProperty("pendingAttachmentPaths").EnumerateArray().Select(p => p.GetString()!));

        // The same bytes under another name are the attachment already there.
        Assert.Equal(pngCopy, await Import(server, session, Write(temp, "again.png", File.ReadAllBytes(png))));
        // Unqueue removes the JPEG from the pending list only: it stays among the three
        // attachments, its copy stays on disk, and it can still be opened.
        var unqueued = await server.Result("attachments/unqueue", new { sessionId = session, fullPath = jpegCopy });
        Assert.Equal(2, unqueued.GetProperty("pendingAttachmentPaths").GetArrayLength());
        Assert.Equal(3, unqueued.GetProperty("attachments").GetArrayLength());
        Assert.True(File.Exists(jpegCopy));
        Assert.Equal(jpegCopy, (await server.Result("attachments/open", new { sessionId = session, path = jpegCopy })).GetProperty("path").GetString());
    }

    [Fact]
    public async Task ImagesPreviewAsThemselvesAndTextAsNothing()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var session = await Open(server);
        var bytes = Picture(Color.Orange, ImageFormat.Png);
        var preview = await Preview(server, session, await Import(server, session, Write(temp, "plate.png", bytes)));
        Assert.Equal("image/png", preview.GetProperty("mediaType").GetString());
        // A PNG preview is the file's own bytes as a data URL, with no re-encoding.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(bytes), preview.GetProperty("dataUrl").GetString());
        var text = await Import(server, session, temp.File("notes.txt", "plain text"));
        // Text has no preview, which shows as an empty data URL.
        Assert.Equal("", (await Preview(server, session, text)).GetProperty("dataUrl").GetString());
    }

    [Fact]
    public async Task ADwgPreviewsAsItsEmbeddedBitmap()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var session = await Open(server);
        // Dropping the 14-byte BMP file header leaves the DIB that a DWG embeds.
        var dib = Picture(Color.Purple, ImageFormat.Bmp, 8, 6)[14..];
        var preview = await Preview(server, session, await Import(server, session, Write(temp, "bracket.dwg", Dwg(dib))));
        Assert.Equal("dwg-thumbnail", preview.GetProperty("kind").GetString());
        using var image = Decode(preview);
        Assert.Equal((8, 6), (image.Width, image.Height));
        // The centre pixel shows that the decoded thumbnail kept its colour.
        Assert.Equal(Color.Purple.ToArgb(), image.GetPixel(4, 3).ToArgb());
    }

    [Fact]
    public async Task ADxfPreviewsAsTheRenderersDrawingOfItsLines()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var session = await Open(server);
        // A 100 by 50 rectangle made of four lines.
        var dxf = temp.File("plate.dxf", Dxf((0, 0, 100, 0), (100, 0, 100, 50), (100, 50, 0, 50), (0, 50, 0, 0)));
        var preview = await Preview(server, session, await Import(server, session, dxf));
        Assert.Equal("drawing-render", preview.GetProperty("kind").GetString());
        using var image = Decode(preview);
        // The stand-in fits the drawing into 256 px with an 8 px margin, y upwards: the bottom edge is row 247.
        Assert.Equal(Color.Black.ToArgb(), image.GetPixel(128, 247).ToArgb());
        // Row 200 lies between the top and bottom edges, inside the outline, so it stays white.
        Assert.Equal(Color.White.ToArgb(), image.GetPixel(128, 200).ToArgb());
    }

    [Fact]
    public async Task ArtifactsListTheFilesInTheWorkspaceOutputs()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var created = await server.Result("sessions/create");
        // A file placed straight into the outputs folder is listed with its name and size; "done"
        // is 4 bytes.
        File.WriteAllText(Path.Combine(created.GetProperty("workspace").GetString()!, "outputs", "result.txt"), "done");
        var artifact = (await server.Result("artifacts/list", new { sessionId = created.GetProperty("id").GetString() })).EnumerateArray().Single();
        Assert.Equal("result.txt", artifact.GetProperty("name").GetString());
        Assert.Equal(4, artifact.GetProperty("sizeBytes").GetInt64());
    }

    [Fact]
    public async Task MistakesAreRefusedWithCodes()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        async Task Refused(string code, string method, object parameters)
        {
            var reply = await server.Call(method, parameters);
            Assert.False(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
            Assert.Equal(code, reply.GetProperty("error").GetString());
        }
        // Creating a second session makes the first no longer current, so import and artifact
        // listing on the first are refused.
        var first = await Open(server);
        var session = await Open(server);
        await Refused("CURRENT_SESSION_REQUIRED", "attachments/import", new { sessionId = first, sourcePath = temp.File("a.txt", "a") });
        await Refused("CURRENT_SESSION_REQUIRED", "artifacts/list", new { sessionId = first });
        // Text that is not base64 has its own code.
        await Refused("CLIPBOARD_IMAGE_INVALID", "attachments/importClipboardImage", new { sessionId = session, pngBase64 = "not base64!" });
        var header = Picture(Color.Gray, ImageFormat.Png);
        // Overwrites the width in the PNG's IHDR chunk (big-endian at byte 16) with 9000; the
        // import is then refused as a failed local operation.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(16), 9000);
        await Refused("LOCAL_OPERATION_FAILED", "attachments/importClipboardImage", new { sessionId = session, pngBase64 = Convert.ToBase64String(header) });
        // JPEG bytes under a .png name are refused as well.
        await Refused("LOCAL_OPERATION_FAILED", "attachments/import",
            new { sessionId = session, sourcePath = Write(temp, "named.png", Picture(Color.Gray, ImageFormat.Jpeg)) });
        // A file never imported into this session cannot be previewed.
        await Refused("ATTACHMENT_NOT_IN_SESSION", "attachments/preview", new { sessionId = session, path = temp.File("b.txt", "b") });
        var changed = await Import(server, session, temp.File("c.txt", "c"));
        // Altering an imported copy after import makes open refuse it.
        File.AppendAllText(changed, "changed");
        await Refused("ATTACHMENT_CHANGED", "attachments/open", new { sessionId = session, path = changed });
        // A DXF with no lines has nothing to draw, so its preview is refused.
        var empty = await Import(server, session, temp.File("empty.dxf", Dxf()));
        await Refused("DWG_EMPTY_OR_NO_VISIBLE_PRIMITIVES", "attachments/preview", new { sessionId = session, path = empty });

        var text = await Import(server, session, temp.File("t.txt", "t"));
        await server.Result("sessions/archive", new { id = session });
        await server.Result("sessions/load", new { id = session });
        // Load still opens the archived session, but every write is refused; the clipboard payload
        // is not base64 at all, so the archive check comes before decoding.
        await Refused("SESSION_ARCHIVED", "attachments/import", new { sessionId = session, sourcePath = temp.File("d.txt", "d") });
        await Refused("SESSION_ARCHIVED", "attachments/importClipboardImage", new { sessionId = session, pngBase64 = "checked after the archive" });
        await Refused("SESSION_ARCHIVED", "attachments/unqueue", new { sessionId = session, fullPath = empty });
        // Reading stays open on an archived session.
        Assert.Equal("", (await Preview(server, session, text)).GetProperty("dataUrl").GetString());
    }

    [Fact]
    public async Task AMessageSelectsOnlyThisSessionsUnchangedImages()
    {
        using var temp = new TempWorkspace();
        await using var server = new Server(temp.Root);
        var host = server.Host;
        // The host is called directly here rather than through JSON lines.
        var session = host.CreateSession().Id;
        // Nine distinct shades of red, so each clipboard import is a separate attachment.
        var images = Enumerable.Range(1, 9).Select(i => host.ImportClipboardImage(session,
            Convert.ToBase64String(Picture(Color.FromArgb(i * 20, 0, 0), ImageFormat.Png))).FullPath).ToArray();
        // Empty text with an image gets a fixed default prompt placed in front.
        var imageOnly = host.PrepareMessage(session, "", [images[0]]);
        Assert.StartsWith("请查看这些图片。", imageOnly.Text);
        Assert.Equal(images[0], imageOnly.Attachments!.Single().FullPath);
        // Text with no image list carries null attachments rather than an empty list.
        Assert.Null(host.PrepareMessage(session, "plain").Attachments);
        // Refused: empty text with no images, all nine images at once, and one path repeated 21
        // times; three repeats of a path collapse to a single image path.
        Assert.Throws<IOException>(() => host.PrepareMessage(session, "", []));
        Assert.Throws<IOException>(() => host.PrepareMessage(session, "too many", images));
        Assert.Throws<IOException>(() => host.PrepareMessage(session, "repeated", [.. Enumerable.Repeat(images[0], 21)]));
        Assert.Single(host.PrepareMessage(session, "repeated a little", [.. Enumerable.Repeat(images[0], 3)]).ImagePaths);
        // Once an image file changes after import, a message can no longer use it.
        File.AppendAllText(images[1], "changed");
        Assert.Equal("ATTACHMENT_CHANGED", Assert.Throws<IOException>(() => host.PrepareMessage(session, "changed", [images[1]])).Message);
        // When text is given, it is kept unchanged.
        Assert.Equal("plain", host.PrepareMessage(session, "plain", [images[2]]).Text);
        var other = host.CreateSession().Id;
        // Another session cannot send this session's image.
        Assert.Equal("ATTACHMENT_NOT_IN_SESSION", Assert.Throws<IOException>(() => host.PrepareMessage(other, "cross", [images[2]])).Message);
    }
}
