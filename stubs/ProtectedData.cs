// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only off Windows,
// where the real package throws. It holds just the members LicenseStore calls. Data is sealed with
// AES-GCM under a key derived from the scope's owner and the entropy, so another owner, other
// entropy or corrupt bytes fail to unprotect, as with DPAPI.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is too short to be protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        // A wrong key or altered bytes fail the tag check with a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.LocalMachine ? "machine:" + Environment.MachineName : "user:" + Environment.UserName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(owner + "\0"), .. entropy ?? []]);
    }
}
