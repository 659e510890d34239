using System.Runtime.InteropServices;

namespace Garsaza.ComputerUse.Applications;

/// <summary>
/// Top-level windows of a process (user32). Visible means IsWindowVisible; nothing here activates,
/// shows or moves a window.
/// </summary>
internal static class ApplicationWindows
{
    /// <summary>A window seen for a process, with the thread that owns it, so a reused handle does not match.</summary>
    internal sealed record WindowBinding(nint Handle, int ThreadId);

    internal static ApplicationProcess? FirstVisibleProcess(IEnumerable<ApplicationProcess> processes) =>
        processes.FirstOrDefault(HasVisibleWindow);

    internal static bool HasVisibleWindow(ApplicationProcess process) => CaptureVisibleWindows(process).Count > 0;

    internal static IReadOnlyList<WindowBinding> CaptureVisibleWindows(ApplicationProcess process)
    {
        List<WindowBinding> windows = [];
        if (!TrustedApplicationDiscovery.IsAlive(process)) return windows;
        EnumWindows((handle, _) =>
        {
            var thread = GetWindowThreadProcessId(handle, out var pid);
            if (pid == process.Pid && IsWindowVisible(handle)) windows.Add(new(handle, thread));
            return true;
        }, 0);
        // The id could have passed to another process while the windows were listed.
        return TrustedApplicationDiscovery.IsAlive(process) ? windows : [];
    }

    internal static bool StillValid(ApplicationProcess process, WindowBinding binding) =>
        IsWindow(binding.Handle) && IsWindowVisible(binding.Handle) &&
        GetWindowThreadProcessId(binding.Handle, out var pid) == binding.ThreadId && pid == process.Pid &&
        TrustedApplicationDiscovery.IsAlive(process);

    private delegate bool EnumWindowsProc(nint handle, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(nint handle, out int processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint handle);
}
