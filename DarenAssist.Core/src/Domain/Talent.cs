/*
 * Holds the talent domain types: a status enum for talents, the mutable Talent record with its
 * contact and follower fields, and an enum naming kinds of tracking events. Every enum member
 * carries an explicit number, so adding a member anywhere leaves the others' values unchanged.
 */
namespace DarenAssist.Core.Domain;

public enum TalentStatus
{
    PendingAdd = 0,
    InfoIncomplete = 1,
    AmbiguousManual = 2,
    Requested = 3,
    Accepted = 4,
    Rejected = 5,
    TimedOut = 6,
    Messaged = 7,
    FollowingUp = 8,
    Deal = 9,
    Shelved = 10,
    Invalid = 11,
    Untouched = 12,
    Contacted = 13,
    Responded = 14,
    Cooperating = 15,
    Blacklisted = 16,
}

/// <summary>One talent of the local library. CollectedAt is UTC.</summary>
public sealed class Talent
{
    public long Id { get; set; }
    public string Platform { get; set; } = "";
    public string? DarenId { get; set; }
    public string Name { get; set; } = "";
    public string? WechatId { get; set; }
    public string? Phone { get; set; }
    public string? SalesVolume { get; set; }
    /// <summary>
    /// Nullable, unlike Platform and Name, which start as empty strings rather than null.
    /// </summary>
    public long? Followers { get; set; }
    /// <summary>The follower count as the source wrote it, such as 1.2万.</summary>
    public string? FollowersText { get; set; }
    /// <summary>
    /// New talents start as Untouched (12), not as the zero member PendingAdd that
    /// default(TalentStatus) yields.
    /// </summary>
    public TalentStatus Status { get; set; } = TalentStatus.Untouched;
    public string? Note { get; set; }
    public DateTime? CollectedAt { get; set; }
}

public enum TrackingEventType
{
    Import = 0,
    Search = 1,
    RequestSent = 2,
    Accepted = 3,
    Rejected = 4,
    MsgSent = 5,
    FileSent = 6,
    Reconcile = 7,
    Error = 8,
    ManualNote = 9,
    ContactAbnormal = 10,
    RequestUnconfirmed = 11,
    RequestReviewedSent = 12,
    RequestReviewedNotSent = 13,
}
