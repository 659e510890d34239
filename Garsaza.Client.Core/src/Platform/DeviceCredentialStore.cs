/*
 * Keeps one device binding per pair of workspace root and endpoint, as a file in a storage
 * directory sealed with WindowsSecretProtection. The constructor hashes the upper-cased workspace
 * root and the validated endpoint with SHA-256. That digest is the protection entropy, and its hex
 * form is the file name. Save validates the binding, serializes it with the endpoint and
 * workspace, then seals and writes it. Load unseals the file and rechecks ownership and validity,
 * and Forget deletes the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Security;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Platform;

public sealed class DeviceCredentialStore
{
    /// <summary>
    /// Disallowing unmapped members makes Load reject payloads that carry properties SavedDevice
    /// does not declare.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    private readonly WorkspaceScope storage;
    private readonly string endpoint;
    private readonly string workspace;
    private readonly byte[] entropy;
    private readonly string filename;
    public DeviceCredentialStore(string storageDirectory, string workspaceRoot, string endpoint)
    {
        storage = new WorkspaceScope(storageDirectory);
        workspace = new WorkspaceScope(workspaceRoot).Root;
        this.endpoint = AnalysisClient.ValidateEndpoint(endpoint).AbsoluteUri;
        // Upper-casing matches the case-insensitive workspace comparison in Load, so roots
        // differing only in case share one file and one entropy.
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            "garsaza-device-v1\n" + workspace.ToUpperInvariant() + "\n" + this.endpoint));
        filename = Convert.ToHexString(entropy).ToLowerInvariant() + ".device.bin";
    }
    public SavedDevice? Load()
    {
        string sealedPath = storage.Resolve(filename);
        if (!File.Exists(sealedPath)) return null;
        if (new FileInfo(sealedPath).Length > 32 * 1024)
            throw new IOException("设备凭据文件过大。");
        // The decrypted plaintext is zeroed in the finally block, whether deserialization and the
        // checks succeed or throw.
        byte[] plain = WindowsSecretProtection.Unprotect(File.ReadAllBytes(sealedPath), entropy);
        try
        {
            var saved = JsonSerializer.Deserialize<SavedDevice>(plain, Json)
                ?? throw new IOException("设备凭据格式无效。");
            // The endpoint must match exactly, and the workspace root may differ only in case.
            if (saved.Endpoint != endpoint || !workspace.Equals(saved.WorkspaceRoot,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("设备凭据不属于当前平台或工程目录。");
            Validate(saved.Binding);
            return saved;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Save(DeviceBinding binding)
    {
        Validate(binding);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new SavedDevice(endpoint, workspace, binding), Json);
        byte[] sealedBytes;
        try { sealedBytes = WindowsSecretProtection.Protect(payload, entropy); }
        finally { CryptographicOperations.ZeroMemory(payload); }
        // The sealed bytes go to a new uniquely named file and are flushed before the move
        // replaces the target. The finally removes the temp file if any step before the move
        // failed.
        string temp = storage.Resolve(Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(sealedBytes);
                stream.Flush(true);
            }
            File.Move(temp, storage.Resolve(filename), true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void Forget()
    {
        string path = storage.Resolve(filename);
        if (File.Exists(path)) File.Delete(path);
    }
    private static void Validate(DeviceBinding? binding)
    {
        // Expiry must lie in the future and at most 32 days ahead. Id and Token must each be
        // exactly 64 ASCII hex characters of either case.
        if (binding is null || binding.ExpiresAt <= DateTimeOffset.UtcNow ||
            binding.ExpiresAt > DateTimeOffset.UtcNow.AddDays(32) ||
            new[] { binding.Id, binding.Token }.Any(x =>
                x is null || x.Length != 64 || x.Any(c => !char.IsAsciiHexDigit(c))))
            throw new IOException("设备凭据已过期或格式无效，请重新绑定。");
    }
}
