/*
 * Turns a buyer's sales amount into a tier label. A stored tier string wins after its "w" unit is
 * rewritten as "万", and only when that is blank is a label derived from a non-negative average.
 */
namespace DarenAssist.Core.Collection;

public static class BuyerSaleText
{
    public static string? For(BuyerItem item)
    {
        var stored = Normalize(item.SaleAmountTier);
        if (!string.IsNullOrWhiteSpace(stored)) return stored;
        // A null or negative average gives no label.
        return item.SaleAmountAvg is { } yuan and >= 0 ? Derive(yuan) : null;
    }

    public static string? Normalize(string? tier)
    {
        if (string.IsNullOrWhiteSpace(tier)) return null;
        return tier.Trim()
            .Replace("w以上", "万以上", StringComparison.OrdinalIgnoreCase)
            .Replace("w以下", "万以下", StringComparison.OrdinalIgnoreCase)
            .Replace("w-", "万-", StringComparison.OrdinalIgnoreCase)
            .Replace("w", "万", StringComparison.OrdinalIgnoreCase);
    }

    public static string Derive(long yuan)
    {
        // Thresholds run from highest down, so the first one reached wins: 80000 passes every row
        // above 75000 and returns "7.5万-10万".
        foreach (var (min, title) in new[]
        {
            (5000000L, "500万以上"),
            (2000000L, "200万-500万"),
            (1000000L, "100万-200万"),
            (750000L, "75万-100万"),
            (500000L, "50万-75万"),
            (250000L, "25万-50万"),
            (100000L, "10万-25万"),
            (75000L, "7.5万-10万"),
            (50000L, "5万-7.5万"),
            (25000L, "2.5万-5万"),
            (10000L, "1万-2.5万")
        })
        {
            if (yuan >= min) return title;
        }
        // Amounts under 10000, zero included, reach this fallback.
        return "1万以下";
    }
}

public sealed record BuyerSquareSlice(IReadOnlyList<BuyerItem> Buyers, int Pages, bool Partial, string? Error);
