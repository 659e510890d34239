/*
 * Checks the JSON result reported by an assembly tool against the plate-stack request, and returns
 * a verified summary when every check passes. Validate reads the requested thicknesses and gap and
 * works out each plate's expected height. It then tests the reported components, transforms,
 * mates, per-part geometry and interferences against those values. Any failed check throws an
 * IOException carrying a code string, so no partial summary is returned. Only after all checks
 * pass are the three files size-checked and hashed, and a two-line bill of materials built.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering.Workflows;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Assemblies;

public sealed class PlateAssemblyEvidence : IWorkflowEvidence
{
    /// <summary>
    /// Index 0 is the assembly, index 1 the base part and index 2 the part shared by both upper
    /// components; the path checks, fingerprinting and bill of materials all rely on this order.
    /// </summary>
    private static readonly string[] Names =
    [
        "XCAD-stack.SLDASM",
        "XCAD-base.SLDPRT",
        "XCAD-upper.SLDPRT",
    ];

    public string Kind => "plate_assembly";
    public string Tool => "assembly";

    /// <summary>
    /// Every validation failure goes through here, so callers see one exception type with the code
    /// as its message; only the interference and file-size checks pass their own code.
    /// </summary>
    private static void Need(bool value, string code = "ASSEMBLY_EVIDENCE_INVALID")
    {
        if (!value) throw new IOException(code);
    }

    /// <summary>
    /// Absolute tolerance, and a NaN or infinite actual value always fails: Close(2.005, 2.0)
    /// passes, Close(2.02, 2.0) fails.
    /// </summary>
    private static bool Close(double a, double b, double tolerance = 0.01) =>
        double.IsFinite(a) && Math.Abs(a - b) <= tolerance;

    public JsonElement Validate(
        JsonElement request,
        JsonElement result,
        string directory,
        WorkspaceScope scope)
    {
        Need(result.GetProperty("ok").GetBoolean() &&
            result.GetProperty("status").GetString() == "assembly_readback" &&
            result.GetProperty("originalSessionPreserved").GetBoolean() &&
            result.GetProperty("reopened").GetBoolean() &&
            result.GetProperty("rebuildStatus").GetInt32() == 0);
        Need(result.GetProperty("artifact").GetString() == Path.Combine(directory, Names[0]));

        var source = request.GetProperty("source");
        double gap = request.GetProperty("gapMm").GetDouble();
        double upper = request.GetProperty("upperThicknessMm").GetDouble();
        double baseThickness = source.GetProperty("thicknessMm").GetDouble();
        double width = source.GetProperty("widthMm").GetDouble();
        double height = source.GetProperty("heightMm").GetDouble();
        double hole = source.GetProperty("holeMm").GetDouble();
        // Stack heights in millimetres for the base, first upper and second upper plate; base 3,
        // gap 1 and upper 2 give [0, 4, 7].
        double[] offsets = [0, baseThickness + gap, baseThickness + upper + 2 * gap];

        // Sorting by transform element 11 lines components up with offsets by height, so the
        // tool's reporting order doesn't matter.
        var components = result.GetProperty("components")
            .EnumerateArray()
            .OrderBy(component => component.GetProperty("transform")[11].GetDouble())
            .ToArray();
        Need(components.Length == 3 &&
            components.Select(component => component.GetProperty("name").GetString()).Distinct().Count() == 3);
        for (var index = 0; index < components.Length; index++)
        {
            var component = components[index];
            // Only the lowest component may be fixed and use the base file; the two above use the
            // upper file and must report constrained status 3.
            Need(component.GetProperty("path").GetString() == Path.Combine(directory, index == 0 ? Names[1] : Names[2]) &&
                component.GetProperty("configuration").GetString() == source.GetProperty("configuration").GetString() &&
                !component.GetProperty("suppressed").GetBoolean() &&
                component.GetProperty("fixedComponent").GetBoolean() == (index == 0) &&
                (index == 0 || component.GetProperty("constrainedStatus").GetInt32() == 3));
            var transform = component.GetProperty("transform").EnumerateArray()
                .Select(value => value.GetDouble()).ToArray();
            Need(transform.Length == 16 && transform.All(double.IsFinite));
            // Elements 0, 4 and 8 must be 1 and the rest of 0–10 must be 0, so no rotation or
            // sideways shift; element 11 is the height in metres, so an offset of 7 mm expects
            // 0.007.
            for (var position = 0; position < 12; position++)
            {
                Need(Close(
                    transform[position],
                    position is 0 or 4 or 8 ? 1.0 : position == 11 ? offsets[index] / 1000.0 : 0.0,
                    1e-7));
            }

            // Element 12 must be 1; elements 13 to 15 are only required to be finite.
            Need(Close(transform[12], 1.0, 1e-8));
        }

        var mates = result.GetProperty("mates")
            .EnumerateArray()
            .ToArray();
        Need(mates.Length == 6 && mates.Select(mate => mate.GetProperty("name").GetString()).Distinct().Count() == 6);
        foreach (var mate in mates)
            Need(mate.GetProperty("entities").GetInt32() == 2 &&
                mate.GetProperty("error").GetInt32() == 0 &&
                mate.GetProperty("reference").GetString() is { Length: > 0 });
        // Looks up XCAD_X0, XCAD_Y0 and XCAD_Offset0, then the same names ending in 1; a missing
        // name makes Single throw InvalidOperationException rather than the coded IOException.
        for (var level = 0; level < 2; level++)
        {
            foreach (var axis in new[] { "X", "Y", "Offset" })
            {
                var mate = mates.Single(candidate =>
                    candidate.GetProperty("name").GetString() == $"XCAD_{axis}{level}");
                Need(mate.GetProperty("type").GetInt32() ==
                    (axis == "Offset" ? 5 : 0));
                if (axis == "Offset")
                    Need(Close(mate.GetProperty("distanceMm").GetDouble(), offsets[level + 1]));
            }
        }

        var parts = result.GetProperty("partEvidence").EnumerateArray().ToArray();
        Need(parts.Length == 2);
        // Part entries are read in reported order: the first is checked as the base plate, the
        // second as the upper plate.
        for (var index = 0; index < 2; index++)
        {
            var part = parts[index];
            double thickness = index == 0 ? baseThickness : upper;
            Need(part.GetProperty("persistentReferenceResolved").GetBoolean() &&
                part.GetProperty("bodies").GetInt32() == 1 &&
                part.GetProperty("cylinders").GetInt32() == 4 &&
                part.GetProperty("rebuildStatus").GetInt32() == 0);
            foreach (var (field, expected) in new Dictionary<string, double>
            {
                ["widthMm"] = width,
                ["heightMm"] = height,
                ["thicknessMm"] = thickness,
                ["dimensionMm"] = thickness,
            }) Need(Close(part.GetProperty(field).GetDouble(), expected));
            // The subtracted area π·hole² equals four circles of diameter hole. Width 100, height
            // 50, hole 5 and thickness 3 give (5000 − 78.54) × 3 ≈ 14764.4, allowed to vary by
            // 0.1%.
            double expectedVolume = (width * height - Math.PI * hole * hole) * thickness;
            Need(Close(
                part.GetProperty("volumeMm3").GetDouble(),
                expectedVolume,
                expectedVolume * 0.001));
        }

        Need(result.GetProperty("interferences").GetArrayLength() == 0, "ASSEMBLY_INTERFERENCE");
        var fingerprints = Names.Select(name =>
        {
            // Each path is made relative to the scope root and resolved back through the scope
            // before its size is read.
            string path = scope.Resolve(Path.GetRelativePath(scope.Root, Path.Combine(directory, name)));
            long length = new FileInfo(path).Length;
            // 33,554,432 bytes is 32 MiB; empty files fail as well.
            Need(length > 0 && length <= 33_554_432, "ASSEMBLY_FILE_LIMIT");
            return new { name, path, sha256 = PlatePlanStore.HashFile(path) };
        }).ToArray();
        // The upper quantity is 2 because both upper components use the same part file.
        var bom = new[]
        {
            new { partNumber = "BASE-001", description = "底板", file = Names[1], quantity = 1, widthMm = width, heightMm = height, thicknessMm = baseThickness, material = "待确认" },
            new { partNumber = "UPPER-001", description = "上层安装板", file = Names[2], quantity = 2, widthMm = width, heightMm = height, thicknessMm = upper, material = "待确认" },
        };
        return JsonSerializer.SerializeToElement(new
        {
            status = "verified",
            files = fingerprints,
            bom,
            exitCode = 0,
        });
    }
}
