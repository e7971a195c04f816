/*
 * Holds a fixed, read-only list of seven platform names.
 */
namespace DarenAssist.Core.Import;

public static class PlatformCatalog
{
    public static IReadOnlyList<string> Names { get; } = ["小红书", "抖音", "快手", "视频号", "微博", "哔哩哔哩", "淘宝"];
}
