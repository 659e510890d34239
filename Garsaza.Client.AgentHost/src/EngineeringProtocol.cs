/*
 * Validates JSON for an engineering session. Parse checks a command envelope and the payload shape
 * for each supported action, then builds an EngineeringCommand. ValidateState checks a state
 * snapshot against the session, and ValidateOutcome uses it to tie a result back to its command.
 * Every failed check throws IOException with a fixed code. The private helpers Text, Id, Strings
 * and Value do the field checks for all three.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garsaza.Client.Desktop.Experiment;

internal static class EngineeringProtocol {
 /// <summary>
 /// Ordinal set of accepted status values; ValidateState rejects any other status.
 /// </summary>
 private static readonly HashSet<string> States = new(StringComparer.Ordinal){
  "reading","awaiting_answer","awaiting_confirmation","ready","running",
  "completed","stale","blocked","cancelled","recovery_required","failed"};
 /// <summary>
 /// Property names must match fields exactly: a missing, extra or repeated name fails, and the
 /// length and distinct checks catch duplicates that SetEquals alone would ignore.
 /// </summary>
 internal static void Exact(JsonElement value, params string[] fields){
  if(value.ValueKind!=JsonValueKind.Object)throw new IOException("ENGINEERING_PARAMETER_INVALID");
  var actual=value.EnumerateObject().Select(p=>p.Name).ToArray();
  if(actual.Length!=fields.Length||actual.Distinct(StringComparer.Ordinal).Count()!=actual.Length
   || !actual.ToHashSet(StringComparer.Ordinal).SetEquals(fields))throw new IOException("ENGINEERING_PARAMETER_INVALID");
 }
 /// <summary>
 /// Yields 1 to maximum characters (default 128) with no control characters; a missing, non-string
 /// or null property fails.
 /// </summary>
 private static string Text(JsonElement value,string name,int maximum=128){
  if(!value.TryGetProperty(name,out var raw)||raw.ValueKind!=JsonValueKind.String)throw new IOException("ENGINEERING_PARAMETER_INVALID");
  var result=raw.GetString();
  if(result==null||result.Length==0||result.Length>maximum||result.Any(char.IsControl))throw new IOException("ENGINEERING_PARAMETER_INVALID");
  return result;
 }
 /// <summary>
 /// First character a letter or digit, then letters, digits, underscore or hyphen, e.g. "q_1"
 /// passes and "-q" fails.
 /// </summary>
 private static string Id(JsonElement value,string name){var result=Text(value,name);if(!Regex.IsMatch(result,@"^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$",RegexOptions.CultureInvariant))throw new IOException("ENGINEERING_PARAMETER_INVALID");return result;}
 /// <summary>
 /// Up to 100 strings of 1 to 128 characters, matching the Id pattern unless identifiers is false;
 /// an empty array passes.
 /// </summary>
 private static void Strings(JsonElement value,string name,bool identifiers=true){if(!value.TryGetProperty(name,out var raw)||raw.ValueKind!=JsonValueKind.Array||raw.GetArrayLength()>100)throw new IOException("ENGINEERING_PARAMETER_INVALID");foreach(var item in raw.EnumerateArray())if(item.ValueKind!=JsonValueKind.String||item.GetString() is not {Length:>0,Length:<=128}s||s.Any(char.IsControl)||(identifiers&&!Regex.IsMatch(s,@"^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$",RegexOptions.CultureInvariant)))throw new IOException("ENGINEERING_PARAMETER_INVALID");}
 /// <summary>
 /// Accepts a finite number or a 1 to 2000 character string without NUL; booleans, null, objects
 /// and arrays fail.
 /// </summary>
 private static void Value(JsonElement value){if(value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var number)&&double.IsFinite(number))return;if(value.ValueKind==JsonValueKind.String&&value.GetString() is {Length:>0,Length:<=2000} text&&!text.Contains('\0'))return;throw new IOException("ENGINEERING_PARAMETER_INVALID");}
 internal static EngineeringCommand Parse(JsonElement input){
  Exact(input,"sessionId","objectId","operationId","expectedRevision","action","payload");
  var action=Text(input,"action");var p=input.GetProperty("payload");
  switch(action){
   case "answer_question":Exact(p,"questionId","answerId","value","unit","sourceIds");Id(p,"questionId");Id(p,"answerId");Value(p.GetProperty("value"));Text(p,"unit",24);Strings(p,"sourceIds");break;
   // Strings allows an empty list, so at least one key is required here.
   case "confirm_parameters":Exact(p,"parameterRevision","sourceRevision","parameterKeys");Text(p,"parameterRevision");Text(p,"sourceRevision");Strings(p,"parameterKeys");if(p.GetProperty("parameterKeys").GetArrayLength()==0)throw new IOException("ENGINEERING_PARAMETER_INVALID");break;
   case "update_parameter":Exact(p,"key","value","unit","reason","sourceIds");Id(p,"key");Value(p.GetProperty("value"));Text(p,"unit",24);Text(p,"reason",2000);Strings(p,"sourceIds");break;
   case "confirm_recovery":Exact(p,"priorOperationId","readbackOperationId","evidenceId","evidenceSha256","decision");Id(p,"priorOperationId");Id(p,"readbackOperationId");Id(p,"evidenceId");
    // The digest must be 64 lowercase hex characters, and only "accept_observed_state" is
    // accepted.
    if(!Regex.IsMatch(Text(p,"evidenceSha256",64),@"^[a-f0-9]{64}$")||Text(p,"decision")!="accept_observed_state")throw new IOException("ENGINEERING_PARAMETER_INVALID");break;
   default:throw new IOException("ENGINEERING_ACTION_NOT_SUPPORTED");
  }
  // The payload is cloned so the command stays usable after the source JsonDocument is disposed.
  return new(Id(input,"objectId"),Id(input,"operationId"),Text(input,"expectedRevision"),action,p.Clone());
 }
 internal static JsonElement? ValidateState(ExperimentUiSession session,JsonElement? snapshot){
  // Absent or JSON-null snapshots yield null, not an error.
  if(snapshot is not {ValueKind:not JsonValueKind.Null} v)return null;
  // schemaVersion must be the integer 1 and sessionId must equal the session's Id.
  if(v.ValueKind!=JsonValueKind.Object||!v.TryGetProperty("schemaVersion",out var version)||version.ValueKind!=JsonValueKind.Number||!version.TryGetInt32(out var number)||number!=1
   || Text(v,"sessionId")!=session.Id||!States.Contains(Text(v,"status"))
   )throw new IOException("ENGINEERING_STATE_INVALID");
  Id(v,"objectId");Text(v,"revision");Text(v,"parameterRevision");Text(v,"sourceRevision");
  // Each collection must be an array of at most 2000 entries; entries are not inspected.
  foreach(var name in new[]{"sources","parameters","questions","artifacts"})if(!v.TryGetProperty(name,out var array)||array.ValueKind!=JsonValueKind.Array||array.GetArrayLength()>2000)throw new IOException("ENGINEERING_STATE_INVALID");
  // Optional, but if present must be an object or null.
  foreach(var name in new[]{"lastOperation","error"})if(v.TryGetProperty(name,out var item)&&item.ValueKind!=JsonValueKind.Object&&item.ValueKind!=JsonValueKind.Null)throw new IOException("ENGINEERING_STATE_INVALID");
  return v.Clone();
 }
 internal static void ValidateOutcome(ExperimentUiSession session,EngineeringCommand command,EngineeringCommandOutcome outcome){
  // An outcome must carry a state, so null fails here.
  var state=ValidateState(session,outcome.State)??throw new IOException("ENGINEERING_STATE_INVALID");
  // Object and operation ids must match the command.
  if(state.GetProperty("objectId").GetString()!=command.ObjectId||outcome.Operation.ValueKind!=JsonValueKind.Object||Text(outcome.Operation,"operationId")!=command.OperationId) throw new IOException("ENGINEERING_RESULT_SCOPE_MISMATCH");
 }
}
