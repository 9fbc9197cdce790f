namespace LicenseKit;

/// <summary>判定授权状态时的时间容差与离线宽限。</summary>
/// <param name="ClockTolerance">本机时间早于上次运行时间多少以内仍算正常。</param>
/// <param name="OfflineGrace">过了刷新时间后还可离线使用多久。</param>
public sealed record LicensePolicy(TimeSpan ClockTolerance, TimeSpan OfflineGrace)
{
    /// <summary>
    /// Five minutes of clock tolerance and seven days of offline use after RefreshBy.
    /// </summary>
    public static LicensePolicy Standard { get; } = new(TimeSpan.FromMinutes(5), TimeSpan.FromDays(7));
}
