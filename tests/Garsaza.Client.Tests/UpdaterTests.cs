/*
 * Runs the install.exe built for net48 as a mono child process against releases assembled in a
 * temp workspace. It judges each run by its exit code, its one trimmed stdout line, the
 * result.json it writes, and the files it leaves behind. The first test signs a release with a
 * freshly made RSA key and expects a refusal with the install root untouched. The second covers a
 * short argument list, an oversized release.json and a release reached through a symbolic link.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garsaza.Client.Tests;

/// <summary>Runs the built install.exe under mono, as the desktop app starts it.</summary>
public class UpdaterTests
{
    /// <summary>
    /// Expected result.json message for a refused install, compared verbatim.
    /// </summary>
    const string Unchanged = "更新校验或等待退出未完成，安装文件未更改。";

    static (int Exit, string Output) Install(params string[] args)
    {
        // Trimming the trailing separator makes Parent the configuration folder. For a base of
        // bin/Release/net9.0/, install.exe is read from install/bin/Release/net48.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(StandIns.Repo, "install", "bin", bin.Parent!.Name, "net48", "install.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading stdout to the end before WaitForExit keeps a full pipe buffer from blocking both
        // processes.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void AReleaseSignedWithAnotherKeyIsRefusedAndTheInstallIsUntouched()
    {
        using var temp = new TempWorkspace();
        var manifest = temp.File("root/package-manifest.json", """{"version":"0.5.0"}""");
        var files = new Dictionary<string, string> { ["desktop/resources/app/update-state.json"] = """{"sequence":1}""", ["desktop/resources/app/main.cjs"] = "console.log(1);" }
            .Select(f => { var bytes = Encoding.UTF8.GetBytes(f.Value); temp.File("release/payload/" + f.Key, f.Value); return new { path = f.Key, bytes = bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), baselines = Array.Empty<string>() }; }).ToArray();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { format = 1, version = "0.5.0", sequence = 1, files });
        // A new key per run, so the signature is valid but cannot match the installer's key.
        using var key = RSA.Create(3072);
        temp.File("release/release.json", JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }));

        Assert.Equal((1, "UPDATE_FAILED IOException"), Install(Path.Combine(temp.Root, "root"), Path.Combine(temp.Root, "release"), "0", "--no-restart"));
        // result.json is written in the folder holding both root and release.
        var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(temp.Root, "result.json"))).RootElement;
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal(Unchanged, result.GetProperty("message").GetString());
        // Only the manifest remains under root, so nothing was copied in.
        Assert.Equal([manifest], Directory.GetFiles(Path.Combine(temp.Root, "root"), "*", SearchOption.AllDirectories));
        // No installer-ready.json is left in the release folder either.
        Assert.False(File.Exists(Path.Combine(temp.Root, "release", "installer-ready.json")));
    }

    [Fact]
    public void WrongArgumentsAnOversizedManifestAndALinkedReleaseAreRefused()
    {
        using var temp = new TempWorkspace();
        var root = Path.GetDirectoryName(temp.File("root/package-manifest.json", """{"version":"0.5.0"}"""))!;
        // Only two arguments, so the run is refused without a result check.
        Assert.Equal((1, "UPDATE_FAILED IOException"), Install(root, Path.Combine(temp.Root, "release")));

        // 256 × 1024 + 1 = 262145 bytes, one byte over the size being tested.
        temp.File("release/release.json", new string(' ', 256 * 1024 + 1));
        Assert.Equal((1, "UPDATE_FAILED IOException"), Install(root, Path.Combine(temp.Root, "release"), "0", "--verify-only"));
        Assert.Equal(Unchanged, JsonDocument.Parse(File.ReadAllText(Path.Combine(temp.Root, "result.json"))).RootElement.GetProperty("message").GetString());

        // link/release is a symbolic link to the real release folder.
        Directory.CreateSymbolicLink(Directory.CreateDirectory(Path.Combine(temp.Root, "link")).FullName + "/release", Path.Combine(temp.Root, "release"));
        Assert.Equal((1, "UPDATE_FAILED IOException"), Install(root, Path.Combine(temp.Root, "link", "release"), "0", "--no-restart"));
        // This refusal writes no result.json next to the linked release.
        Assert.False(File.Exists(Path.Combine(temp.Root, "link", "result.json")));
    }
}
