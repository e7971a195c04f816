/*
 * Records here define the JSON an uploading client sends, a batch of collected items tagged with a
 * device id, and the receipt it gets back. Optional properties marked JsonIgnore are left out of
 * serialized JSON when null.
 */
namespace ElnoTix.UploadContracts;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Each detail section is held as a raw JSON string, not as a parsed object.
/// </summary>
public sealed record QianfanBuyerDetail(
    string ObservedAtUtc,
    string CoreJson,
    string FansJson,
    string SalesJson);

public sealed record UploadItem(
    string LocalId,
    string PlatformId,
    string Nickname,
    string WechatId,
    string Phone,
    string SalesVolume,
    long? Followers,
    string Source,
    string CollectedAt)
{
    /// <summary>
    /// A null detail writes no key at all, rather than an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QianfanBuyerDetail? BuyerDetail { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Avatar { get; init; }
}

public sealed record UploadBatch(string DeviceId, List<UploadItem> Items)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientVersion { get; init; }
}

/// <summary>
/// The receipt reports received, inserted and unchanged item counts as separate fields.
/// </summary>
public sealed record UploadReceipt(
    bool Ok,
    string Product,
    int SchemaVersion,
    string OperationId,
    int Received,
    int Inserted,
    int Unchanged);
