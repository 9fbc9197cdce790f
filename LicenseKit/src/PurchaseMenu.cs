namespace LicenseKit;

/// <summary>
/// The buy page's overseas menu: which methods this offering can take, and how the page shapes
/// itself around the buyer's language.
/// </summary>
/// <remarks>
/// <para>
/// Pure - no HTTP, templates or translations - and constructed from a
/// <see cref="PurchaseInfo"/>. <see cref="Overseas"/> lists card before bank;
/// <see cref="WeChatProminent"/> is set for a Chinese page or when no overseas method is offered.
/// </para>
/// </remarks>
public sealed record PurchaseMenu
{
    /// <summary>
    /// Builds the menu off an offering's advertised billing detail.
    /// </summary>
    /// <param name="info">The offering's <c>"info"</c> block; <see langword="null"/> when none was advertised.</param>
    /// <param name="chineseUi">Whether the page is shown in Chinese.</param>
    /// <remarks>
    /// <para>
    /// For a Chinese page the WeChat QR leads and the overseas methods sit behind a link; with no
    /// overseas method at all the WeChat QR leads alone.
    /// </para>
    /// </remarks>
    public PurchaseMenu(PurchaseInfo? info, bool chineseUi)
    {
        // Card is added before bank, which is what gives Overseas its card-before-bank order.
        var overseas = new List<OrderMethod>();

        // Comparing with true treats a null info as not offering card.
        if (info?.OffersCard == true)
        {
            overseas.Add(OrderMethod.Card);
        }

        if (info?.Bank is not null)
        {
            overseas.Add(OrderMethod.Bank);
        }

        Overseas = overseas;

        // WeChatAsSmallOption is only set in the else branch, so it is never true alongside
        // WeChatProminent.
        if (chineseUi || overseas.Count == 0)
        {
            // Chinese page, or no overseas payment at all: the WeChat option leads.
            WeChatProminent = true;
            // With no overseas methods there is nothing to hide, so a Chinese page with an empty
            // list gets no link.
            OverseasBehindLink = chineseUi && overseas.Count > 0;
        }
        else
        {
            WeChatAsSmallOption = info?.OffersWechat == true;
        }
    }

    /// <summary>The overseas methods on offer, card before bank.</summary>
    public IReadOnlyList<OrderMethod> Overseas { get; }

    /// <summary>The WeChat QR leads the page.</summary>
    public bool WeChatProminent { get; }

    /// <summary>A Chinese page that still sells overseas: the overseas methods hide behind a link.</summary>
    public bool OverseasBehindLink { get; }

    /// <summary>A non-Chinese page with overseas methods whose offering also takes WeChat: the QR is shown as the smaller option.</summary>
    public bool WeChatAsSmallOption { get; }
}
