using System.Diagnostics;

namespace DarenAssist.Core.Cloud;

public sealed record ActivationResult(bool Active, string? Message, DateTimeOffset? ExpiresAt, DateTimeOffset ServerTime, int Code);

/// <summary>
/// The usage right as last confirmed by the account service. Its length (ExpiresAt − ServerTime)
/// runs on the monotonic Stopwatch clock from the moment the status was requested, so changing the
/// system clock neither extends nor shortens it.
/// </summary>
public sealed class ActivationLease
{
    private sealed record Grant(long RequestedAt, TimeSpan Length);
    private volatile Grant? grant;

    public void Set(ActivationResult result, long requestedAt) =>
        grant = result.Active && result.ExpiresAt is { } expires ? new(requestedAt, expires - result.ServerTime) : null;

    public bool IsValid => RemainingSubscription > TimeSpan.Zero;

    public TimeSpan RemainingSubscription => grant is { } current &&
        current.Length - Stopwatch.GetElapsedTime(current.RequestedAt) is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero;

    public void Clear() => grant = null;
}
