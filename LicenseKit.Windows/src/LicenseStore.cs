using System.Security.Cryptography;
using System.Text;

namespace LicenseKit.Windows;

/// <summary>
/// Persists signed license artifacts as files encrypted with DPAPI.
///
/// Only signed artifacts live here, and they're encrypted such that only this Windows
/// account on this machine (user scope) can read them.
/// </summary>
public sealed class LicenseStore
{
    private readonly string _dir;
    /// <summary>Additional entropy for DPAPI encryption.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LicenseKit.license.v1");

    public LicenseStore(string storageName, string? directory = null)
    {
        _dir = directory ?? Path.Combine(LocalAppData(), storageName, "license");
    }

    /// <summary>`%LOCALAPPDATA%` without relying on it being set or valid; falls back to the
    /// user profile and finally the temp directory.</summary>
    private static string LocalAppData()
    {
        // Tried in order; each source must give a non-empty rooted path, with the temp directory
        // last.
        foreach (var source in new[] {
            SafePath(() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            SafePath(() => Environment.GetEnvironmentVariable("LOCALAPPDATA")),
            SafePath(() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local")),
            SafePath(Path.GetTempPath)
        })
            if (source.Length > 0) return source;
        return Path.GetTempPath();
    }

    private static string SafePath(Func<string?> f)
    {
        // Relative paths are rejected so the store never depends on the working directory.
        try { return f() is { Length: > 0 } p && Path.IsPathRooted(p) ? p : ""; }
        catch (Exception) { return ""; }
    }

    public string? Token() => Get("token");
    public void SaveToken(string token) => Set("token", token);
    public string? Subject() => Get("subject");
    public void SaveSubject(string subject) => Set("subject", subject);

    /// <summary>Records this launch time (best effort).</summary>
    public void RecordLastSeen(DateTimeOffset when) =>
        TrySet("lastSeen", when.ToUnixTimeSeconds().ToString());
    /// <summary>
    /// Stored as Unix seconds, so sub-second precision is lost.
    /// </summary>
    public DateTimeOffset? LastSeen() =>
        long.TryParse(Get("lastSeen"), out var value) ? DateTimeOffset.FromUnixTimeSeconds(value) : null;

    /// <summary>Signs out the local license; the machine id is stable and never removed.</summary>
    public void SignOut()
    {
        // Only token and subject are removed; the fallback device id, order keys and lastSeen
        // stay.
        Remove("token");
        Remove("subject");
    }

    public string? Get(string key)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            var protectedBytes = File.ReadAllBytes(path);
            // Any failure, such as a corrupt file or another user's data, reads as null, the same
            // as an absent key.
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return null; }
    }

    public void Set(string key, string value)
    {
        Directory.CreateDirectory(_dir);
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        var path = PathFor(key);
        var tmp = path + ".tmp";
        // Writing to a temp file and then moving it over the target keeps readers from seeing a
        // half-written file.
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, path, overwrite: true);
    }

    public bool TrySet(string key, string value)
    {
        try { Set(key, value); return true; }
        catch (Exception) { return false; }
    }

    public void Remove(string key)
    {
        try { File.Delete(PathFor(key)); }
        catch (Exception) { }
    }

    /// <summary>
    /// The key is used directly as the file name: "order.id" becomes "order.id.bin".
    /// </summary>
    private string PathFor(string key) => Path.Combine(_dir, key + ".bin");
}
