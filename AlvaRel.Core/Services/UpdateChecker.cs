using System.Net.Http;
using System.Text.Json;

namespace AlvaRel.Core.Services;

/// <summary>
/// The result of an update check.
/// </summary>
public class UpdateInfo
{
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

/// <summary>
/// Reads the latest release document (GitHub's releases/latest form: tag_name, html_url) and
/// compares its version with the running one.
/// </summary>
public static class UpdateChecker
{
    private const string ReleaseUrl = "https://api.github.com/repos/AlvaRel/AlvaRel/releases/latest";

    /// <summary>
    /// ALVAREL_UPDATE_URL, when set, replaces the release URL, so a run can point it elsewhere.
    /// </summary>
    private static string Url => Environment.GetEnvironmentVariable("ALVAREL_UPDATE_URL") is { Length: > 0 } url ? url : ReleaseUrl;

    /// <summary>
    /// Returns null when the server cannot be reached or its answer cannot be read.
    /// </summary>
    public static async Task<UpdateInfo?> CheckForUpdatesAsync(Version currentVersion)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // GitHub's API refuses requests without a User-Agent.
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"LDUninstaller/{currentVersion}");
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Url));

            string tag = doc.RootElement.GetProperty("tag_name").GetString() ?? string.Empty;
            string latestText = tag.TrimStart('v', 'V');
            if (!Version.TryParse(latestText, out var latest)) return null;

            return new UpdateInfo
            {
                HasUpdate = Normalize(latest) > Normalize(currentVersion),
                LatestVersion = latestText,
                DownloadUrl = doc.RootElement.TryGetProperty("html_url", out var html) ? html.GetString() ?? string.Empty : string.Empty
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares on three parts, so 2.8.0 and the assembly's 2.8.0.0 count as equal.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
