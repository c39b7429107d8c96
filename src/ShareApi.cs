using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace App.Tunnel;

/// <summary>Talks to the license server: the key check and the tunnel session.</summary>
internal static class ShareApi
{
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>Checks the key for this PC. Null when the server can't be reached or answers
    /// nothing readable.</summary>
    public static Task<CheckResponse?> CheckAsync(string key, string deviceId) =>
        PostAsync<CheckResponse>("https://api.usbshare.example/api/check", key, deviceId);

    /// <summary>Asks for a tunnel session. Null when the server can't be reached or answers
    /// nothing readable.</summary>
    public static Task<SessionResponse?> StartSessionAsync(string key, string deviceId) =>
        PostAsync<SessionResponse>("https://api.usbshare.example/api/session", key, deviceId);

    private static async Task<T?> PostAsync<T>(string url, string key, string deviceId) where T : class
    {
        try
        {
            var json = "{\"key\":" + LogReporter.ToJsonString(key) + ",\"device_id\":" + LogReporter.ToJsonString(deviceId) +
                       ",\"version\":" + LogReporter.ToJsonString(AppInfo.Version) + "}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content).ConfigureAwait(false);
            // Too many requests comes back as an answer of its own, so callers can say "busy".
            var text = response.StatusCode == (HttpStatusCode)429
                ? "{\"status\":\"rate_limited\"}"
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(text);
        }
        catch
        {
            return null;
        }
    }
}
