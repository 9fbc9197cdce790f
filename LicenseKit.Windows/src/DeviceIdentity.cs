/*
 * Derives a per-product device identifier from the Windows MachineGuid, read from the 64-bit
 * registry view, by prefixing it with a product-specific salt and hashing with SHA-256. When the
 * value is missing, blank or unreadable, a random GUID kept in the LicenseStore under
 * "device.fallback" is hashed instead. The hash is recomputed on every call.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LicenseKit.Windows;

public static class DeviceIdentity
{
    internal static string Salt(string product) => "LicenseKit.device.v1:" + product;

    public static string Hash(string product, LicenseStore store)
    {
        var machine = MachineGuid();
        // A null or whitespace-only MachineGuid is treated like a missing one and sends the call
        // to the fallback.
        return string.IsNullOrWhiteSpace(machine) ? FallbackHash(product, store) : Digest(Salt(product) + machine);
    }

    private static string? MachineGuid()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception) { return null; }
    }

    private static string FallbackHash(string product, LicenseStore store)
    {
        var value = store.Get("device.fallback");
        if (value is null)
        {
            value = Guid.NewGuid().ToString();
            // A failed write is ignored, so the next call would generate and hash a new GUID.
            store.TrySet("device.fallback", value);
        }
        return Digest(Salt(product) + value);
    }

    /// <summary>
    /// Only the first 16 of the 32 digest bytes are kept, giving 32 lowercase hex characters.
    /// </summary>
    internal static string Digest(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 16).ToLowerInvariant();
}
