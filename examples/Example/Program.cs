// Uses the three libraries as an app would. Give the licence server's address to run the
// LicenseClient part, e.g. the stand-in's: dotnet run --project examples/Example -- http://127.0.0.1:5080/
using System.Text.Json;
using LicenseKit;
using LicenseKit.Windows;
using TypistCore;

// LicenseKit: an order and the shop's offering as the server sends them, and a token refused.
var order = PurchaseOrder.FromJson("""
    {"id":"AB23CD","product":"typist","amountFen":9900,"status":"created","method":"bank","priceAud":"A$20.00",
     "bank":{"bsb":"062-000","accountNumber":"12345678","accountName":"Typist Shop"}}
    """)!;
Console.WriteLine($"订单 {order.Id}：{order.DisplayAmount}，{OverseasStage.From(order, checkoutOpened: false)}");
var info = PurchaseInfo.FromJson(JsonDocument.Parse("""
    {"priceText":"¥99.00","wechatQR":"data:image/png;base64,AA==","methods":[{"id":"wechat"},{"id":"card"},{"id":"bank","payId":"shop@example.com"}]}
    """).RootElement);
Console.WriteLine(Describe(new PurchaseMenu(info, chineseUi: true)));
try { LicenseVerifier.Verify("not-a-token", new byte[32], "device", "typist"); }
catch (LicenseException e) { Console.WriteLine($"凭证被拒绝：{e.Error}，{e.Message}"); }

// TypistCore: a typo, a decomposed accent and an emoji typed as '?'.
const string expected = "Café ☕ time", typed = "Cafe\u0301 ? tine";
var report = FinalContentComparator.Compare(expected, typed);
foreach (var h in report.Hunks)
    Console.WriteLine($"{h.Kind}：应为 \"{expected.Substring(h.ExpectedStart, h.ExpectedLength)}\"，实为 \"{typed.Substring(h.ActualStart, h.ActualLength)}\"");
var (certain, uncertain) = FinalContentComparator.CertainModelDifferences(expected, typed, report, baselineIsFaithful: true);
Console.WriteLine($"确定的差异：{string.Join("、", certain.Hunks.Select(h => expected.Substring(h.ExpectedStart, h.ExpectedLength)))}；结果{(uncertain ? "不" : "")}确定");

// LicenseKit.Windows: a client of the licence server.
if (args is not [var server])
{
    Console.WriteLine("给出授权服务地址以运行 LicenseClient 部分，例如 http://127.0.0.1:5080/");
    return;
}
// A real app ships its licence server's Ed25519 public key; this example has none, so no token verifies.
var client = new LicenseClient(new LicenseClient.Config("typist", "TYP", LicenseClient.Config.NormalizeBaseUrl(server),
    PublicKey: new byte[32], StorageName: "TypistExample"));
client.NoteRun();
Console.WriteLine($"授权状态：{client.CurrentState().State}；兑换码格式：{client.RedeemPlaceholder}");
Console.WriteLine(Describe(new PurchaseMenu(await client.PurchaseInfoAsync(), chineseUi: false)));
var bank = await client.CreateOrderAsync("bank");
Console.WriteLine($"银行转账订单 {bank.Order.Id}：{OverseasStage.From(bank.Order, false)}");
Console.WriteLine($"确认已付款后：{OverseasStage.From((await client.ClaimOrderPaidAsync()).Order, false)}");
await client.CreateOrderAsync("card");
Console.WriteLine($"银行卡付款页：{await client.CardCheckoutAsync()}");
try { await client.RedeemAsync("TYP-ABCD-2345-WXYZ"); }
catch (LicenseClient.ServiceException e) { Console.WriteLine($"兑换被拒绝：{e.Code}，{e.Message}"); }

static string Describe(PurchaseMenu menu) =>
    $"购买页：海外付款 [{string.Join(", ", menu.Overseas)}]，微信居首 {menu.WeChatProminent}，海外付款收在链接后 {menu.OverseasBehindLink}，微信作小选项 {menu.WeChatAsSmallOption}";
