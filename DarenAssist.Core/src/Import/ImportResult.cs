/*
 * Collects what one import run yields: the talents kept, counts of rows read, skipped for no
 * contact or as repeats, skip reasons with line numbers, and warnings.
 */
using DarenAssist.Core.Domain;

namespace DarenAssist.Core.Import;

public sealed record SkippedRow(int LineNumber, string Reason);

public sealed class ImportResult
{
    public List<Talent> Talents { get; } = [];
    /// <summary>Non-blank data rows, the header not counted.</summary>
    public int TotalRows { get; set; }
    public List<SkippedRow> Skipped { get; } = [];
    public int NoContactCount { get; set; }
    public int DuplicateCount { get; set; }
    public List<string> Warnings { get; } = [];
}
