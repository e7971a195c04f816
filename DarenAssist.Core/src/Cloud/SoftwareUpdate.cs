/*
 * Finds and installs a newer program release. CheckAsync reads the JSON feed and returns a release
 * only when its version is above the running one, and RecheckAsync repeats that and requires the
 * identical answer. DownloadAsync streams the package to disk while hashing it, checks its size
 * and SHA-256, then extracts it into a stage folder. UpdateInstaller.Prepare then writes a
 * PowerShell script that waits for this process to exit, copies the stage over the install folder
 * and can restart the program. The instance owns its HttpClient and disposes it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DarenAssist.Core.Cloud;

public sealed record SoftwareRelease(string Version, string Notes, string Url, long Size, string Sha256);

public sealed record UpdateProgress(string Stage, long Completed, long Total);

/// <summary>Reads the release feed and downloads, verifies and stages a newer release.</summary>
public sealed class SoftwareUpdate : IDisposable
{
    private const string ReleasePath = "api/v1/software/elnotix/release";
    private const string Program = "ElnoTixAssistant.exe";
    private readonly HttpClient http;

    /// <summary>
    /// Redirects and cookies are off. A redirect answer is not 2xx, so EnsureSuccessStatusCode
    /// rejects it instead of following it.
    /// </summary>
    public SoftwareUpdate() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    /// <summary>
    /// The base address comes from an environment variable when it is set and non-empty. Relative
    /// paths resolve against it, so it needs a trailing slash to keep its last segment.
    /// </summary>
    public SoftwareUpdate(HttpMessageHandler transport) => http = new(transport)
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("VELTAVEL_BASE_URL") is { Length: > 0 } u ? u : "https://www.veltavel.example/")
    };

    /// <summary>The feed's release when its version is newer than currentVersion, else null.</summary>
    public async Task<SoftwareRelease?> CheckAsync(string currentVersion, CancellationToken ct)
    {
        using var response = await http.GetAsync(ReleasePath, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = document.RootElement;
        // Anything other than an object with ok set to true and a parsable version string throws,
        // so a broken feed never reads as no update.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
            !Version.TryParse(Text(root, "version"), out var version)) throw Invalid();
        // Full fills missing parts with 0 before comparing; without it, Version ranks 1.2 below
        // 1.2.0. currentVersion must parse, or Version.Parse throws.
        if (Full(version) <= Full(Version.Parse(currentVersion))) return null;
        // Only a newer release must name its package: an absolute http(s) address, its size and SHA-256.
        var sha256 = Text(root, "sha256");
        if (!Uri.TryCreate(Text(root, "url"), UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http") ||
            !root.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number ||
            !size.TryGetInt64(out var bytes) || bytes <= 0 || !Regex.IsMatch(sha256, "\\A[0-9a-fA-F]{64}\\z")) throw Invalid();
        // The SHA-256 is lowered and the URL normalised, so the record comparison in RecheckAsync
        // sees equal releases as equal.
        return new(Text(root, "version"), Text(root, "notes"), url.AbsoluteUri, bytes, sha256.ToLowerInvariant());
    }

    /// <summary>
    /// Record equality compares all five fields. A changed feed, or one no longer newer (null),
    /// throws instead of returning a different release.
    /// </summary>
    public async Task<SoftwareRelease> RecheckAsync(string currentVersion, SoftwareRelease release, CancellationToken ct)
        => await CheckAsync(currentVersion, ct).ConfigureAwait(false) is { } again && again == release
            ? again : throw new InvalidOperationException("更新信息已变化，请重新检测新版本。");

    /// <summary>Downloads and verifies the package, extracts it into workFolder's stage folder and returns that folder.</summary>
    public async Task<string> DownloadAsync(SoftwareRelease release, string workFolder, CancellationToken ct,
        IProgress<UpdateProgress>? progress = null)
    {
        Directory.CreateDirectory(workFolder);
        var package = Path.Combine(workFolder, "package.zip");
        using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = File.Create(package);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                // Counting before writing stops an oversized body as soon as it passes the
                // declared size. A 10-byte release fails on the read that brings the total past
                // 10.
                if ((done += read) > release.Size) throw Mismatch();
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                progress?.Report(new("下载", done, release.Size));
            }
            // The size must match exactly. The digest compares without case, since ToHexString
            // gives upper case while Sha256 is stored lower case.
            if (done != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw Mismatch();
        }
        progress?.Report(new("解压", 0, 0));
        var stage = Path.GetFullPath(Path.Combine(workFolder, "stage"));
        // The trailing separator keeps a sibling folder such as stage2 from passing the prefix
        // test.
        var inside = stage + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(package))
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // GetFullPath resolves .. parts, so an entry named ../x lands in workFolder itself
                // and is refused.
                var path = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                if (!path.StartsWith(inside, StringComparison.Ordinal))
                    throw new InvalidDataException("更新包含有指向安装目录之外的文件，已拒绝安装。");
                // Directory entries have an empty Name; for files, the parent folders are created
                // first. ExtractToFile with overwrite false throws when the file already exists.
                Directory.CreateDirectory(entry.Name.Length == 0 ? path : Path.GetDirectoryName(path)!);
                if (entry.Name.Length > 0) entry.ExtractToFile(path, false);
            }
        // The stage must contain the program that the installer script restarts.
        if (!File.Exists(Path.Combine(stage, Program))) throw new InvalidDataException("更新包中没有 " + Program + "，已拒绝安装。");
        return stage;
    }

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    private static string Text(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static InvalidDataException Invalid() => new("版本信息无法核对，请稍后重新检测。");
    private static InvalidDataException Mismatch() => new("更新包大小或 SHA-256 校验不符，已拒绝安装。");

    public void Dispose() => http.Dispose();
}

public static class UpdateInstaller
{
    /// <summary>
    /// Writes into work a PowerShell script that waits for processId to exit, copies stage over
    /// target and, when restart is set, starts target's program. Returns the script's path.
    /// </summary>
    public static string Prepare(string stage, string target, string work, int processId, bool restart)
    {
        // PowerShell single-quoted strings write a quote as two quotes, so a'b becomes 'a''b' and
        // nothing inside is expanded.
        static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
        // Stop makes a failed copy end the script, while Wait-Process ignores an already exited
        // process. Get-ChildItem passes the stage's contents, not the folder itself, so they land
        // directly in target.
        var lines = new List<string>
        {
            "$ErrorActionPreference = 'Stop'",
            $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue",
            $"Get-ChildItem -LiteralPath {Quote(stage)} | Copy-Item -Destination {Quote(target)} -Recurse -Force"
        };
        if (restart) lines.Add($"Start-Process -FilePath {Quote(Path.Combine(target, "ElnoTixAssistant.exe"))} -WorkingDirectory {Quote(target)}");
        Directory.CreateDirectory(work);
        var script = Path.Combine(work, "install.ps1");
        // Windows PowerShell reads a script without a byte order mark in the ANSI code page.
        File.WriteAllText(script, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(true));
        return script;
    }
}
