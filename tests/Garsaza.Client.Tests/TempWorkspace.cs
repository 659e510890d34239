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
