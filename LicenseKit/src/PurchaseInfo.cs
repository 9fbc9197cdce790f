using System.Text.Json;

namespace LicenseKit;

// The payment instructions carried in the signed purchase info. Each field is optional - any
// that is absent or blank is left null.
public sealed record PurchaseInfo(
    string? PriceText,
    string? WechatQr,
    string? Contact)
{
    // The AUD price, when present.
    public required string? PriceAud { get; init; }

    public required string? ContactEmail { get; init; }

    // Whether WeChat is offered: it must be listed in methods[] and its QR must be present.
    public required bool OffersWechat { get; init; }
    public required bool OffersCard { get; init; }

    // Null when no bank method with usable details is listed.
    public required BankTransferDetails? Bank { get; init; }

    // Whether a card or bank transfer payment is offered.
    public bool OffersOverseas => OffersCard || Bank is not null;

    // Reads the purchase info. The price and WeChat QR are included when present; WeChat counts
    // as offered only when its QR is.
    public static PurchaseInfo? FromJson(JsonElement json)
    {
        var offersWechat = false;
        var offersCard = false;
        BankTransferDetails? bank = null;

        // With no `methods` array, every offer stays false and Bank stays null, but the price and
        // contact fields are still read.
        if (json.TryGetProperty("methods", out var methods) && methods.ValueKind == JsonValueKind.Array)
        {
            foreach (var method in methods.EnumerateArray())
            {
                // Entries that are not objects or lack a string id are skipped, so one bad entry
                // doesn't discard the rest of the list.
                if (method.ValueKind != JsonValueKind.Object || !method.TryGetProperty("id", out var id) ||
                    id.ValueKind != JsonValueKind.String)
                    continue;
                // Unknown ids are ignored, and repeated `wechat` or `card` entries change nothing.
                switch (id.GetString())
                {
                    case "wechat":
                        offersWechat = true;
                        break;
                    case "card":
                        offersCard = true;
                        break;
                    case "bank":
                        // Only the first bank entry that yields usable details is kept. An entry
                        // that returns null here leaves `bank` null, so a later bank entry can
                        // still fill it.
                        bank ??= BankTransferDetails.FromJson(method);
                        break;
                }
            }
        }

        // Read before the constructor because OffersWechat depends on it: a listed `wechat` method
        // without a QR counts as not offered.
        var wechatQr = ReadTrimmedText(json, "wechatQR", 1024);
        return new PurchaseInfo(
            PriceText: ReadTrimmedText(json, "priceText", 60),
            WechatQr: wechatQr,
            Contact: ReadTrimmedText(json, "contact", 200))
        {
            OffersWechat = offersWechat && wechatQr is not null,
            PriceAud = PurchaseText.Clean(
                json.TryGetProperty("priceAud", out var priceAud) && priceAud.ValueKind == JsonValueKind.String
                    ? priceAud.GetString() : null, 40),
            ContactEmail = PurchaseText.Email(
                json.TryGetProperty("contactEmail", out var contactEmail) &&
                contactEmail.ValueKind == JsonValueKind.String
                    ? contactEmail.GetString()
                    : null),
            OffersCard = offersCard,
            Bank = bank
        };
    }

    // A non-empty string field, trimmed; null when absent, blank, or unreasonably long (since
    // every field here is painted onto a small page). `max` is the most displayed characters. The
    // QR field is a data: URL, so its cap is well above a price string's.
    internal static string? ReadTrimmedText(JsonElement o, string name, int max)
    {
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString()?.Trim();
        // `max` counts text elements rather than UTF-16 chars, so an emoji built from several code
        // points counts as one of the 60 price characters.
        return s is { Length: > 0 } && new System.Globalization.StringInfo(s).LengthInTextElements <= max ? s : null;
    }
}
