namespace LicenseKit;

/// <summary>
/// 面向用户的文字。源文即代码中的中文，项目不带译文，所以原样返回。
/// </summary>
public static class LicenseLoc
{
    public static string T(string text) => text;

    /// <summary>
    /// Uses the current culture. A format whose placeholders outnumber the arguments throws
    /// FormatException.
    /// </summary>
    public static string F(string format, params object?[] args) => string.Format(format, args);

    /// <summary>服务器给出的说明；说明为空时给出带错误码的通用提示。</summary>
    public static string ServerMessage(string code, string message) =>
        string.IsNullOrEmpty(message) ? F("授权服务拒绝了请求（{0}）", code) : message;
}
