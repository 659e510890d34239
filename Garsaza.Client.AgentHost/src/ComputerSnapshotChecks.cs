/*
 * Runs offline assertions against ComputerUseSession's snapshot files and returns how many passed;
 * any failure throws an IOException whose message ends in the check's name. It checks that
 * publishing a replacement while a reader handle is open leaves that handle reading the complete
 * old bytes while fresh opens see the new ones. It also checks that the size bounds (65536 bytes
 * for state and control, 3145728 for screenshots) hold both at open and on an already open stream
 * whose file grew, and that Enable and Disable replace control.json. Later steps start this
 * executable as a mutex fixture child, driven over stdin and stdout, to test cross-process
 * waiting, timeout and abandoned mutexes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ComputerSnapshotChecks
{
    /// <summary>
    /// The check callback only ever receives true, once per passed assertion, and the returned
    /// count equals the number of those calls.
    /// </summary>
    internal static async Task<int> RunAsync(string root, string executable, Action<bool> check)
    {
        var count = 0;
        // A failed assertion throws instead of reporting false, so the run stops at the first
        // failure and count is never incremented for it.
        void Check(string name, bool passed)
        {
            if (!passed) throw new IOException("OFFLINE_ASSERTION_FAILED_COMPUTER_SNAPSHOT_" + name);
            check(true); count++;
        }

        // Passes only when the action throws IOException or a subclass; other exceptions
        // propagate, and a normal return counts as failure.
        void ExpectRejected(string name, Action action)
        {
            try { action(); }
            catch (IOException)
            {
                Check(name, true);
                return;
            }
            throw new IOException("OFFLINE_ASSERTION_FAILED_COMPUTER_SNAPSHOT_" + name);
        }

        // The mutex fixture child only accepts mutex-state.json inside a folder with this name, so
        // root must be a temp folder whose name starts with "garsaza-agent-host-offline-" for the
        // child steps to run.
        var folder = Path.Combine(root, "shared-snapshots");
        Directory.CreateDirectory(folder);
        var state = Path.Combine(folder, "state.json");
        var image = Path.Combine(folder, "latest.png");

        // A reader can retain the old state document while another process publishes a new complete document.
        var oldState = Encoding.UTF8.GetBytes("{\"version\":\"old\"}");
        var newState = Encoding.UTF8.GetBytes("{\"version\":\"new\"}");
        File.WriteAllBytes(state, oldState);
        // The reader is opened before the replacement exists, so the publish below must succeed
        // while this handle is still open; an IO or access failure is rewrapped under the check's
        // name.
        using (var stateReader = ComputerUseSession.OpenSnapshot(state, 65536, "COMPUTER_STATE_INVALID"))
        {
            var replacementState = Path.Combine(folder, "state-replacement.tmp");
            File.WriteAllBytes(replacementState, newState);
            try { ComputerUseSession.PublishSnapshot(replacementState, state); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new IOException("OFFLINE_ASSERTION_FAILED_COMPUTER_SNAPSHOT_STATE_REPLACE_WHILE_READER_OPEN", exception);
            }

            // Passing true here only records that the publish did not throw.
            Check("STATE_REPLACE_WHILE_READER_OPEN", true);
            Check("OLD_STATE_HANDLE_REMAINS_COMPLETE", ComputerUseSession.ReadSnapshot(stateReader, 65536, "COMPUTER_STATE_INVALID").AsSpan().SequenceEqual(oldState));
            Check("NEW_STATE_READER_SEES_NEW_VERSION", ComputerUseSession.ReadSnapshot(state, 65536, "COMPUTER_STATE_INVALID").AsSpan().SequenceEqual(newState));
        }

        var oldImage = ComputerSnapshotChecks.PngWithColor(Color.DarkCyan);
        var newImage = ComputerSnapshotChecks.PngWithColor(Color.DarkRed);
        File.WriteAllBytes(image, oldImage);
        using (var imageReader = ComputerUseSession.OpenSnapshot(image, 3145728, "COMPUTER_SCREENSHOT_INVALID"))
        {
            var replacementImage = Path.Combine(folder, "image-replacement.tmp");
            File.WriteAllBytes(replacementImage, newImage);
            try { ComputerUseSession.PublishSnapshot(replacementImage, image); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new IOException("OFFLINE_ASSERTION_FAILED_COMPUTER_SNAPSHOT_PNG_REPLACE_WHILE_READER_OPEN", exception);
            }

            Check("PNG_REPLACE_WHILE_READER_OPEN", true);
            Check("OLD_PNG_HANDLE_REMAINS_COMPLETE", ComputerUseSession.ReadSnapshot(imageReader, 3145728, "COMPUTER_SCREENSHOT_INVALID").AsSpan().SequenceEqual(oldImage));
            // ReadScreenshot returns a data URL: the "data:image/png;base64," prefix followed by
            // the base64 of the file bytes.
            Check("NEW_PNG_READER_SEES_NEW_VERSION", ComputerUseSession.ReadScreenshot(image) == "data:image/png;base64," + Convert.ToBase64String(newImage));
        }

        // Files already over the limit are rejected when they are opened.
        using (var stateTooLarge = new FileStream(state, FileMode.Create)) stateTooLarge.SetLength(65537L);
        // SetLength(65537) leaves the file one byte over the 65536 bound, so rejection comes from
        // the length alone; likewise 3145729 is one byte over 3145728.
        ExpectRejected("STATE_OVER_LIMIT_AT_OPEN_REJECTED", () => ComputerUseSession.ReadSnapshot(state, 65536, "COMPUTER_STATE_INVALID"));
        using (var imageTooLarge = new FileStream(image, FileMode.Create)) imageTooLarge.SetLength(3145729L);
        ExpectRejected("PNG_OVER_LIMIT_AT_OPEN_REJECTED", () => ComputerUseSession.ReadScreenshot(image));

        // A valid reader may open a file that then grows past the limit.
        // Reading from the already open stream must obey the same bound.
        File.WriteAllBytes(state, new byte[32]);
        using (var stateReader = ComputerUseSession.OpenSnapshot(state, 65536, "COMPUTER_STATE_INVALID"))
        {
            // The share flags let this write handle open alongside the reader; the reader's
            // existing stream must then refuse to return more than 65536 bytes.
            using (var grown = new FileStream(state, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) grown.SetLength(65537L);
            ExpectRejected("STATE_GROWTH_AFTER_OPEN_REJECTED", () => ComputerUseSession.ReadSnapshot(stateReader, 65536, "COMPUTER_STATE_INVALID"));
        }
        // Restores a valid PNG, because the earlier oversize step left latest.png at 3145729 zero
        // bytes.
        File.WriteAllBytes(image, oldImage);
        using (var imageReader = ComputerUseSession.OpenSnapshot(image, 3145728, "COMPUTER_SCREENSHOT_INVALID"))
        {
            using (var grown = new FileStream(image, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) grown.SetLength(3145729L);
            ExpectRejected("PNG_GROWTH_AFTER_OPEN_REJECTED", () => ComputerUseSession.ReadSnapshot(imageReader, 3145728, "COMPUTER_SCREENSHOT_INVALID"));
        }

        // The control document can be replaced while a previously opened reader still holds the old version.
        var controlSession = Guid.NewGuid().ToString("N");
        await using (var computer = new ComputerUseSession(root, controlSession, executable, _ => { }, false))
        {
            // The handle is taken before Enable, so it holds the pre-enable document whose enabled
            // value is expected to be false.
            var controlPath = Path.Combine(root, "computer-use", controlSession, "control.json");
            using (var oldControlReader = ComputerUseSession.OpenSnapshot(controlPath, 65536, "COMPUTER_CONTROL_INVALID"))
            {
                computer.Enable();
                using var oldControlOnDisk = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(oldControlReader, 65536, "COMPUTER_CONTROL_INVALID"));
                using var newControlOnDisk = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(controlPath, 65536, "COMPUTER_CONTROL_INVALID"));
                Check("ENABLE_REPLACES_CONTROL_WITH_READER_OPEN", oldControlOnDisk.RootElement.GetProperty("enabled").GetBoolean() is false && newControlOnDisk.RootElement.GetProperty("enabled").GetBoolean());
            }

            // Opened after Enable, so this handle holds enabled true; after Disable the old handle
            // must still read true while disk and Current read false.
            using (var disabledControlReader = ComputerUseSession.OpenSnapshot(controlPath, 65536, "COMPUTER_CONTROL_INVALID"))
            {
                computer.Disable("已停止电脑操作");
                using var oldControlOnDisk = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(disabledControlReader, 65536, "COMPUTER_CONTROL_INVALID"));
                using var newControlOnDisk = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(controlPath, 65536, "COMPUTER_CONTROL_INVALID"));
                Check("DISABLE_REPLACES_CONTROL_WITH_READER_OPEN", oldControlOnDisk.RootElement.GetProperty("enabled").GetBoolean() && newControlOnDisk.RootElement.GetProperty("enabled").GetBoolean() is false && computer.Current.Enabled is false);
            }
        }

        // An oversized state.json must turn monitoring fail-closed.
        var tamperSession = Guid.NewGuid().ToString("N");
        await using (var computer = new ComputerUseSession(root, tamperSession, executable, _ => { }, true))
        {
            computer.Enable();
            using (var grow = new FileStream(Path.Combine(root, "computer-use", tamperSession, "state.json"), FileMode.Create)) grow.SetLength(65537L);
            // Polls every 20 ms for up to 3 seconds; the loop ends early once monitoring turns
            // Enabled false, and the check then also requires status "stopped" and a control.json
            // with enabled false.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(3);
            while (computer.Current.Enabled && DateTimeOffset.UtcNow < deadline) await Task.Delay(20);
            using var control = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "computer-use", tamperSession, "control.json")));
            Check("OVERSIZED_STATE_MONITOR_FAILS_CLOSED", computer.Current.Enabled is false && computer.Current.Status == "stopped" && control.RootElement.GetProperty("enabled").GetBoolean() is false);
        }

        // A child process holds the file mutex and then publishes a replacement.
        // A concurrent reader must wait for the mutex and then see the published version.
        var mutexState = Path.Combine(folder, "mutex-state.json");
        // Two spellings of the same path that differ only in letter case must map to one mutex
        // name, or they would not exclude each other.
        Check("MUTEX_NAME_CANONICAL_CASE", ComputerUseSession.SnapshotMutexName(mutexState) == ComputerUseSession.SnapshotMutexName(mutexState.ToUpperInvariant()));
        File.WriteAllText(mutexState, "{\"version\":\"before\"}");
        // Returns only after the child has printed "held", so the child owns the mutex from here
        // on.
        using (var writer = await StartMutexWriterAsync())
        {
            try
            {
                var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Signalling entry first means the 50 ms wait below measures blocking inside
                // ReadSnapshot rather than thread pool startup.
                var reading = Task.Run(() => { entered.TrySetResult(); return ComputerUseSession.ReadSnapshot(mutexState, 65536, "COMPUTER_STATE_INVALID"); });
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // True when the read has not finished within 50 ms, meaning it is waiting on the
                // mutex the child holds.
                var preemptedRead = await Task.WhenAny(reading, Task.Delay(50)) != reading;
                Check("CROSS_PROCESS_READER_WAITS_FOR_PUBLISH_BARRIER", preemptedRead);
                // "publish" makes the child replace the file with version "published" and release
                // the mutex; WriterAsync then requires exit code 0.
                await WriterAsync(writer, "publish");
                using var publishedState = JsonDocument.Parse(await reading.WaitAsync(TimeSpan.FromSeconds(5)));
                Check("CROSS_PROCESS_READER_SEES_PUBLISHED_VERSION", publishedState.RootElement.GetProperty("version").GetString() == "published");
            }
            finally { await StopWriterAsync(writer); }
        }

        // A separate live process mutex is a bounded timeout, not permission to read
        // an unprotected document.
        using (var timeoutWriter = await StartMutexWriterAsync())
        {
            try
            {
                var timedOut = false;
                // The child holds the mutex throughout, so ReadSnapshot must give up with exactly
                // COMPUTER_FILE_MUTEX_TIMEOUT; other IOExceptions propagate and fail the run.
                try { ComputerUseSession.ReadSnapshot(mutexState, 65536, "COMPUTER_STATE_INVALID"); }
                catch (IOException exception) when (exception.Message == "COMPUTER_FILE_MUTEX_TIMEOUT") { timedOut = true; }
                Check("CROSS_PROCESS_MUTEX_TIMEOUT_FAILS_CLOSED", timedOut);
                // "release" lets the child leave the mutex normally and exit with 0.
                await WriterAsync(timeoutWriter, "release");
            }
            finally { await StopWriterAsync(timeoutWriter); }
        }

        // Keep an independent handle to the same named mutex while a child process exits
        // without releasing it. Reading afterwards must still validate the snapshot size.
        using (var lockOpen = new Mutex(false, ComputerUseSession.SnapshotMutexName(mutexState)))
        {
            // The parent handle, opened without ownership, keeps the named mutex in existence
            // while children exit still holding it, so the next acquirer meets an abandoned mutex.
            using var abandonWriter = await StartMutexWriterAsync();
            try
            {
                // "abandon" makes the child exit with code 0 inside the mutex; the file still
                // holds "published" from the earlier step.
                await WriterAsync(abandonWriter, "abandon");
                using var valid = JsonDocument.Parse(ComputerUseSession.ReadSnapshot(mutexState, 65536, "COMPUTER_STATE_INVALID"));
                Check("ABANDONED_MUTEX_STILL_VALIDATES_SNAPSHOT", valid.RootElement.GetProperty("version").GetString() == "published");

                // Recreating the file one byte over the bound before a second abandonment ensures
                // abandonment recovery does not skip the size check.
                using (var grown = new FileStream(mutexState, FileMode.Create)) grown.SetLength(65537L);
                using var oversizedWriter = await StartMutexWriterAsync();
                try
                {
                    await WriterAsync(oversizedWriter, "abandon");
                    ExpectRejected("ABANDONED_RECOVERY_DOES_NOT_ALLOW_OVERSIZED_FILE", () => ComputerUseSession.ReadSnapshot(mutexState, 65536, "COMPUTER_STATE_INVALID"));
                }
                finally { await StopWriterAsync(oversizedWriter); }
            }
            finally { await StopWriterAsync(abandonWriter); }
        }
        return count;

        // Starts a child of this executable with the fixture flag and path and returns once it
        // holds the mutex; on any failure it closes stdin and disposes the child before
        // rethrowing.
        async Task<Process> StartMutexWriterAsync()
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // When the executable is the dotnet host, the assembly path must come first so dotnet
            // runs this program.
            if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) start.ArgumentList.Add(typeof(HostChecks).Assembly.Location);
            start.ArgumentList.Add("--computer-snapshot-mutex-fixture");
            start.ArgumentList.Add(mutexState);
            var child = Process.Start(start)!;
            try
            {
                // Wait until the child process reports that it holds the mutex.
                var ready = await child.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                // Any other line, including null when the fixture rejects the path and returns 2
                // without output, aborts the step.
                if (ready != "held") throw new IOException("SNAPSHOT_FIXTURE_NOT_HELD");
                return child;
            }
            catch { child.StandardInput.Close(); child.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Builds a 40 by 20 bitmap filled with one colour and returns its PNG bytes, so two colours
    /// give distinguishable old and new screenshots.
    /// </summary>
    internal static byte[] PngWithColor(Color color)
    {
        using var bitmap = new Bitmap(40, 20);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Sends one command line and requires the child to exit with code 0 within 5 seconds;
    /// "abandon" exits directly, while "publish" and "release" print "released" and return 0.
    /// </summary>
    internal static async Task WriterAsync(Process child, string command)
    {
        await child.StandardInput.WriteLineAsync(command);
        await child.StandardInput.FlushAsync();
        await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        if (child.ExitCode != 0) throw new IOException("SNAPSHOT_FIXTURE_FAILED");
    }

    /// <summary>
    /// Closing stdin makes a child still waiting read null, which reaches the fixture's
    /// unknown-command case; the 6 second wait exceeds the child's 5 second barrier timeout, and
    /// its exit code is not checked.
    /// </summary>
    internal static async Task StopWriterAsync(Process child)
    {
        child.StandardInput.Close();
        if (!child.HasExited) await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(6));
    }
}
