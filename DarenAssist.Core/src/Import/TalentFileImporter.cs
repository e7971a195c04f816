using System.Globalization;
using DarenAssist.Core.Domain;
using DarenAssist.Core.Export;
using MiniExcelLibs;
using MiniExcelLibs.Csv;

namespace DarenAssist.Core.Import;

/// <summary>Reads a .csv or .xlsx talent list by its header names.</summary>
public sealed class TalentFileImporter
{
    internal static readonly string[] Columns = ["达人ID", "昵称", "微信号", "手机", "带货销售额", "粉丝数", "联系方式采集时间"];
    internal static readonly string[] ExportColumns = ["平台", "人工状态", "备注"];
    private static readonly TimeSpan Beijing = TimeSpan.FromHours(8);

    public static void SaveTemplate(string path) =>
        TalentExporter.WriteTable(path, [Columns], IsCsv(path));

    public ImportResult ImportFile(string path, DateTime nowUtc, ImportOptions options)
    {
        var csv = IsCsv(path);
        // Passing false for the header flag returns the header as rows[0]; quoted CSV cells may
        // span several lines.
        var rows = MiniExcel.Query(path, false, excelType: csv ? ExcelType.CSV : ExcelType.XLSX,
                configuration: csv ? new CsvConfiguration { ReadLineBreaksWithinQuotes = true } : null)
            .Cast<IDictionary<string, object?>>().Select(r => r.Values.Select(Cell).ToArray()).ToList();
        var result = new ImportResult();
        if (rows.Count == 0) return result;
        var header = rows[0];
        foreach (var name in header.Where(h => h != "" && !Columns.Contains(h) && !ExportColumns.Contains(h)))
            result.Warnings.Add($"未识别的列“{name}”，已忽略");
        // With -1, Get returns null for every row, so options.Platform applies throughout.
        var platformColumn = options.UsePlatformColumn ? Array.IndexOf(header, "平台") : -1;
        if (options.UsePlatformColumn && platformColumn < 0)
            result.Warnings.Add($"文件中没有“平台”列，全部按“{options.Platform}”导入");
        var seen = new HashSet<string>();
        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.All(c => c == "")) continue;
            var line = i + 1;
            // Missing, out-of-range and empty cells all read as null, so short rows and absent
            // headers (index -1) need no separate case.
            string? Get(int column) => column >= 0 && column < row.Length && row[column] != "" ? row[column] : null;
            string? Field(string name) => Get(Array.IndexOf(header, name));
            result.TotalRows++;
            var talent = new Talent
            {
                Platform = Get(platformColumn) ?? options.Platform, DarenId = Field("达人ID"), Name = Field("昵称") ?? "",
                WechatId = Field("微信号"), Phone = Field("手机"), SalesVolume = Field("带货销售额"), FollowersText = Field("粉丝数"),
            };
            if (options.SkipRowsWithoutContact && talent.WechatId is null && talent.Phone is null)
            {
                result.NoContactCount++;
                result.Skipped.Add(new(line, "没有微信号和手机号"));
                continue;
            }
            // Prefixes keep a WeChat ID and a phone with the same text apart, and the ID key
            // includes the platform, so one ID on two platforms is not a duplicate.
            string?[] keys = [talent.DarenId is { } id ? $"id\n{talent.Platform}\n{id}" : null,
                talent.WechatId is { } wx ? "wx\n" + wx : null, talent.Phone is { } tel ? "tel\n" + tel : null];
            if (keys.Any(k => k is not null && seen.Contains(k)))
            {
                result.DuplicateCount++;
                result.Skipped.Add(new(line, "与文件中前面的行重复"));
                continue;
            }
            // Only kept rows add keys, so a skipped duplicate never blocks later rows through its
            // other keys.
            seen.UnionWith(keys.OfType<string>());
            // Followers is assigned inside the condition; when parsing fails it stays null,
            // FollowersText keeps the raw text, and a warning is added.
            if (talent.FollowersText is { } followers && (talent.Followers = ParseCount(followers)) is null)
                result.Warnings.Add($"第 {line} 行：粉丝数“{followers}”无法识别");
            if (Field("联系方式采集时间") is { } time)
            {
                talent.CollectedAt = ParseTime(time);
                if (talent.CollectedAt is null || talent.CollectedAt > nowUtc)
                {
                    talent.CollectedAt = null;
                    result.Warnings.Add($"第 {line} 行：联系方式采集时间“{time}”无法识别或晚于当前时间，已留空");
                }
            }
            result.Talents.Add(talent);
        }
        return result;
    }

    private static bool IsCsv(string path) => Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dates from xlsx become invariant text without an offset, so ParseTime reads them as Beijing
    /// time: 09:30 becomes 01:30 UTC.
    /// </summary>
    private static string Cell(object? value) => value is DateTime time
        ? time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>1.2万 is 12000; 10w+ is 100000.</summary>
    private static long? ParseCount(string text)
    {
        // Trace: "3.5亿+" becomes "3.5亿", unit 100000000, then 350000000. Only one trailing unit
        // character is removed, and negative or non-numeric text gives null.
        var s = text.Replace(",", "").TrimEnd('+');
        var unit = s.EndsWith("亿") ? 100_000_000m : s.EndsWith("万") || s.EndsWith("w") || s.EndsWith("W") ? 10_000m : 1m;
        if (unit != 1m) s = s[..^1];
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) && n >= 0 ? (long)Math.Round(n * unit) : null;
    }

    /// <summary>A time without an offset is Beijing time; the result is UTC.</summary>
    private static DateTime? ParseTime(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t - Beijing, DateTimeKind.Utc) : t.ToUniversalTime()
            : null;
}
