/*
 * Client for a license web service in which each operation posts a JSON payload to a path under
 * BaseUrl. PostAsync turns transport failures, non-object bodies and bodies without "ok": true
 * into ServiceException. Tokens from redeeming, email codes and refresh pass through Save, which
 * verifies them against the configured public key, the device hash and the product before storing
 * them in the LicenseStore. CurrentState re-verifies the stored token on each call and passes it
 * to LicenseEvaluator together with the last-seen time that NoteRun records. Order methods keep
 * the pending order id in the store and pass server replies to OrderSettlement, which may redeem a
 * purchased code through RedeemAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LicenseKit.Windows;

public sealed class LicenseClient
{
    public sealed record Config(string Product, string CodePrefix, Uri BaseUrl,
        byte[] PublicKey, string StorageName)
    {
        public bool AllowLocalCheckout { get; init; }

        /// <summary>
        /// Normalizes the license server address to end with a trailing slash, so relative
        /// endpoint paths resolve beneath the base address.
        /// </summary>
        public static Uri NormalizeBaseUrl(string url) => new(url.TrimEnd('/') + "/");
    }

    /// <summary>
    /// Code is set only by Server and IsOffline only by Offline, so BadResponse and License errors
    /// carry neither.
    /// </summary>
    public sealed class ServiceException : Exception
    {
        public string? Code { get; }
        public bool IsOffline { get; }
        private ServiceException(string message, string? code, bool offline) : base(message)
        {
            Code = code;
            IsOffline = offline;
        }
        public static ServiceException Offline(string m) => new(LicenseLoc.F("无法连接授权服务：{0}", m), null, true);
        public static ServiceException Server(string code, string message) =>
            new(LicenseLoc.ServerMessage(code, message), code, false);
        public static ServiceException BadResponse() => new(LicenseLoc.T("授权服务返回了无法识别的内容"), null, false);
        public static ServiceException License(string message) => new(message, null, false);

        /// <summary>Whether the server gave a definitive "this license is not valid" (as opposed to
        /// a service/transient failure).</summary>
        public bool IsDefinitiveRejection =>
            Code is { } code && LicenseRejection.IsDefinitive(code);
    }

    private readonly Config _config;
    private readonly LicenseStore _store;
    private readonly HttpClient _http;

    public LicenseClient(Config config, LicenseStore? store = null)
    {
        _config = config;
        _store = store ?? new LicenseStore(config.StorageName);
        // Cookies are disabled and requests time out after 15 seconds. PostAsync reports a
        // timeout, which surfaces as TaskCanceledException, as an offline error.
        _http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    public Config Configuration => _config;
    /// <summary>
    /// Recomputed on every access, so each read goes to the registry and may write the fallback id.
    /// </summary>
    public string DeviceHash => DeviceIdentity.Hash(_config.Product, _store);

    // ---- Redeem codes ----

    public RedeemCode.Parsed ParseRedeemCode(string raw) => RedeemCode.Parse(raw, _config.CodePrefix);
    public string RedeemPlaceholder => RedeemCode.Placeholder(_config.CodePrefix);

    public string? SavedSubject => _store.Subject();
    /// <summary>
    /// Uses an ordinal "redeem:" prefix test and gives false when no subject is stored.
    /// </summary>
    public bool IsRedeemCode => SavedSubject?.StartsWith("redeem:", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Records that the user launched the app now. The last-seen mark never moves backward.
    /// </summary>
    public void NoteRun(DateTimeOffset? now = null)
    {
        var time = now ?? DateTimeOffset.UtcNow;
        // A stored mark later than time is left in place. For example, if the store holds 1000 s
        // and time is 900 s, 1000 s stays. Marks are stored in whole seconds.
        if (_store.LastSeen() is { } previous && previous > time) return;
        _store.RecordLastSeen(time);
    }

    public (LicenseState State, LicenseToken? Token) CurrentState(DateTimeOffset? now = null)
    {
        var time = now ?? DateTimeOffset.UtcNow;
        // With no stored token the state is None and the returned token is null.
        if (_store.Token() is not { } raw) return (new LicenseState.None(), null);
        LicenseToken token;
        // Any failure during verification, such as a token bound to another device or product,
        // becomes NeedsRefresh with a null token instead of an exception.
        try { token = LicenseVerifier.Verify(raw, _config.PublicKey, DeviceHash, _config.Product); }
        catch (Exception) { return (new LicenseState.NeedsRefresh(LicenseLoc.T("许可信息无效，请重新激活")), null); }
        return (LicenseEvaluator.State(token, time, _store.LastSeen()), token);
    }

    public async Task<LicenseToken> RedeemAsync(string raw)
    {
        switch (ParseRedeemCode(raw))
        {
            // Format problems are reported through the parser's own reason before any request is
            // sent.
            case RedeemCode.Parsed.Invalid i: throw ServiceException.License(i.Reason);
            case RedeemCode.Parsed.Valid v:
                // Only the parsed Body is sent, not the raw input.
                var body = await PostAsync("redeem", new { product = _config.Product, code = v.Body, device = DeviceHash });
                return Save(body);
            default:
                throw ServiceException.License(LicenseLoc.T("兑换码格式不对"));
        }
    }

    /// <summary>Requests an email sign-in code. Returns the dev code when the server includes one.</summary>
    public async Task<string?> RequestCodeAsync(string email)
    {
        var body = await PostAsync("request-code", new { product = _config.Product, email });
        // Gives null when the reply has no devCode property.
        return body.TryGetProperty("devCode", out var el) ? el.GetString() : null;
    }

    public async Task<LicenseToken> VerifyCodeAsync(string email, string code)
    {
        var body = await PostAsync("verify-code", new { product = _config.Product, email, code, device = DeviceHash });
        return Save(body);
    }

    public async Task<LicenseToken> RefreshAsync()
    {
        // Sends the stored raw token itself and throws before any request when none is stored.
        var token = _store.Token() ?? throw ServiceException.License(LicenseLoc.T("尚未激活"));
        var body = await PostAsync("refresh", new { token, device = DeviceHash });
        return Save(body);
    }

    /// <summary>Background refresh when the license is due for one; returns
    /// a user-facing message when the license has definitively lapsed and local state was cleared.</summary>
    public async Task<string?> RefreshIfNeededAsync(DateTimeOffset? now = null)
    {
        var time = now ?? DateTimeOffset.UtcNow;
        var (state, token) = CurrentState(time);
        switch (state)
        {
            // None and Expired never trigger a refresh, while NeedsRefresh and OfflineGrace always
            // do.
            case LicenseState.None or LicenseState.Expired: return null;
            case LicenseState.NeedsRefresh or LicenseState.OfflineGrace: break;
            default:
                // Other states refresh only within 24 hours of RefreshBy. With RefreshBy 100 hours
                // away the method returns null; with 10 hours left it refreshes.
                if (token is null || time < token.RefreshBy.AddHours(-24)) return null;
                break;
        }
        // Only a definitive rejection clears the token and subject and passes back the server's
        // message. Offline and other failures return null, so the current license stays in place.
        try { await RefreshAsync(); return null; }
        catch (ServiceException ex) when (ex.IsDefinitiveRejection)
        {
            _store.SignOut();
            return ex.Message;
        }
        catch (Exception) { return null; }
    }

    public void SignOut() => _store.SignOut();

    // ---- Free trial ----

    /// <summary>Fetches the server's free-use status for this device.</summary>
    public async Task<FreeUseStatus> FreeUseStatusAsync()
    {
        // A reply that FromJson cannot read counts as a bad response.
        var body = await PostAsync("free-use", new { action = "status", product = _config.Product, device = DeviceHash });
        return FreeUseStatus.FromJson(body)
            ?? throw ServiceException.BadResponse();
    }

    /// <summary>Consumes one free use and returns its signed entitlement.</summary>
    public async Task<FreeUseGrant> ConsumeFreeUseAsync()
    {
        var body = await PostAsync("free-use", new { action = "consume", product = _config.Product, device = DeviceHash });
        // The consume reply must carry both a string token and a readable status.
        if (!body.TryGetProperty("token", out var el) || el.GetString() is not { } raw
            || FreeUseStatus.FromJson(body) is not { } status)
            throw ServiceException.BadResponse();
        LicenseToken token;
        // The grant token is verified the same way as in Save but is never written to the store.
        try { token = LicenseVerifier.Verify(raw, _config.PublicKey, DeviceHash, _config.Product); }
        catch (LicenseException ex) { throw ServiceException.License(ex.Message); }
        return FreeUseGrant.From(token, status) ?? throw ServiceException.BadResponse();
    }

    // ---- Purchase flow ----

    public async Task<PurchaseInfo> PurchaseInfoAsync() =>
        PurchaseInfo.FromJson(await PostAsync("purchase", new { product = _config.Product }));

    /// <summary>Stored id of an in-progress purchase order — persisted so a relaunch can resume it.</summary>
    public string? SavedOrderId => _store.Get("order.id");
    /// <summary>Stored redeem code of a purchased order.</summary>
    public string? PurchasedCode => _store.Get("order.code");

    /// <summary>
    /// Creates a pending purchase order.
    /// </summary>
    public async Task<OrderUpdate> CreateOrderAsync()
    {
        // This overload and the one with a method both go through ApplyOrderAsync. The only
        // difference is the method field in the payload.
        var body = await PostAsync("order", new { action = "create", product = _config.Product, device = DeviceHash });
        return await ApplyOrderAsync(body);
    }

    /// <summary>Creates a pending purchase order for the given payment method.</summary>
    public async Task<OrderUpdate> CreateOrderAsync(string method)
    {
        var body = await PostAsync("order", new { action = "create", product = _config.Product, device = DeviceHash, method });
        return await ApplyOrderAsync(body);
    }

    /// <summary>Starts or resumes the order's hosted card checkout. The checkout URL comes
    /// from the server; the app never builds a card-payment link.</summary>
    public async Task<Uri> CardCheckoutAsync()
    {
        // A checkout needs an order created earlier whose id is still stored.
        var id = SavedOrderId ?? throw ServiceException.License(LicenseLoc.T("没有进行中的订单"));
        JsonElement body;
        try
        {
            body = await PostAsync("checkout",
                new { product = _config.Product, device = DeviceHash, orderId = id });
        }
        catch (ServiceException err) when (err.Code == "order_not_found")
        {
            // The stale id is dropped and the server's error is rethrown unchanged.
            ForgetOrder();
            throw;
        }
        // The reply must hold an absolute URL given as a string. The URL must also pass
        // IsSafeCheckoutUrl under AllowLocalCheckout, otherwise it is a bad response.
        if (!body.TryGetProperty("url", out var urlElement)
            || urlElement.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url)
            // Only hand a checkout URL to the browser when it passes the safe-URL check.
            || !PurchaseText.IsSafeCheckoutUrl(url, _config.AllowLocalCheckout))
            throw ServiceException.BadResponse();
        return url;
    }

    public async Task<OrderUpdate> ClaimOrderPaidAsync()
    {
        // Only wrong_method is remapped, and the server's message is kept. Every other error
        // reaches the caller unchanged.
        try { return await OrderRequestAsync("claim"); }
        catch (ServiceException err) when (err.Code == "wrong_method")
        {
            // Report a wrong-method claim under its own code.
            throw ServiceException.Server("wrong_method_claim", err.Message);
        }
    }

    /// <summary>
    /// Fetches the order's current status and applies it the same way as a claim.
    /// </summary>
    public Task<OrderUpdate> SyncOrderAsync() => OrderRequestAsync("status");

    /// <summary>Drops the stored order id (after a terminal outcome).</summary>
    public void ForgetOrder() => _store.Remove("order.id");

    private async Task<OrderUpdate> OrderRequestAsync(string action)
    {
        // Shared by claim and status calls; both need a stored order id.
        var id = SavedOrderId ?? throw ServiceException.License(LicenseLoc.T("没有进行中的订单"));
        try
        {
            return await ApplyOrderAsync(await PostAsync("order",
                new { action, product = _config.Product, device = DeviceHash, orderId = id }));
        }
        catch (ServiceException err) when (err.Code == "order_not_found")
        {
            // The server no longer knows this order; drop the stale id.
            ForgetOrder();
            throw;
        }
    }

    private async Task<OrderUpdate> ApplyOrderAsync(JsonElement body)
    {
        // SettleAsync receives a check for a lifetime license, a store writer in which a null
        // value removes the key, and RedeemAsync for redeeming. A null outcome becomes
        // BadResponse.
        var outcome = await OrderSettlement.SettleAsync(body, _config.Product,
            () => CurrentState().State is LicenseState.Lifetime,
            (value, key) =>
            {
                if (value is null) _store.Remove(key);
                else _store.Set(key, value);
            },
            RedeemAsync) ?? throw ServiceException.BadResponse();
        return new OrderUpdate(outcome.Order, outcome.Contact, outcome.Activated)
        {
            RedeemError = outcome.RedeemError
        };
    }

    public sealed record OrderUpdate(PurchaseOrder Order, string? Contact, bool Activated)
    {
        public string? RedeemError { get; init; }
    }

    // ---- Private ----

    private LicenseToken Save(JsonElement body)
    {
        // The token must be a string property, otherwise the reply is a bad response.
        if (!body.TryGetProperty("token", out var el) || el.GetString() is not { } raw)
            throw ServiceException.BadResponse();
        LicenseToken token;
        try { token = LicenseVerifier.Verify(raw, _config.PublicKey, DeviceHash, _config.Product); }
        catch (LicenseException ex) { throw ServiceException.License(ex.Message); }
        // Token and subject are written only after verification succeeds. NoteRun then moves the
        // last-seen mark forward.
        _store.SaveToken(raw);
        _store.SaveSubject(token.Subject);
        NoteRun();
        return token;
    }

    private async Task<JsonElement> PostAsync(string path, object payload)
    {
        HttpResponseMessage response;
        // A network failure gets one retry after 300 ms, and a second failure of either kind
        // becomes Offline. A timeout on the first attempt becomes Offline without a retry.
        try { response = await _http.PostAsJsonAsync(new Uri(_config.BaseUrl, path), payload); }
        catch (HttpRequestException)
        {
            await Task.Delay(300);
            try { response = await _http.PostAsJsonAsync(new Uri(_config.BaseUrl, path), payload); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { throw ServiceException.Offline(ex.Message); }
        }
        catch (TaskCanceledException ex) { throw ServiceException.Offline(ex.Message); }

        JsonElement body;
        // The body is parsed whatever the HTTP status is, so error replies can still carry a code
        // and a message.
        try { body = await response.Content.ReadFromJsonAsync<JsonElement>(); }
        catch (Exception) { throw ServiceException.BadResponse(); }
        if (body.ValueKind is not JsonValueKind.Object) throw ServiceException.BadResponse();
        // Only a literal true for "ok" counts as success; a missing flag or a value such as 1 is
        // treated as an error.
        if (!(body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            // Without an error string the code is "unknown". Without a message, the text includes
            // the numeric HTTP status, for example 503.
            var code = body.TryGetProperty("error", out var c) ? (c.GetString() ?? "unknown") : "unknown";
            var message = body.TryGetProperty("message", out var m)
                ? (m.GetString() ?? "")
                : LicenseLoc.F("授权服务返回了错误（HTTP {0}）", (int)response.StatusCode);
            throw ServiceException.Server(code, message);
        }
        return body;
    }
}
