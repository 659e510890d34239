/*
 * Records which plate plan a cloud device job was approved against, and later checks that the
 * plan, its inputs and its receipt still agree before building a completion report. Bind writes a
 * small binding file named by the job id. Validate reads that file back, matches it to the job's
 * identity fields, re-hashes the plan file, configuration, native host and request file, and then
 * checks the receipt and its native evidence against the plan. Bind must run before Validate for
 * the same job id.
 */
using System.Text.Json;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Platform;

public static class CloudCompletionReport
{
 /// <summary>
 /// Validate later compares this approval value with the hash of the plan file, so any other value
 /// makes validation fail.
 /// </summary>
 public static void Bind(WorkspaceScope scope,DeviceJob job,PlatePlan plan,string approval){new PlatePlanStore(scope).WriteNew(FileFor(scope,job.Id),new CloudPlanBinding(job.Id,job.ProjectId,job.DeviceId,job.InputHash,plan.Id,approval));}
 public static CompletionReport Validate(WorkspaceScope scope,string configuration,string host,DeviceStatusJob job){
  // Binding files larger than 16384 bytes are rejected before they are read.
  string file=FileFor(scope,job.Id);if(new FileInfo(file).Length>16*1024)throw new IOException("CLOUD_BINDING_LIMIT");
  CloudPlanBinding binding=JsonSerializer.Deserialize<CloudPlanBinding>(File.ReadAllBytes(file),Json)??throw new IOException("CLOUD_BINDING_REQUIRED");
  if(binding.JobId!=job.Id||binding.ProjectId!=job.ProjectId||binding.DeviceId!=job.DeviceId||binding.InputHash!=job.InputHash)throw new IOException("CLOUD_BINDING_MISMATCH");
  PlatePlanStore store=new(scope);var plan=store.Read<PlatePlan>(store.FileFor(binding.PlanId,".plan.json"));
  // A change to the plan file, configuration, native host or request file since binding raises
  // this single error.
  if(binding.ApprovalHash!=PlatePlanStore.HashFile(store.FileFor(binding.PlanId,".plan.json"))||plan.Id!=binding.PlanId||plan.Action!="create_plate"||plan.ConfigHash!=ConfigurationFingerprint.Compute(configuration)||plan.NativeHostHash!=PlatePlanStore.HashFile(host)||plan.RequestHash!=PlatePlanStore.HashFile(scope.Resolve(plan.RequestFile)))throw new IOException("PLAN_DEPENDENCY_CHANGED");
  string receiptFile=store.FileFor(binding.PlanId,".receipt.json");var receipt=store.Read<PlateReceipt>(receiptFile);
  if(receipt.PlanId!=plan.Id||receipt.DocumentId!=plan.DocumentId||receipt.Parameters!=plan.Parameters)throw new IOException("RECEIPT_PLAN_MISMATCH");
  PlateEvidence.Validate(receipt.Native,plan.Parameters,scope);
  return new(job.InputHash,plan.Id,receipt.Revision,receipt.Native.GetProperty("evidence").GetProperty("sha256").GetString()!,PlatePlanStore.HashFile(receiptFile));
 }
 /// <summary>
 /// The id must be exactly 64 hex characters, so it can never carry path separators or dots into
 /// the combined path.
 /// </summary>
 static string FileFor(WorkspaceScope scope,string id){if(id.Length!=64||id.Any(c=>!Uri.IsHexDigit(c)))throw new IOException("INVALID_JOB_ID");return scope.Resolve(Path.Combine(".garsaza","cloud",id+".plan-binding.json"));}
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
