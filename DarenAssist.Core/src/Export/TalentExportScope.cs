/*
 * Chooses which talents TalentExporter.Select returns: all, filtered or selected.
 */
namespace DarenAssist.Core.Export;

public enum TalentExportScope
{
    AllResults = 0,
    CurrentFilter = 1,
    SelectedRows = 2,
}
