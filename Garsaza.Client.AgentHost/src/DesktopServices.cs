using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>What the host needs of the machine: bundled helper programs, file identities and process jobs.</summary>
internal static class DesktopServices
{
    /// <summary>Folders that may hold the bundled helper: {host folder}/{name}, then the host folder itself.</summary>
    internal static IEnumerable<DirectoryInfo> Executables(string name) =>
        [new(Path.Combine(AppContext.BaseDirectory, name)), new(AppContext.BaseDirectory)];

    /// <summary>The volume serial and file index of an open file on Windows; its device and inode elsewhere (statx).</summary>
    internal static (ulong Device, ulong File) FileIdentity(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new uint[13];
            if (!GetFileInformationByHandle(handle, info)) throw new IOException("FILE_IDENTITY_UNAVAILABLE");
            return (info[7], (ulong)info[11] << 32 | info[12]);
        }
        var status = new byte[256];
        if (statx((int)handle.DangerousGetHandle(), "", 0x1000, 0x100, status) != 0) throw new IOException("FILE_IDENTITY_UNAVAILABLE");
        return ((ulong)BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(136)) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(140)),
            BinaryPrimitives.ReadUInt64LittleEndian(status.AsSpan(32)));
    }

    /// <summary>
    /// Starts the process. On Windows it runs in a job object that kills its whole tree when the returned
    /// handle closes; elsewhere disposing the handle ends the process tree.
    /// </summary>
    internal static IDisposable StartWithProcessJob(this Process process)
    {
        if (!OperatingSystem.IsWindows())
        {
            process.Start();
            return new ProcessTree(process);
        }
        var job = CreateJobObjectW(0, null);
        var limits = new JobLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
        if (job.IsInvalid || !SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf<JobLimits>()))
        {
            job.Dispose();
            throw new IOException("PROCESS_JOB_UNAVAILABLE");
        }
        process.Start();
        if (AssignProcessToJobObject(job, process.Handle)) return job;
        process.Kill(entireProcessTree: true);
        job.Dispose();
        throw new IOException("PROCESS_JOB_UNAVAILABLE");
    }

    private sealed class ProcessTree(Process process) : IDisposable
    {
        public void Dispose()
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // already disposed
        }
    }

    /// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters and the memory limits.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobLimits
    {
        internal long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        internal uint LimitFlags;
        internal nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
        internal uint ActiveProcessLimit;
        internal nuint Affinity;
        internal uint PriorityClass, SchedulingClass;
        internal ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        internal nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateJobObjectW(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int informationClass, ref JobLimits information, int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, [Out] uint[] information);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    /// <summary>statx(2) on the open descriptor (AT_EMPTY_PATH, STATX_INO); its 256-byte layout is the same on every architecture.</summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int directory, string path, int flags, uint mask, byte[] status);
}

/// <summary>A folder the host writes into, checked to be the one expected and not a link.</summary>
internal sealed class DirectoryStream(DirectoryInfo directory, string expectedFullName)
{
    internal DirectoryStream Safe()
    {
        directory.Refresh();
        return directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) == 0 && AttachmentPreview.NoReparse(directory.FullName) &&
            Path.GetFullPath(directory.FullName) == Path.GetFullPath(expectedFullName) ? this : throw new ExperimentCodeException("PREVIEW_CACHE_DIRECTORY_NOT_SAFE");
    }

    /// <summary>Pins the folder: on Windows a handle that shares only reading keeps it from being changed, renamed or removed.</summary>
    internal Pin Gate() => new(this, OperatingSystem.IsWindows()
        ? DesktopServices.CreateFileW(directory.FullName, 0x80000000, 1, 0, 3, 0x02000000 | 0x00200000, 0) : null);

    /// <summary>Disposing releases the pin; it may be disposed more than once.</summary>
    internal sealed class Pin(DirectoryStream folder, SafeFileHandle? handle) : IDisposable, IAsyncDisposable
    {
        /// <summary>Checks again that the folder is the safe one before it is read from or written to.</summary>
        internal IAsyncDisposable Read(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (handle is { IsInvalid: true }) throw new ExperimentCodeException("PREVIEW_CACHE_DIRECTORY_NOT_SAFE");
            folder.Safe();
            return this;
        }

        public void Dispose() => Interlocked.Exchange(ref handle, null)?.Dispose();
        public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
    }
}
