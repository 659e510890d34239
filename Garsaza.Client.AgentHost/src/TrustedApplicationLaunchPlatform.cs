/*
 * Looks up catalog-allowed applications, resolves each to an installed executable, and answers
 * liveness and window questions about processes. Prepare must come first: the prepared launch
 * reports any instance that already shows a window, and on Start it records the new process with
 * its executable. ResolveHandoff later uses that record to follow a spreadsheet launcher to the
 * process that actually shows a window. HasVisibleWindow stores window bindings that
 * RecheckVisibleWindow later validates, so a recheck is false for a process never captured.
 * Dispose releases retained launcher processes and clears both maps.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Garsaza.ComputerUse.Applications;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>Starts and observes only applications allowed by the ComputerUse trusted catalog.</summary>
internal interface IApplicationLaunchPlatform
{
    IPreparedApplicationLaunch Prepare(string applicationId);
    bool IsAlive(ApplicationProcess process);
    bool HasVisibleWindow(ApplicationProcess process);
    bool RecheckVisibleWindow(ApplicationProcess process) => HasVisibleWindow(process);
    bool SupportsHandoff(string applicationId) => false;
    ApplicationProcess? ResolveHandoff(string applicationId, ApplicationProcess launcher) => null;
}

internal sealed class TrustedApplicationLaunchPlatform
    : IApplicationLaunchPlatform, IDisposable
{
    /// <summary>
    /// Filled only through the committed callback passed to Prepared, and read by ResolveHandoff
    /// and Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<ApplicationProcess, RetainedLaunch> launches = new();
    private readonly ConcurrentDictionary<ApplicationProcess, IReadOnlyList<ApplicationWindows.WindowBinding>> windows = new();

    public IPreparedApplicationLaunch Prepare(string applicationId)
    {
        ApplicationDefinition definition = TrustedApplicationDiscovery.Definition(applicationId)
            ?? throw new IOException("APPLICATION_ID_NOT_ALLOWED");
        ApplicationExecutable executable = TrustedApplicationDiscovery.Resolve(definition)
            ?? throw new IOException("APPLICATION_NOT_INSTALLED");
        TrustedApplicationDiscovery.PreparedApplication prepared =
            TrustedApplicationDiscovery.PrepareStart(definition, executable);
        // Until Prepared takes ownership, the prepared start is released here if looking for
        // running instances throws.
        try
        {
            ApplicationProcess? existing = ApplicationWindows.FirstVisibleProcess(
                TrustedApplicationDiscovery.Running(definition, executable));
            return new Prepared(prepared, executable.Sha256, existing, (identity, process) =>
                launches[identity] = new RetainedLaunch(executable, process));
        }
        catch
        {
            prepared.Dispose();
            throw;
        }
    }

    public bool IsAlive(ApplicationProcess process) => TrustedApplicationDiscovery.IsAlive(process);
    public bool HasVisibleWindow(ApplicationProcess process)
    {
        IReadOnlyList<ApplicationWindows.WindowBinding> bindings =
            ApplicationWindows.CaptureVisibleWindows(process);
        // Each capture overwrites the previous one, so an empty capture also makes later rechecks
        // fail.
        windows[process] = bindings;
        return bindings.Count > 0;
    }

    public bool RecheckVisibleWindow(ApplicationProcess process) =>
        windows.TryGetValue(process, out IReadOnlyList<ApplicationWindows.WindowBinding>? bindings)
            && bindings.Any(binding => ApplicationWindows.StillValid(process, binding));

    public bool SupportsHandoff(string applicationId) => applicationId == "wps_spreadsheets";

    public ApplicationProcess? ResolveHandoff(string applicationId, ApplicationProcess launcher)
    {
        if (!SupportsHandoff(applicationId)
            || !launches.TryGetValue(launcher, out RetainedLaunch? retained))
            return null;
        // A launcher that still has its own visible window is the handoff target; otherwise the
        // search uses the retained executable.
        if (TrustedApplicationDiscovery.IsAlive(launcher)
            && ApplicationWindows.HasVisibleWindow(launcher))
            return launcher;
        return TrustedApplicationDiscovery.FindStartedSpreadsheet(retained.Executable, launcher);
    }

    public void Dispose()
    {
        foreach (RetainedLaunch retained in launches.Values)
            retained.Launcher.Dispose();
        launches.Clear(); windows.Clear();
    }

    private sealed record RetainedLaunch(ApplicationExecutable Executable, Process Launcher);

    private sealed class Prepared(
        TrustedApplicationDiscovery.PreparedApplication prepared,
        string hash,
        ApplicationProcess? existing,
        Action<ApplicationProcess, Process> committed) : IPreparedApplicationLaunch
    {
        public string ExecutableSha256 => hash;
        public ApplicationProcess? Existing => existing;
        /// <summary>
        /// The identity pairs the process id with its start time in UTC ticks, and the callback
        /// keeps the Process for handoff and disposal.
        /// </summary>
        public ApplicationProcess Start() => prepared.Start(process =>
            committed(new ApplicationProcess(process.Id, process.StartTime.ToUniversalTime().Ticks),
                process));
        public void Dispose() => prepared.Dispose();
    }
}
