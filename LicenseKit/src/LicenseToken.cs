namespace LicenseKit;

/// <summary>已验签的授权凭证载荷，由 <see cref="LicenseVerifier.Verify"/> 生成。</summary>
public sealed record LicenseToken
{
    /// <summary>
    /// Every property is required, so a token cannot be built partly filled. Record equality
    /// compares all of them.
    /// </summary>
    public required int Version { get; init; }
    public required string Product { get; init; }
    public required string Subject { get; init; }
    public required string DeviceHash { get; init; }
    public required LicensePlan Plan { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    /// <summary>此时刻之前无需联网刷新；之后进入离线宽限。</summary>
    public required DateTimeOffset RefreshBy { get; init; }
    /// <summary>授权期限（不含此时刻）。</summary>
    public required DateTimeOffset EntitlementEnd { get; init; }
    public required string TokenId { get; init; }
}
