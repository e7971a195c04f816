using System.Globalization;
using System.Text.Json.Serialization;
using DarenAssist.Core.Scheduling;

namespace DarenAssist.Core.Collection;

public enum XhsRoundEnd { Finished, Completed, Failed, RateLimited, AuthenticationRequired }

public sealed record ContinuousDecision(bool Continue, bool RestartFromFirstPage, TimeSpan Delay);

/// <summary>How a continuous collection classifies a person it could not finish and paces its rounds.</summary>
public static class XhsContinuousPolicy
{
    /// <summary>A buyer handled within this span is not queried again by continuous rounds.</summary>
    public static readonly TimeSpan RetryNoContactAfter = TimeSpan.FromDays(7);
    public const int FinishedPauseSeconds = 30;
    public const int CompletedWaitMinutes = 30;
    public const int RateLimitCooldownMinutes = 10;
    public const int RateLimitCooldownSteps = 6;
    public const int FailurePauseSeconds = 60;
    public const int FailurePauseSteps = 10;
    public const int FailuresBeforeRestart = 3;
    /// <summary>A round that processed this many people before a rate limit starts a new streak.</summary>
    public const int RateLimitStreakResetProcessed = 5;

    /// <summary>The end that a person's unfinished outcome forces on the round; null when the round may skip the person.</summary>
    public static XhsRoundEnd? RoundEndFor(string? error, bool success, bool hasContact, bool canContinueWithSquareDetails,
        bool telephoneAllowed, bool wechatAllowed, string? detailStopReason, string rateLimitText, string sessionExpiredText)
    {
        var contactError = success ? "" : error ?? "";
        if (contactError.EndsWith("http-429", StringComparison.Ordinal) || detailStopReason == rateLimitText)
            return XhsRoundEnd.RateLimited;
        if (contactError.EndsWith("http-401", StringComparison.Ordinal) || contactError.EndsWith("http-403", StringComparison.Ordinal) ||
            detailStopReason == sessionExpiredText)
            return XhsRoundEnd.AuthenticationRequired;
        return null;
    }

    /// <summary>The streaks count the rounds before this one that ended the same way.</summary>
    public static ContinuousDecision Decide(XhsRoundEnd end, int processed, int rateStreak, int errorStreak)
    {
        switch (end)
        {
            case XhsRoundEnd.AuthenticationRequired: return new(false, false, TimeSpan.Zero);
            case XhsRoundEnd.Finished: return new(true, false, TimeSpan.FromSeconds(FinishedPauseSeconds));
            case XhsRoundEnd.Completed: return new(true, true, TimeSpan.FromMinutes(CompletedWaitMinutes));
            case XhsRoundEnd.RateLimited:
                var rate = processed >= RateLimitStreakResetProcessed ? 0 : rateStreak;
                return new(true, false, TimeSpan.FromMinutes(RateLimitCooldownMinutes * Math.Min(rate + 1, RateLimitCooldownSteps)));
            default:
                var errors = processed > 0 ? 0 : errorStreak;
                return new(true, errors + 1 >= FailuresBeforeRestart,
                    TimeSpan.FromSeconds(FailurePauseSeconds * Math.Min(errors + 1, FailurePauseSteps)));
        }
    }
}

public static class CollectionFailureMessage
{
    public static string ForList(string error) => error switch
    {
        "http-401" or "http-403" => "千帆商家会话已失效或没有买手广场权限，请在千帆登录并检查商家权限后再采集。",
        "http-429" => "千帆限制了请求频率，请稍后再采集。",
        "platform-failure" => "千帆平台返回失败，可能是请求过于频繁，请稍后再采集。",
        "timeout" or "scope-changed" => "读取买手列表超时或广场页面已切换，请等待当前列表加载后再开始。",
        _ => $"读取千帆买手列表失败（{error}），请刷新买手广场后重试。"
    };
}

/// <summary>Progress of the last collection run, kept in settings so a restart can report it.</summary>
public sealed record CollectionRunReceipt(string State, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt, int MaximumPeople,
    int Pages, int Attempted, int Added, int Updated, int Skipped, int Failed, int PermissionSkipped, int Empty, string Conclusion)
{
    public int DetailOnlySaved { get; init; }
    public int IndependentDetailsSaved { get; init; }

    [JsonIgnore]
    public string Readable => $"{Conclusion} · 读取 {Pages} 页 · 已查询 {Attempted}/{MaximumPeople} · 新增 {Added} / 更新 {Updated}" +
        $" · 独立详情 {IndependentDetailsSaved} / 仅广场资料 {DetailOnlySaved} · 跳过 {Skipped} · 无权限 {PermissionSkipped} · 无联系方式 {Empty} · 失败 {Failed}";

    [JsonIgnore]
    public string Recovery => State == "running"
        ? $"上次任务（{StartedAt.ToLocalTime():yyyy-MM-dd HH:mm} 开始）未正常结束：已查询 {Attempted} 位，本地已保存新增 {Added} / 更新 {Updated}，" +
          "结果保留。请在达人库核对，再打开买手广场重新开始。"
        : $"上次任务（{UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}）：{Readable}";
}

/// <summary>The daily start; a missed time is not made up and a claimed day is skipped.</summary>
public sealed record DailyCollectionSchedule(bool Enabled, int Hour, int Minute, int MaximumPeople, bool ExcludeLowSales,
    bool ServerDedup, int PageLimit)
{
    public const int StartWindowMinutes = 5;

    [JsonIgnore]
    public bool IsValid => Hour is >= 0 and < 24 && Minute is >= 0 and < 60 &&
        MaximumPeople is >= 1 and <= 2000 && PageLimit is >= 1 and <= 100;

    /// <param name="lastClaimedDate">The local "yyyy-MM-dd" date of the last claimed run.</param>
    public ScheduledStartDecision Decide(DateTime now, string? lastClaimedDate)
    {
        if (!Enabled || !IsValid) return ScheduledStartDecision.Inactive;
        if (lastClaimedDate == now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) return ScheduledStartDecision.Skipped;
        var at = now.Date.AddHours(Hour).AddMinutes(Minute);
        return now < at ? ScheduledStartDecision.Waiting
            : now < at.AddMinutes(StartWindowMinutes) ? ScheduledStartDecision.Start : ScheduledStartDecision.Expired;
    }

    public bool IsDue(DateTime now, string? lastClaimedDate) => Decide(now, lastClaimedDate) == ScheduledStartDecision.Start;
}
