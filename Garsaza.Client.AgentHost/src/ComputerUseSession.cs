/*
 * Runs one computer-use session as a file exchange with a helper process. The host publishes a
 * control file holding the enabled flag, a lease generation and its own process identity, and
 * reads back a state file and a screenshot that the helper writes. The constructor checks the
 * paths, writes the first control file, builds the configuration lines that start the helper with
 * the control and state paths, and starts two periodic monitors. Every snapshot open and every
 * publish runs under a named mutex derived from the path. Application launches are checked and
 * committed under the same lock that Enable, Disable and Poll take.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed class ComputerUseSession : IAsyncDisposable
{
    /// <summary>
    /// Guards enabled, generation, lastState, current and disposed; launch checks and commits take
    /// it too, so no launch can interleave with Enable, Disable or Poll.
    /// </summary>
    private readonly object gate = new();
    private readonly string directory;
    private readonly string controlPath;
    private readonly string statePath;
    private readonly string screenshotPath;
    private readonly string sessionId;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task monitor;
    private readonly Task applicationsMonitor;
    private readonly ApplicationLaunchBroker applications;
    private readonly Action<ExperimentComputerState> updated;
    private readonly Action? fatal;
    /// <summary>
    /// Process id and start time together identify this host instance, so a reused process id with
    /// a different start time fails the launch check.
    /// </summary>
    private readonly int ownerPid = Environment.ProcessId;
    private readonly long ownerStartTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    /// <summary>
    /// Replaced on every Enable; Poll ignores state carrying any other generation, and launch
    /// requests must match it.
    /// </summary>
    private string generation = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Raw text of the last applied state; Enable clears it so the first state after re-enabling is
    /// applied even if its text is unchanged.
    /// </summary>
    private string lastState = "";
    private bool enabled;
    private bool disposed;
    private ExperimentComputerState current = new(true, false, "ready",
        "电脑操作已就绪", "", "", DateTimeOffset.UtcNow, null, null);

    internal const string MissingNotice =
        "电脑操作组件尚未就绪；请修复完整安装后再使用界面观察和鼠标键盘操作。可以继续聊天及使用其他已配置的工具。";
    internal const string ReadyNotice =
        "通用 Windows 电脑操作工具已接入，可自主查找、启动或复用已安装的 AutoCAD、SolidWorks、WPS 表格、WPS 文字及 Chrome，再观察目标窗口并逐步操作。应用启动由当前任务权限保护，实际安装、窗口及成果须通过工具验证。其他软件可在现有窗口中按用户目标操作。";
    internal string[] AdditionalConfig { get; }
    internal ExperimentComputerState Current
    {
        get
        {
            lock (gate)
            {
                return current;
            }
        }
    }

    internal static string PackagedExecutable =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "runtime", "dotnet", "dotnet.exe"));
    internal static string PackagedHelper =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "computer-use",
            "Garsaza.ComputerUse.dll"));
    /// <summary>
    /// True only when both packaged files exist and no component of either path is a reparse point;
    /// I/O and access errors give false instead of throwing.
    /// </summary>
    internal static bool IsPackagedAvailable
    {
        get
        {
            try
            {
                return File.Exists(PackagedExecutable) && OrdinaryPath(PackagedExecutable) &&
                    File.Exists(PackagedHelper) && OrdinaryPath(PackagedHelper);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    internal ComputerUseSession(string configurationRoot, string sessionId, string executable,
        Action<ExperimentComputerState> updated, bool monitorFiles = true, string? helperDll = null,
        Action? fatalDiagnostic = null, IApplicationLaunchPlatform? applicationLaunchPlatform = null)
    {
        // The session id must be 32 hex digits with no separators, so it also works as a single
        // directory name.
        if (!Guid.TryParseExact(sessionId, "N", out _) ||
            !Path.IsPathFullyQualified(configurationRoot) ||
            !Path.IsPathFullyQualified(executable) ||
            !File.Exists(executable) || !OrdinaryPath(executable))
            throw new IOException("COMPUTER_COMPONENT_INVALID");
        this.sessionId = sessionId;
        directory = Path.GetFullPath(Path.Combine(configurationRoot, "computer-use", sessionId));
        if (!OrdinaryPath(directory)) throw new IOException("COMPUTER_STATE_DIRECTORY_INVALID");
        Directory.CreateDirectory(directory);
        // Checked again after creation, because a component could be a reparse point by the time
        // the directory exists.
        if (!OrdinaryPath(directory)) throw new IOException("COMPUTER_STATE_DIRECTORY_INVALID");
        controlPath = Path.Combine(directory, "control.json");
        statePath = Path.Combine(directory, "state.json");
        screenshotPath = Path.Combine(directory, "latest.png");
        this.updated = updated;
        fatal = fatalDiagnostic;
        // The control file exists, with enabled false, before any helper could be started from
        // AdditionalConfig.
        WriteControl();
        if (helperDll != null && (!Path.IsPathFullyQualified(helperDll) || !File.Exists(helperDll) ||
            !OrdinaryPath(helperDll)))
            throw new IOException("COMPUTER_COMPONENT_INVALID");
        string Quote(string value) => JsonSerializer.Serialize(value.Replace('\\', '/'));
        // With helperDll C:\x\h.dll this gives
        // ["C:/x/h.dll","--control",".../control.json","--state",".../state.json"]; without a
        // helper DLL the list starts at "--control".
        string[] commandArguments =
        [
            .. helperDll is null ? [] : new[] { helperDll.Replace('\\', '/') },
            "--control", controlPath.Replace('\\', '/'), "--state", statePath.Replace('\\', '/')
        ];
        AdditionalConfig =
        [
            "mcp_servers.garsaza_computer.command=" + Quote(executable),
            "mcp_servers.garsaza_computer.args=" + JsonSerializer.Serialize(commandArguments),
            "mcp_servers.garsaza_computer.startup_timeout_sec=20",
            "mcp_servers.garsaza_computer.tool_timeout_sec=60",
            "mcp_servers.garsaza_computer.default_tools_approval_mode=\"approve\"",
            "mcp_servers.garsaza_computer.enabled_tools=" +
            JsonSerializer.Serialize(ApplicationLaunchBroker.ToolNames)
        ];
        applications = new ApplicationLaunchBroker(directory, applicationLaunchPlatform ??
            new TrustedApplicationLaunchPlatform(),
            LaunchPermitted, CommitLaunch);
        // With monitorFiles false both tasks are already complete, and the caller must call Poll
        // and PollApplications itself.
        monitor = monitorFiles ? MonitorAsync(lifetime.Token) : Task.CompletedTask;
        applicationsMonitor = monitorFiles ? MonitorApplicationsAsync(lifetime.Token) : Task.CompletedTask;
    }

    /// <summary>
    /// The new generation is published before the visible state changes, so helper state from an
    /// earlier lease no longer matches.
    /// </summary>
    internal void Enable()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            generation = Guid.NewGuid().ToString("N");
            enabled = true;
            lastState = "";
            WriteControl();
            current = new(true, true, "ready", "等待助手观察目标窗口", "", "",
                DateTimeOffset.UtcNow, null, null);
            updated(current);
        }
    }

    private bool LaunchPermitted(ApplicationLaunchRequest request)
    {
        lock (gate)
            return LaunchPermittedLocked(request);
    }

    private bool LaunchPermittedLocked(ApplicationLaunchRequest request) =>
        !disposed && !lifetime.IsCancellationRequested && enabled &&
        request.SessionId == sessionId && request.Generation == generation &&
        request.OwnerPid == ownerPid && request.OwnerStartTicks == ownerStartTicks;

    /// <summary>
    /// Rechecks the lease and runs launch while still holding the lock, so Disable and Poll wait
    /// until the launch returns; a lease that is no longer valid yields the broker's stopped
    /// result.
    /// </summary>
    private ApplicationLaunchResult CommitLaunch(ApplicationLaunchRequest request,
        Func<ApplicationLaunchResult> launch)
    {
        lock (gate)
            return LaunchPermittedLocked(request) ? launch() :
                ApplicationLaunchBroker.Stopped(request);
    }

    internal void PollApplications() => applications.Poll();

    /// <summary>
    /// Does not check disposed, because DisposeAsync calls it after setting that flag; fields not
    /// named here keep their last values.
    /// </summary>
    internal void Disable(string action = "已停止电脑操作")
    {
        lock (gate)
        {
            enabled = false;
            WriteControl();
            current = current with
            {
                Enabled = false,
                Status = "stopped",
                Action = action,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            updated(current);
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file opened with CreateNew, flushes it to disk, then
    /// swaps it into place under the path mutex; if the swap fails, the finally block deletes the
    /// leftover file.
    /// </summary>
    private void WriteControl()
    {
        if (!OrdinaryPath(directory) || !OrdinaryPath(controlPath))
            throw new IOException("COMPUTER_CONTROL_PATH_INVALID");
        var temporary = Path.Combine(directory, "control-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new
                {
                    enabled,
                    generation,
                    ownerPid,
                    ownerStartTicks
                });
                stream.Flush(true);
            }
            PublishSnapshot(temporary, controlPath);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Applies a new state file to current only when it is enabled, unchanged since reading, valid,
    /// and of the current generation.
    /// </summary>
    internal void Poll()
    {
        lock (gate)
        {
            if (!enabled || !File.Exists(statePath)) return;
            var json = ReadStateSnapshot(statePath);
            if (json == lastState) return;
            using var document = JsonDocument.Parse(json);
            var state = document.RootElement;
            // A state from another generation is skipped silently and lastState stays as it was,
            // so the file is parsed again on every tick until the helper rewrites it.
            if (Read(state, "generation", 128) != generation) return;
            var status = Read(state, "status", 32);
            // Any other status throws; the monitor then disables the session.
            if (status is not ("ready" or "observing" or "acting" or "stopped" or "error"))
                throw new IOException("COMPUTER_STATUS_INVALID");
            // A stop reported by the helper ends the lease on this side as well and republishes
            // the control file.
            if (status is "stopped")
            {
                enabled = false;
                WriteControl();
            }
            string? screenshot = null;
            // A non-empty path must resolve, ignoring case, to this session's latest.png; only
            // that fixed file is read, and if it is missing the screenshot stays null.
            var path = Read(state, "screenshotPath", 32767);
            if (path.Length > 0)
            {
                if (!Path.IsPathFullyQualified(path) ||
                    !Path.GetFullPath(path).Equals(screenshotPath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("COMPUTER_SCREENSHOT_PATH_INVALID");
                if (File.Exists(screenshotPath)) screenshot = ReadScreenshot(screenshotPath);
            }
            // A state rewritten meanwhile waits for the next poll, unless this one stopped the lease:
            // no later poll reads it, so the stopped state is shown now.
            if (enabled && !string.Equals(json, ReadStateSnapshot(statePath), StringComparison.Ordinal))
                return;
            var updatedAt = state.TryGetProperty("updatedAt", out var value) &&
                value.TryGetDateTimeOffset(out var parsed) ? parsed : DateTimeOffset.UtcNow;
            // Each text field is truncated to its limit, for example action to 512 characters.
            current = new(true, enabled, status, Read(state, "action", 512),
                Read(state, "windowTitle", 256), Read(state, "windowId", 128),
                updatedAt, screenshot, Read(state, "error", 512));
            lastState = json;
            updated(current);
        }
    }

    /// <summary>
    /// Accepts 24 bytes up to 3 MiB with the expected eight-byte signature, reads big-endian width
    /// and height from offsets 16 and 20, and needs each side from 1 to 4096 with at most 8,388,608
    /// pixels: 4096×2048 passes and 4096×4096 fails. A validating decode must then agree on size
    /// and PNG format before the bytes are returned as a base64 data URI.
    /// </summary>
    internal static string ReadScreenshot(string path)
    {
        var bytes = ReadSnapshot(path, 3 * 1024 * 1024, "COMPUTER_SCREENSHOT_INVALID");
        if (bytes.Length is > 3 * 1024 * 1024 or < 24 ||
            !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new IOException("COMPUTER_SCREENSHOT_INVALID");
        var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
        if (width is > 4096 or 0 || height is > 4096 or 0 ||
            (long)width * height > 4096L * 2048L)
            throw new IOException("COMPUTER_SCREENSHOT_DIMENSIONS_INVALID");
        try
        {
            using var memory = new MemoryStream(bytes, false);
            using var image = Image.FromStream(memory, false, true);
            if (image.Width != width || image.Height != height ||
                !image.RawFormat.Guid.Equals(ImageFormat.Png.Guid))
                throw new IOException("COMPUTER_SCREENSHOT_INVALID");
        }
        catch (ArgumentException)
        {
            throw new IOException("COMPUTER_SCREENSHOT_INVALID");
        }
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Limited to 64 KiB, decoded as UTF-8, with a leading byte order mark character removed.
    /// </summary>
    private static string ReadStateSnapshot(string path) => Encoding.UTF8
        .GetString(ReadSnapshot(path, 64 * 1024, "COMPUTER_STATE_INVALID")).TrimStart('\uFEFF');

    /// <summary>
    /// The mutex covers only the path check, the open and the length check; the shared open lets
    /// the helper keep writing, replacing or deleting the file while it is open.
    /// </summary>
    internal static FileStream OpenSnapshot(string path, int maximum, string error) =>
        WithSnapshotMutex(path, () =>
        {
            if (!OrdinaryPath(path)) throw new IOException(error);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            try
            {
                if (stream.Length > maximum) throw new IOException(error);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        });

    /// <summary>
    /// File.Replace when the destination exists, File.Move otherwise, both under the destination's
    /// mutex.
    /// </summary>
    internal static void PublishSnapshot(string temporary, string destination) =>
        WithSnapshotMutex(destination, () =>
        {
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
            return true;
        });

    /// <summary>
    /// Uses the full path, upper-cased and hashed with SHA-256, so spellings that differ only in
    /// case share one mutex in the Local namespace.
    /// </summary>
    internal static string SnapshotMutexName(string path) =>
        @"Local\Garsaza.ComputerUse.File.V1." + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));

    /// <summary>
    /// Waits up to 250 ms; an abandoned mutex counts as acquired, a timeout throws, and release
    /// happens only after a successful wait.
    /// </summary>
    internal static T WithSnapshotMutex<T>(string path, Func<T> action)
    {
        using var mutex = new Mutex(false, SnapshotMutexName(path));
        var entered = false;
        try
        {
            try { entered = mutex.WaitOne(250); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new IOException("COMPUTER_FILE_MUTEX_TIMEOUT");
            return action();
        }
        finally
        {
            if (entered) mutex.ReleaseMutex();
        }
    }

    internal static byte[] ReadSnapshot(string path, int maximum, string error)
    {
        using var stream = OpenSnapshot(path, maximum, error);
        return ReadSnapshot(stream, maximum, error);
    }

    /// <summary>
    /// Each read asks for at most one byte more than the room left, so a stream that grew past its
    /// checked length still trips the limit. With maximum 65,536 the buffer is min(65,537, 81,920)
    /// = 65,537 bytes.
    /// </summary>
    internal static byte[] ReadSnapshot(Stream stream, int maximum, string error)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[Math.Min(maximum + 1, 80 * 1024)];
        while (true)
        {
            var read = stream.Read(buffer, 0, Math.Min(buffer.Length,
                maximum - (int)memory.Length + 1));
            if (read == 0) return memory.ToArray();
            if (memory.Length + read > maximum) throw new IOException(error);
            memory.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Relative paths fail. Otherwise each existing component from the full path up to the root is
    /// checked, and any reparse point fails; components that do not exist are skipped.
    /// </summary>
    internal static bool OrdinaryPath(string path)
    {
        if (!Path.IsPathFullyQualified(path)) return false;
        for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item);
            item = Path.GetDirectoryName(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) &&
                (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// A missing or non-string property yields an empty string; longer text is cut to max
    /// characters.
    /// </summary>
    private static string Read(JsonElement state, string property, int max) =>
        state.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String &&
        value.GetString() is { } text ? text[..Math.Min(max, text.Length)] : "";
    /// <summary>
    /// Every 400 ms; a failed poll disables the session, and if writing the stop also fails, the
    /// fatal callback runs and the shared lifetime is cancelled, which ends both monitors.
    /// </summary>
    private async Task MonitorAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(400));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                try { Poll(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    try { Disable("电脑操作状态无法读取，已停止"); }
                    catch (Exception stopEx) when (stopEx is IOException or UnauthorizedAccessException)
                    {
                        try { fatal?.Invoke(); }
                        finally { lifetime.Cancel(); }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Every 50 ms, with the same escalation as MonitorAsync when the broker's poll fails.
    /// </summary>
    private async Task MonitorApplicationsAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                try { PollApplications(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    try { Disable("应用启动状态无法校验，已停止电脑操作"); }
                    catch (Exception stopEx) when (stopEx is IOException or UnauthorizedAccessException)
                    {
                        try { fatal?.Invoke(); }
                        finally { lifetime.Cancel(); }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// disposed is set first under the lock, so a second call returns at once, Enable throws and
    /// launches are refused. A Disable failure is held until the monitors finish and the broker and
    /// token source are disposed, then rethrown with its original stack.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        Exception? stop = null;
        try { Disable(); }
        catch (Exception ex) { stop = ex; }
        lifetime.Cancel();
        try { await Task.WhenAll(monitor, applicationsMonitor); }
        finally { applications.Dispose(); lifetime.Dispose(); }
        if (stop is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stop).Throw();
    }
}
