// Stand-in for the device's MCP tool server, the program McpProcessClient.CallAsync starts as
// `mcp-server --config FILE`. FILE is the McpSettings as camelCase JSON. It speaks newline-delimited
// JSON-RPC 2.0 on stdin/stdout (initialize, tools/list, tools/call; notifications get no answer) and
// does each tool call through AgentPlanService.Call; a refused call answers isError with the code
// (AGENT_ARGUMENT_INVALID for arguments that are not JSON where JSON is due).
// It exits 0 when stdin closes.
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Agent;

if (args is not ["--config", var file]) { Console.Error.WriteLine("usage: mcp-server --config FILE"); return 2; }
var service = new AgentPlanService(JsonSerializer.Deserialize<McpSettings>(File.ReadAllBytes(file), AgentJson.Options)!);
string[] tools = ["plate.prepare", "plate.status", "cad.prepare", "cad.status"];
while (Console.ReadLine() is { } line)
{
    var message = JsonNode.Parse(line)!;
    if (message["id"] is not { } id) continue;
    var parameters = message["params"];
    object? result = null, error = null;
    switch ((string?)message["method"])
    {
        case "initialize":
            result = new { protocolVersion = "2025-11-25", capabilities = new { tools = new { } }, serverInfo = new { name = "garsaza-mcp-stand-in", version = "0.1.0" } };
            break;
        case "tools/list":
            result = new { tools = tools.Select(name => new { name, inputSchema = new { type = "object" } }) };
            break;
        case "tools/call" when tools.Contains((string?)parameters?["name"]):
            try
            {
                var answer = service.Call((string)parameters!["name"]!, parameters["arguments"].Deserialize<AgentArguments>(AgentJson.Options)!);
                result = new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(answer, AgentJson.Options) } }, structuredContent = answer, isError = false };
            }
            // Arguments that are not JSON where JSON is due (a CAD task's input) are refused as invalid arguments.
            catch (Exception refused) when (refused is IOException or JsonException)
            {
                result = new { content = new[] { new { type = "text", text = refused is IOException ? refused.Message : "AGENT_ARGUMENT_INVALID" } }, isError = true };
            }
            break;
        case "tools/call": error = new { code = -32602, message = "unknown tool" }; break;
        default: error = new { code = -32601, message = "method not found" }; break;
    }
    Console.Out.Write(JsonSerializer.Serialize(error is null ? new { jsonrpc = "2.0", id, result } : (object)new { jsonrpc = "2.0", id, error }, AgentJson.Options) + "\n");
}
return 0;
