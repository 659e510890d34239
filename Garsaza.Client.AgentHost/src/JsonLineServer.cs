/*
 * Serves newline-delimited JSON requests from input, dispatches each to the bridge on a background
 * task, and writes each reply or bridge event as one JSON line to output. At most 32 requests run
 * at once; a reply carries the request's id, and failures become short error codes. Output passes
 * through the bridge's secrets filter, a size check and a lock so lines never interleave. RunAsync
 * owns the lifetime: it subscribes to bridge events, reads until input ends or cancellation, then
 * waits for in-flight work before unsubscribing and disposing the bridge and the slot semaphore.
 */
using Garsaza.Client.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed class JsonLineServer(AgentBridge bridge, TextReader input, TextWriter output)
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// 12 MiB is 12,582,912 characters, above the 11,184,812 base64 characters of the largest
    /// clipboard image, which leaves room for the rest of the request.
    /// </summary>
    internal const int MaximumInputCharacters = 12 * 1024 * 1024;
    internal const int MaximumOutputBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Replies from concurrent handlers and events from the bridge both write here, so one lock
    /// keeps each line whole.
    /// </summary>
    private readonly object writeGate = new();
    /// <summary>
    /// When all 32 slots are taken, the read loop waits, so no more input is read until a handler
    /// finishes.
    /// </summary>
    private readonly SemaphoreSlim slots = new(32, 32);
    private readonly List<Task> pending = [];

    internal async Task RunAsync(CancellationToken cancellationToken = default)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bridge.Updated += WriteEvent;
        // A complete frame may be physically split across many pipe reads.  The limit is enforced while
        // appending so a newline-free stream cannot grow a StringBuilder until process exhaustion.
        var reader = new BoundedLineReader(input, MaximumInputCharacters);
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var line = await reader.ReadAsync(lifetime.Token);
                // A null line means input has ended; blank lines are skipped without taking a
                // slot.
                if (line is null) break;
                if (line.Length == 0) continue;
                await slots.WaitAsync(lifetime.Token);
                // Background Task.Run exceptions are not wrapper exceptions: observe every completion and
                // release the bounded slot inside HandleAsync so shutdown and dispose always run.
                var task = Task.Run(() => HandleAsync(line, lifetime), CancellationToken.None);
                pending.Add(task); pending.RemoveAll(t => t.IsCompleted);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (IOException) { }
        finally
        {
            // Cancelling first lets in-flight dispatches see the token before they are awaited.
            lifetime.Cancel();
            try { await Task.WhenAll(pending); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            bridge.Updated -= WriteEvent;
            await bridge.DisposeAsync();
            slots.Dispose();
        }
    }

    private async Task HandleAsync(string line, CancellationTokenSource lifetime)
    {
        JsonElement id = default;
        // replyId stays null until the id is validated; the options omit nulls, so early error
        // replies carry no id.
        JsonElement? replyId = null;
        try
        {
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out id) ||
                id.ValueKind is not (JsonValueKind.String or JsonValueKind.Number) || id.GetRawText().Length > 256 || !root.TryGetProperty("method", out var methodElement) ||
                methodElement.ValueKind != JsonValueKind.String) throw new IOException("PROTOCOL_REQUEST_INVALID");
            // The clone is needed because the error reply is written after the parsed document has
            // been disposed.
            replyId = id.Clone();
            var method = methodElement.GetString() ?? "";
            // The native clipboard request is bounded to the PNG plus base64 frame limit above.  Ordinary
            // control requests keep a small transport ceiling so private/diagnostic methods cannot create
            // large retained request objects merely because a PNG is excluded.
            if (method != "attachments/importClipboardImage" && line.Length > 512 * 1024) throw new IOException("PROTOCOL_INPUT_TOO_LARGE");
            var parameters = root.TryGetProperty("params", out var p) ? p : JsonSerializer.SerializeToElement(new { });
            if (parameters.ValueKind != JsonValueKind.Object) throw new IOException("PROTOCOL_PARAMS_INVALID");
            // The key is handed to bridge.Secrets before dispatch, ahead of any reply or event
            // that Write passes through bridge.Secrets.Json.
            if (method == "settings/save" && parameters.TryGetProperty("apiKey", out var key) && key.ValueKind == JsonValueKind.String)
                bridge.Secrets.Remember(key.GetString() ?? "");
            var result = await bridge.DispatchAsync(method, parameters, lifetime.Token);
            Write(new { id = replyId, ok = true, result });
            // The reply is written before cancelling, so the client receives the shutdown answer.
            if (method == "shutdown") lifetime.Cancel();
        }
        catch (Exception exception)
        {
            // An IOException message is used as the code only if it matches the code pattern:
            // "PROTOCOL_INPUT_TOO_LARGE" passes, but the Chinese image message from ImageImport
            // becomes "LOCAL_OPERATION_FAILED".
            var code = exception is CustomerAccountException account ? account.Code :
                exception is OperationCanceledException ? "REQUEST_CANCELLED" :
                exception is JsonException or InvalidOperationException or FormatException or ArgumentException ? "PROTOCOL_REQUEST_INVALID" :
                exception is IOException ? (Regex.IsMatch(exception.Message, "^[A-Z0-9_]{1,100}$") ? exception.Message : "LOCAL_OPERATION_FAILED") :
                exception is UnauthorizedAccessException ? "LOCAL_FILE_ACCESS_DENIED" : "AGENT_HOST_REQUEST_FAILED";
            // If even the error reply cannot be written, the output is treated as gone and the
            // whole server is cancelled.
            try { Write(new { id = replyId, ok = false, error = code, message = exception is CustomerAccountException customer ? customer.Message : ProductionEngineeringProjectAdapter.SafeMessage(code) }); }
            catch (IOException) { lifetime.Cancel(); }
        }
        finally { slots.Release(); }
    }

    private void WriteEvent(ExperimentUiEvent value)
    {
        // Events come from the bridge's own thread, so write failures after the output closes are
        // swallowed here.
        try { Write(new { @event = value }); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
    }
    private void Write(object value)
    {
        var text = bridge.Secrets.Json(JsonSerializer.Serialize(value, Json));
        // The size is checked in UTF-8 bytes after filtering, because that is what reaches the
        // pipe.
        if (Encoding.UTF8.GetByteCount(text) > MaximumOutputBytes) throw new IOException("PROTOCOL_RESPONSE_TOO_LARGE");
        lock (writeGate) { output.WriteLine(text); output.Flush(); }
    }

    /// <summary>
    /// buffer, position and count persist between calls, so characters read past a newline start
    /// the next line.
    /// </summary>
    private sealed class BoundedLineReader(TextReader reader, int limit)
    {
        private readonly char[] buffer = new char[4096];
        private int position;
        private int count;
        internal async Task<string?> ReadAsync(CancellationToken cancellationToken)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (position == count)
                {
                    // Console.In reads synchronously and ignores the token, so the read runs on its
                    // own and only the wait for it ends on cancellation, as after shutdown.
                    count = await Task.Run(() => reader.ReadAsync(buffer.AsMemory(), cancellationToken).AsTask(), CancellationToken.None)
                        .WaitAsync(cancellationToken);
                    position = 0;
                    // At end of input, a final line without a newline is still returned; null is
                    // returned only when nothing is left.
                    if (count == 0) return line.Length == 0 ? null : line.ToString().TrimEnd('\r');
                }
                var c = buffer[position++];
                // TrimEnd accepts CRLF endings as well as LF.
                if (c == '\n') return line.ToString().TrimEnd('\r');
                // The check comes before the append, so a line of exactly limit characters is
                // accepted and only the next character throws.
                if (line.Length == limit) throw new IOException("PROTOCOL_INPUT_TOO_LARGE");
                line.Append(c);
            }
        }
    }
}
