/*
 * Contract for running a native request with a configuration and an approved hash, returning JSON.
 */
using System.Text.Json;
namespace Garsaza.Client.Core.Engineering;
public interface INativeRunner { Task<JsonElement> RunAsync(string config, string request, string approvedHash, CancellationToken cancellationToken); }
