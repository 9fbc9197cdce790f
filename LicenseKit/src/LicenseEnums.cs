/*
 * Declares the license error, plan, purchase-status and payment-method enums, each with explicit
 * numeric values.
 */
namespace LicenseKit;

public enum LicenseError
{
    Malformed = 0,
    BadSignature = 1,
    WrongDevice = 2,
    WrongProduct = 3,
    UnsupportedVersion = 4,
}

public enum LicensePlan
{
    Trial = 0,
    Subscription = 1,
    Lifetime = 2,
}

/// <summary>
/// Settlement acts only on Confirmed and Revoked; other statuses return the order untouched.
/// </summary>
public enum PurchaseStatus
{
    Created = 0,
    Claimed = 1,
    Confirmed = 2,
    Rejected = 3,
    Revoked = 4,
}

public enum OrderMethod
{
    Card = 0,
    Bank = 1,
}
