/*
 * Builds a workspace for one device and one project from a base configuration. It checks both ids
 * and the endpoint, reads the base JSON, and opens any referenced native configurations
 * recursively. It then derives a scope folder under the base workspace, where it records the
 * binding and a content-addressed copy of the rewritten configuration. The writes happen under the
 * store lock. Existing binding or configuration files must match exactly, so reopening with the
 * same inputs reuses the folder, while conflicting contents raise errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Platform;

public static class CloudProjectWorkspace
{
 public static CloudWorkspace Open(string baseConfiguration,string endpoint,string deviceId,string projectId){
  // Both ids must be exactly 64 hex characters, since they feed the scope hash.
  foreach(string id in new[]{deviceId,projectId})if(id.Length!=64||id.Any(c=>!Uri.IsHexDigit(c)))throw new IOException("CLOUD_SCOPE_ID_INVALID");
  string service=AnalysisClient.ValidateEndpoint(endpoint).AbsoluteUri;
  // The base file must be an absolute path and at most 64000 bytes.
  if(!Path.IsPathFullyQualified(baseConfiguration)||new FileInfo(baseConfiguration).Length>64000)throw new IOException("CLOUD_BASE_CONFIGURATION_INVALID");
  JsonObject root=JsonNode.Parse(File.ReadAllBytes(baseConfiguration))?.AsObject()??throw new IOException("CLOUD_BASE_CONFIGURATION_INVALID");
  WorkspaceScope baseScope=new(root["workspaceRoot"]!.GetValue<string>());
  foreach(string field in new[]{"solidWorksConfiguration","autoCadConfiguration"}){
   if(root[field] is JsonValue value){
    string nativePath=value.GetValue<string>();if(string.IsNullOrEmpty(nativePath))continue;
    if(!Path.IsPathFullyQualified(nativePath)||new FileInfo(nativePath).Length>64000)throw new IOException("CLOUD_NATIVE_CONFIGURATION_INVALID");
    JsonObject nativeRoot=JsonNode.Parse(File.ReadAllBytes(nativePath))?.AsObject()??throw new IOException("CLOUD_NATIVE_CONFIGURATION_INVALID");
    // A native configuration may not point to further native configurations, which limits the
    // recursion to one level, and it must share the base workspace root.
    if(nativeRoot.ContainsKey("solidWorksConfiguration")||nativeRoot.ContainsKey("autoCadConfiguration")||new WorkspaceScope(nativeRoot["workspaceRoot"]!.GetValue<string>()).Root!=baseScope.Root)throw new IOException("CLOUD_NATIVE_CONFIGURATION_SCOPE_MISMATCH");
    // The recursive call uses the same root and ids, so it derives the same scope folder, and its
    // returned configuration path replaces the field value.
    root[field]=Open(nativePath,endpoint,deviceId,projectId).Configuration;
   }
  }
  var binding=new {Origin=service,DeviceId=deviceId,ProjectId=projectId};
  // The scope name is the first 32 hex characters of the hash of the origin, device and project,
  // so each combination gets its own folder.
  string scopeName=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(binding))).ToLowerInvariant()[..32];
  string workspaceRoot=baseScope.Resolve(Path.Combine("data","cloud-projects",scopeName));
  Directory.CreateDirectory(workspaceRoot);WorkspaceScope scope=new(workspaceRoot);
  // The lock is held until the method returns and covers both the binding write and the
  // configuration write.
  PlatePlanStore store=new(scope);using var mutation=store.Lock();
  string bindingPath=scope.Resolve(Path.Combine(".garsaza","cloud-binding.json"));
  if(File.Exists(bindingPath)){
   using var existing=JsonDocument.Parse(File.ReadAllBytes(bindingPath));using var expected=JsonSerializer.SerializeToDocument(binding,PlatePlanStore.Json);
   // The comparison is structural, so whitespace or formatting differences in the stored file do
   // not count as a mismatch.
   if(!JsonElement.DeepEquals(existing.RootElement,expected.RootElement))throw new IOException("CLOUD_PROJECT_BINDING_MISMATCH");
  }else store.WriteNew(bindingPath,binding);
  // The workspace root is rewritten to the scope folder before hashing, so the digest reflects the
  // rewritten configuration.
  root["workspaceRoot"]=scope.Root;byte[] bytes=Encoding.UTF8.GetBytes(root.ToJsonString());
  string digest=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
  // The file name is the full 64-character hex SHA-256 of the serialized configuration.
  string configuration=scope.Resolve(Path.Combine(".garsaza","configuration",digest+".json"));
  if(File.Exists(configuration)){using var known=JsonDocument.Parse(File.ReadAllBytes(configuration));using var candidate=JsonDocument.Parse(bytes);if(!JsonElement.DeepEquals(known.RootElement,candidate.RootElement))throw new IOException("CLOUD_PROJECT_CONFIGURATION_CHANGED");}
  else store.WriteNew(configuration,root);
  return new(scope,configuration);
 }
}
