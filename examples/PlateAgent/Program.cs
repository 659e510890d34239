// The README's library example: binds a folder to a cloud project, prepares a plate through the
// agent, reviews it, executes it on the native host and prints the status with its evidence.
// Usage: dotnet run --project examples/PlateAgent -- FOLDER HOST   (HOST: stubs/cad-host here)
using System.Security.Cryptography;
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Platform;

var folder = Path.GetFullPath(args[0]); var host = Path.GetFullPath(args[1]);
string Write(string name, string text) { var path = Path.Combine(folder, name); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); return path; }
string Hex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

// A SolidWorks configuration naming placeholder templates and interop assemblies, which are only hashed.
Write("solidworks/interop/SolidWorks.Interop.sldworks.dll", "placeholder"); Write("solidworks/interop/SolidWorks.Interop.swconst.dll", "placeholder");
var solidWorks = Write("solidworks.json", JsonSerializer.Serialize(new { workspaceRoot = folder, partTemplate = Write("solidworks/part.prtdot", "placeholder"),
    assemblyTemplate = Write("solidworks/assembly.asmdot", "placeholder"), interopDirectory = Path.Combine(folder, "solidworks", "interop") }));
var baseConfiguration = Write("base.json", JsonSerializer.Serialize(new { workspaceRoot = folder, solidWorksConfiguration = solidWorks }));

// Binding makes the project's own workspace under the folder, with the configuration rewritten into it.
string origin = "https://platform.example/", device = new('d', 64), project = new('e', 64);
var workspace = CloudProjectWorkspace.Open(baseConfiguration, origin, device, project);
using var bound = JsonDocument.Parse(File.ReadAllBytes(workspace.Configuration));
var service = new AgentPlanService(new McpSettings(workspace.Scope.Root, bound.RootElement.GetProperty("solidWorksConfiguration").GetString()!, host, origin, device, project));

var prepare = new AgentArguments(Hex(), "prepare-1", 1, Hex(), new PlateParameters(100, 60, 10, 8, 10), "");
Console.WriteLine("plate.prepare: " + service.Call("plate.prepare", prepare).Status);
var review = service.Review(prepare.RunId);
Console.WriteLine($"review: plan {review.PlanId}, {review.Parameters}, output {review.OutputDirectory}");
var receipt = await service.ExecuteLocallyAsync(review, new AgentConfirmations(true, true, true, true, true, true, true, true), true, new NativeRunner(host, "plate"));
Console.WriteLine("part: " + receipt.Native.GetProperty("version").GetProperty("filePath").GetString());
var status = service.Call("plate.status", prepare with { CallId = "status-1", Parameters = null!, PrepareCallId = "prepare-1" });
Console.WriteLine("plate.status: " + JsonSerializer.Serialize(status, new JsonSerializerOptions(AgentJson.Options) { WriteIndented = true }));
