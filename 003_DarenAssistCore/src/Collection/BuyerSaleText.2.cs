using System;

namespace DarenAssist.Core.Collection;

/// <summary>
/// 平台 ``sale_amount_tier`` 只在达人详情里稳定出来（#5 §19）；采购侧筛选异常时会缺，
/// 但 ``sale_amount_avg`` 总有（#9 §2.3）。按平台口径同段派生，别用别的分箱 ——
/// 2026-05-12 真机核对：230 万派生成“75万-100万”，平台实际是“200万-500万”。
/// </summary>
public static class BuyerSaleText
{
    /// <summary>
    /// 平台已给就用平台原文；缺的才按平均成交派生。两个来源解析出来的收集批次合并
    /// 时都得过这一步 —— 不然采购侧读出来再拍回平台，边界金额会被跨段。
    /// </summary>
    public static string? For(BuyerItem item)
    {
        var 平台 = Normalize(item.SaleAmountTier);
        if (!string.IsNullOrWhiteSpace(平台)) return 平台;

        if (item.SaleAmountAvg is not { } 均价 || 均价 < 0) return null;
        return Derive(均价);
    }

    /// <summary>平台新界面用“万”，老批次与已经进 Rust 侧的值用 w —— 展示前拍平</summary>
    public static string? Normalize(string? tier) => string.IsNullOrWhiteSpace(tier)
        ? null
        : tier.Trim()
            .Replace("w以上", "万以上", StringComparison.OrdinalIgnoreCase)
            .Replace("w以下", "万以下", StringComparison.OrdinalIgnoreCase)
            .Replace("w-", "万-", StringComparison.OrdinalIgnoreCase)
            .Replace("w", "万", StringComparison.OrdinalIgnoreCase);

    public static string Derive(long yuan)
    {
        foreach (var (下限, 文案) in new (long 下限, string 文案)[]
        {
            (5_000_000, "500万以上"),
            (2_000_000, "200万-500万"),
            (1_000_000, "100万-200万"),
            (750_000, "75万-100万"),
            (500_000, "50万-75万"),
            (250_000, "25万-50万"),
            (100_000, "10万-25万"),
            (75_000, "7.5万-10万"),
            (50_000, "5万-7.5万"),
            (25_000, "2.5万-5万"),
            (10_000, "1万-2.5万"),
        })
        {
            if (yuan >= 下限) return 文案;
        }
        return "1万以下";
    }
}
