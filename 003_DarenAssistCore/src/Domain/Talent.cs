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
