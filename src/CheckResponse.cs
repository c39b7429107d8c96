using System.Text.Json.Serialization;

namespace App.Tunnel;

/// <summary>The license server's answer to a key check.</summary>
internal sealed class CheckResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("days_left")] public int DaysLeft { get; set; }
    [JsonPropertyName("notice")] public string? Notice { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }
    [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
    [JsonPropertyName("update_sha256")] public string? UpdateSha256 { get; set; }
    /// <summary>The tools list, one "name | url | description | sha256" line each.</summary>
    [JsonPropertyName("tools")] public string Tools { get; set; } = "";
}
