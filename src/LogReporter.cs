using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace App.Tunnel;

/// <summary>
/// Sends a support ticket to the team: the device key, this PC's details, and the
/// tunnel's own log (the most useful thing for diagnosing connection problems).
/// </summary>
internal static class LogReporter
{
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// The result is a complete JSON string literal with quotes and escapes, so it can be spliced
    /// into the hand-built body.
    /// </summary>
    internal static string ToJsonString(string s) => JsonSerializer.Serialize(s, (JsonSerializerOptions?)null);

    /// <summary>Sends the report. Returns the ticket id; -1 when the server refuses more reports
    /// for now, 0 when it could not be sent.</summary>
    public static async Task<int> SendLogAsync(string key, string deviceId)
    {
        try
        {
            var text = "";
            try
            {
                if (File.Exists(TunnelRunner.LogPath))
                {
                    // Open the log however it's shared: the tunnel and this process both have it
                    // open, and reads work as long as nobody takes exclusive access.
                    using var fs = new FileStream(TunnelRunner.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Only the last 80,000 bytes are sent, because the newest entries matter most
                    // and this keeps the request small. A shorter log is read whole, and the cast
                    // cannot overflow because the value is at most 80,000.
                    var want = (int)Math.Min(fs.Length, 80_000);
                    // The read starts that far back from the end. For example, a 200,000-byte log
                    // is read from offset 120,000. The cut can fall inside a multi-byte UTF-8
                    // character, which then decodes as a replacement character.
                    fs.Seek(-want, SeekOrigin.End);
                    var buf = new byte[want];
                    var got = 0;
                    // ReadAsync may return fewer bytes than asked, so the loop repeats. It stops
                    // early if the log shrank after Length was taken.
                    while (got < want)
                    {
                        var n = await fs.ReadAsync(buf, got, want - got).ConfigureAwait(false);
                        if (n <= 0) break;
                        got += n;
                    }
                    text = System.Text.Encoding.UTF8.GetString(buf, 0, got);
                }
            }
            catch { }
            // A log that exists but can't be read ends up here too, with the same placeholder as a
            // missing one.
            if (text.Trim().Length == 0)
                text = "(tunnel log is empty: the tunnel was probably never started on this PC)";

            var info =
                "App " + AppInfo.Version + "\n" +
                "Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)") + "\n" +
                ".NET: " + Environment.Version + "\n" +
                "Local time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n" +
                "Lock: " + Soltadex.UsbShare.Settings.Load().Security;
            var json = "{\"key\":" + ToJsonString(key) + ",\"device_id\":" + ToJsonString(deviceId) +
                       ",\"version\":" + ToJsonString(AppInfo.Version) + ",\"info\":" + ToJsonString(info) + ",\"log\":" + ToJsonString(text) + "}";

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync("https://api.usbshare.example/api/log", content).ConfigureAwait(false);
            // 429 is checked before parsing because that reply's body need not be JSON.
            if (response.StatusCode == (HttpStatusCode)429)
                return -1;
            // A body that isn't JSON, or an id that isn't an Int32, throws and is reported as 0 by
            // the outer catch.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("status", out var status) && status.GetString() == "ok" &&
                doc.RootElement.TryGetProperty("id", out var id))
                return id.GetInt32();
            return 0;
        }
        catch
        {
            return 0;
        }
    }
}
