/*
 * Runs a single tool call against an MCP server started as a child process, using line-delimited
 * JSON-RPC over standard input and output. CallAsync starts the process with a reduced
 * environment, then sends in order initialize, the initialized notification, tools/list and
 * tools/call. Each request goes through McpRuntime.Request, which writes one line and reads one
 * response line. McpRuntime holds the process, the tool name and a linked token that cancels after
 * 45 seconds and kills the process tree. Standard error is read and discarded concurrently.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
namespace Garsaza.Client.Core.Agent;

public static class McpProcessClient
{
    public static async Task<AgentResult> CallAsync(string executable, string configuration, string tool, AgentArguments args, CancellationToken cancellation = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var runtime = new McpRuntime { tool = tool };
        try
        {
            // One 45-second deadline covers start, handshake, call and exit; the caller's token
            // can cancel sooner.
            linked.CancelAfter(TimeSpan.FromSeconds(45));
            runtime.token = linked.Token;
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("--config");
            startInfo.ArgumentList.Add(configuration);
            // Only these variables survive, matched case-insensitively; every other inherited
            // variable is removed.
            var allowed = new[] { "SystemRoot", "WINDIR", "TEMP", "TMP", "PATH", "DOTNET_ROOT" };
            foreach (var key in startInfo.Environment.Keys.ToArray())
                if (!allowed.Contains(key, StringComparer.OrdinalIgnoreCase)) startInfo.Environment.Remove(key);
            runtime.process = Process.Start(startInfo) ?? throw new IOException("MCP_START_FAILED");
            // Cancellation at any point kills the process tree, which unblocks pending reads.
            using var registration = runtime.token.Register(runtime.Kill);
            var stderr = Task.Run(runtime.DrainStandardErrorAsync, runtime.token);
            try
            {
                // Requests use the fixed ids 1, 2 and 3, and Request rejects a response whose id
                // differs.
                var initialize = await runtime.Request(1, "initialize", new { protocolVersion = "2025-11-25", capabilities = new { }, clientInfo = new { name = "garsaza-device-agent", version = "0.1.0" } });
                // The server must echo the requested protocol version and advertise a tools
                // capability.
                if (initialize.GetProperty("protocolVersion").GetString() != "2025-11-25" || !initialize.GetProperty("capabilities").TryGetProperty("tools", out _))
                    throw new IOException("MCP_VERSION_MISMATCH");
                // A notification has no id, so no response line is read for it.
                await runtime.process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}".AsMemory(), runtime.token);
                var listed = await runtime.Request(2, "tools/list", new { });
                var tools = listed.GetProperty("tools");
                if (!tools.EnumerateArray().Any(runtime.Match)) throw new IOException("MCP_TOOL_UNAVAILABLE");
                var response = await runtime.Request(3, "tools/call", new { name = runtime.tool, arguments = args });
                // GetBoolean throws if isError is present but not a boolean.
                if (response.TryGetProperty("isError", out var isError) && isError.GetBoolean()) throw new IOException("MCP_TOOL_FAILED");
                var structured = response.GetProperty("structuredContent");
                var result = JsonSerializer.Deserialize<AgentResult>(structured, AgentJson.Options) ?? throw new IOException("MCP_RESULT_INVALID");
                // A result reporting ExecutionAuthorized is rejected.
                if (result.ExecutionAuthorized) throw new IOException("MCP_RESULT_INVALID");
                // Closing standard input signals end of input before waiting for exit; the exit
                // code is checked only after standard error is fully drained.
                runtime.process.StandardInput.Close();
                await runtime.process.WaitForExitAsync(runtime.token);
                await stderr;
                if (runtime.process.ExitCode != 0) throw new IOException("MCP_EXIT_FAILED");
                return result;
            }
            finally { runtime.Kill(); }
        }
        finally
        {
            // The process is null here if starting it threw.
            runtime.process?.Dispose();
        }
    }

    class McpRuntime
    {
        public Process process = null!; public string tool = null!; public CancellationToken token;
        /// <summary>
        /// Kill(true) ends the whole process tree; failures such as the process already having
        /// exited are ignored.
        /// </summary>
        public void Kill() { try { if (!process.HasExited) process.Kill(true); } catch { } }
        public async Task DrainStandardErrorAsync()
        {
            var buf = new char[1024];
            while (await process.StandardError.ReadAsync(buf, token) > 0) { }
        }
        public async Task<JsonElement> Request(int id, string method, object parameters)
        {
            // The request is serialized onto one line, and the anonymous member @params serializes
            // as "params".
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }, AgentJson.Options).AsMemory(), token);
            await process.StandardInput.FlushAsync(token);
            var output = new StringBuilder(); var one = new char[1];
            // Responses are read one character at a time up to a newline, so nothing past the line
            // is consumed, and each line is limited to 65536 characters. Output that ends before the
            // newline means the server exited.
            while (true) { if (await process.StandardOutput.ReadAsync(one, token) == 0) throw new IOException("MCP_EXIT_FAILED"); if (one[0] == '\n') break; if (output.Length >= 65536) throw new IOException("MCP_OUTPUT_LIMIT"); output.Append(one[0]); }
            using var document = JsonDocument.Parse(output.ToString());
            AgentJson.Unique(document.RootElement, 0);
            var root = document.RootElement;
            // The response must declare version 2.0, carry the same id and contain no error
            // member.
            if (root.GetProperty("jsonrpc").GetString() != "2.0" || root.GetProperty("id").GetInt32() != id || root.TryGetProperty("error", out _)) throw new IOException("MCP_PROTOCOL_ERROR");
            // Clone is needed because the document is disposed when the method returns.
            return root.GetProperty("result").Clone();
        }
        /// <summary>
        /// Tools match by exact, case-sensitive name.
        /// </summary>
        public bool Match(JsonElement t) => t.GetProperty("name").GetString() == tool;
    }
}
