using System.Globalization;

namespace DarenAssist.App;

/// <summary>Where the program keeps its files.</summary>
internal static class AppStorage
{
    /// <summary>Set by the start option --safe-smoke: an isolated preview in a fresh temporary folder.</summary>
    internal static bool IsSafeSmoke { get; } = Environment.GetCommandLineArgs().Skip(1).Contains("--safe-smoke");

    internal static string Root { get; } = IsSafeSmoke
        ? Path.Combine(Path.GetTempPath(), "ElnoTixAssistant-smoke", Guid.NewGuid().ToString("N"))
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoTixAssistant");

    /// <summary>One folder per account, so accounts never share a library.</summary>
    internal static string AccountRoot(long userId) => Path.Combine(Root, "accounts", userId.ToString(CultureInfo.InvariantCulture));
}
