/*
 * Holds an account session, its points and subscription status, and an exception carrying an HTTP
 * status code.
 */
using System.Net;

namespace DarenAssist.Core.Cloud;

public sealed record SoftwareAccountSession(long UserId, string Token)
{
    /// <summary>
    /// Overrides the record's generated text so the token stays out of formatted output.
    /// </summary>
    public override string ToString() => $"SoftwareAccountSession(UserId={UserId})";
}

public sealed record SoftwareAccountStatus(
    long Points,
    DateTimeOffset ServerTime,
    bool Active,
    DateTimeOffset? ExpiresAt,
    bool TrialAvailable,
    int MonthlyPoints)
{
    public int? TrialDays { get; init; }

    /// <summary>
    /// A null or zero TrialDays blocks claiming: inactive with TrialAvailable true but TrialDays
    /// null yields false.
    /// </summary>
    public bool CanClaimTrial =>
        !Active &&
        TrialAvailable &&
        TrialDays is > 0;
}

public sealed class SoftwareAccountException : Exception
{
    public SoftwareAccountException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
