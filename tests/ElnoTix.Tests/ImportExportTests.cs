/*
 * Checks file import and export of talents through CSV and xlsx. This covers the template header,
 * row skipping for missing contacts and duplicates, value conversion with warnings, the optional
 * per-row platform column that scopes daren ids by platform, a full export-then-import round trip,
 * and how export selection follows the chosen scope and id order.
 */
using System.IO;
using System.Text;
using DarenAssist.Core.Domain;
using DarenAssist.Core.Export;
using DarenAssist.Core.Import;
using MiniExcelLibs;
using Xunit;

namespace ElnoTix.Tests;

public class ImportExportTests
{
    /// <summary>
    /// Default platform with the per-row platform column turned off.
    /// </summary>
    private static readonly ImportOptions Xhs = new("小红书", false, true);

    [Theory]
    [InlineData("list.csv")]
    [InlineData("list.xlsx")]
    public void TemplateFilledInSkipsRowsAndConvertsValues(string name)
    {
        using var folder = new TempFolder();
        var path = folder.File(name);
        TalentFileImporter.SaveTemplate(path);
        string[][] rows =
        [
            ["D1", "甲", "wx1", "", "1w-5w", "1.2万", "2024-05-01 08:00:00"],
            ["D2", "乙", "", "", "", "3500", ""],
            ["D3", "丙", "wx1", "", "", "", ""],
            ["D4", "丁, \"二\"", "", "13800000000", "", "abc", "2024-05-01T08:00:00Z"],
        ];
        // Without a header flag, MiniExcel returns each row keyed by column, so the first row read
        // is the template header itself.
        var header = ((IDictionary<string, object>)MiniExcel.Query(path).First()).Values.Cast<string>().ToArray();
        Assert.Equal(["达人ID", "昵称", "微信号", "手机", "带货销售额", "粉丝数", "联系方式采集时间"], header);
        // CSV rows are appended with every cell quoted and inner quotes doubled. The xlsx file is
        // rewritten as header plus rows under keys c0 to c6, with printHeader false so the header
        // stays a data row.
        if (name.EndsWith(".csv"))
            File.AppendAllText(path, string.Concat(rows.Select(r => string.Join(",", r.Select(c => "\"" + c.Replace("\"", "\"\"") + "\"")) + "\r\n")));
        else
            MiniExcel.SaveAs(path, new[] { header }.Concat(rows).Select(r => r.Select((c, i) => (c, i)).ToDictionary(x => "c" + x.i, x => (object)x.c)).ToList(),
                printHeader: false, overwriteFile: true);

        var result = new TalentFileImporter().ImportFile(path, DateTime.UtcNow, Xhs);

        Assert.Equal(4, result.TotalRows);
        Assert.Equal([3, 4], result.Skipped.Select(s => s.LineNumber));
        Assert.Equal((1, 1), (result.NoContactCount, result.DuplicateCount));
        Assert.Equal(["甲", "丁, \"二\""], result.Talents.Select(t => t.Name));
        var first = result.Talents[0];
        // "1.2万" is read as 12000 and the original text is kept. D4's "abc" only adds a warning,
        // and the row is still imported.
        Assert.Equal(((long?)12000, "1.2万", TalentStatus.Untouched), (first.Followers, first.FollowersText, first.Status));
        // D1's zone-less 08:00 comes back as 00:00 UTC, while D4's "Z" time is kept as 08:00.
        Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), first.CollectedAt);
        Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), result.Talents[1].CollectedAt);
        Assert.Equal("13800000000", result.Talents[1].Phone);
        Assert.Contains(result.Warnings, w => w.Contains("abc"));
    }

    [Fact]
    public void PlatformColumnChoosesEachRowsPlatformAndScopesDarenIds()
    {
        using var folder = new TempFolder();
        var path = folder.File("p.csv");
        // Three rows all use D1. The second row leaves the platform blank, and "城市" is a column
        // the importer does not know.
        File.WriteAllText(path, "达人ID,昵称,微信号,平台,城市\nD1,a,w1,抖音,x\nD1,b,w2,,x\nD1,c,w3,抖音,x\n", new UTF8Encoding(false));

        var byColumn = new TalentFileImporter().ImportFile(path, DateTime.UtcNow, Xhs with { UsePlatformColumn = true });
        Assert.Equal(["抖音", "小红书"], byColumn.Talents.Select(t => t.Platform));
        Assert.Equal([4], byColumn.Skipped.Select(s => s.LineNumber));
        Assert.Contains(byColumn.Warnings, w => w.Contains("城市"));

        // Without the column, all three rows take the default platform, so two are duplicates of
        // the first.
        var chosen = new TalentFileImporter().ImportFile(path, DateTime.UtcNow, Xhs);
        Assert.Equal(["小红书"], chosen.Talents.Select(t => t.Platform));
        Assert.Equal(2, chosen.DuplicateCount);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ExportThenImportGivesTheSameTalents(bool csv)
    {
        using var folder = new TempFolder();
        var path = folder.File(csv ? "out.csv" : "out.xlsx");
        Talent[] talents =
        [
            new() { Platform = "小红书", DarenId = "D1", Name = "甲, \"乙\"", WechatId = "wx1", SalesVolume = "1w-5w", Followers = 12000, FollowersText = "1.2万",
                CollectedAt = new DateTime(2024, 5, 1, 1, 2, 3, DateTimeKind.Utc), Note = "备注" },
            new() { Platform = "抖音", Name = "丙", Phone = "13800000000", Followers = 3500 },
        ];
        TalentExporter.Write(path, talents, csv);
        // The CSV export starts with the UTF-8 byte order mark.
        if (csv) Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(path).Take(3));

        // The platform column is on and the default differs from both exported platforms, so a
        // match proves the platforms came from the file.
        var back = new TalentFileImporter().ImportFile(path, DateTime.UtcNow, new("微博", true, true));

        Assert.Empty(back.Warnings);
        Assert.Equal(talents.Select(Fields), back.Talents.Select(Fields));
    }

    /// <summary>
    /// Note is left out of the compared fields.
    /// </summary>
    private static string Fields(Talent t) =>
        string.Join("|", t.Platform, t.DarenId, t.Name, t.WechatId, t.Phone, t.SalesVolume, t.Followers, t.CollectedAt?.ToString("o"), t.Status);

    [Fact]
    public void SelectFollowsTheScopeAndItsOrder()
    {
        var talents = new[] { 1L, 2, 3, 4 }.Select(id => new Talent { Id = id }).ToList();
        Assert.Equal(4, TalentExporter.Select(talents, [], [], TalentExportScope.AllResults).Count);
        // Ids follow the given list order. Unknown id 9 and the repeated 3 are dropped.
        Assert.Equal([3L, 1], TalentExporter.Select(talents, [3, 9, 1, 3], [2], TalentExportScope.CurrentFilter).Select(t => t.Id));
        Assert.Equal([4L, 2], TalentExporter.Select(talents, [1], [4, 2], TalentExportScope.SelectedRows).Select(t => t.Id));
    }
}
