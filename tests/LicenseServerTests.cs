/*
 * Runs LicenseClient against LicenseServerStub, which each test starts at a freshly probed
 * loopback URL and disposes before the fixture deletes its store folder. The client and the test
 * share one LicenseStore, so tests seed or inspect saved tokens, subjects and order ids directly
 * and check how server replies change them. Refusals surface as LicenseClient.ServiceException
 * carrying the server's error code and message, checked through Refused. The cases cover redeem,
 * email sign-in, token refresh, free use, buying by bank, WeChat and card, and an address where no
 * server answers.
 */
using LicenseKit;
using LicenseKit.Windows;

namespace Security.Tests;

/// <summary>LicenseClient against the licence server stand-in, started in-process on a free loopback port.</summary>
public class LicenseServerTests : StoreFixture
{
    private readonly LicenseServerStub _server;
    private readonly LicenseClient _client;

    public LicenseServerTests()
    {
        var url = FreeLoopbackUrl();
        // The stub listens on the address that was just probed free, and the client is pointed at
        // the same URL.
        _server = new LicenseServerStub(url.ToString());
        _client = Client(url);
    }

    public override void Dispose()
    {
        // The server is stopped before base.Dispose deletes the store folder.
        _server.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Checks that a refusal carries the given code and a non-empty message, and returns it for
    /// further checks.
    /// </summary>
    private async Task<LicenseClient.ServiceException> Refused(Func<Task> call, string code)
    {
        var refused = await Assert.ThrowsAsync<LicenseClient.ServiceException>(call);
        Assert.Equal(code, refused.Code);
        Assert.False(string.IsNullOrEmpty(refused.Message));
        return refused;
    }

    // Job 17.
    [Fact]
    public async Task Redeem_is_refused_and_nothing_saved()
    {
        var refused = await Refused(() => _client.RedeemAsync("TYP-ABCD-2345-WXYZ"), "code_not_found");
        // The server's message text is passed through unchanged, and a refused redeem leaves no
        // token or subject saved.
        Assert.Equal("兑换码不存在", refused.Message);
        Assert.Null(Store.Token());
        Assert.Null(_client.SavedSubject);
    }

    // Job 18.
    [Fact]
    public async Task Email_sign_in()
    {
        // The requested code comes back to the caller as six digits.
        Assert.Matches("^[0-9]{6}$", await _client.RequestCodeAsync("me@example.com"));
        await Refused(() => _client.RequestCodeAsync("nobody"), "bad_email");
        // Verifying for an address with no account is refused, and no token is saved.
        await Refused(() => _client.VerifyCodeAsync("me@example.com", "123456"), "no_account");
        Assert.Null(Store.Token());
    }

    // Job 19.
    [Fact]
    public async Task Refresh()
    {
        // With no saved token the refresh fails locally, so no server code is attached.
        var local = await Assert.ThrowsAsync<LicenseClient.ServiceException>(_client.RefreshAsync);
        Assert.Null(local.Code);
        Assert.Null(await _client.RefreshIfNeededAsync());

        // RefreshIfNeededAsync returns a non-empty message instead of throwing for a token it
        // cannot renew, drops the token and subject, and keeps the purchased code.
        Store.SaveToken("stale.token");
        Store.SaveSubject("me");
        Store.Set("order.code", "C");
        Assert.False(string.IsNullOrEmpty(await _client.RefreshIfNeededAsync()));
        Assert.Null(Store.Token());
        Assert.Null(_client.SavedSubject);
        Assert.Equal("C", _client.PurchasedCode);
    }

    // Job 20.
    [Fact]
    public async Task Free_use()
    {
        // A status of 0 goes with consuming a free use being refused as exhausted.
        Assert.Equal(new FreeUseStatus(0), await _client.FreeUseStatusAsync());
        await Refused(_client.ConsumeFreeUseAsync, "free_use_exhausted");
    }

    // Job 21.
    [Fact]
    public async Task Buy_by_bank_transfer()
    {
        var info = await _client.PurchaseInfoAsync();
        Assert.True(info.OffersWechat && info.OffersCard);
        Assert.NotNull(info.Bank?.Bsb);
        // Without a Chinese UI the overseas menu lists card before bank.
        Assert.Equal([OrderMethod.Card, OrderMethod.Bank], new PurchaseMenu(info, chineseUi: false).Overseas);

        // Creating an order saves its id in the store; the amount shown is the AUD price, and the
        // overseas stage carries the bank details to transfer to.
        var created = await _client.CreateOrderAsync("bank");
        Assert.Equal(created.Order.Id, _client.SavedOrderId);
        Assert.False(string.IsNullOrEmpty(created.Contact));
        Assert.Equal(info.PriceAud, created.Order.DisplayAmount);
        Assert.Equal(new OverseasStage.BankTransfer(info.Bank!), OverseasStage.From(created.Order, false));
        Assert.Equal(PurchaseStatus.Created, (await _client.SyncOrderAsync()).Order.Status);

        // Claiming payment moves the order to Claimed and waits on the seller without activating;
        // card checkout is refused for a bank order.
        var claimed = await _client.ClaimOrderPaidAsync();
        Assert.Equal(PurchaseStatus.Claimed, claimed.Order.Status);
        Assert.IsType<OverseasStage.AwaitingSeller>(OverseasStage.From(claimed.Order, false));
        Assert.False(claimed.Activated);
        await Refused(_client.CardCheckoutAsync, "wrong_method");
        _client.ForgetOrder();
        Assert.Null(_client.SavedOrderId);
    }

    [Fact]
    public async Task Buy_by_card_or_wechat()
    {
        // With no method given the order has none set and offers WeChat as its single option,
        // which can be claimed directly.
        var wechat = (await _client.CreateOrderAsync()).Order;
        Assert.Null(wechat.Method);
        Assert.Equal("wechat", Assert.Single(wechat.PaymentOptions).Method);
        Assert.Equal(PurchaseStatus.Claimed, (await _client.ClaimOrderPaidAsync()).Order.Status);

        // A second order replaces the saved id with a new one.
        var card = (await _client.CreateOrderAsync("card")).Order;
        Assert.Equal(card.Id, _client.SavedOrderId);
        Assert.NotEqual(wechat.Id, card.Id);
        var url = await _client.CardCheckoutAsync();
        Assert.True(PurchaseText.IsSafeCheckoutUrl(url));
        Assert.Contains(card.Id, url.AbsolutePath);
        // A card order can't be claimed as paid by hand, and an unsupported method name is
        // refused.
        await Refused(_client.ClaimOrderPaidAsync, "wrong_method_claim");
        await Refused(() => _client.CreateOrderAsync("paypal"), "bad_method");
    }

    [Fact]
    public async Task Unknown_order_drops_the_saved_id()
    {
        // With no saved order id, sync fails.
        await Assert.ThrowsAsync<LicenseClient.ServiceException>(_client.SyncOrderAsync);
        Store.Set("order.id", "ZZZZZZ");
        // An id the server doesn't know is dropped from the store, for sync and checkout alike.
        await Refused(_client.SyncOrderAsync, "order_not_found");
        Assert.Null(_client.SavedOrderId);
        Store.Set("order.id", "ZZZZZZ");
        await Refused(_client.CardCheckoutAsync, "order_not_found");
        Assert.Null(_client.SavedOrderId);
    }

    // Job 22.
    [Fact]
    public async Task No_server_is_offline()
    {
        // A second client on another probed port reaches nothing, which shows as IsOffline with no
        // server code.
        var offline = await Assert.ThrowsAsync<LicenseClient.ServiceException>(() => Client(FreeLoopbackUrl()).PurchaseInfoAsync());
        Assert.True(offline.IsOffline);
        Assert.Null(offline.Code);
    }
}
