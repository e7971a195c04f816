using System.Globalization;
using DarenAssist.Core.Domain;
using DarenAssist.Core.Import;
using MiniExcelLibs;

namespace DarenAssist.Core.Export;

public static class TalentExporter
{
    /// <summary>The talents of the scope, in the order of the visible or selected ids; ids with no talent are left out.</summary>
    public static List<Talent> Select(IEnumerable<Talent> talents, IEnumerable<long> visibleIds, IEnumerable<long> selectedIds, TalentExportScope scope)
    {
        if (scope == TalentExportScope.AllResults) return talents.ToList();
        var byId = talents.ToDictionary(t => t.Id);
        return (scope == TalentExportScope.SelectedRows ? selectedIds : visibleIds).Distinct()
            .Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>The template's 7 columns first, so an export imports again; times in Beijing time.</summary>
    public static void Write(string path, IEnumerable<Talent> talents, bool csv) =>
        WriteTable(path, [[.. TalentFileImporter.Columns, .. TalentFileImporter.ExportColumns], .. talents.Select(t => new[]
        {
            t.DarenId, t.Name, t.WechatId, t.Phone, t.SalesVolume, t.FollowersText ?? t.Followers?.ToString(CultureInfo.InvariantCulture),
            t.CollectedAt?.ToUniversalTime().AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            t.Platform, Labels.Status(t.Status), t.Note,
        })], csv);

    /// <summary>CSV is UTF-8 with BOM, so Excel reads the Chinese.</summary>
    internal static void WriteTable(string path, IEnumerable<string?[]> rows, bool csv) =>
        MiniExcel.SaveAs(path, rows.Select(r => r.Select((v, i) => (v, i)).ToDictionary(c => "c" + c.i, c => (object?)c.v)).ToList(),
            printHeader: false, excelType: csv ? ExcelType.CSV : ExcelType.XLSX, overwriteFile: true);
}
