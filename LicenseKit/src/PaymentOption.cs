using System.Text.Json;
using BCCrypto = Org.BouncyCastle.Crypto;
using BCAgreement = Org.BouncyCastle.Crypto.Agreement;
using BCEC = Org.BouncyCastle.Crypto.EC;
using BCGenerators = Org.BouncyCastle.Crypto.Generators;
using BCParams = Org.BouncyCastle.Crypto.Parameters;
using BCSec = Org.BouncyCastle.Security;

namespace LicenseKit;

/// <summary>
/// Record equality compares Method, Label and Qr, so identical options match.
/// </summary>
public sealed record PaymentOption(string Method, string Label, string Qr);
