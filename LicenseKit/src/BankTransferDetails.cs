using System.Text.Json;
using System.Text.RegularExpressions;

namespace LicenseKit;

public sealed record BankTransferDetails(
    string? PayId,
    string? Bsb,
    string? AccountNumber,
    string? AccountName)
{
    // From a single methods[] entry; null when it carries no usable detail (no PayID and either
    // no BSB or no account number). The bank account holder comes from `accountName`; the PayID
    // is an alternative to the BSB and account number. The PayID is capped at 100 characters;
    // the BSB must read ddd-ddd and the account number must be digits only.
    public static BankTransferDetails? FromJson(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object) return null;
        var payId = PurchaseText.Clean(ReadStringProperty(json, "payId"), 100);
        var rawBsb = PurchaseText.Clean(ReadStringProperty(json, "bsb"), 7);
        // The cap of 7 is the length of ddd-ddd. An unhyphenated "123456" fails the pattern.
        var bsb = rawBsb is not null && Regex.IsMatch(rawBsb, @"^[0-9]{3}-[0-9]{3}$") ? rawBsb : null;
        var rawAcct = PurchaseText.Clean(ReadStringProperty(json, "accountNumber"), 20);
        var acctNo = rawAcct is not null && Regex.IsMatch(rawAcct, @"^[0-9]+$") ? rawAcct : null;
        // The account name alone never makes the entry usable.
        var acctName = PurchaseText.Clean(ReadStringProperty(json, "accountName"), 100);
        // Without both a valid BSB and account number, neither is kept.
        if (bsb is null || acctNo is null)
        {
            // Half a pair is dropped too. A valid BSB with accountNumber "12 34" keeps neither,
            // leaving only any PayID.
            bsb = null;
            acctNo = null;
        }

        // After the reset above, a null BSB means a null account number too, so this one check
        // covers both.
        if (payId is null && bsb is null) return null;
        return new BankTransferDetails(payId, bsb, acctNo, acctName);
    }

    // The string value of a property; null when absent or not a string.
    internal static string? ReadStringProperty(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }
}
