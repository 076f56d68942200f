using System.Security.Cryptography;
using System.Text;

namespace Vigil.Core;

/// Keeps sensitive settings encrypted with Windows data protection for this PC, so the SMTP
/// password is not sitting in the settings file in clear text.
public static class Secrets
{
    /// <summary>
    /// Changing this makes every stored blob undecryptable, so Unprotect would then return an empty
    /// string.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Vigil secrets v1");

    public static byte[] Protect(string text)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.LocalMachine);

    public static string Unprotect(byte[] blob)
    {
        if (blob is null || blob.Length == 0) return "";
        // Blobs from another PC or corrupted bytes also yield an empty string instead of throwing.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.LocalMachine)); }
        catch (CryptographicException) { return ""; }
    }
}
