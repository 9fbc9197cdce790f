namespace LicenseKit.Windows;

/// <summary>
/// A redeem code as the user types it: PREFIX-XXXX-XXXX-XXXX, with the body drawn from the
/// order-id alphabet.
/// </summary>
public static class RedeemCode
{
    private const int BodyLength = 12;

    /// <summary>The outcome of <see cref="Parse"/>; closed, so a pattern switch stays exhaustive.</summary>
    public abstract record Parsed
    {
        Parsed()
        {
        }

        /// <param name="Reason">给用户看的原因。</param>
        public sealed record Invalid(string Reason) : Parsed;

        /// <param name="Body">The 12 body characters, upper case, without prefix or dashes.</param>
        public sealed record Valid(string Body) : Parsed;
    }

    /// <summary>Reads a code, ignoring case, spaces and dashes.</summary>
    public static Parsed Parse(string raw, string prefix)
    {
        var code = Compact(raw);
        if (code.Length == 0) return new Parsed.Invalid(LicenseLoc.T("请输入兑换码"));
        var expected = Compact(prefix);
        if (!code.StartsWith(expected, StringComparison.Ordinal))
            return new Parsed.Invalid(LicenseLoc.T("这不是本产品的兑换码"));
        var body = code[expected.Length..];
        if (body.Length != BodyLength || !body.All(c => PurchaseOrder.IdAlphabet.Contains(c)))
            return new Parsed.Invalid(LicenseLoc.T("兑换码格式不对"));
        return new Parsed.Valid(body);
    }

    /// <summary>The input hint, such as "TYP-XXXX-XXXX-XXXX".</summary>
    public static string Placeholder(string prefix) => prefix + "-XXXX-XXXX-XXXX";

    private static string Compact(string? s) =>
        new string((s ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
