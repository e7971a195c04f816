using System.Text.Json;
using System.Windows.Forms;
using DarenAssist.App;
using DarenAssist.Core.Collection;
using Xunit;

namespace ElnoTix.Tests;

/// <summary>CollectPanel on the WebView2 stand-in (Chromium) against stubs/ArkSite serving this test's buyers.</summary>
[Collection("VELTAVEL_BASE_URL")]
public class CollectStandInTests
{
    /// <summary>
    /// 20 fixed hex characters plus the index as four lowercase hex digits. For example, Id(25)
    /// ends in "0019".
    /// </summary>
    private static string Id(int i) => $"65a1f0c2e4b0a1b2c3d4{i:x4}";

    [Fact]
    public void SquareSnapshotPagesContactsDetailsAndRateLimit()
    {
        using var folder = new TempFolder();
        // Buyer 2 allows neither channel, buyer 3 allows the phone only, and buyer 4 carries
        // contact status 429. Followers are 1000 * i, so buyer 25 has 25000.
        var buyers = Enumerable.Range(1, 25).Select(i => new Dictionary<string, object?>
        {
            ["id"] = Id(i), ["name"] = $"买手{i}", ["followers"] = 1000 * i, ["saleAmountTier"] = "10万-25万", ["saleAmountAvg"] = 150000,
            ["telephoneAllowed"] = i != 2, ["wechatAllowed"] = i is not (2 or 3), ["telephone"] = $"1380000{i:0000}", ["wechat"] = $"wx_{i}",
            ["contactStatus"] = i == 4 ? 429 : null, ["metrics"] = new Dictionary<string, string> { ["总销售额"] = $"{i}万" },
        }).ToList();
        File.WriteAllText(folder.File("buyers.json"), JsonSerializer.Serialize(new { buyers }));
        using var site = new StandIn("ArkSite", "https", $"--data \"{folder.File("buyers.json")}\"");
        // Set before the panel creates its browser, so that the arguments are in place when
        // WebView2 starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
            $"--host-resolver-rules=MAP ark.xiaohongshu.com 127.0.0.1:{site.Port} --ignore-certificate-errors");
        UiThread.Run(async () =>
        {
            using var form = new Form { Width = 1000, Height = 700 };
            var panel = new CollectPanel(folder.File("browser")) { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            // Polls up to 300 times at 200 ms intervals, about one minute, before the readiness
            // assertion.
            for (var i = 0; i < 300 && !panel.HasReadyBuyerSquare; i++) await Task.Delay(200);
            Assert.True(panel.HasReadyBuyerSquare);

            var request = await panel.GetRememberedBuyerRequestAsync();
            Assert.Equal("POST", request!.Method);
            // Page 2 holds ids 21 to 25, the last five of 25 buyers, which shows the remembered
            // request asks for 20 per page.
            var page = await panel.FetchBuyerPageAsync(request, 2);
            Assert.True(page.Success, page.Error);
            Assert.Equal(Enumerable.Range(21, 5).Select(Id), page.Page!.BuyerItems.Select(b => b.DarenId));
            Assert.Equal(25000, page.Page.BuyerItems.Last().Followers);

            var both = await panel.FetchArkContactAsync(Id(1));
            Assert.Equal(("13800000001", "wx_1"), (both.Phone, both.Wechat));
            var phoneOnly = await panel.FetchArkContactAsync(Id(3));
            Assert.Equal(("13800000003", null), (phoneOnly.Phone, phoneOnly.Wechat));
            // Buyer 2 allows neither channel, so the lookup is marked PermissionSkipped instead of
            // returning contacts.
            Assert.True((await panel.FetchArkContactAsync(Id(2))).PermissionSkipped);

            // The detail for buyer 21 carries that buyer's metric value, "21万", in SalesJson.
            var detail = await panel.ReadBuyerDetailAsync(page.Page.BuyerItems[0], default);
            Assert.Contains("21万", detail!.SalesJson);

            // Buyer 4's 429 contact status must be classified by RoundEndFor as RateLimited.
            var limited = await panel.FetchArkContactAsync(Id(4));
            Assert.Equal(XhsRoundEnd.RateLimited, XhsContinuousPolicy.RoundEndFor(limited.Error, limited.Success, limited.HasContact,
                limited.CanContinueWithSquareDetails, limited.TelephoneAllowed, limited.WechatAllowed, panel.BuyerDetailStopReason,
                CollectPanel.BuyerDetailRateLimit, CollectPanel.BuyerDetailSessionExpired));
            form.Close();
        });
    }
}
