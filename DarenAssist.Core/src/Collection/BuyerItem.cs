namespace DarenAssist.Core.Collection;

/// <summary>One buyer read from the platform's buyer square. Amounts are in yuan.</summary>
public sealed record BuyerItem(string DarenId, string Name)
{
    public long? Followers { get; init; }
    public string? SaleAmountTier { get; init; }
    public long? SaleAmountAvg { get; init; }
    public string? Avatar { get; init; }
}

public sealed record CollectionDedupResult(IReadOnlyList<BuyerItem> Pending, int ServerKnown, int Skipped);
