namespace Garsaza.Client.Desktop.Experiment;

/// <summary>Test-only child process that holds the canonical file-name mutex inside an ordinary host-file tree.</summary>
internal static class ComputerSnapshotMutexFixture
{
    /// <summary>
    /// Returns 2 without taking the mutex unless the path is a fully qualified, existing, ordinary
    /// file named mutex-state.json. It must sit in shared-snapshots under a temp folder starting
    /// with "garsaza-agent-host-offline-". This keeps the fixture from locking or replacing
    /// arbitrary files.
    /// </summary>
    internal static int Run(string path)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full)!;
        var root = Path.GetDirectoryName(folder)!;
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.IsPathFullyQualified(path) || !full.StartsWith(temp, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(full) != "mutex-state.json" || Path.GetFileName(folder) != "shared-snapshots" || !Path.GetFileName(root).StartsWith("garsaza-agent-host-offline-", StringComparison.Ordinal) || !ComputerUseSession.OrdinaryPath(full) || !File.Exists(full)) return 2;

        ComputerUseSession.WithSnapshotMutex(full, () =>
        {
            // "held" is written inside the mutex callback, so the parent knows the lock is owned
            // before it starts its concurrent reads.
            Console.WriteLine("held");
            Console.Out.Flush();
            var task = Task.Run(Console.In.ReadLine);
            // The 5 s limit keeps a silent parent from holding the mutex forever.
            if (!task.Wait(TimeSpan.FromSeconds(5))) throw new IOException("SNAPSHOT_FIXTURE_BARRIER_TIMEOUT");
            switch (task.Result)
            {
                case "publish":
                    var replacement = Path.Combine(folder, "mutex-state-replacement.tmp");
                    File.WriteAllText(replacement, "{\"version\":\"published\"}");
                    // The replacement is written in full before File.Replace, so readers see
                    // either the whole old document or the whole new one.
                    File.Replace(replacement, full, null);
                    break;
                case "abandon":
                    // Exiting inside the callback skips the mutex release, so the mutex becomes
                    // abandoned for the next waiter.
                    Environment.Exit(0);
                    break;
                case "release":
                    break;
                default:
                    throw new IOException("SNAPSHOT_FIXTURE_UNKNOWN_COMMAND");
            }
            return true;
        });
        Console.WriteLine("released");
        Console.Out.Flush();
        return 0;
    }
}
