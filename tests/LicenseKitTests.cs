using System.Text;
using System.Text.Json;
using LicenseKit;

namespace Security.Tests;

public class LicenseKitTests
{
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    // Job 1: no key pair and no signed token exist, so only refusals can be exercised.
    [Fact]
    public void Verify_refuses_malformed_and_unsigned_tokens()
    {
        var key = new byte[32];
        foreach (var bad in new[] { null, "", "nodot", "a.b.c", "!!.@@", "abcde.abcd" })
            Assert.Equal(LicenseError.Malformed, Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(bad!, key, "dev", "prod")).Error);
        var payload = B64("""{"v":1,"prod":"prod","sub":"s","dev":"dev","plan":"lifetime","iat":0,"exp":0,"end":0,"jti":"t"}""");
        var forged = Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(payload + "." + B64(new string('x', 64)), key, "dev", "prod"));
        Assert.Equal(LicenseError.BadSignature, forged.Error);
        Assert.False(string.IsNullOrEmpty(forged.Message));
        Assert.Equal(LicenseError.BadSignature, Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(payload + ".AAAA", [1, 2, 3], "dev", "prod")).Error);
    }

    [Fact]
    public void Base64Url_decodes_with_or_without_padding()
    {
        Assert.Equal(new byte[] { 0xfb, 0xff }, Base64Url.Decode("-_8"));
        Assert.Equal(new byte[] { 0xfb, 0xff }, Base64Url.Decode("-_8="));
        Assert.Throws<FormatException>(() => Base64Url.Decode("abcde"));
    }

    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

    private static LicenseToken Token(LicensePlan plan, double refreshDays, double endDays) => new()
    {
        Version = 1, Product = "p", Subject = "s", DeviceHash = "d", Plan = plan, IssuedAt = T0,
        RefreshBy = T0.AddDays(refreshDays), EntitlementEnd = T0.AddDays(endDays), TokenId = "t",
    };

    // Job 2.
    [Fact]
    public void State_follows_the_clock()
    {
        var sub = Token(LicensePlan.Subscription, 10, 30);
        Assert.Equal(new LicenseState.Active(sub.EntitlementEnd), LicenseEvaluator.State(sub, T0.AddDays(1), T0));
        Assert.IsType<LicenseState.None>(LicenseEvaluator.State(null, T0, T0.AddDays(99)));
        Assert.Equal(new LicenseState.Trial(T0.AddDays(30), 30), LicenseEvaluator.State(Token(LicensePlan.Trial, 10, 30), T0.AddHours(1), null));
        Assert.IsType<LicenseState.Lifetime>(LicenseEvaluator.State(Token(LicensePlan.Lifetime, 10, 3650), T0, null));
        // The clock set back past the tolerance, even before an otherwise active time.
        Assert.IsType<LicenseState.NeedsRefresh>(LicenseEvaluator.State(sub, T0.AddDays(1), T0.AddDays(1).AddMinutes(6)));
        Assert.IsType<LicenseState.Active>(LicenseEvaluator.State(sub, T0.AddDays(1), T0.AddDays(1).AddMinutes(4)));
        Assert.Equal(new LicenseState.Expired(sub.EntitlementEnd), LicenseEvaluator.State(sub, sub.EntitlementEnd, null));
        // Past RefreshBy: seven days' grace, but never beyond the end.
        Assert.Equal(new LicenseState.OfflineGrace(T0.AddDays(17), sub.EntitlementEnd), LicenseEvaluator.State(sub, T0.AddDays(12), null));
        var shortSub = Token(LicensePlan.Subscription, 10, 12);
        Assert.Equal(new LicenseState.OfflineGrace(T0.AddDays(12), T0.AddDays(12)), LicenseEvaluator.State(shortSub, T0.AddDays(11), null));
        var lapsed = Assert.IsType<LicenseState.NeedsRefresh>(LicenseEvaluator.State(sub, T0.AddDays(17), null));
        Assert.Contains("7", lapsed.Reason);
        Assert.IsType<LicenseState.OfflineGrace>(LicenseEvaluator.State(sub, T0.AddDays(17), null, new LicensePolicy(TimeSpan.Zero, TimeSpan.FromDays(8))));
    }

    [Fact]
    public void DaysLeft_rounds_up_and_never_goes_negative()
    {
        Assert.Equal(2, LicenseEvaluator.DaysLeft(T0, T0.AddDays(1.1)));
        Assert.Equal(1, LicenseEvaluator.DaysLeft(T0, T0.AddDays(1)));
        Assert.Equal(0, LicenseEvaluator.DaysLeft(T0, T0.AddDays(-3)));
    }

    // Job 3.
    [Fact]
    public void IsDefinitive_depends_on_the_request()
    {
        Assert.True(LicenseRejection.IsDefinitive("code_not_found", LicenseRejection.Request.Redeem));
        Assert.False(LicenseRejection.IsDefinitive("code_not_found", LicenseRejection.Request.Refresh));
        Assert.True(LicenseRejection.IsDefinitive("revoked", LicenseRejection.Request.Refresh));
        Assert.False(LicenseRejection.IsDefinitive("rate_limited", LicenseRejection.Request.Redeem));
    }

    private const string BankOrder = """
        {"id":"AB23CD","product":"typist","amountFen":1250,"status":"created","method":"bank","priceAud":"A$12.50",
         "bank":{"bsb":"062-000","accountNumber":"1234","accountName":"Shop"},
         "payment":{"note":"n","options":[{"method":"wechat","qr":"q"},{"method":"x"},3]}}
        """;

    // Job 4.
    [Fact]
    public void PurchaseOrder_reads_a_bank_order()
    {
        var order = PurchaseOrder.FromJson(BankOrder)!;
        Assert.Equal(OrderMethod.Bank, order.Method);
        Assert.Equal(PurchaseStatus.Created, order.Status);
        Assert.Equal("¥12.50", order.AmountText);
        Assert.Equal("A$12.50", order.DisplayAmount);
        Assert.Equal("12.50", order.TransferAmountToCopy);
        Assert.True(order.CanSwitchMethod);
        Assert.Equal(new BankTransferDetails(null, "062-000", "1234", "Shop"), order.Bank);
        Assert.Equal([new PaymentOption("wechat", "微信", "q")], order.PaymentOptions);
    }

    [Fact]
    public void PurchaseOrder_rules()
    {
        var plain = PurchaseOrder.FromJson("""{"id":"AB23CD","product":"p","amountFen":5,"amountText":"5 fen","status":"claimed","priceAud":"A$1","paymentPending":true}""")!;
        Assert.Equal("5 fen", plain.DisplayAmount);
        Assert.False(plain.CanSwitchMethod);
        Assert.False(PurchaseOrder.FromJson(BankOrder.Replace("\"bank\",", "\"bank\",\"paymentReview\":true,"))!.CanSwitchMethod);
        Assert.Null((PurchaseOrder.FromJson(BankOrder)! with { PriceAud = "1.2.3" }).TransferAmountToCopy);
        // An ambiguous id, a fractional amount, a confirmed order without code, an unknown method.
        foreach (var (from, to) in new[] { ("AB23CD", "AB01CD"), ("1250", "12.5"), ("\"created\"", "\"confirmed\""), ("\"bank\",", "\"paypal\",") })
            Assert.Null(PurchaseOrder.FromJson(BankOrder.Replace(from, to)));
        Assert.Null(PurchaseOrder.FromJson(BankOrder.Replace("\"status\"", "\"reference\":\"ZZ23CD\",\"status\"")));
        Assert.Equal("¥0.05", PurchaseOrder.FormatAmount(5));
    }

    // Job 5.
    [Fact]
    public void PurchaseInfo_reads_the_offering()
    {
        var info = PurchaseInfo.FromJson(Json("""
            {"priceText":" ¥99 ","priceAud":"A$20","contact":"wx","contactEmail":"a@b.com","wechatQR":"data:x",
             "methods":[{"id":"wechat"},{"id":"card"},{"id":"bank","bsb":"123456","accountNumber":"1"},{"id":"bank","payId":"pay@id"},"x"]}
            """))!;
        Assert.Equal("¥99", info.PriceText);
        Assert.True(info.OffersWechat && info.OffersCard && info.OffersOverseas);
        Assert.Equal("a@b.com", info.ContactEmail);
        Assert.Equal(new BankTransferDetails("pay@id", null, null, null), info.Bank);
        var bare = PurchaseInfo.FromJson(Json("""{"methods":[{"id":"wechat"}],"contactEmail":"nope"}"""))!;
        Assert.False(bare.OffersWechat || bare.OffersOverseas);
        Assert.Null(bare.ContactEmail);
    }

    [Fact]
    public void BankTransferDetails_keeps_only_whole_pairs()
    {
        Assert.Null(BankTransferDetails.FromJson(Json("""{"bsb":"123-456","accountNumber":"12 34","accountName":"n"}""")));
        Assert.Equal(new BankTransferDetails("p", null, null, null), BankTransferDetails.FromJson(Json("""{"payId":"p","bsb":"123-456"}""")));
    }

    private static PurchaseInfo Info(bool wechat, bool card, bool bank) => new(null, null, null)
    {
        PriceAud = null, ContactEmail = null, OffersWechat = wechat, OffersCard = card,
        Bank = bank ? new BankTransferDetails("p", null, null, null) : null,
    };

    // Job 6.
    [Fact]
    public void PurchaseMenu_shapes_the_page()
    {
        var chinese = new PurchaseMenu(Info(true, true, true), chineseUi: true);
        Assert.Equal([OrderMethod.Card, OrderMethod.Bank], chinese.Overseas);
        Assert.True(chinese.WeChatProminent && chinese.OverseasBehindLink && !chinese.WeChatAsSmallOption);
        var english = new PurchaseMenu(Info(true, false, true), chineseUi: false);
        Assert.True(english.WeChatAsSmallOption && !english.WeChatProminent && !english.OverseasBehindLink);
        var none = new PurchaseMenu(null, chineseUi: true);
        Assert.True(none.WeChatProminent && !none.OverseasBehindLink && none.Overseas.Count == 0);
    }

    // Job 7.
    [Fact]
    public void OverseasStage_reads_the_order()
    {
        var bank = PurchaseOrder.FromJson(BankOrder)!;
        Assert.Equal(new OverseasStage.BankTransfer(bank.Bank!), OverseasStage.From(bank, false));
        Assert.Equal(new OverseasStage.Card(true), OverseasStage.From(bank with { Method = OrderMethod.Card }, true));
        Assert.IsType<OverseasStage.AwaitingSeller>(OverseasStage.From(bank with { Status = PurchaseStatus.Claimed }, false));
        Assert.IsType<OverseasStage.PaymentReview>(OverseasStage.From(bank with { Status = PurchaseStatus.Claimed, PaymentReview = true, PaymentPending = true }, false));
        Assert.IsType<OverseasStage.CardProcessing>(OverseasStage.From(bank with { PaymentPending = true }, false));
        Assert.IsType<OverseasStage.Revoked>(OverseasStage.From(bank with { Status = PurchaseStatus.Revoked, PaymentReview = true }, false));
        Assert.Null(OverseasStage.From(bank with { Method = null }, false));
    }

    // Job 8.
    [Fact]
    public void PurchaseText_cleans_and_checks()
    {
        Assert.Equal("a b", PurchaseText.Clean("  a b ", 3));
        Assert.Equal("👍🏽", PurchaseText.Clean("👍🏽", 1));
        Assert.Null(PurchaseText.Clean("abcd", 3));
        Assert.Null(PurchaseText.Clean("a\u200Bb", 9));
        Assert.Null(PurchaseText.Clean("   ", 9));
        Assert.Equal("x@y.io", PurchaseText.Email(" x@y.io "));
        Assert.Null(PurchaseText.Email("x@y"));
        Assert.True(PurchaseText.IsSafeCheckoutUrl(new Uri("https://CHECKOUT.stripe.com/c/pay/1")));
        foreach (var url in new[] { "http://checkout.stripe.com/", "https://checkout.stripe.com:8443/", "https://u:p@checkout.stripe.com/", "https://evil.com/", "http://127.0.0.1:5/" })
            Assert.False(PurchaseText.IsSafeCheckoutUrl(new Uri(url)), url);
        Assert.True(PurchaseText.IsSafeCheckoutUrl(new Uri("http://127.0.0.1:5/"), allowLocalDevelopment: true));
    }

    // Job 9.
    [Fact]
    public async Task SettleAsync_remembers_and_redeems()
    {
        var saved = new Dictionary<string, string?>();
        var redeemed = new List<string>();
        var confirmed = Json("""{"order":{"id":"AB23CD","product":"p","amountFen":1,"status":"confirmed","code":"C"},"contact":"wx"}""");
        var result = (await OrderSettlement.SettleAsync(confirmed, "p", () => false, (v, k) => saved[k] = v, c => { redeemed.Add(c); return Task.CompletedTask; }))!;
        Assert.True(result.Activated);
        Assert.Equal("wx", result.Contact);
        Assert.Equal(["C"], redeemed);
        Assert.Equal("AB23CD", saved["order.id"]);
        Assert.Equal("C", saved["order.code"]);

        var lifetime = (await OrderSettlement.SettleAsync(confirmed, "p", () => true, (_, _) => { }, _ => throw new Exception("redeemed")))!;
        Assert.False(lifetime.Activated);
        Assert.Null(lifetime.RedeemError);
        var failed = (await OrderSettlement.SettleAsync(confirmed, "p", () => false, (_, _) => { }, _ => throw new Exception("boom")))!;
        Assert.Equal("boom", failed.RedeemError);
        Assert.False(failed.Activated);

        var revoked = Json("""{"order":{"id":"AB23CD","product":"p","amountFen":1,"status":"revoked"}}""");
        await OrderSettlement.SettleAsync(revoked, "p", () => false, (v, k) => saved[k] = v, _ => Task.CompletedTask);
        Assert.Null(saved["order.code"]);
        Assert.Null(await OrderSettlement.SettleAsync(confirmed, "other", () => false, (_, _) => { }, _ => Task.CompletedTask));
        Assert.Null(await OrderSettlement.SettleAsync(Json("[]"), "p", () => false, (_, _) => { }, _ => Task.CompletedTask));
    }
}
