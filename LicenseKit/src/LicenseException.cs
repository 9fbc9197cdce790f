namespace LicenseKit;

/// <summary>凭证未通过校验；Message 可直接展示给用户。</summary>
public sealed class LicenseException(LicenseError error) : Exception(MessageFor(error))
{
    public LicenseError Error { get; } = error;

    /// <summary>
    /// Malformed and any undefined value cast to LicenseError both get the format message.
    /// </summary>
    private static string MessageFor(LicenseError error) => error switch
    {
        LicenseError.BadSignature => LicenseLoc.T("许可信息签名无效"),
        LicenseError.WrongDevice => LicenseLoc.T("许可信息不属于这台设备"),
        LicenseError.WrongProduct => LicenseLoc.T("许可信息不属于本产品"),
        LicenseError.UnsupportedVersion => LicenseLoc.T("许可信息版本较新，请升级应用后再试"),
        _ => LicenseLoc.T("许可信息格式不正确"),
    };
}
