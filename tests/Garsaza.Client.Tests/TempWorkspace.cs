namespace Garsaza.Client.Tests;

/// <summary>A fresh folder under the temp path, deleted after the test.</summary>
public sealed class TempWorkspace : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garsaza-test-" + Guid.NewGuid().ToString("N"))).FullName;
    public string File(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>The checkout's stand-ins (stubs/), started on a free port of this machine.</summary>
public static class StandIns
{
    public static readonly string Repo = Find();
    static string Find()
    {
        var repo = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(repo, "Garsaza.Client.slnx"))) repo = Path.GetDirectoryName(repo)!;
        return repo;
    }

    /// <summary>Starts stubs/NAME/server.py, which prints its port first; the caller ends the process.</summary>
    public static (System.Diagnostics.Process Process, string BaseUrl) Start(string name)
    {
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", [Path.Combine(Repo, "stubs", name, "server.py"), "0"]) { RedirectStandardOutput = true })!;
        return (process, $"https://127.0.0.1:{process.StandardOutput.ReadLine()}/v1");
    }
}
