using System.Security.Cryptography;

namespace Garsaza.Client.Core.Security;

/// <summary>Windows DPAPI for the current user; the entropy binds a sealed blob to its caller's context.</summary>
public static class WindowsSecretProtection
{
    public static byte[] Protect(byte[] data, byte[] entropy) => ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
    public static byte[] Unprotect(byte[] data, byte[] entropy) => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
}
