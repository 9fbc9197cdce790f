/*
 * Immutable payment choice record; instances compare equal by Method, Label and Qr values.
 */
namespace LicenseKit;

public sealed record PaymentOption(string Method, string Label, string Qr);
