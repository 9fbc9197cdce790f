/*
 * Turns a return-redirect JSON body into local state: it parses the nested order, ignores other
 * products, records the order id and code through remember, and redeems a confirmed code unless
 * isLifetime reports true.
 */
using System.Text.Json;

namespace LicenseKit;

/// 通道返程(return_url / return_query)落地:把回跳 body 里的订单快照收编为本端状态。
public static class OrderSettlement
{
    public sealed record Result(PurchaseOrder Order, string? Contact, bool Activated, string? RedeemError);

    /// <summary>
    /// body 为 return_url GET 查询串体(order/contact 嵌套);
    /// redeem 把收到的授权码交给调用方完成激活。
    /// 不是本产品的订单 → null。
    /// </summary>
    public static async Task<Result?> SettleAsync(JsonElement body, string product,
        Func<bool> isLifetime, Action<string, string> remember, Func<string, Task> redeem)
    {
        PurchaseOrder? order;
        // A non-object body, a missing order, or a null parse result all yield null.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("order", out var o))
        {
            order = PurchaseOrder.FromJson(o);
            if (order is null || order.Product != product) return null;
        }
        else return null;
        remember(order.Id, "order.id");
        var activated = false;
        string? redeemError = null;
        switch (order.Status)
        {
            case PurchaseStatus.Confirmed:
                if (order.Code is { } confirmed)
                {
                    remember(confirmed, "order.code");
                    // Redeem failures are caught into RedeemError, so Activated stays false
                    // instead of throwing.
                    if (!isLifetime()) try { await redeem(confirmed); activated = true; }
                    catch (Exception e) { redeemError = e.Message; }
                }
                break;
            case PurchaseStatus.Revoked:
                // Revocation hands null under the code key.
                remember(null!, "order.code");
                break;
        }
        // The body is known to be an object here; only a string contact survives.
        var contact = body.TryGetProperty("contact", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
        return new Result(order, contact, activated, redeemError);
    }
}
