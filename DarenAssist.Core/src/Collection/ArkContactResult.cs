namespace DarenAssist.Core.Collection;

/// <summary>
/// The outcome of one buyer's contact query: the permission step, then the contact values that the
/// permitted channels returned. Error codes carry the step, such as "permission-http-429".
/// </summary>
public sealed record ArkContactResult(bool Success, string? Error, string? Phone, string? Wechat)
{
    public string? Diagnosis { get; init; }
    public bool TelephoneAllowed { get; init; }
    public bool WechatAllowed { get; init; }
    public bool PermissionSkipped { get; init; }

    public static ArkContactResult Ok(string? phone, string? wechat, string? diagnostic) =>
        new(true, null, Clean(phone), Clean(wechat)) { Diagnosis = diagnostic };

    public static ArkContactResult Fail(string error) => new(false, error, null, null);

    public bool HasContact => Phone is not null || Wechat is not null;

    /// <summary>The contact step finished: a contact, none found, or no channel allowed.</summary>
    public bool CanContinueWithSquareDetails => Success;

    /// <summary>Why a query that did not finish stops the collection; null when it finished.</summary>
    public string? CollectionStopReason => Success ? null
        : Error is { } e && e.EndsWith("http-429", StringComparison.Ordinal) ? "千帆详情请求已达到平台频率限制，请稍后再采集。"
        : Error is { } a && (a.EndsWith("http-401", StringComparison.Ordinal) || a.EndsWith("http-403", StringComparison.Ordinal))
            ? "千帆商家会话已失效，请在千帆登录后再采集。"
        : $"联系方式查询未完成（{Error}）";

    /// <summary>Outcome and error code only, never a contact value.</summary>
    public string SafeDiagnostic => !Success ? $"未完成 · {Error}"
        : (HasContact ? $"已取得（{(Phone is null ? "" : "手机")}{(Phone is not null && Wechat is not null ? "、" : "")}{(Wechat is null ? "" : "微信")}）"
            : PermissionSkipped ? "无查看权限，已跳过" : "未返回联系方式")
          + (string.IsNullOrEmpty(Diagnosis) ? "" : $" · {Diagnosis}");

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
