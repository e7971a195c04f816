/*
 * Plain data and exception types for the cloud calls: a captcha token with its SVG, coded errors,
 * and the counts after an upload flush.
 */
namespace DarenAssist.Core.Cloud;

public sealed record SoftwareCaptcha(string Token, string Svg);

public sealed class SoftwareRegistrationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class CloudUploadException(string message) : Exception(message);

public sealed record UploadFlushResult(int Batches, int SentItems, int PendingBatches, int QuarantinedBatches);
