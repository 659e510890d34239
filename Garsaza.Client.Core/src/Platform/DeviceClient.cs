/*
 * Talks to a platform HTTP API for a paired device: pairing, claiming plate-plan jobs, reading
 * status and project bindings, reporting progress, handoff summaries and completion, and
 * exchanging agent calls. Every request goes through SendAsync. It adds the bearer token when one
 * was given and returns null on 204. Any other non-success status becomes an IOException carrying
 * the code, and bodies over 128 KiB are refused. Pairing, job, status and project replies are
 * checked field by field, and a failed check throws IOException instead of returning partial data.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Platform;

public sealed class DeviceClient:IDisposable{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 readonly HttpClient client;readonly Uri origin;readonly string? token;
 public string Endpoint=>origin.AbsoluteUri;
 /// <summary>
 /// A token must be null or exactly 64 ASCII hex characters. Redirects are not followed and cookies
 /// are not kept, so a 3xx reply reaches SendAsync as a non-success status and throws.
 /// </summary>
 public DeviceClient(string endpoint,string? token=null){origin=AnalysisClient.ValidateEndpoint(endpoint);if(token!=null&&(token.Length!=64||token.Any(c=>!char.IsAsciiHexDigit(c))))throw new ArgumentException("INVALID_DEVICE_TOKEN");this.token=token;client=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(20)};}
 /// <summary>
 /// The code goes out as codeHash unchanged. The reply is rejected if the token or id is not 64
 /// characters long, or if the expiry is already at or before now. Only the length is checked here,
 /// not hex content.
 /// </summary>
 public async Task<DeviceBinding> PairAsync(string code,string name,CancellationToken cancellation=default){var b=JsonSerializer.Deserialize<DeviceBinding>(await SendAsync(HttpMethod.Post,"v1/device-bindings",new{codeHash=code,name},cancellation),Json)??throw new IOException("INVALID_BINDING");if(b.Token.Length!=64||b.Id.Length!=64||b.ExpiresAt<=DateTimeOffset.UtcNow)throw new IOException("INVALID_BINDING");return b;}
 /// <summary>
 /// A null body (204) means no job is waiting. The loop requires all five identifiers to be 64 hex
 /// characters. The job must then be a plate_plan awaiting local confirmation at sequence 0 with an
 /// unexpired lease. Parameters.Validate runs last.
 /// </summary>
 public async Task<DeviceJob?> ClaimAsync(CancellationToken cancellation=default){var body=await SendAsync(HttpMethod.Post,"v1/device/jobs/claim",null,cancellation);if(body==null)return null;var j=JsonSerializer.Deserialize<DeviceJob>(body,Json)??throw new IOException("INVALID_JOB");foreach(var v in new[]{j.Id,j.ProjectId,j.DeviceId,j.LeaseToken,j.InputHash})if(v==null||v.Length!=64||v.Any(c=>!char.IsAsciiHexDigit(c)))throw new IOException("INVALID_JOB");if(j.Id.Length!=64||j.Id.Any(c=>!char.IsAsciiHexDigit(c))||j.Kind!="plate_plan"||j.Status!="awaiting_local_confirmation"||j.EventSequence!=0||j.LeaseToken.Length!=64||j.LeaseUntil<=DateTimeOffset.UtcNow)throw new IOException("INVALID_JOB");j.Parameters.Validate();return j;}
 /// <summary>
 /// The reply must belong to expectedDeviceId and list at most 20 blocking jobs. Each job needs
 /// 64-hex ids, the same device and one of three statuses. A missing array fails the check.
 /// </summary>
 public async Task<DeviceStatus> StatusAsync(string expectedDeviceId,CancellationToken cancellation=default){var s=JsonSerializer.Deserialize<DeviceStatus>(await SendAsync(HttpMethod.Get,"v1/device/status",null,cancellation),Json)??throw new IOException("INVALID_DEVICE_STATUS");if(s.DeviceId!=expectedDeviceId||s.BlockingJobs==null||s.BlockingJobs.Length>20||s.BlockingJobs.Any(j=>new[]{j.ProjectId,j.InputHash}.Any(v=>v==null||v.Length!=64||v.Any(c=>!char.IsAsciiHexDigit(c)))||j.DeviceId!=expectedDeviceId||j.Id==null||j.Id.Length!=64||j.Id.Any(c=>!char.IsAsciiHexDigit(c))||j.Status is not("awaiting_local_confirmation" or "running" or "review_required")))throw new IOException("INVALID_DEVICE_STATUS");return s;}
 /// <summary>
 /// The id is checked before it is put into the URL path, so only 64 hex characters ever reach the
 /// request. The reply must name the same device and project.
 /// </summary>
 public async Task<DeviceProjectInfo> ProjectAsync(string expectedDeviceId,string projectId,CancellationToken cancellation=default){if(projectId.Length!=64||projectId.Any(c=>!char.IsAsciiHexDigit(c)))throw new IOException("INVALID_PROJECT_ID");var p=JsonSerializer.Deserialize<DeviceProjectInfo>(await SendAsync(HttpMethod.Get,"v1/device/projects/"+projectId,null,cancellation),Json)??throw new IOException("INVALID_PROJECT_BINDING");if(p.DeviceId!=expectedDeviceId||p.Project==null||p.Project.Id!=projectId)throw new IOException("INVALID_PROJECT_BINDING");return p;}
 public async Task<HandoffSummaryAck> ReportHandoffAsync(HandoffSummary value,CancellationToken cancellation=default)=>JsonSerializer.Deserialize<HandoffSummaryAck>(await SendAsync(HttpMethod.Post,"v1/device/handoff-summaries",value,cancellation),Json)??throw new IOException("SUMMARY_ACK_INVALID");
 /// <summary>
 /// Any response body is discarded; only a failure status matters.
 /// </summary>
 public Task ReportCompletionAsync(DeviceStatusJob job,CompletionReport report,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"v1/device/jobs/"+job.Id+"/report",report,cancellation);
 /// <summary>
 /// The lease token from the claimed job goes with every update, together with the caller-chosen
 /// sequence number.
 /// </summary>
 public Task ProgressAsync(DeviceJob job,string status,int sequence,object? result=null,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Patch,"v1/device/jobs/"+job.Id,new{leaseToken=job.LeaseToken,status,sequence,result},cancellation);
 public async Task<global::Garsaza.Client.Core.Agent.AgentCall?> AgentClaimAsync(
  string projectId,CancellationToken cancellation=default){
  global::Garsaza.Client.Core.Agent.AgentJson.Hex(projectId,64);
  // A 204 reply yields null, meaning no agent call is waiting; otherwise the body is decoded as
  // UTF-8 and parsed by AgentJson.
  var body=await SendAsync(HttpMethod.Post,"v1/device/agent/claim",new{projectId},
   cancellation);
  return body==null?null:global::Garsaza.Client.Core.Agent.AgentJson
   .Parse<global::Garsaza.Client.Core.Agent.AgentCall>(
   System.Text.Encoding.UTF8.GetString(body));
 }
 public async Task<AgentReportAck> AgentReportAsync(
  global::Garsaza.Client.Core.Agent.AgentCall call,
  global::Garsaza.Client.Core.Agent.AgentResult result,
  CancellationToken cancellation=default)=>
  global::Garsaza.Client.Core.Agent.AgentJson.Parse<AgentReportAck>(
  System.Text.Encoding.UTF8.GetString((await SendAsync(
   HttpMethod.Post,"v1/device/agent/report",
   new{id=call.Id,leaseToken=call.LeaseToken,result},cancellation))!));
 /// <summary>
 /// Headers are read first so the status can be checked before any body bytes are read. The size
 /// check runs before each write, so a 131072-byte body passes and one more byte throws. For
 /// example, after 32 full 4096-byte reads the buffer holds 131072 bytes, and any further non-empty
 /// read fails.
 /// </summary>
 async Task<byte[]?> SendAsync(HttpMethod method,string path,object? body,CancellationToken cancellation){using var req=new HttpRequestMessage(method,new Uri(origin,path));if(token!=null)req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);if(body!=null){req.Content=JsonContent.Create(body,options:Json);req.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}using var response=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cancellation);if(response.StatusCode==HttpStatusCode.NoContent)return null;if(!response.IsSuccessStatusCode)throw new IOException("PLATFORM_HTTP_"+(int)response.StatusCode);await using var stream=await response.Content.ReadAsStreamAsync(cancellation);using var buffer=new MemoryStream();var tmp=new byte[4096];int n;while((n=await stream.ReadAsync(tmp,cancellation))>0){if(buffer.Length+n>131072)throw new IOException("PLATFORM_RESPONSE_LIMIT");buffer.Write(tmp,0,n);}return buffer.ToArray();}
 public void Dispose()=>client.Dispose();
}
