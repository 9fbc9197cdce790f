using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace LicenseKit
{
    /// <summary>
    /// A purchase order as sent by the service. FromJson accepts only a well-formed order and returns
    /// null for anything else.
    ///
    /// Method, PriceAud and Bank are optional. When Method is absent, or when PriceAud is absent,
    /// DisplayAmount falls back to AmountText.
    /// </summary>
    public sealed record PurchaseOrder(
        string Id, string Product, int AmountFen, string AmountText,
        PurchaseStatus Status, DateTimeOffset? CreatedAt, DateTimeOffset? ClaimedAt, DateTimeOffset? DecidedAt, DateTimeOffset? ExpiresAt,
        IReadOnlyList<PaymentOption> PaymentOptions, string? PaymentNote, string? Code)
    {
        public OrderMethod? Method { get; init; }
        public string Reference => Id;
        public string? PriceAud { get; init; }
        public BankTransferDetails? Bank { get; init; }
        public bool PaymentReview { get; init; }
        public bool PaymentPending { get; init; }

        /// <summary>The payment is under review or still pending.</summary>
        public bool PaymentOnHold => PaymentReview || PaymentPending;
        /// <summary>The method switch is offered only when a method is set, the order is Created and
        /// no payment is on hold.</summary>
        public bool CanSwitchMethod => Method != null && Status == PurchaseStatus.Created && !PaymentOnHold;

        /// <summary>
        /// PriceAud is shown only for orders that have a method.
        /// </summary>
        public string DisplayAmount => Method == null ? AmountText : PriceAud ?? AmountText;

        /// <summary>PriceAud reduced to its digits and decimal point. The result is null when no plain
        /// number with at most one decimal point remains.</summary>
        public string? TransferAmountToCopy
        {
            get
            {
                var a = PriceAud;
                if (a is null) return null;
                var t = new string(a.Where(c => c is >= '0' and <= '9' || c == '.').ToArray());
                // Only digits and dots are kept, so "A$12.50" gives "12.50". "1.2.3", ".5" and
                // "5." give null, and so does a value with no digits.
                return t.Length > 0 && t.Count(c => c == '.') <= 1 && t[0] != '.' && t[^1] != '.' ? t : null;
            }
        }

        /// <summary>Six characters from the unambiguous order-id alphabet.</summary>
        public static bool IsValidId(string? id) =>
            id is { Length: IdLength } && id.All(c => IdAlphabet.Contains(c));

        public const int IdLength = 6;

        /// <summary>Digits and capitals without the look-alikes 0, 1, I, L and O; redeem codes use it too.</summary>
        public const string IdAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        /// <summary>
        /// Example: 1234 gives "¥12.34" and 5 gives "¥0.05". FromJson passes it only positive
        /// amounts.
        /// </summary>
        public static string FormatAmount(int fen) => $"¥{fen / 100}.{fen % 100:00}";

        public bool IsOpen => Status is PurchaseStatus.Created or PurchaseStatus.Claimed;

        public static PurchaseOrder? FromJson(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return null;
            var id = Str(json, "id"); var product = Str(json, "product");
            if (!IsValidId(id) || string.IsNullOrEmpty(product)) return null;
            // A fractional amount such as 12.5, or one outside the Int32 range, fails TryGetInt32,
            // and the order is rejected.
            if (!json.TryGetProperty("amountFen", out var a) || a.ValueKind != JsonValueKind.Number ||
                !a.TryGetInt32(out var fen) || fen <= 0) return null;
            PurchaseStatus? status = Str(json, "status") switch
            {
                "created" => PurchaseStatus.Created,
                "claimed" => PurchaseStatus.Claimed,
                "confirmed" => PurchaseStatus.Confirmed,
                "rejected" => PurchaseStatus.Rejected,
                "revoked" => PurchaseStatus.Revoked,
                _ => (PurchaseStatus?)null,
            };
            if (status is null) return null;
            var opts = new List<PaymentOption>();
            string? note = null;
            // Options may be empty or absent. Any option that lacks a method or a QR is skipped.
            if (json.TryGetProperty("payment", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                note = Str(p, "note");
                if (p.TryGetProperty("options", out var optionsJson) && optionsJson.ValueKind == JsonValueKind.Array)
                    foreach (var el in optionsJson.EnumerateArray())
                    {
                        // A malformed option entry is dropped without rejecting the whole order.
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        var m = Str(el, "method"); var qr = Str(el, "qr");
                        if (m is not { Length: > 0 } || qr is not { Length: > 0 }) continue;
                        var authored = Str(el, "label");
                        // A label supplied in the JSON wins. Known methods get a localized
                        // default, and any other method shows its raw name.
                        var label = authored is { Length: > 0 } ? authored : m switch
                        {
                            "wechat" => LicenseLoc.T("微信"),
                            "alipay" => LicenseLoc.T("支付宝"),
                            _ => m,
                        };
                        opts.Add(new PaymentOption(m, label, qr));
                    }
            }
            var code = Str(json, "code");
            // A confirmed order must carry a string code. An empty string counts as present.
            if (status == PurchaseStatus.Confirmed && code is null) return null;
            // If the method is absent, Method stays null. If the method value is unknown, the whole
            // order is rejected.
            OrderMethod? orderMethod = null;
            // An empty method string is treated the same as an absent one.
            if (Str(json, "method") is { Length: > 0 } mv)
            {
                orderMethod = mv switch
                {
                    "bank" => OrderMethod.Bank,
                    "card" => OrderMethod.Card,
                    _ => null,
                };
                if (orderMethod is null) return null;
            }
            // A reference that differs from the order's own id is rejected.
            var reference = Str(json, "reference");
            // A reference that is absent or not a string is ignored.
            if (reference is not null && reference != id) return null;
            // When amountText is missing, the text is built from amountFen, so 990 becomes
            // "¥9.90".
            return new PurchaseOrder(id!, product!, fen,
                Str(json, "amountText") ?? FormatAmount(fen), status.Value,
                Date(json, "createdAt"), Date(json, "claimedAt"), Date(json, "decidedAt"), Date(json, "expiresAt"), opts, note, code)
            {
                Method = orderMethod,
                PriceAud = PurchaseText.Clean(Str(json, "priceAud"), 40),
                Bank = json.TryGetProperty("bank", out var b) ? BankTransferDetails.FromJson(b) : null,
                PaymentReview = Flag(json, "paymentReview"),
                PaymentPending = Flag(json, "paymentPending"),
            };
        }

        public static PurchaseOrder? FromJson(string text)
        {
            // Malformed JSON makes Parse throw a JsonException rather than return null.
            using var doc = JsonDocument.Parse(text);
            return FromJson(doc.RootElement);
        }

        private static string? Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Only a literal JSON true sets the flag. The string "true" or the number 1 reads as
        /// false.
        /// </summary>
        private static bool Flag(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        private static DateTimeOffset? Date(JsonElement o, string name)
        {
            var s = Str(o, name);
            // An unparsable or non-string date becomes null instead of rejecting the order.
            return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }
    }
}
