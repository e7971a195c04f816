namespace DarenAssist.Core.Import;

/// <summary>Platform is used for every row, or with UsePlatformColumn for rows whose 平台 cell is empty.</summary>
public sealed record ImportOptions(string Platform, bool UsePlatformColumn, bool SkipRowsWithoutContact);
