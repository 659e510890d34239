/*
 * Runs an external Python reader over a workspace DXF file and, when its JSON answer checks out,
 * stores the drawing bytes, the analysis and a receipt under a new id directory. Everything is
 * tied to the SHA-256 of the bytes sent to the reader. OpenReceipt and ReadAnalysis reopen a
 * stored drawing, refusing it when a stored path or hash no longer matches.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Drawings;

public sealed class DrawingAnalyzer
{
    private const int SourceLimit = 32 * 1024 * 1024;
    private const int OutputLimit = 16 * 1024 * 1024;
    private readonly WorkspaceScope _scope;
    private readonly string _python;
    private readonly string _packageDirectory;
    public DrawingAnalyzer(WorkspaceScope scope, string python, string packageDirectory)
    {
        _scope = scope;
        _python = python;
        _packageDirectory = packageDirectory;
    }
    public async Task<DrawingAnalysisReceipt> AnalyzeAsync(string relativeSource, CancellationToken cancellation = default)
    {
        var source = _scope.Resolve(relativeSource);
        if (!source.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) || new FileInfo(source).Length > SourceLimit)
            throw new IOException("SOURCE_FORMAT_OR_LIMIT");
        if (!Path.IsPathFullyQualified(_python) || !Path.IsPathFullyQualified(_packageDirectory) || !File.Exists(_python)
            || !File.Exists(Path.Combine(_packageDirectory, "garsaza_analysis", "drawings", "__main__.py")))
            throw new IOException("PYTHON_READER_NOT_CONFIGURED");
        var input = await File.ReadAllBytesAsync(source, cancellation);
        // Checked again on the bytes actually read, since the file can grow after the FileInfo
        // check.
        if (input.Length > SourceLimit) throw new IOException("SOURCE_LIMIT");
        var sourceHash = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        var start = new ProcessStartInfo(_python)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = _packageDirectory
        };
        // With -c, sys.argv[1] is the package directory, which is put first on sys.path so runpy
        // loads the module from there; -I ignores PYTHON* variables and user site packages, and -B
        // writes no .pyc files.
        foreach (var argument in new[] { "-I", "-B", "-c", "import sys,runpy;sys.path.insert(0,sys.argv[1]);runpy.run_module('garsaza_analysis.drawings',run_name='__main__')", _packageDirectory })
            start.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = start };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 30-second budget covers writing, reading and exit, and the caller can still cancel
        // sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        if (!process.Start()) throw new IOException("READER_START_FAILED");
        try
        {
            async Task Input() { await process.StandardInput.BaseStream.WriteAsync(input, timeout.Token); process.StandardInput.Close(); }
            var stdout = Read(process.StandardOutput, OutputLimit, timeout.Token);
            var stderr = Read(process.StandardError, 64_000, timeout.Token);
            // Both pipes drain while the input is written, so the child does not stall on a full
            // output buffer; stderr is capped and otherwise unused.
            await Task.WhenAll(stdout, stderr, Input(), process.WaitForExitAsync(timeout.Token));
            if (process.ExitCode != 0) throw new IOException("DRAWING_ANALYSIS_FAILED");
            var analysisText = await stdout;
            using var analysis = JsonDocument.Parse(analysisText);
            // Accepted only when the reader echoes the same hash, reports canBuild as false and
            // gives a questions array; a missing or mistyped property throws from GetProperty or
            // GetBoolean instead.
            if (analysis.RootElement.GetProperty("sourceSha256").GetString() != sourceHash
                || analysis.RootElement.GetProperty("canBuild").GetBoolean()
                || analysis.RootElement.GetProperty("questions").ValueKind != JsonValueKind.Array)
                throw new IOException("READER_EVIDENCE_INVALID");
            // Rehashed so that a source edited while the reader ran is refused; the copy below is
            // written from the bytes already hashed.
            if (PlatePlanStore.HashFile(source) != sourceHash) throw new IOException("SOURCE_CHANGED");
            var id = Guid.NewGuid().ToString("N");
            var directory = Path.Combine(".garsaza", "drawings", id);
            Directory.CreateDirectory(_scope.Resolve(directory));
            var sourceCopy = Path.Combine(directory, "source.dxf");
            var analysisFile = Path.Combine(directory, "analysis.json");
            using (var output = new FileStream(_scope.Resolve(sourceCopy), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(input);
                output.Flush(true);
            }
            var store = new PlatePlanStore(_scope);
            store.WriteNew(_scope.Resolve(analysisFile), analysis.RootElement);
            var receipt = new DrawingAnalysisReceipt(id, sourceCopy, sourceHash, analysisFile, PlatePlanStore.HashFile(_scope.Resolve(analysisFile)), DateTimeOffset.UtcNow);
            // Written last, so a directory without receipt.json marks a run that stopped part way,
            // which DrawingCatalog lists as unfinished.
            store.WriteNew(_scope.Resolve(Path.Combine(directory, "receipt.json")), receipt);
            return receipt;
        }
        catch { if (!process.HasExited) process.Kill(); throw; }
    }
    public DrawingAnalysisReceipt OpenReceipt(string relativePath)
    {
        var full = _scope.Resolve(relativePath);
        if (new FileInfo(full).Length > 64 * 1024) throw new IOException("DRAWING_RECEIPT_LIMIT");
        var store = new PlatePlanStore(_scope);
        var receipt = store.Read<DrawingAnalysisReceipt>(full);
        // Called only so an id the store does not accept is refused before it is used to build paths.
        store.FileFor(receipt.Id, ".head.json");
        var directory = Path.Combine(".garsaza", "drawings", receipt.Id);
        // The receipt must be its own id's receipt.json and must name exactly that directory's
        // source.dxf and analysis.json.
        if (!full.Equals(_scope.Resolve(Path.Combine(directory, "receipt.json")), StringComparison.OrdinalIgnoreCase)
            || receipt.SourceFile != Path.Combine(directory, "source.dxf") || receipt.AnalysisFile != Path.Combine(directory, "analysis.json"))
            throw new IOException("DRAWING_RECEIPT_INVALID");
        // Run only for its hash checks; the result is discarded.
        ReadAnalysis(receipt);
        return receipt;
    }
    public JsonElement ReadAnalysis(DrawingAnalysisReceipt receipt)
    {
        if (PlatePlanStore.HashFile(_scope.Resolve(receipt.SourceFile)) != receipt.SourceHash
            || PlatePlanStore.HashFile(_scope.Resolve(receipt.AnalysisFile)) != receipt.AnalysisHash)
            throw new IOException("DRAWING_ANALYSIS_CHANGED");
        using var document = JsonDocument.Parse(File.ReadAllBytes(_scope.Resolve(receipt.AnalysisFile)));
        // Cloned because the parsed document is disposed on return.
        return document.RootElement.Clone();
    }
    private static async Task<string> Read(StreamReader reader, int limit, CancellationToken cancellation)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        for (int count; (count = await reader.ReadAsync(buffer, cancellation)) != 0;)
        {
            // Counts chars, not bytes: output of exactly limit chars passes, and one more throws.
            if (text.Length + count > limit) throw new IOException("READER_OUTPUT_LIMIT");
            text.Append(buffer, 0, count);
        }
        return text.ToString();
    }
}
