/*
 * Loads a catalog of CAD operations from an embedded JSON resource and checks task input against
 * the field list of the named operation. Validate parses the input, requires exactly the declared
 * fields, and checks each value by its kind: dimension limits, profile names, assembly arrays, or
 * relative paths with fixed suffixes. The plate and envelope operations then get extra checks.
 * ConfirmationFields walks the validated input into flat key/label pairs, and ConfirmationKeys
 * adds fixed scope keys and, for silo.create, silo keys. TaskSchema exposes the operation names
 * and the input size limit as a JSON-schema-shaped object.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering.Parts;

public static class CadCatalog
{
    /// <summary>
    /// Filled once by the static initializer, so any exception from Load surfaces as a type
    /// initialization failure on first use of the class.
    /// </summary>
    public static readonly CadOperation[] Operations = Load();
    static CadOperation[] Load()
    {
        using var stream = typeof(CadCatalog).Assembly.GetManifestResourceStream("Garsaza.Client.Core.Agent.cad-operations.json")!;
        return JsonSerializer.Deserialize<CadOperation[]>(stream, AgentJson.Options)!;
    }
    /// <summary>
    /// SingleOrDefault also throws if two catalog entries share a name; an unknown name becomes
    /// CAD_OPERATION_UNSUPPORTED.
    /// </summary>
    public static CadOperation Get(string name) => Operations.SingleOrDefault(x => x.Name == name) ?? throw new IOException("CAD_OPERATION_UNSUPPORTED");
    public static JsonElement Validate(CadTask task)
    {
        // The limit counts UTF-8 bytes, not characters, so non-ASCII input reaches it with fewer
        // than 16000 characters.
        if (task.Input is null || System.Text.Encoding.UTF8.GetByteCount(task.Input) > 16000) throw new IOException("CAD_INPUT_LIMIT");
        var input = AgentJson.Parse<JsonElement>(task.Input);
        // Fields is a comma list of name:kind pairs; a value such as
        // "widthMm:number,holeMm:diameter" becomes [["widthMm","number"],["holeMm","diameter"]].
        var expected = Get(task.Operation).Fields.Split(',').Select(x => x.Split(':')).ToArray();
        // The count check together with the lookups below means the object must hold exactly the
        // declared names and no others.
        if (input.ValueKind != JsonValueKind.Object || input.EnumerateObject().Count() != expected.Length) throw new IOException("CAD_FIELDS_INVALID");
        foreach (var pair in expected)
        {
            if (!input.TryGetProperty(pair[0], out var value)) throw new IOException("CAD_FIELDS_INVALID");
            ValidateValue(pair[1], value);
        }
        // Cross-field checks run only after every single field has passed.
        if (task.Operation == "plate.create")
        {
            var plate = JsonSerializer.Deserialize<Garsaza.Client.Core.Engineering.PlateParameters>(input, AgentJson.Options)!;
            plate.Validate();
        }
        if (task.Operation == "envelope.create")
            new EnvelopeDefinition().Validate(input);
        // The parsed element is returned so ConfirmationFields can walk the same validated data.
        return input;
    }
    static void ValidateValue(string kind, JsonElement v)
    {
        if (kind is "number" or "thickness" or "diameter" or "height" or "rectangle" or "gap")
        {
            // Upper limits: thickness and gap 100, diameter and rectangle 10000, height 20000,
            // plain number 1000.
            var limit = kind == "thickness" || kind == "gap" ? 100 : kind == "diameter" ? 10000 : kind == "height" ? 20000 : kind == "rectangle" ? 10000 : 1000;
            // Lower bounds differ: gap accepts 0, rectangle needs at least 1, the rest must be
            // above 0; so gap 0 passes, thickness 0 fails, and diameter 10000.5 fails.
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var value) || !double.IsFinite(value) || value > limit || (kind == "gap" ? value < 0 : kind == "rectangle" ? value < 1 : value <= 0))
                throw new IOException("CAD_DIMENSION_INVALID");
            return;
        }
        if (kind == "profile")
        {
            if (v.ValueKind != JsonValueKind.String || v.GetString() is not ("cylinder" or "cone"))
                throw new IOException("CAD_PROFILE_INVALID");
            return;
        }
        if (kind is "definitions" or "instances")
        {
            // Definitions must hold 1 to 20 entries, instances 2 to 32.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < (kind == "definitions" ? 1 : 2) || v.GetArrayLength() > (kind == "definitions" ? 20 : 32)) throw new IOException("CAD_ASSEMBLY_LIMIT");
            // Uniqueness is checked only within one array, so an instance id may equal a
            // definition id.
            var ids = new HashSet<string>();
            foreach (var item in v.EnumerateArray())
            {
                string[] fields = kind == "definitions" ? ["id", "receiptFile"] : ["id", "definitionId", "xMm", "yMm", "zMm"];
                if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != fields.Length || fields.Any(k => !item.TryGetProperty(k, out _))) throw new IOException("CAD_FIELDS_INVALID");
                // A non-string id becomes an empty string, which fails the pattern below.
                var identifier = item.GetProperty("id") is { ValueKind: JsonValueKind.String } id ? id.GetString()! : "";
                // The pattern allows a lowercase letter followed by up to 40 lowercase letters,
                // digits or hyphens, 1 to 41 characters in all.
                if (!Regex.IsMatch(identifier, "^[a-z][a-z0-9-]{0,40}$") || !ids.Add(identifier)) throw new IOException("CAD_ASSEMBLY_ID");
                if (kind == "definitions") ValidateValue("receipt", item.GetProperty("receiptFile"));
                else
                {
                    // Only the format of definitionId is checked here.
                    if (item.GetProperty("definitionId") is not { ValueKind: JsonValueKind.String } definition || !Regex.IsMatch(definition.GetString()!, "^[a-z][a-z0-9-]{0,40}$")) throw new IOException("CAD_ASSEMBLY_ID");
                    // Each coordinate must be a finite number within ±50000 inclusive.
                    foreach (var key in new[] { "xMm", "yMm", "zMm" })
                        if (item.GetProperty(key).ValueKind != JsonValueKind.Number || !item.GetProperty(key).TryGetDouble(out var location) || !double.IsFinite(location) || Math.Abs(location) > 50000) throw new IOException("CAD_ASSEMBLY_LOCATION");
                }
            }
            return;
        }
        // Every remaining kind is a path kind, so a non-string value fails here even when the kind
        // is unknown.
        if (v.ValueKind != JsonValueKind.String) throw new IOException("CAD_PATH_INVALID");
        var path = v.GetString()!;
        // An empty optional receipt means none; ConfirmationFields shows it as creating a new
        // assembly.
        if (kind == "optionalReceipt" && path == "") return;
        // Paths must be 1 to 512 characters, relative, without colons or control characters, and
        // with no empty, "." or ".." segment after backslashes become slashes; "a//b.dwg" fails on
        // its empty segment while "parts/b.dwg" passes.
        if (path.Length is < 1 or > 512 || path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':') || path.Any(char.IsControl) || path.Replace('\\', '/').Split('/').Any(x => x is "" or "." or ".."))
            throw new IOException("CAD_PATH_INVALID");
        // An unknown kind is rejected only once its value has passed the path checks.
        string suffix = kind switch { "receipt" or "optionalReceipt" => ".receipt.json", "dwg" => ".dwg", "template" => ".drwdot", "proposal" => ".silo.json", _ => throw new IOException("CAD_TYPE_INVALID") };
        // The suffix comparison ignores case, so "B.DWG" satisfies the dwg kind.
        if (!path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            throw new IOException("CAD_PATH_INVALID");
    }
    public static IReadOnlyList<KeyValuePair<string, string>> ConfirmationFields(CadTask task)
    {
        var fields = new List<KeyValuePair<string, string>>();
        // Walk recurses with key as a slash-separated path and title as the joined display labels.
        void Walk(JsonElement value, string key, string title)
        {
            var labels = new Dictionary<string, string>
                {
                    ["widthMm"] = "宽度 mm",
                    ["heightMm"] = "高度 mm",
                    ["thicknessMm"] = "厚度 mm",
                    ["holeMm"] = "孔径 mm",
                    ["marginMm"] = "孔心距边 mm",
                    ["gapMm"] = "装配间距 mm",
                    ["upperThicknessMm"] = "上层厚度 mm",
                    ["lowerDiameterMm"] = "下部直径 mm",
                    ["upperDiameterMm"] = "上部直径 mm",
                    ["sourceReceipt"] = "源版本回执",
                    ["sourceFile"] = "源图纸",
                    ["templateFile"] = "工程图模板",
                    ["previousReceipt"] = "前一装配回执",
                    ["profile"] = "包络轮廓",
                    ["definitions"] = "零件定义",
                    ["instances"] = "装配实例",
                    ["id"] = "标识",
                    ["definitionId"] = "零件定义标识",
                    ["receiptFile"] = "零件回执",
                    ["xMm"] = "X 位移 mm",
                    ["yMm"] = "Y 位移 mm",
                    ["zMm"] = "Z 位移 mm"
                };
            // Object members are labelled from the table, falling back to the raw name, and joined
            // with " · ".
            if (value.ValueKind == JsonValueKind.Object)
                foreach (var p in value.EnumerateObject())
                    Walk(p.Value, key + "/" + p.Name, title + (title == "" ? "" : " · ") + labels.GetValueOrDefault(p.Name, p.Name));
            else if (value.ValueKind == JsonValueKind.Array)
            {
                // The post-increment makes keys 0-based and titles 1-based: the first element gets
                // key "/instances/0" and title "... 1".
                var i = 0; foreach (var p in value.EnumerateArray()) Walk(p, key + "/" + i++, title + $" {i}");
            }
            else
            {
                // Leaf values are shown as text, with the empty receipt and the two profile names
                // replaced by display wording.
                var text = value.ToString();
                if (text == "") text = "无（创建新装配）";
                if (text == "cylinder") text = "圆柱";
                if (text == "cone") text = "圆锥台";
                // Keys carry an "input" prefix, such as "input/widthMm".
                fields.Add(new("input" + key, title + "：" + text));
            }
        }
        // Validation runs again here, so invalid input throws before any field is produced.
        Walk(Validate(task), "", "");
        return fields;
    }
    /// <summary>
    /// The key list always starts with scope/0 through scope/7, then one key per confirmation
    /// field, then six silo keys for silo.create.
    /// </summary>
    public static string[] ConfirmationKeys(CadTask task) => Enumerable.Range(0, 8).Select(i => "scope/" + i).Concat(ConfirmationFields(task).Select(f => f.Key))
        .Concat(task.Operation == "silo.create" ? ["silo/diameter","silo/cylinder","silo/cone","silo/outlet","silo/identity","silo/scope"] : []).ToArray();
    public static object TaskSchema() => new
    {
        type = "object",
        additionalProperties = false,
        required = new[] { "operation", "input" },
        properties = new Dictionary<string, object?>
        {
            ["operation"] = new { type = "string", @enum = Operations.Select(x => x.Name).ToArray() },
            ["input"] = new { type = "string", maxLength = 16000, description = "Exact JSON object matching the selected operation fields; mm; paths relative to the bound project. No commands or authorization." }
        }
    };
}
