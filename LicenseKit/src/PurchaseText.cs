/*
 * Vets purchase-form text and checkout redirect URLs. Clean returns null for empty, over-long or
 * control and bidirectional-format text; Email adds a 254 limit and shape check; IsSafeCheckoutUrl
 * admits HTTPS port 443 to listed hosts, or loopback HTTP(S) in local development.
 */
using System.Text.RegularExpressions;

namespace LicenseKit;

public static class PurchaseText
{
    public static readonly IReadOnlyCollection<string> CheckoutHosts = new FixedCollection<string>("checkout.stripe.com");

    public static string? Clean(string? raw, int max)
    {
        string? value = raw?.Trim(); if (value is not { Length: > 0 }) return null;
        // Counts text elements, so a letter plus combining accent counts once toward max.
        if (new System.Globalization.StringInfo(value).LengthInTextElements > max) return null;
        foreach (char c in value) if (char.IsControl(c) || c is (>= '\u200B' and <= '\u200F') or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069')) return null;
        return value;
    }

    public static string? Email(string? raw)
    {
        string? v = Clean(raw, 254);
        return v is not null && Regex.IsMatch(v, @"^[^\s@<>()""]+@[^\s@<>()""]+\.[A-Za-z]{2,}$") ? v : null;
    }

    public static bool IsSafeCheckoutUrl(Uri? url, bool allowLocalDevelopment = false)
        => url is { IsAbsoluteUri: true } && url.OriginalString.Length <= 4096 && string.IsNullOrEmpty(url.UserInfo) && url.Host.Length > 0 &&
           ((allowLocalDevelopment && url.Scheme is "https" or "http" && url.IsLoopback) ||
            (url.Scheme == Uri.UriSchemeHttps && url.Port == 443 && CheckoutHosts.Contains(url.IdnHost.ToLowerInvariant())));
}
