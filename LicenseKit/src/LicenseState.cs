namespace LicenseKit;

/// <summary>
/// 本机当前的授权状态，由 <see cref="LicenseEvaluator.State"/> 判定。
/// </summary>
public abstract record LicenseState
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a pattern switch over them
    /// stays exhaustive.
    /// </summary>
    LicenseState()
    {
    }

    /// <summary>没有授权凭证。</summary>
    public sealed record None : LicenseState;

    /// <summary>需要联网刷新后才能使用。</summary>
    /// <param name="Reason">给用户看的原因。</param>
    public sealed record NeedsRefresh(string Reason) : LicenseState;

    /// <summary>授权已到期。</summary>
    public sealed record Expired(DateTimeOffset End) : LicenseState;

    /// <summary>试用中。</summary>
    public sealed record Trial(DateTimeOffset End, int DaysLeft) : LicenseState;

    /// <summary>订阅有效。</summary>
    public sealed record Active(DateTimeOffset End) : LicenseState;

    /// <summary>永久授权。</summary>
    public sealed record Lifetime : LicenseState;

    /// <summary>已过刷新时间，仍在离线宽限期内。</summary>
    /// <param name="Until">宽限截止时间，不晚于 End。</param>
    public sealed record OfflineGrace(DateTimeOffset Until, DateTimeOffset End) : LicenseState;
}
