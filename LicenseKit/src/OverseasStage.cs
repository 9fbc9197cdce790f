namespace LicenseKit;

/// <summary>
/// Where an overseas order stands right now, in the language the buyer sees.
/// </summary>
/// <remarks>
/// <para>
/// This is the page-facing reading of a <see cref="PurchaseOrder"/>, shaped to carry what each
/// state needs. A card order carries whether the hosted checkout has been opened; a bank order
/// carries the bank transfer details.
/// </para>
/// <para>
/// Nothing here knows about HTTP, templates or languages. Turn a stage into markup with an
/// exhaustive <c>pattern switch</c> - the cases are closed by design.
/// </para>
/// </remarks>
public abstract record OverseasStage
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a pattern switch over them
    /// stays exhaustive.
    /// </summary>
    OverseasStage()
    {
    }

    /// <summary>
    /// Reads the page state off an order, or <see langword="null"/> when there is no order or
    /// the order has no payment method.
    /// </summary>
    /// <param name="checkoutOpened">
    /// Whether the buyer has already opened the card provider's checkout for this order. It only
    /// goes into a <see cref="Card"/> stage, never decides which stage it is - every other fact
    /// comes off the record.
    /// </param>
    public static OverseasStage? From(PurchaseOrder order, bool checkoutOpened)
    {
        // A missing order and an order with no method both yield null rather than a stage.
        if (order?.Method is not { } method)
        {
            return null;
        }

        // Arm order sets precedence. Terminal statuses win over everything, review beats pending,
        // and pending beats a claim. Only after those does the method pick card or bank. So a
        // claimed order under review shows PaymentReview, and any method other than Card falls
        // through to BankTransfer.
        return order.Status switch
        {
            PurchaseStatus.Confirmed => new Confirmed(),
            PurchaseStatus.Rejected => new Rejected(),
            PurchaseStatus.Revoked => new Revoked(),
            _ when order.PaymentReview => new PaymentReview(),
            _ when order.PaymentPending => new CardProcessing(),
            PurchaseStatus.Claimed => new AwaitingSeller(),
            _ when method is OrderMethod.Card => new Card(checkoutOpened),
            _ => new BankTransfer(order.Bank)
        };
    }

    /// <summary>Card: the hosted checkout is waiting on the buyer.</summary>
    /// <param name="Opened">The buyer has opened the hosted checkout.</param>
    public sealed record Card(bool Opened) : OverseasStage;

    /// <summary>Card payment pending - the payment is in flight.</summary>
    public sealed record CardProcessing : OverseasStage;

    /// <summary>The payment is under review.</summary>
    public sealed record PaymentReview : OverseasStage;

    /// <summary>Bank: waiting for the transfer to arrive.</summary>
    /// <param name="Details">The order's bank transfer details.</param>
    public sealed record BankTransfer(BankTransferDetails Details) : OverseasStage;

    /// <summary>Claimed and handed to the shop.</summary>
    public sealed record AwaitingSeller : OverseasStage;

    /// <summary>The order was confirmed. Terminal.</summary>
    public sealed record Confirmed : OverseasStage;

    /// <summary>The order was rejected. Terminal.</summary>
    public sealed record Rejected : OverseasStage;

    /// <summary>The order was revoked. Terminal.</summary>
    public sealed record Revoked : OverseasStage;
}
