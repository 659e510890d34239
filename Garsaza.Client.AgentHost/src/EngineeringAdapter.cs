/*
 * Checks a customer's typed answer to a pending engineering question and sends it as an
 * answer_question command, and validates model-proposed drawing plans for AutoCAD or SolidWorks
 * against a JSON contract. AnswerAsync reads the stored state off the calling thread, finds the
 * question by ID, parses a number with an optional unit that must agree with the parameter's
 * declared unit, and sends a command tied to the state's revision. It then raises Changed with the
 * revision taken from the outcome. DrawingPlanContract.Describe publishes the contract as JSON,
 * and Validate walks a plan top-down, throwing an IOException with a short error code at the first
 * rule broken.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Garsaza.Client.Core.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed partial class ProductionEngineeringProjectAdapter : IEngineeringProjectAdapter
{
 /// <summary>
 /// Returns without effect when there is no stored state or no question with this ID, but throws
 /// IOException for an answer that does not parse.
 /// </summary>
 public async Task AnswerAsync(ExperimentUiSession session, string requestId, string questionId, string answer, CancellationToken cancellationToken)
 {
  // Confirmation parameters come from the customer and must match only the question Host itself exposed.
  // A stale or malicious UI element ID cannot redirect the answer to another parameter.
  var context = Context(session); context.RegisterAttachments(session);
  // The token is only passed to Task.Run, so it can stop the read from being scheduled but is not
  // handed to Read itself.
  var state = await Task.Run(() => context.Store().Read(), cancellationToken);
  // SingleOrDefault throws if two questions share the ID, so a duplicate surfaces as an exception
  // instead of silently picking one.
  var question = state?.Questions.SingleOrDefault(q => q.QuestionId == questionId);
  if (state is null || question is null) return;
  // Only the question's first parameter key is answered, and Single requires exactly one stored
  // parameter with that key.
  var key = question.ParameterKeys[0]; var unit = state.Parameters.Single(p => p.Key == key).Unit;
  // Accepts values like "12.5 mm", "-3", or "45DEG", but not "1e3", ".5", or "12,5", because at
  // least one digit is required before an optional point and no exponent is allowed.
  var text = answer.Trim(); var match = Regex.Match(text, @"^([+-]?[0-9]+(?:\.[0-9]+)?)(?:\s*(mm|deg|count|ratio))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  // A typed unit must equal the stored unit after lowercasing, so "30 deg" for an mm parameter
  // fails; with no typed unit the parameter's own unit is assumed.
  if (!match.Success || (match.Groups[2].Success && match.Groups[2].Value.ToLowerInvariant() != unit) ||
      !double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) throw new IOException("ENGINEERING_PARAMETER_INVALID");
  // The hash input uses the untrimmed answer, so " 5" and "5" give different IDs even though they
  // parse to the same value.
  var answerId = HashText($"{session.Id}\n{requestId}\n{questionId}\n{answer}")[..32];
  // The command carries the revision read above and the parameter's stored unit, not the unit as
  // the customer typed it.
  var command = new EngineeringCommand(state.ObjectId, $"runtime-{answerId}", state.Revision, "answer_question", JsonSerializer.SerializeToElement(new { questionId, answerId = $"answer-{answerId}", value, unit, sourceIds = Array.Empty<string>() }));
  var outcome = await CommandAsync(session, command, cancellationToken);
  // Assumes the outcome state has a string "revision" property; GetProperty throws if it is
  // absent.
  Changed?.Invoke(session.Id, outcome.State.GetProperty("revision").GetString()!);
 }
}

internal static class DrawingPlanContract
{
 private const string Condition = "Model proposes a source-linked plan. Customer reviews all numeric parameters and plan steps. Host resolves references after confirmation. No fixed product dimensions.";
 /// <summary>
 /// The field strings are prose guidance for the plan author; Validate enforces the size, unit,
 /// shape, and coverage rules that can be checked mechanically.
 /// </summary>
 internal static JsonElement Describe() => JsonSerializer.SerializeToElement(new { schemaVersion = 1, rule = Condition, fields = new { application = "autocad|solidworks", summary = "Chinese description of complete reconstruction scope", parameters = "1-128 entries {key: ASCII ID, label: Chinese label, value: number or null, unit:mm|deg|count|ratio, sourceLocation: exact drawing page/view/annotation or customer statement; model inference explicitly labelled}", steps = "1-200 native steps below", expectedSolidCount = "integer; 0 for 2D; explicit expected body count for SolidWorks", sourceCoverage = "[{sourceLocation,featureIds:[step IDs],description}]; cover ALL visible required structures; missing structure goes into unresolved", unresolved = "[descriptions of unresolved structure/relations]; nonempty blocks execution. Numeric unknowns belong to parameters with value:null." }, measures = "A finite number, {parameter:key,scale:optional number,offset:optional number}, or {sum:[measures...]}. Example radius={parameter:diameter,scale:0.5}; innerRadius={sum:[{parameter:outerRadius},{parameter:wallThickness,scale:-1}]}. EVERY listed parameter must actually drive at least one step. Do not list a hole/body count as editable unless it actually controls geometry; topology changes need a revised plan. Coordinates may be negative. Angles use degrees. Never infer unknown scale from pixels.", autocadSteps = new { common = "{id,kind,label,layer,...}", line = "start:[x,y],end:[x,y]", circle = "center:[x,y],radius", arc = "center:[x,y],radius,startAngle,endAngle (degrees CCW)", polyline = "points:[[x,y],...],closed:boolean", text = "position:[x,y],height,text", dimension = "start:[x,y],end:[x,y],position:[x,y]; native measured aligned dimension, no override" }, solidSteps = new { common = "{id,kind:extrude|cut|revolve,label,plane:XY|XZ|YZ,offset:mm,depth:mm (degrees for revolve),reverse:boolean,merge:boolean,loops:[...]}", profiles = "circle:{shape:circle,center:[x,y],radius}; polygon:{shape:polygon,points:[[x,y],...]}. Nested loops produce holes. Polygon profiles must be simple, closed by the executor. No duplicate closing point.", sketchPlane = "Sketch coordinates are local to the selected principal plane. Offset is along plane normal. Revolve uses the local Y axis x=0; profiles stay on positive-X side. Each step produces a named native feature and sketch.", decline = "One editable native multibody SLDPRT plus linked SLDDRW. Not an assembly. Lofts, sweeps, fillets, splines, mates and vendor internals are not yet supported; report them as unresolved instead of deleting them." }, validation = "Executor checks requested feature profiles, depth/angle, saved-file reopen, body count and resulting geometry stability. This does not prove source interpretation: compare native preview with all source views and disclose remaining ambiguity." }, EngineeringStateStore.Json);
 /// <summary>
 /// Passing enforceBindings as false skips only the final check that every parameter is referenced
 /// by some step.
 /// </summary>
 internal static void Validate(JsonElement plan, bool enforceBindings = true)
 {
  // The raw-text length is checked first, so an oversized plan is rejected before any per-field
  // walking.
  if (plan.GetRawText().Length > 1_000_000) throw new IOException("PLAN_SIZE_LIMIT");
  EngineeringProtocol.Exact(plan, "application", "summary", "parameters", "steps", "expectedSolidCount", "sourceCoverage", "unresolved");
  var application = Text(plan, "application", 20);
  if (application is not ("autocad" or "solidworks")) throw new IOException("APPLICATION_NOT_SUPPORTED");
  Text(plan, "summary", 1000);
  var parameters = Array(plan, "parameters", 1, 128);
  var keys = parameters.Select(p => Text(p, "key", 64)).ToArray();
  // Keys must be distinct and match 1 to 64 ASCII letters, digits, underscores or hyphens, the
  // same limit Text applies above.
  if (keys.Distinct().Count() != keys.Length || keys.Any(k => !Regex.IsMatch(k, "^[A-Za-z0-9_-]{1,64}$"))) throw new IOException("PARAMETER_SET_INVALID");
  foreach (var parameter in parameters)
  {
   EngineeringProtocol.Exact(parameter, "key", "label", "value", "unit", "sourceLocation");
   Text(parameter, "label", 120); Text(parameter, "sourceLocation", 800);
   var unit = Text(parameter, "unit", 10);
   if (unit is not ("mm" or "deg" or "count" or "ratio")) throw new IOException("PARAMETER_UNIT_INVALID");
   // A null value marks an unknown number and is allowed; any other value must be a finite number
   // within the Number limit.
   if (parameter.GetProperty("value").ValueKind != JsonValueKind.Null) Number(parameter.GetProperty("value"));
   // Count values must fit an Int32 and be non-negative, so 2.5 or -1 is rejected.
   if (unit == "count" && parameter.GetProperty("value").ValueKind != JsonValueKind.Null && (!parameter.GetProperty("value").TryGetInt32(out var count) || count < 0)) throw new IOException("PARAMETER_OUT_OF_RANGE");
  }
  // SolidWorks plans need between 1 and 200 expected bodies; AutoCAD plans pass here with 0 and
  // are then held to exactly 0 by the next check.
  if (!plan.GetProperty("expectedSolidCount").TryGetInt32(out var expectedSolidCount) ||
      expectedSolidCount < (application == "solidworks" ? 1 : 0) || expectedSolidCount > 200) throw new IOException("PLAN_SOLID_COUNT_INVALID");
  if (application == "autocad" && expectedSolidCount != 0) throw new IOException("PLAN_SOLID_COUNT_INVALID");
  // Feature IDs listed in coverage are only counted here and are checked against the real step IDs
  // after all steps are read.
  foreach (var coverage in Array(plan, "sourceCoverage", 1, 200))
  {
   EngineeringProtocol.Exact(coverage, "sourceLocation", "featureIds", "description");
   Text(coverage, "sourceLocation", 800); Text(coverage, "description", 1000);
   Array(coverage, "featureIds", 1, 200);
  }
  // Unlike fields read through Text, unresolved entries may be empty strings, as long as each is a
  // string of at most 1000 characters.
  foreach (var unresolved in Array(plan, "unresolved", 0, 100)) if (unresolved.ValueKind != JsonValueKind.String || unresolved.GetString()!.Length > 1000) throw new IOException("PLAN_UNRESOLVED_INVALID");
  var steps = Array(plan, "steps", 1, 200); var ids = new HashSet<string>();
  foreach (var step in steps)
  {
   // IDs start with a letter and are at most 50 characters; the set rejects a second step with the
   // same ID.
   var id = Text(step, "id", 50); if (!Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_]{0,49}$") || !ids.Add(id)) throw new IOException("PLAN_FEATURE_ID_INVALID");
   var kind = Text(step, "kind", 30); Text(step, "label", 120);
   if (application == "autocad")
   {
    // Each AutoCAD kind maps to the extra fields it adds to the common four, and any other kind is
    // rejected.
    string[] allowed = kind switch { "line" => ["start", "end"], "circle" => ["center", "radius"], "arc" => ["center", "radius", "startAngle", "endAngle"], "polyline" => ["points", "closed"], "text" => ["position", "height", "text"], "dimension" => ["start", "end", "position"], _ => throw new IOException("PLAN_FEATURE_NOT_SUPPORTED") };
    EngineeringProtocol.Exact(step, ["id", "kind", "label", "layer", .. allowed]);
    Text(step, "layer", 80);
    // Point fields must be arrays of exactly two measures.
    foreach (var p in new[] { "start", "end", "center", "position" }.Where(allowed.Contains)) MeasureCoordinates(p, 2);
    foreach (var p in new[] { "radius", "startAngle", "endAngle", "height" }.Where(allowed.Contains)) Measure(step.GetProperty(p));
    if (kind == "text") Text(step, "text", 1000);
    // GetBoolean throws InvalidOperationException rather than IOException when "closed" is not a
    // boolean.
    if (kind == "polyline") { foreach (var p in Array(step, "points", 2, 500)) { if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2) throw new IOException("PLAN_POINT_INVALID"); foreach (var n in p.EnumerateArray()) Measure(n); } step.GetProperty("closed").GetBoolean(); }
   }
   else
   {
    if (kind is not ("extrude" or "cut" or "revolve")) throw new IOException("PLAN_FEATURE_NOT_SUPPORTED");
    EngineeringProtocol.Exact(step, "id", "kind", "label", "plane", "offset", "depth", "reverse", "merge", "loops");
    var plane = Text(step, "plane", 8); if (plane is not ("XY" or "XZ" or "YZ")) throw new IOException("PLAN_PLANE_INVALID");
    // Offset and depth accept full measure expressions; reverse and merge must be booleans.
    Measure(step.GetProperty("offset")); Measure(step.GetProperty("depth")); step.GetProperty("reverse").GetBoolean(); step.GetProperty("merge").GetBoolean();
    foreach (var loop in Array(step, "loops", 1, 100))
    {
     var shape = Text(loop, "shape", 10);
     // A circle loop needs a two-element center and a radius, and a polygon needs 3 to 500
     // two-element points.
     if (shape == "circle") { EngineeringProtocol.Exact(loop, "shape", "center", "radius"); foreach (var n in Array(loop, "center", 2, 2)) Measure(n); Measure(loop.GetProperty("radius")); }
     else if (shape == "polygon") { EngineeringProtocol.Exact(loop, "shape", "points"); foreach (var p in Array(loop, "points", 3, 500)) { if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2) throw new IOException("PLAN_POINT_INVALID"); foreach (var n in p.EnumerateArray()) Measure(n); } }
     else throw new IOException("PLAN_PROFILE_NOT_SUPPORTED");
    }
   }
   // Uses the enclosing step, so it reads coordinates from whichever step the loop is currently
   // checking.
   void MeasureCoordinates(string k, int count) { foreach (var n in Array(step, k, count, count)) Measure(n); }
  }
  // Coverage is the provenance matrix: every confirmed source fact that Host must draw has to be
  // represented by an actual executable feature. Coverage cannot invent a feature for a missing ID.
  var coveredFeatures = new HashSet<string>();
  foreach (var item in plan.GetProperty("sourceCoverage").EnumerateArray())
      foreach (var id in item.GetProperty("featureIds").EnumerateArray()) {
          if (id.ValueKind != JsonValueKind.String || !ids.Contains(id.GetString()!)) throw new IOException("PLAN_COVERAGE_INVALID");
          coveredFeatures.Add(id.GetString()!); }
  // Coverage must name every step: with steps a and b and coverage listing only a, this throws
  // PLAN_COVERAGE_INCOMPLETE.
  if (!coveredFeatures.SetEquals(ids)) throw new IOException("PLAN_COVERAGE_INCOMPLETE");
  var used = new HashSet<string>();
  // Any object with a "parameter" property anywhere inside a step counts as a use; Measure has
  // already checked those references.
  foreach (var step in steps) CollectRefs(step);
  if (enforceBindings && keys.Any(key => !used.Contains(key))) throw new IOException("PLAN_UNUSED_PARAMETER");
  // A measure is a plain number, a parameter reference such as {parameter:diameter,scale:0.5}, or
  // a sum of 1 to 16 measures. Each sum adds one level, and a term beyond depth 8 is rejected.
  void Measure(JsonElement value, int depth = 0)
  {
   if (depth > 8) throw new IOException("PLAN_EXPRESSION_LIMIT");
   if (value.ValueKind == JsonValueKind.Number) { Number(value); return; }
   if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("sum", out var terms)) {
    EngineeringProtocol.Exact(value, "sum");
    if (terms.ValueKind != JsonValueKind.Array || terms.GetArrayLength() is < 1 or > 16) throw new IOException("PLAN_EXPRESSION_LIMIT");
    foreach (var term in terms.EnumerateArray()) Measure(term, depth + 1);
    return; }
   // The reference must name a declared key, and only scale and offset may appear beside it.
   if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("parameter", out var name) || !keys.Contains(name.GetString()) ||
       value.EnumerateObject().Any(p => p.Name is not ("parameter" or "scale" or "offset"))) throw new IOException("PLAN_PARAMETER_REFERENCE_INVALID");
   // Scale and offset must be plain numbers, not nested measures.
   foreach (var field in value.EnumerateObject().Where(p => p.Name != "parameter")) Number(field.Value);
  }
  void CollectRefs(JsonElement value)
  {
   if (value.ValueKind == JsonValueKind.Object)
   {
    if (value.TryGetProperty("parameter", out var name)) used.Add(name.GetString()!);
    foreach (var field in value.EnumerateObject()) CollectRefs(field.Value);
   }
   else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) CollectRefs(item);
  }
 }
 /// <summary>
 /// Numbers must be finite with an absolute value of at most one million.
 /// </summary>
 private static void Number(JsonElement n) { if (n.ValueKind != JsonValueKind.Number || !n.TryGetDouble(out var x) || !double.IsFinite(x) || Math.Abs(x) > 1_000_000) throw new IOException("PLAN_NUMBER_INVALID"); }
 /// <summary>
 /// A missing key throws from GetProperty; a value that is not a string, is blank, or is longer
 /// than max throws PLAN_TEXT_INVALID.
 /// </summary>
 private static string Text(JsonElement obj, string key, int max) { var value = obj.GetProperty(key).ValueKind == JsonValueKind.String ? obj.GetProperty(key).GetString() : null; if (string.IsNullOrWhiteSpace(value) || value!.Length > max) throw new IOException("PLAN_TEXT_INVALID"); return value; }
 /// <summary>
 /// The elements are copied into an array, so callers can enumerate them more than once.
 /// </summary>
 private static JsonElement[] Array(JsonElement obj, string key, int min, int max) { var value = obj.GetProperty(key); if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < min || value.GetArrayLength() > max) throw new IOException("PLAN_ARRAY_INVALID"); return value.EnumerateArray().ToArray(); }
}
