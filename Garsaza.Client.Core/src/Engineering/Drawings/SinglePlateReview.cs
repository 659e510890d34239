/*
 * Runs a Python drawing-review module as a separate process, exchanging JSON over standard input
 * and output under size and time limits. The module's output must not grant execution authority.
 * `SinglePlateReview` builds mapping and parameter JSON for a single guided rectangular plate, and
 * it rejects an existing review that holds anything beyond that shape.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garsaza.Client.Core.Engineering.Drawings;

/// <summary>
/// Both paths must be absolute and must exist when a review runs.
/// </summary>
public sealed class IsolatedAnalysisProcess(string python, string packageDirectory)
{
    public async Task<JsonElement> ReviewAsync(DrawingReviewRequest request, CancellationToken cancellation = default)
    {
        var input = JsonSerializer.SerializeToUtf8Bytes(request);
        // The serialized request is capped at 16,777,216 bytes.
        if (input.Length > 16_777_216) throw new IOException("REVIEW_INPUT_LIMIT");
        if (!Path.IsPathFullyQualified(python) || !Path.IsPathFullyQualified(packageDirectory)
            || !File.Exists(python) || !File.Exists(Path.Combine(packageDirectory, "garsaza_analysis", "drawings", "review.py")))
            throw new IOException("PYTHON_READER_NOT_CONFIGURED");
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = packageDirectory
        };
        // `-I` runs Python in isolated mode and `-B` stops it writing bytecode files. The `-c`
        // snippet puts the package directory (`sys.argv[1]`) first on `sys.path` and runs the
        // review module as `__main__`.
        foreach (var argument in new[] {
            "-I", "-B", "-c", "import sys,runpy;sys.path.insert(0,sys.argv[1]);runpy.run_module('garsaza_analysis.drawings.review',run_name='__main__')",
            packageDirectory })
            start.ArgumentList.Add(argument);
        // The 30-second limit is linked to the caller's token, so either one cancels the reads,
        // the write and the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var process = new Process { StartInfo = start };
        if (!process.Start()) throw new IOException("REVIEW_START_FAILED");
        // Closing standard input after the write gives the script end-of-file on its input.
        async Task Write()
        {
            await process.StandardInput.BaseStream.WriteAsync(input, timeout.Token);
            process.StandardInput.Close();
        }
        try
        {
            // Both pipes are read while input is written and the process is awaited, so neither a
            // full output pipe nor a full input pipe can stall the child. Standard error is only
            // drained, up to 64,000 characters, and its text is not used.
            var stdout = Read(process.StandardOutput, 16_777_216, timeout.Token);
            var stderr = Read(process.StandardError, 64_000, timeout.Token);
            await Task.WhenAll(stdout, stderr, Write(), process.WaitForExitAsync(timeout.Token));
            var output = await stdout;
            if (process.ExitCode != 0)
            {
                // The exit code comes first, so a refusal whose output is no JSON fails with REVIEW_FAILED.
                string? error = null;
                try { using var failure = JsonDocument.Parse(output); error = failure.RootElement.TryGetProperty("error", out var value) ? value.GetString() : null; }
                catch (JsonException) { }
                error ??= "REVIEW_FAILED";
                // A reported error passes through only if it is at most 80 characters of uppercase
                // ASCII letters and underscores. "BAD_INPUT" passes, while "bad input" becomes
                // REVIEW_FAILED.
                if (error.Length > 80 || error.Any(c => !char.IsAsciiLetterUpper(c) && c != '_'))
                    error = "REVIEW_FAILED";
                throw new IOException(error);
            }
            using var document = JsonDocument.Parse(output);
            // A successful result must carry `executionAuthorized` set to false; a missing
            // property also throws.
            if (document.RootElement.GetProperty("executionAuthorized").GetBoolean())
                throw new IOException("REVIEW_AUTHORITY_INVALID");
            // The clone lets the result outlive the disposed document.
            return document.RootElement.Clone();
        }
        catch
        {
            // Any failure, including a timeout, kills a still-running child before rethrowing.
            if (!process.HasExited) process.Kill();
            throw;
        }
    }
    /// <summary>
    /// Reads to end-of-file in 8,192-character chunks and throws as soon as the total would pass
    /// the limit; the limit counts characters, not bytes.
    /// </summary>
    private static async Task<string> Read(StreamReader reader, int limit, CancellationToken cancellation)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer, cancellation)) != 0)
        {
            if (text.Length + read > limit) throw new IOException("REVIEW_OUTPUT_LIMIT");
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }
}

public static class SinglePlateReview
{
    public const string PartId = "guided-plate";
    /// <summary>
    /// Throws when an existing review holds any other part, region, key or origin than the guided
    /// single plate's; a null record or a review within the guided shape passes.
    /// </summary>
    public static void CheckScope(DrawingReviewRecord? current)
    {
        if (current is null) return;
        var mapping = current.Detail.GetProperty("mapping");
        if (mapping.GetProperty("parts").EnumerateArray().Any(p => p.GetProperty("id").GetString() != PartId)
            || mapping.GetProperty("regions").EnumerateArray().Any(p => p.GetProperty("id").GetString() != "guided-region")
            || current.Detail.GetProperty("parameters").GetProperty("rows").EnumerateArray()
                .Any(p => p.GetProperty("partId").GetString() != PartId
                    || p.GetProperty("key").GetString() is not ("length" or "width" or "thickness")
                    || p.GetProperty("origin").GetString() is not ("user" or "drawing" or "missing")))
            throw new IOException("EXISTING_MULTI_PART_REVIEW_USE_ORIGINAL_WORKFLOW");
    }
    /// <summary>
    /// Takes 1 to 100 distinct entity ids. Each must match exactly one scene anchor, since `Single`
    /// throws on none or several, and all must lie on one layout. For example, ids on layouts "A"
    /// and "B" give SELECT_ONE_LAYOUT_ONLY. The result is one region and one part.
    /// </summary>
    public static JsonElement Mapping(JsonElement analysis, string[] ids, string name, string reason)
    {
        if (ids.Length is < 1 or > 100 || ids.Distinct().Count() != ids.Length)
            throw new IOException("SELECT_SOURCE_ENTITIES");
        var scene = analysis.GetProperty("scene");
        var anchors = scene.GetProperty("anchors").EnumerateArray().ToArray();
        var layouts = ids.Select(id => anchors.Single(a =>
            a.GetProperty("sourceRef").GetProperty("entityId").GetString() == id)).ToArray()
            .Select(a => a.GetProperty("sourceRef").GetProperty("layout").GetString()!)
            .Distinct().ToArray();
        if (layouts.Length != 1) throw new IOException("SELECT_ONE_LAYOUT_ONLY");
        return JsonSerializer.SerializeToElement(new
        {
            regions = new[] { new {
                id = "guided-region", label = "工程师选定来源所在图幅",
                geometryHypothesis = "独立矩形板几何", @class = "sheet", layout = layouts[0],
                bounds = scene.GetProperty("bounds"), reason } },
            parts = new[] { new { id = PartId, name, role = "part",
                regionId = (int?)null, producedByEntities = new[] { "guided-region" },
                sourceEntityIds = ids, reason } },
        });
    }
    public static JsonElement Parameters(IReadOnlyList<PlateDimensionInput> rows)
    {
        // Sorting the keys checks for exactly length, thickness and width, each once; the rows are
        // then emitted in the caller's order.
        if (rows.Count != 3 || rows.Select(r => r.Key).Order()
            .SequenceEqual(["length", "thickness", "width"]) != true)
            throw new IOException("THREE_DIMENSIONS_REQUIRED");
        return JsonSerializer.SerializeToElement(new
        {
            rows = rows.Select(r => new
            {
                id = "guided-" + r.Key, partId = PartId, key = r.Key,
                label = r.Key switch { "length" => "板长", "width" => "板宽", _ => "板厚" },
                dataType = "number", unit = r.Unit,
                origin = r.Value is null ? "missing" : string.IsNullOrWhiteSpace(r.EntityId) ? "user" : "drawing",
                value = r.Value, sourceEntityIds = string.IsNullOrWhiteSpace(r.EntityId) ? Array.Empty<string>() : new[] { r.EntityId },
                formula = (string?)null, corrected = (object?)null, required = true, userValue = "", reason = r.Reason,
            }).ToArray()
        });
    }
}
