/*
 * Lists five outcomes of a scheduled start check, numbered from zero.
 */
namespace DarenAssist.Core.Scheduling;

public enum ScheduledStartDecision
{
    Waiting = 0,
    Start = 1,
    Inactive = 2,
    Expired = 3,
    Skipped = 4,
}
