/*
 * Gives each TalentStatus its Chinese display label, as used in exports.
 */
namespace DarenAssist.Core.Domain;

public static class Labels
{
    /// <summary>
    /// An unmapped value falls back to its enum name rather than throwing.
    /// </summary>
    public static string Status(TalentStatus status) => status switch
    {
        TalentStatus.PendingAdd => "待添加",
        TalentStatus.InfoIncomplete => "信息不全",
        TalentStatus.AmbiguousManual => "待人工确认",
        TalentStatus.Requested => "已申请",
        TalentStatus.Accepted => "已通过",
        TalentStatus.Rejected => "已拒绝",
        TalentStatus.TimedOut => "已超时",
        TalentStatus.Messaged => "已发消息",
        TalentStatus.FollowingUp => "跟进中",
        TalentStatus.Deal => "已成交",
        TalentStatus.Shelved => "已搁置",
        TalentStatus.Invalid => "无效",
        TalentStatus.Untouched => "未联系",
        TalentStatus.Contacted => "已联系",
        TalentStatus.Responded => "已回复",
        TalentStatus.Cooperating => "合作中",
        TalentStatus.Blacklisted => "黑名单",
        _ => status.ToString(),
    };
}
