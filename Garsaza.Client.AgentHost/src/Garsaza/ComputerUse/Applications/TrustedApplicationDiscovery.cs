/*
 * Finds, checks and starts a fixed set of Windows applications, and tracks their processes.
 * Resolve looks up an executable's App Paths entry, first in the current-user hive and then in the
 * machine hive. Inspect ties the file to its name, its version-resource company and product, its
 * length, its write time and its SHA-256. PrepareStart opens a read-only-sharing stream on the
 * file and inspects it again, so the result is compared while other writers are shut out; the
 * returned PreparedApplication starts the process and holds that lock until it is disposed. A
 * process is identified by its pid together with its UTC start ticks, so a reused pid does not
 * match.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Garsaza.Client.Desktop.Experiment;
using Microsoft.Win32;

namespace Garsaza.ComputerUse.Applications;

/// <summary>
/// The fixed catalogue of applications computer use may start (Windows): found through their App
/// Paths registration and bound to the version resource's publisher and product and to the file's
/// SHA-256, which is checked again under a read lock right before the start.
/// </summary>
internal static class TrustedApplicationDiscovery
{
    internal static IReadOnlyList<ApplicationDefinition> Definitions { get; } =
    [
        new("autocad", "AutoCAD", "acad.exe", "Autodesk", "AutoCAD"),
        new("solidworks", "SolidWorks", "SLDWORKS.exe", "Dassault", "SolidWorks"),
        new("wps_spreadsheets", "WPS 表格", "et.exe", "Kingsoft", "WPS"),
        new("wps_writer", "WPS 文字", "wps.exe", "Kingsoft", "WPS"),
        new("chrome", "Chrome", "chrome.exe", "Google", "Chrome")
    ];

    /// <summary>
    /// Read from the current process on each access; nothing is cached.
    /// </summary>
    internal static int CurrentWindowsSessionId
    {
        get
        {
            using var own = Process.GetCurrentProcess();
            return own.SessionId;
        }
    }

    internal static ApplicationDefinition? Definition(string? id) => Definitions.FirstOrDefault(value => value.Id == id);

    internal static bool InCurrentWindowsSession(int sessionId) => sessionId == CurrentWindowsSessionId;

    /// <summary>
    /// An entry that is not fully qualified, points at a missing file or fails Inspect with an
    /// IOException falls through to the next hive; null comes back when neither hive yields one.
    /// For example, a registered value of "C:\X\acad.exe" with its quotes and spaces becomes
    /// C:\X\acad.exe.
    /// </summary>
    internal static ApplicationExecutable? Resolve(ApplicationDefinition definition)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + definition.Executable);
            if (key?.GetValue(null) is not string registered) continue;
            var path = Environment.ExpandEnvironmentVariables(registered.Trim().Trim('"'));
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) continue;
            try { return Inspect(definition, path); }
            catch (IOException) { }
        }
        return null;
    }

    internal static ApplicationExecutable Inspect(ApplicationDefinition definition, string path)
    {
        var full = Path.GetFullPath(path);
        if (!Path.GetFileName(full).Equals(definition.Executable, StringComparison.OrdinalIgnoreCase) ||
            !ComputerUseSession.OrdinaryPath(full))
            throw new IOException("APPLICATION_EXECUTABLE_INVALID");
        // Opened before the version resource is read, so other processes cannot write the file
        // while it is inspected; the length and the hash are both taken from this stream.
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        var info = FileVersionInfo.GetVersionInfo(full);
        if (!(info.CompanyName ?? "").Contains(definition.CompanyToken, StringComparison.OrdinalIgnoreCase) ||
            !(info.ProductName ?? "").Contains(definition.ProductToken, StringComparison.OrdinalIgnoreCase))
            throw new IOException("APPLICATION_PUBLISHER_MISMATCH");
        return new(full, stream.Length, File.GetLastWriteTimeUtc(full).Ticks,
            Convert.ToHexStringLower(SHA256.HashData(stream)), info.CompanyName ?? "", info.ProductName ?? "",
            info.FileDescription ?? "", info.FileVersion ?? "");
    }

    internal static void Verify(ApplicationDefinition definition, ApplicationExecutable executable)
    {
        if (Inspect(definition, executable.Path) != executable) throw new IOException("APPLICATION_IDENTITY_CHANGED");
    }

    /// <summary>Only a catalogue definition; the executable stays read-locked until the prepared start is disposed.</summary>
    internal static PreparedApplication PrepareStart(ApplicationDefinition definition, ApplicationExecutable executable)
    {
        // The definition must be the catalogue's entry for its id; an unknown id finds null and is
        // refused.
        if (Definition(definition.Id) != definition) throw new IOException("APPLICATION_ID_NOT_ALLOWED");
        // The lock is taken before Verify, so the file that is checked stays the file that starts
        // for as long as the lock is held; if Verify throws, the stream is closed before the
        // exception is rethrown.
        var identity = new FileStream(executable.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            Verify(definition, executable);
            return new(executable, identity);
        }
        catch
        {
            identity.Dispose();
            throw;
        }
    }

    /// <summary>Instances of this very executable in the current Windows session.</summary>
    internal static IReadOnlyList<ApplicationProcess> Running(ApplicationDefinition definition, ApplicationExecutable executable)
    {
        List<ApplicationProcess> running = [];
        // Process names carry no extension, so acad.exe is searched as acad. Each Process is
        // disposed, and one whose session or main module cannot be read is skipped.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(definition.Executable)))
            using (process)
                try
                {
                    if (InCurrentWindowsSession(process.SessionId) &&
                        string.Equals(process.MainModule?.FileName, executable.Path, StringComparison.OrdinalIgnoreCase))
                        running.Add(new(process.Id, process.StartTime.ToUniversalTime().Ticks));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        return running;
    }

    internal static bool IsAlive(ApplicationProcess process)
    {
        try
        {
            // A pid that a later process reused has a different start time, so the tick comparison
            // below rejects it; a pid that is gone throws and gives false.
            using var candidate = Process.GetProcessById(process.Pid);
            return !candidate.HasExited && candidate.StartTime.ToUniversalTime().Ticks == process.StartTicks;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>The spreadsheet window a launcher opened: another instance of the same executable started since.</summary>
    internal static ApplicationProcess? FindStartedSpreadsheet(ApplicationExecutable executable, ApplicationProcess launcher) =>
        ApplicationWindows.FirstVisibleProcess(Running(Definition("wps_spreadsheets")!, executable)
            .Where(value => value != launcher && value.StartTicks >= launcher.StartTicks)
            .OrderBy(value => value.StartTicks));

    internal sealed class PreparedApplication(ApplicationExecutable executable, FileStream identity) : IDisposable
    {
        internal ApplicationProcess Start(Action<Process> started)
        {
            // CanRead turns false once the identity stream is disposed, so Start after Dispose is
            // refused.
            if (!identity.CanRead) throw new IOException("APPLICATION_IDENTITY_UNLOCKED");
            var process = Process.Start(new ProcessStartInfo(executable.Path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable.Path)!
            }) ?? throw new IOException("APPLICATION_START_FAILED");
            // The caller sees the process first; the pid and UTC start ticks returned use the same
            // form that Running and IsAlive compare.
            started(process);
            return new(process.Id, process.StartTime.ToUniversalTime().Ticks);
        }

        public void Dispose() => identity.Dispose();
    }
}
