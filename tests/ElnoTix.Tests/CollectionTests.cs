/*
 * Checks the pure parts of buyer collection. These are response parsing, the paged square reader,
 * rewriting of paging keys in a captured request, the endpoint URL policy, contact permission
 * filtering, round-end classification and pacing, the daily schedule window, and JSON
 * round-tripping of a run receipt. Square builds a fake page fetcher whose last page, page size
 * and failing page are chosen per case. Every page from it reports more to come, so only a short
 * page, a limit or a failure can end a read.
 */
using System.Text.Json;
using DarenAssist.Core.Collection;
using DarenAssist.Core.Scheduling;
using Xunit;

namespace ElnoTix.Tests;

public class CollectionTests
{
    /// <summary>
    /// Buyer-square endpoint URL accepted by the rewriter and treated as non-outbound by the
    /// policy.
    /// </summary>
    const string Buyers = "https://ark.xiaohongshu.com/app_api/edith/distribution/distributor-square/live/buyers";

    [Fact]
    public void ParserReadsNestedAndFlatRowsAndRefusesFailures()
    {
        object? shape = null;
        // The ??= keeps only the first shape reported. The test then checks that no buyer name
        // leaked into it.
        ArkBuyerParser.ItemShapeObserver = s => shape ??= s;
        var body = """
            {"success":true,"data":{"distributor_info_list":[
            {"distributor_data_info":{"distributor_id":" a1 ","distributor_name":"甲","fans_num":1200,"sale_amount_tier":"10w-25w","sale_amount_avg":80000,"avatar":"https://img/x.png"}},
            {"host_id":"h2","distributor_name":"乙","avatar":"http://img/y.png"},
            {"distributor_name":"无标识"}],"has_more":false}}
            """;
        // Nested distributor_data_info rows and flat host_id rows both parse, and the id is
        // trimmed. A row without any id is dropped, and an http avatar becomes null while https is
        // kept.
        Assert.True(ArkBuyerParser.TryParse(body, out var page, out _));
        ArkBuyerParser.ItemShapeObserver = null;
        Assert.Equal(["a1", "h2"], page!.BuyerItems.Select(b => b.DarenId));
        Assert.Equal(new BuyerItem("a1", "甲") { Followers = 1200, SaleAmountTier = "10w-25w", SaleAmountAvg = 80000, Avatar = "https://img/x.png" }, page.BuyerItems[0]);
        Assert.Null(page.BuyerItems[1].Avatar);
        Assert.False(page.HasMore);
        Assert.DoesNotContain("甲", JsonSerializer.Serialize(shape));

        // success false gives the error "platform-failure". A non-JSON body still yields some
        // error text.
        Assert.False(ArkBuyerParser.TryParse("""{"success":false,"data":{"distributor_info_list":[]}}""", out _, out var error));
        Assert.Equal("platform-failure", error);
        Assert.False(ArkBuyerParser.TryParse("<html>", out _, out error));
        Assert.NotNull(error);
    }

    /// <summary>
    /// Pages count from 1, so the default failAt of 0 never fails. Every page before lastPage holds
    /// perPage items and lastPage holds half. Ids take the form "page-index".
    /// </summary>
    static Func<int, CancellationToken, Task<BuyerFetchResult>> Square(int lastPage, int perPage = 20, int failAt = 0) =>
        (page, _) => Task.FromResult(page == failAt ? BuyerFetchResult.Fail("http-429")
            : BuyerFetchResult.Ok(new BuyerPage(Enumerable.Range(0, page == lastPage ? perPage / 2 : perPage)
                .Select(i => new BuyerItem($"{page}-{i}", "n")).ToList(), true)));

    [Fact]
    public async Task ReaderStopsAtCapListEndPageLimitOrFailure()
    {
        // The cap of 30 stops the read on page 2: 20 items plus 10 of the second 20. Partial is
        // set because the cap, not the list end, ended the read.
        var capped = await BuyerSquareReader.ReadAsync(30, 20, 10, Square(5), default);
        Assert.Equal((30, 2, true, (string?)null), (capped.Buyers.Count, capped.Pages, capped.Partial, capped.Error));

        // The sixth argument starts the read at page 2, and the filter drops ids ending in "-0".
        // Page 2 gives 19 and the short page 3 gives 9. The short page ends the list, so Partial
        // is false and Pages reports page 3.
        var ended = await BuyerSquareReader.ReadAsync(100, 20, 10, Square(3), default, 2, b => !b.DarenId.EndsWith("-0"));
        Assert.Equal((19 + 9, 3, false), (ended.Buyers.Count, ended.Pages, ended.Partial));

        // Starting at page 3 with a limit of 5 pages reads pages 3 to 7, giving 5 * 20 = 100
        // buyers. The limit stopped it, so Partial is true.
        var limited = await BuyerSquareReader.ReadAsync(1000, 20, 5, Square(50), default, 3);
        Assert.Equal((100, 7, true), (limited.Buyers.Count, limited.Pages, limited.Partial));

        // Pages 1 to 3 give 60 buyers, then page 4 fails. The fetch error is carried through as
        // Error, and Pages reports the failed page.
        var failed = await BuyerSquareReader.ReadAsync(1000, 20, 10, Square(9, failAt: 4), default);
        Assert.Equal((60, 4, true, "http-429"), (failed.Buyers.Count, failed.Pages, failed.Partial, failed.Error));

        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BuyerSquareReader.ReadAsync(10, 20, 10, Square(5), cancel.Token));
    }

    [Fact]
    public void RewriterReplacesPagingInQueryJsonAndFormOnly()
    {
        var get = BuyerRequestRewriter.Rewrite(Buyers + "?page_no=1&page_size=10&q=a", "GET", null, null, 3, 20);
        Assert.Equal(Buyers + "?page_no=3&page_size=20&q=a", get.Request!.Url);

        // Only top-level paging keys change. "pageNo" keeps its string type and the nested
        // filter.page stays 9.
        var post = BuyerRequestRewriter.Rewrite(Buyers, "POST", """{"pageNo":"1","size":10,"filter":{"page":9}}""", "application/json", 4, 20);
        Assert.Equal("""{"pageNo":"4","size":20,"filter":{"page":9}}""", post.Request!.Body);

        // Form bodies are rewritten by key, with other text left intact.
        var form = BuyerRequestRewriter.Rewrite(Buyers, "POST", "current=1&limit=5", "application/x-www-form-urlencoded;charset=UTF-8", 2, 20);
        Assert.Equal("current=2&limit=20", form.Request!.Body);

        // A body without any paging key fails as "no-paging-key". Broken JSON and a foreign host
        // also fail.
        Assert.Equal("no-paging-key", BuyerRequestRewriter.Rewrite(Buyers, "POST", """{"size":10}""", "application/json", 2, 20).Error);
        Assert.False(BuyerRequestRewriter.Rewrite(Buyers, "POST", "{oops", "application/json", 2, 20).Success);
        Assert.False(BuyerRequestRewriter.Rewrite("https://evil.example/buyers?page=1", "GET", null, null, 2, 20).Success);
    }

    [Fact]
    public void EndpointPolicyMirrorsTheScriptChecks()
    {
        // The square page must be on the exact host over https with no explicit port and no user
        // info.
        Assert.True(BuyerEndpointPolicy.IsBuyerSquarePage("https://ark.xiaohongshu.com/app-distribution/live-broadcast/kol?tab=1"));
        Assert.False(BuyerEndpointPolicy.IsBuyerSquarePage("https://ark.xiaohongshu.com:8443/app-distribution/live-broadcast/kol"));
        Assert.False(BuyerEndpointPolicy.IsBuyerSquarePage("https://u:p@ark.xiaohongshu.com/app-distribution/live-broadcast/kol"));
        Assert.False(BuyerEndpointPolicy.IsBuyerEndpoint("https://ark.xiaohongshu.evil.example/app_api/edith/distribution/distributor-square/live/buyers"));
        // A percent-encoded path segment is still recognised as an outbound path, while the buyer
        // list itself is not.
        Assert.True(BuyerEndpointPolicy.IsOutboundPath(BuyerEndpointPolicy.ArkUrl("/app_api/%49nvite/buyer")));
        Assert.False(BuyerEndpointPolicy.IsOutboundPath(Buyers));
        // A contact path carrying a query string is rejected, and a plain http page is not a
        // trusted collection source.
        Assert.False(BuyerEndpointPolicy.IsContactEndpoint(BuyerEndpointPolicy.ArkUrl("/app_api/edith/distribution/selection-center/contact/info/query?x=1")));
        Assert.False(BuyerEndpointPolicy.IsTrustedCollectionPageSource("http://ark.xiaohongshu.com/"));
    }

    [Fact]
    public void ContactKeepsOnlyAllowedChannels()
    {
        // The query body is a JSON object with distributor_id. An id with surrounding space is
        // invalid, not trimmed.
        Assert.Equal("""{"distributor_id":"a1"}""", ArkContactProtocol.BuildQueryBody("a1"));
        Assert.False(ArkContactProtocol.IsValidBuyerId(" a1"));
        var phoneOnly = ArkContactProtocol.ParsePermission("""{"success":true,"data":{"telephone_auth":true,"wechat_auth":false}}""");
        // The phone is allowed and WeChat is not, so the WeChat value is dropped. The diagnostic
        // text holds no phone digits.
        var contact = ArkContactProtocol.ApplyPermission(
            ArkContactProtocol.ParseContact("""{"success":true,"data":{"telephone":"13800138000","wechat":"wx_abc"}}"""), phoneOnly);
        Assert.Equal(("13800138000", (string?)null, true, false, false), (contact.Phone, contact.Wechat, contact.TelephoneAllowed, contact.WechatAllowed, contact.PermissionSkipped));
        Assert.DoesNotContain("138", contact.SafeDiagnostic);

        // Neither channel is allowed, so the result is PermissionSkipped. The caller may still
        // continue with square details, and there is no contact.
        var none = ArkContactProtocol.ParsePermission("""{"success":true,"data":{"telephone_auth":false}}""");
        var skipped = ArkContactProtocol.ApplyPermission(ArkContactResult.Ok(null, null, ""), none);
        Assert.True(skipped.PermissionSkipped && skipped.CanContinueWithSquareDetails && !skipped.HasContact);

        Assert.Equal("permission-platform-failure", ArkContactProtocol.ParsePermission("""{"success":false}""").Error);
        Assert.Equal("contact-parse-failed", ArkContactProtocol.ParseContact("[]").Error);
    }

    [Fact]
    public void ContinuousPolicyClassifiesAndPacesEachEnd()
    {
        // Success and the continue flag follow whether error is null, and both channels are
        // allowed. The last two strings are the rate-limit and session-expired reasons compared
        // against detail.
        XhsRoundEnd? End(string? error, string? detail = null) =>
            XhsContinuousPolicy.RoundEndFor(error, error is null, false, error is null, true, true, detail, "限频", "失效");
        // A 429 in the error code means RateLimited and a 403 means AuthenticationRequired. A
        // detail equal to one of the two reasons maps the same way. Timeouts and other details
        // yield null.
        Assert.Equal(XhsRoundEnd.RateLimited, End("permission-http-429"));
        Assert.Equal(XhsRoundEnd.RateLimited, End(null, "限频"));
        Assert.Equal(XhsRoundEnd.AuthenticationRequired, End("contact-http-403"));
        Assert.Equal(XhsRoundEnd.AuthenticationRequired, End(null, "失效"));
        Assert.Null(End("contact-timeout"));
        Assert.Null(End(null, "详情读取未完成"));

        // AuthenticationRequired stops the loop. Finished continues on the next page, while
        // Completed restarts from the first page after a longer delay.
        Assert.False(XhsContinuousPolicy.Decide(XhsRoundEnd.AuthenticationRequired, 10, 0, 0).Continue);
        var finished = XhsContinuousPolicy.Decide(XhsRoundEnd.Finished, 200, 0, 0);
        var completed = XhsContinuousPolicy.Decide(XhsRoundEnd.Completed, 3, 0, 0);
        Assert.True(finished.Continue && !finished.RestartFromFirstPage && completed.RestartFromFirstPage);
        Assert.True(completed.Delay > finished.Delay);
        // The rate-limit delay grows with the third argument when the second is 0. With a second
        // argument of 5, it drops back to the base delay.
        Assert.True(XhsContinuousPolicy.Decide(XhsRoundEnd.RateLimited, 0, 2, 0).Delay > XhsContinuousPolicy.Decide(XhsRoundEnd.RateLimited, 0, 0, 0).Delay);
        Assert.Equal(XhsContinuousPolicy.Decide(XhsRoundEnd.RateLimited, 0, 0, 0), XhsContinuousPolicy.Decide(XhsRoundEnd.RateLimited, 5, 2, 0));
        var retry = XhsContinuousPolicy.Decide(XhsRoundEnd.Failed, 0, 0, 0);
        // Failures continue without a restart at first. Once FailuresBeforeRestart - 1 earlier
        // failures have accrued, the next one restarts from the first page with a longer delay.
        var repeated = XhsContinuousPolicy.Decide(XhsRoundEnd.Failed, 0, 0, XhsContinuousPolicy.FailuresBeforeRestart - 1);
        Assert.True(retry.Continue && !retry.RestartFromFirstPage && repeated.RestartFromFirstPage && repeated.Delay > retry.Delay);
    }

    [Fact]
    public void ScheduleStartsOnlyJustAfterItsTimeOncePerDay()
    {
        // A daily start at 09:30. At 09:29 it is waiting, and at 09:31 it is due if the last run
        // date is the day before. By 10:00 the window has expired. At 09:31 it is skipped if today
        // is already recorded, and it is inactive when disabled.
        var schedule = new DailyCollectionSchedule(true, 9, 30, 100, true, false, 20);
        var day = new DateTime(2026, 3, 1);
        Assert.Equal(ScheduledStartDecision.Waiting, schedule.Decide(day.AddHours(9).AddMinutes(29), null));
        Assert.True(schedule.IsDue(day.AddHours(9).AddMinutes(31), "2026-02-28"));
        Assert.Equal(ScheduledStartDecision.Expired, schedule.Decide(day.AddHours(10), null));
        Assert.Equal(ScheduledStartDecision.Skipped, schedule.Decide(day.AddHours(9).AddMinutes(31), "2026-03-01"));
        Assert.Equal(ScheduledStartDecision.Inactive, (schedule with { Enabled = false }).Decide(day.AddHours(9).AddMinutes(31), null));
        // A maximum of 2001 people makes the schedule invalid.
        Assert.False((schedule with { MaximumPeople = 2001 }).IsValid);
    }

    [Fact]
    public void ReceiptRoundTripsThroughJson()
    {
        // The init-only counts must survive the round trip too. A "running" receipt yields
        // recovery text saying the run did not end normally.
        var receipt = new CollectionRunReceipt("running", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 100, 2, 3, 4, 5, 6, 7, 8, 9, "正在处理")
            { DetailOnlySaved = 10, IndependentDetailsSaved = 11 };
        var json = JsonSerializer.Serialize(receipt);
        Assert.DoesNotContain("Readable", json);
        Assert.Equal(receipt, JsonSerializer.Deserialize<CollectionRunReceipt>(json));
        Assert.Contains("未正常结束", receipt.Recovery);
    }
}
