/*
 * Checks an Ed25519-signed license token of the form payload.signature, where both parts are
 * base64url. After checking version, product and device, it turns the JSON payload into a
 * LicenseToken. LicenseEvaluator then maps that token, the local clock and the last trusted time
 * to a LicenseState, and it trusts the token's times as given. LicenseRejection sorts server error
 * codes into definitive ones, with one code definitive only on the redeem path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Parameters;

namespace LicenseKit;

/// <summary>验签并解析载荷，校验版本、产品与设备；不判断时间或套餐期限。</summary>
public static class LicenseVerifier
{
    /// <summary>验证并解码凭证。</summary>
    public static LicenseToken Verify(string token, byte[] publicKey, string deviceHash, string product)
    {
        // A null token becomes an empty string, which splits into one part and is reported as
        // Malformed. A token with extra dots, such as "a.b.c", gives three parts and is also
        // Malformed.
        var parts = (token ?? "").Split('.');
        if (parts.Length != 2) throw new LicenseException(LicenseError.Malformed);

        byte[] payload, signature;
        try
        {
            // Bad base64 characters, or a length of 1 mod 4 after padding, raise FormatException
            // here, which is reported as Malformed.
            payload = Base64Url.Decode(parts[0]);
            signature = Base64Url.Decode(parts[1]);
        }
        catch (FormatException) { throw new LicenseException(LicenseError.Malformed); }

        bool ok;
        try
        {
            var verifier = new Ed25519Signer();
            // Any exception while building the key or verifying, such as from a badly sized key
            // array, is caught and reported as BadSignature rather than Malformed.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            ok = verifier.VerifySignature(signature);
        }
        catch (Exception) { ok = false; }
        if (!ok) throw new LicenseException(LicenseError.BadSignature);

        Payload? p;
        // The JSON is only parsed once the signature over those exact bytes has passed.
        try { p = JsonSerializer.Deserialize<Payload>(payload); }
        catch (JsonException) { throw new LicenseException(LicenseError.Malformed); }
        // Plan is not tested here because a null plan falls to the switch's default arm and throws
        // Malformed.
        if (p == null || p.Prod == null || p.Sub == null || p.Dev == null || p.TokenId == null)
            throw new LicenseException(LicenseError.Malformed);

        LicensePlan plan = p.Plan switch
        {
            "trial" => LicensePlan.Trial,
            "subscription" => LicensePlan.Subscription,
            "lifetime" => LicensePlan.Lifetime,
            _ => throw new LicenseException(LicenseError.Malformed),
        };

        // 先看版本再看产品：版本不符时给出“需要升级”的提示，而不是报告产品或设备不匹配。
        if (p.Version != 1) throw new LicenseException(LicenseError.UnsupportedVersion);
        // Product and device are compared with exact, case-sensitive string equality.
        if (p.Prod != product) throw new LicenseException(LicenseError.WrongProduct);
        if (p.Dev != deviceHash) throw new LicenseException(LicenseError.WrongDevice);

        // Exp becomes RefreshBy and End becomes EntitlementEnd. A missing numeric key stays 0,
        // which is the Unix epoch.
        return new LicenseToken
        {
            Version = p.Version,
            Product = p.Prod,
            Subject = p.Sub,
            DeviceHash = p.Dev,
            Plan = plan,
            IssuedAt = DateTimeOffset.FromUnixTimeSeconds(p.IssuedAt),
            RefreshBy = DateTimeOffset.FromUnixTimeSeconds(p.Exp),
            EntitlementEnd = DateTimeOffset.FromUnixTimeSeconds(p.End),
            TokenId = p.TokenId,
        };
    }

    // 必备的几个键标记为可空，配合 `Malformed` 检查，既能接住缺字段的文档，
    // 也能识别出显式写的 JSON null。
    // 这些类型仅供 `Verify` 内部使用，不属于公开 API。
    private sealed class Payload
    {
        /// <summary>
        /// A missing "v" key leaves Version at 0, so Verify reports UnsupportedVersion.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("v")] public int Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("prod")] public string? Prod { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("sub")] public string? Sub { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("dev")] public string? Dev { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("plan")] public string? Plan { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("iat")] public long IssuedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("exp")] public long Exp { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("end")] public long End { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("jti")] public string? TokenId { get; set; }
    }
}

/// <summary>RFC 4648 的 URL 安全解码。接受带或不带 '=' 填充的输入。</summary>
public static class Base64Url
{
    public static byte[] Decode(string s)
    {
        // For example, "ab-_d" becomes "ab+/d"; a length of 6 gets (4 - 2) % 4 = 2 '=' characters,
        // and a length of 8 gets none.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>对比本地时间与已验签的载荷，判定当前可用的授权状态。</summary>
public static class LicenseEvaluator
{
    /// <summary>按服务器载荷与本机时间判定授权状态。</summary>
    /// <param name="token">已验签的服务器载荷。</param>
    /// <param name="now">本机当前时间。</param>
    /// <param name="lastSeen">上次可信的记录时间，用于判定是否发现本机时间回拨；null 视为从未运行过。</param>
    /// <param name="policy">时间容差与离线宽限；null 时使用 <see cref="LicensePolicy.Standard"/>。</param>
    public static LicenseState State(LicenseToken? token, DateTimeOffset now, DateTimeOffset? lastSeen, LicensePolicy? policy = null)
    {
        var p = policy ?? LicensePolicy.Standard;

        if (token == null) return new LicenseState.None();

        // With a 5-minute tolerance and lastSeen at 10:00, a time of 9:56 passes and 9:54 returns
        // NeedsRefresh. This runs before the expiry test, so a rolled-back clock cannot make a
        // license look unexpired.
        if (lastSeen is { } seen && now < seen - p.ClockTolerance)
            return new LicenseState.NeedsRefresh(LicenseLoc.T("系统时间早于上次运行时间"));

        // Expiry takes precedence over both the refresh window and offline grace.
        if (now >= token.EntitlementEnd)
            return new LicenseState.Expired(token.EntitlementEnd);

        if (now < token.RefreshBy)
        {
            return token.Plan switch
            {
                LicensePlan.Trial => new LicenseState.Trial(token.EntitlementEnd, DaysLeft(now, token.EntitlementEnd)),
                LicensePlan.Subscription => new LicenseState.Active(token.EntitlementEnd),
                LicensePlan.Lifetime => new LicenseState.Lifetime(),
                _ => new LicenseState.NeedsRefresh(LicenseLoc.T("未知的授权类型")),
            };
        }

        // 离线保护期不会超过授权期限。
        var graceUntil = Min(token.RefreshBy + p.OfflineGrace, token.EntitlementEnd);
        // For example, RefreshBy on day 10 with 7 days of grace and an End on day 14 gives
        // graceUntil day 14. From that moment on, the expiry test above returns Expired instead.
        if (now < graceUntil)
            return new LicenseState.OfflineGrace(graceUntil, token.EntitlementEnd);
        // The day count is truncated, so a grace of 7.5 days is reported as 7.
        return new LicenseState.NeedsRefresh(LicenseLoc.F("离线使用已超过 {0} 天", (int)p.OfflineGrace.TotalDays));
    }

    /// <summary>
    /// Partial days round up, so 36 hours (1.5 days) gives 2. A time already past gives 0.
    /// </summary>
    public static int DaysLeft(DateTimeOffset from, DateTimeOffset to) =>
        Math.Max(0, (int)Math.Ceiling((to - from).TotalSeconds / 86400.0));

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
}

/// <summary>服务器拒绝码的分类。</summary>
public static class LicenseRejection
{
    /// <summary>换取与刷新请求中都属于结论性拒绝的错误码。</summary>
    public static readonly IReadOnlySet<string> DefinitiveCodes = new HashSet<string>
    {
        // 换取和刷新都会出现的结论。
        "code_revoked", "code_unbound", "wrong_device", "revoked", "bad_token", "expired", "no_account"
    };

    /// <summary>仅在换取路径上是结论性的拒绝。</summary>
    public static readonly IReadOnlySet<string> RedeemOnlyDefinitiveCodes = new HashSet<string>
    {
        "code_not_found"
    };

    /// <summary>调用方是刷新还是换取——两条路径对同一个错误码的含义可以不同，
    /// 需要在这里区分。</summary>
    public enum Request
    {
        Refresh,
        Redeem,
    }

    public static bool IsDefinitive(string code, Request request)
    {
        if (DefinitiveCodes.Contains(code)) return true;
        // On a refresh request, only the shared set is consulted.
        return request == Request.Redeem && RedeemOnlyDefinitiveCodes.Contains(code);
    }

    /// <summary>
    /// This overload treats the code as coming from a refresh, so "code_not_found" is not
    /// definitive here.
    /// </summary>
    [Obsolete("请改用 IsDefinitive(code, Request) 并说明是 Refresh 还是 Redeem")]
    public static bool IsDefinitive(string code) => IsDefinitive(code, Request.Refresh);
}
