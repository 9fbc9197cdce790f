using System.Text.Json;

namespace LicenseKit.Windows;

/// <summary>The server's count of free uses left on this device.</summary>
public sealed record FreeUseStatus(int Remaining)
{
    /// <summary>Reads "remaining", a whole number of 0 or more; null otherwise.</summary>
    public static FreeUseStatus? FromJson(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("remaining", out var r) &&
        r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var n) && n >= 0 ? new FreeUseStatus(n) : null;
}

/// <summary>One consumed free use: its verified trial token and the status after it.</summary>
public sealed record FreeUseGrant(LicenseToken Token, FreeUseStatus Status)
{
    /// <summary>Null unless the token is a trial, since a free use never grants more.</summary>
    public static FreeUseGrant? From(LicenseToken token, FreeUseStatus status) =>
        token.Plan == LicensePlan.Trial ? new FreeUseGrant(token, status) : null;
}
