namespace DarenAssist.Core.Export;

public enum TalentExportScope
{
    All = 0,
    Filtered = 1,
    Selected = 2,
}
