/*
 * Declares the records that carry agent call arguments and bridge settings. AgentArguments ties
 * plate parameters to a run, a call, a revision and an input hash, and it leaves out the optional
 * CAD task when writing JSON if that task is null.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garsaza.Client.Core.Engineering;

namespace Garsaza.Client.Core.Agent;

public sealed record AgentArguments(
    string RunId,
    string CallId,
    int Revision,
    string InputHash,
    PlateParameters Parameters,
    string PrepareCallId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadTask? Cad = null);

public sealed record McpSettings(
    string WorkspaceRoot,
    string SolidWorksConfiguration,
    string SolidWorksHost,
    string Origin,
    string DeviceId,
    string ProjectId,
    string? AutoCadConfiguration = null);

/// <summary>
/// The AutoCAD configuration is the only optional setting here, and it defaults to null, as it does
/// in McpSettings.
/// </summary>
public sealed record AgentBridgeSettings(
    string Endpoint,
    string DeviceId,
    string ProjectId,
    string BaseConfiguration,
    string SolidWorksHost,
    string McpExecutable,
    string? AutoCadConfiguration = null);
