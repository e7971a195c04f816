/*
 * Covers three small pieces of collection logic. It checks how a buyer list is deduplicated
 * against local completion and server-known ids, how the receipt broker matches FETCH messages to
 * registered waits, and how sale text is chosen from a tier or an average.
 */
using System.IO;
using DarenAssist.Core.Collection;
using Xunit;

namespace ElnoTix.Tests;

public class CollectionBasicsTests
{
    [Fact]
    public async Task DedupSkipsServerKnownAndLocallyCompleteBuyers()
    {
        var buyers = new[] { new BuyerItem("a", "A"), new BuyerItem("b", "B"), new BuyerItem("c", "C"), new BuyerItem("a", "A2") };
        // Four inputs, including a repeated "a". "b" is locally complete and the server reports
        // "c". The result is one pending buyer, one counted as server-known and two skipped.
        var result = await CollectionDedup.ResolveAsync(buyers, true, id => id == "b",
            (_, _) => Task.FromResult(new HashSet<string> { "c" }));
        Assert.Equal(["a"], result.Pending.Select(x => x.DarenId));
        Assert.Equal((1, 2), (result.ServerKnown, result.Skipped));

        // A server answer naming an id that was not among the buyers asked about is refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => CollectionDedup.ResolveAsync(buyers, true, _ => false,
            (_, _) => Task.FromResult(new HashSet<string> { "zzz" })));
    }

    [Fact]
    public async Task ReceiptBrokerCompletesOnlyItsOwnReceipts()
    {
        var broker = new FetchReceiptBroker();
        // The test host's own netstandard.dll maps ValueTuple elsewhere than mscorlib, so the pair is read late-bound.
        var receipt = ((dynamic)broker).Register();
        string id = receipt.Item1;
        Task<string> task = receipt.Item2;
        // A message without the FETCH prefix is not consumed. A malformed id, or an id that was
        // never registered, is consumed but completes nothing.
        Assert.False(broker.TryConsume("BUYER_READY"));
        Assert.True(broker.TryConsume("FETCH:not-an-id:body"));
        Assert.True(broker.TryConsume($"FETCH:{new string('0', 32)}:body"));
        Assert.False(task.IsCompleted);
        // Only the registered id completes its task. The task's result is the text after the
        // second colon, and nothing stays pending afterwards.
        Assert.True(broker.TryConsume($"FETCH:{id}:{{\"ok\":1}}"));
        Assert.Equal("{\"ok\":1}", await task);
        Assert.Equal(0, broker.PendingCount);
    }

    [Fact]
    public void SaleTextPrefersPlatformTierThenDerives()
    {
        // A platform tier wins over the average. It is trimmed, and "w" becomes "万".
        Assert.Equal("10万-25万", BuyerSaleText.For(new BuyerItem("a", "A") { SaleAmountTier = " 10w-25w ", SaleAmountAvg = 1 }));
        // Averages fall into buckets: 75,000 maps to 7.5万-10万, 9,999 maps to under 1万, and a
        // negative average yields null.
        Assert.Equal("7.5万-10万", BuyerSaleText.For(new BuyerItem("a", "A") { SaleAmountAvg = 75_000 }));
        Assert.Equal("1万以下", BuyerSaleText.For(new BuyerItem("a", "A") { SaleAmountAvg = 9_999 }));
        Assert.Null(BuyerSaleText.For(new BuyerItem("a", "A") { SaleAmountAvg = -1 }));
    }
}
