/*
 * Defines the upload feed's data shapes: a talent row, a page record that carries rows with paging
 * fields, and constants naming the protocol's product tag and schema version.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElnoTix.UploadContracts;

/// <summary>One uploadable talent row.</summary>
public sealed record UploadRow(
    long RowId,
    string TalentKey,
    string OwnerId,
    string DeviceId,
    string UploadedAt,
    string LocalId,
    string PlatformId,
    string? Nickname,
    string WechatId,
    string? Phone,
    string? SalesVolume,
    long? Followers,
    string? Source,
    string? CollectedAt);

/// <summary>One page of the upload feed.</summary>
public sealed record UploadPage(List<UploadRow> Items, long NextAfter, long Watermark, bool HasMore);

/// <summary>
/// Because these are const fields, their values are compiled into every referencing assembly, so
/// changing them takes effect only after callers are rebuilt.
/// </summary>
public static class UploadProtocol
{
    public const string Product = "elnotix";
    public const int SchemaVersion = 1;
}
