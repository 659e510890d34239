/*
 * Calls the plate tools through McpProcessClient, passing the path of the MCP server build and a
 * configuration file. The client returns the tool's result or throws an IOException whose message
 * is an error code. Each test writes the workspace settings as mcp.json with the AgentJson
 * options, so the server works in the test's workspace.
 */
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Tests;

/// <summary>Tool calls through McpProcessClient to the stand-in server (stubs/mcp-server), built beside the tests.</summary>
public class McpTests
{
    static string Server()
    {
        // The base directory ends in the configuration and framework folders. Its parent's name
        // (for example Debug) picks the server build of the same configuration.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        return Path.Combine(StandIns.Repo, "stubs", "mcp-server", "bin", bin.Parent!.Name, "net10.0", "mcp-server");
    }

    static readonly AgentArguments Prepare = new(CadWorkspace.Hex(), "prepare-1", 1, CadWorkspace.Hex(), new(100, 60, 10, 8, 10), "");

    [Fact]
    public async Task PlateIsPreparedAndItsStatusReadThroughTheServer()
    {
        using var cad = new CadWorkspace();
        var config = cad.Temp.File("mcp.json", JsonSerializer.Serialize(cad.Settings, AgentJson.Options));
        var prepared = await McpProcessClient.CallAsync(Server(), config, "plate.prepare", Prepare);
        Assert.Equal(("awaiting_local_confirmation", false), (prepared.Status, prepared.ExecutionAuthorized));
        // The returned plan hash equals the hash of the plan file that the server wrote into the
        // workspace.
        Assert.Equal(PlatePlanStore.HashFile(Path.Combine(cad.Temp.Root, ".garsaza", "plans", prepared.PlanId + ".plan.json")), prepared.PlanHash);
        var status = await McpProcessClient.CallAsync(Server(), config, "plate.status", Prepare with { CallId = "status-1", Parameters = null!, PrepareCallId = "prepare-1" });
        // Asking for the status of the prepare call returns a result equal to the prepare result.
        Assert.Equal(prepared, status);
    }

    [Fact]
    public async Task UnknownToolAndEarlyExitAreCoded()
    {
        using var cad = new CadWorkspace();
        var config = cad.Temp.File("mcp.json", JsonSerializer.Serialize(cad.Settings, AgentJson.Options));
        // The server does not offer plate.execute, so the call fails with MCP_TOOL_UNAVAILABLE.
        Assert.Equal("MCP_TOOL_UNAVAILABLE", (await Assert.ThrowsAsync<IOException>(() => McpProcessClient.CallAsync(Server(), config, "plate.execute", Prepare))).Message);
        // Without the configuration file the server exits before it answers.
        Assert.Equal("MCP_EXIT_FAILED", (await Assert.ThrowsAsync<IOException>(() => McpProcessClient.CallAsync(Server(), config + ".missing", "plate.prepare", Prepare))).Message);
    }
}
