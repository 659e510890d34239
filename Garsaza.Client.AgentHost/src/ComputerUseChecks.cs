/*
 * Runs a scripted check of ComputerUseSession using files in a fresh session folder under root.
 * The session writes control.json, and this code writes state.json and latest.png to stand in for
 * an observer. Each assertion goes to check, and each call expected to fail goes to rejected as a
 * delegate. The steps run in order, because later assertions depend on generations and enabled
 * flags set by earlier ones. After that it checks ownership reset on a stale control file,
 * rejection of bad session ids and screenshots, fatal diagnostics, and image redaction in
 * persisted events.
 */
using System.Drawing;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Text.Json;
using Garsaza.Client.Desktop;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ComputerUseChecks
{
    /// <summary>
    /// check receives the boolean result of each assertion. rejected receives an operation that
    /// this code expects to throw or fault, and each is wrapped in Task.Run so a synchronous throw
    /// becomes a faulted task.
    /// </summary>
    internal static async Task RunAsync(
        string root,
        string executable,
        Action<bool> check,
        Func<Func<Task>, Task> rejected)
    {
        // The "N" format gives 32 hex digits with no hyphens, so the folder name contains no path
        // separators or dots.
        var sessionId = Guid.NewGuid().ToString("N");
        var sessionFolder = Path.Combine(root, "computer-use", sessionId);
        var controlPath = Path.Combine(sessionFolder, "control.json");
        var statePath = Path.Combine(sessionFolder, "state.json");
        var screenshot = Path.Combine(sessionFolder, "latest.png");
        var events = new List<ExperimentComputerState>();
        // The file is re-parsed on every call, so each assertion sees what the session last wrote.
        // Clone lets the element outlive the disposed JsonDocument.
        JsonElement readControl()
        {
            using var document = JsonDocument.Parse(File.ReadAllText(controlPath));
            return document.RootElement.Clone();
        }
        // Stands in for the observer's state file. Poll only accepts a screenshot when generation
        // matches the current one in control.json, as the stale-generation steps below show.
        void writeState(string generation, string path, string status = "observing", string? error = null) =>
            File.WriteAllText(statePath, JsonSerializer.Serialize(new {
                generation,status,action="synthetic observation",
                windowTitle="offline fixture",windowId="fixture-only",
                updatedAt=DateTimeOffset.UtcNow,screenshotPath=path,
                error
            }));
        // Reading on a pool thread turns any exception from ReadScreenshot into a faulted task for
        // rejected.
        Task<string> readAsync() => Task.Run(() => ComputerUseSession.ReadScreenshot(screenshot));
        Task<string> readWithTimeoutAsync() => Task.Run(() =>
            ComputerUseSession.ReadScreenshot(screenshot));
        // A 40×20 bitmap filled with one colour gives a small, valid PNG fixture.
        using (var bitmap = new Bitmap(40, 20))
        {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.DarkCyan);
            // With monitorFiles: false, nothing happens until Poll is called, so each state write
            // below is applied exactly when the test chooses.
            var computer = new ComputerUseSession(
                root, sessionId, executable, events.Add, monitorFiles: false);
            try
            {
                // A session created with monitorFiles: false must begin disabled.
                check(readControl().GetProperty("enabled").GetBoolean() is false);
                check(computer.AdditionalConfig.Contains(
                    "mcp_servers.garsaza_computer.default_tools_approval_mode=\"approve\"",
                    StringComparer.Ordinal));
                // Split with a limit of 2 keeps everything after the first '=', so the JSON array
                // value stays intact.
                var enabledTools = computer.AdditionalConfig.Single(
                    value => value.StartsWith(
                        "mcp_servers.garsaza_computer.enabled_tools=",
                        StringComparison.Ordinal)).Split('=', 2)[1];
                // The advertised tools must match ToolNames in the same order, and that list must
                // hold exactly 11 names.
                check(JsonSerializer.Deserialize<string[]>(enabledTools)!
                    .SequenceEqual(ApplicationLaunchBroker.ToolNames, StringComparer.Ordinal)
                    && ApplicationLaunchBroker.ToolNames.Length == 11);
                check(computer.AdditionalConfig.All(value =>
                    value.StartsWith("mcp_servers.garsaza_computer.", StringComparison.Ordinal)));
                // The process id and its start time together identify the owning process instance,
                // because a pid alone can be reused after a process exits.
                check(readControl().GetProperty("ownerPid").GetInt32() == Environment.ProcessId
                    && readControl().GetProperty("ownerStartTicks").GetInt64() ==
                    Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks);
                computer.Enable();
                // The generation only exists once Enable has run, so it is captured here and used
                // to label matching state writes.
                var first = readControl().GetProperty("generation").GetString()!;
                check(readControl().GetProperty("enabled").GetBoolean()
                    && computer.Current.Enabled);
                bitmap.Save(screenshot, ImageFormat.Png);
                // A state naming an unknown generation must be ignored, leaving no screenshot even
                // though latest.png is valid.
                writeState("stale-generation", screenshot);
                computer.Poll();
                check(computer.Current.ScreenshotDataUrl is null);
                writeState(first, screenshot);
                computer.Poll();
                check(computer.Current.ScreenshotDataUrl?.StartsWith(
                        "data:image/png;base64,", StringComparison.Ordinal) == true
                    && computer.Current.WindowTitle == "offline fixture");
                // A screenshot path outside the session folder must make Poll fail. Nothing logged
                // through events may carry base64 image data.
                writeState(first, Path.Combine(root, "outside.png"));
                await rejected(() => Task.Run(computer.Poll));
                check(events.All(value => !value.Action.Contains("base64", StringComparison.Ordinal)));
                computer.Disable("已停止电脑操作");
                check(!readControl().GetProperty("enabled").GetBoolean()
                    && !computer.Current.Enabled
                    && computer.Current.Status == "stopped");
                computer.Enable();
                check(readControl().GetProperty("generation").GetString() != first
                    && computer.Current.ScreenshotDataUrl is null);
                writeState(first, screenshot);
                computer.Poll();
                check(computer.Current.ScreenshotDataUrl is null);
                // A "stopped" report from an old generation must not disable the new run.
                writeState(first, "", status: "stopped", error: "GENERATION_CHANGED");
                computer.Poll();
                check(computer.Current.Enabled && readControl().GetProperty("enabled").GetBoolean());
                // An error under the current generation sets Status to "error" but leaves the
                // session enabled.
                writeState(readControl().GetProperty("generation").GetString()!,
                    "", status: "error", error: "OBSERVATION_GENERATION_CHANGED");
                computer.Poll();
                check(computer.Current.Enabled
                    && computer.Current.Status == "error"
                    && readControl().GetProperty("enabled").GetBoolean());
                writeState(readControl().GetProperty("generation").GetString()!, screenshot, "ready");
                computer.Poll();
                check(computer.Current.Enabled && computer.Current.ScreenshotDataUrl is not null);
                // Only a "stopped" state carrying the current generation turns both the session
                // and control.json off.
                writeState(readControl().GetProperty("generation").GetString()!, screenshot, "stopped");
                computer.Poll();
                check(!computer.Current.Enabled
                    && !readControl().GetProperty("enabled").GetBoolean());
            }
            finally
            {
                // Disposal runs even when a check throws, so the next session below starts from a
                // released folder.
                await computer.DisposeAsync();
            }

            // Writes a control file with no owner fields and an old generation. A new session for
            // the same id must reset enabled to false rather than inherit it.
            File.WriteAllText(controlPath, """{"enabled":true,"generation":"obsolete"}""");
            var staleOwner = new ComputerUseSession(
                root, sessionId, executable, _ => { }, monitorFiles: false);
            try
            {
                check(!JsonDocument.Parse(File.ReadAllText(controlPath)).RootElement
                    .GetProperty("enabled").GetBoolean());
            }
            finally
            {
                await staleOwner.DisposeAsync();
            }

            // A session id containing "../" must be refused at construction.
            await rejected(() => Task.Run(() =>
                new ComputerUseSession(root, "../outside", executable, _ => { }, monitorFiles: false)));
            File.WriteAllText(screenshot, "not a PNG");
            await rejected(readAsync);
            // Sets the length to 3 × 1,048,576 + 1 bytes, one byte past 3 MiB, and that size must
            // make the screenshot read fail.
            using (var handle = File.Create(screenshot))
            {
                handle.SetLength(3_145_729L);
            }

            await rejected(readWithTimeoutAsync);
            var failedControlSessionId = Guid.NewGuid().ToString("N");
            var failedControlSession = Path.Combine(
                root, "computer-use", failedControlSessionId);
            // With RunContinuationsAsynchronously, the awaiting check does not continue inline on
            // whatever thread calls fatalDiagnostic.
            var fatal = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var failedControl = new ComputerUseSession(
                root, failedControlSessionId, executable, _ => { }, monitorFiles: true,
                fatalDiagnostic: () => fatal.TrySetResult());
            try
            {
                failedControl.Enable();
                var failedControlPath = Path.Combine(failedControlSession, "control.json");
                // Replacing control.json with a directory makes further control writes fail. The
                // invalid state write then wakes the file monitor, which must report a fatal
                // diagnostic within 3 seconds.
                File.Delete(failedControlPath);
                Directory.CreateDirectory(failedControlPath);
                try
                {
                    File.WriteAllText(
                        Path.Combine(failedControlSession, "state.json"), "invalid state");
                    check(await Task.WhenAny(fatal.Task, Task.Delay(3_000)) == fatal.Task);
                }
                finally
                {
                    // The directory is removed before DisposeAsync, so disposal finds no directory
                    // where control.json should be.
                    Directory.Delete(failedControlPath);
                }
            }
            finally
            {
                await failedControl.DisposeAsync();
            }

            // The same fake image bytes appear in three shapes: MCP image content, an input_image
            // data URL, and inlineData. The text item and structuredContent are there to prove
            // that ordinary text survives.
            var fixtureImagePayload = JsonSerializer.SerializeToElement(new
            {
                item = new
                {
                    type = "mcpToolCall",
                    result = new
                    {
                        content = new object[]
                        {
                            new { type = "image", mimeType = "image/png",
                                data = "synthetic-screen-bytes-must-not-persist" },
                            new { type = "text", text = "image metadata is preserved" },
                            new { type = "input_image",
                                image_url = "data:image/png;base64,synthetic-screen-bytes-must-not-persist" },
                            new { inlineData = new {
                                data = "data:image/png;base64,synthetic-screen-bytes-must-not-persist" } }
                        },
                        structuredContent = new { text = "ordinary text data" }
                    }
                }
            });
            var eventPersistence = new CodexExperimentSessionStore(
                Path.Combine(root, "redacted-image-events"));
            var fixtureEvent = new CodexExperimentEvent(
                "item/completed", null, null, null, null, null, fixtureImagePayload,
                DateTimeOffset.UtcNow);
            eventPersistence.AppendEvent(sessionId, fixtureEvent);
            // The payload is read back from storage, so the assertion covers what was actually
            // written, not the object in memory.
            var persisted = eventPersistence.ReadEvents(sessionId).Single().Payload;
            var persistedText = persisted.GetRawText();
            check(!persistedText.Contains(
                      "synthetic-screen-bytes-must-not-persist", StringComparison.Ordinal)
                  && persistedText.Contains(
                      "image metadata is preserved", StringComparison.Ordinal)
                  && persistedText.Contains(
                      "ordinary text data", StringComparison.Ordinal));
            // Redaction must not change the caller's event: the original payload still holds the
            // image bytes.
            check(fixtureEvent.Payload.GetRawText().Contains(
                "synthetic-screen-bytes-must-not-persist", StringComparison.Ordinal));
            // The instructions built from an empty input must contain this native-software-mode
            // paragraph exactly, compared ordinally.
            check(EngineeringInstructions.Build("").Contains(
                "原生软件执行模式：Computer Use 已移除，不使用鼠标键盘、截图找控件或发送命令字符串。"
                + "客户可查看目标软件中的真实图元和特征变化。原生操作只针对当前任务新建的文档，"
                + "停止后先读回，不盲目重放。", StringComparison.Ordinal));
        }
    }
}
