/*
 * SendLogAsync posts the tail of the tunnel log to /api/log. It returns the ticket id on success,
 * -1 on HTTP 429 and 0 when no server answers.
 */
using App.Tunnel;
using Xunit;

namespace SoltadexUsbShare.Tests;

public class LogReporterTests
{
    [Fact]
    public async Task SendsTheLogTailAndReturnsTheTicketNumber()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TunnelRunner.LogPath)!);
        // 90,000 "x" plus the 9-character "LAST LINE" make 90,009 characters. Only the last 80,000
        // must be sent, so the text still ends with "LAST LINE".
        File.WriteAllText(TunnelRunner.LogPath, new string('x', 90_000) + "LAST LINE");
        using var server = new HttpsListener((path, _) => path == "/api/log"
            ? HttpsListener.Json("{\"status\":\"ok\",\"id\":41}") : (404, new byte[0]));
        Assert.Equal(41, await LogReporter.SendLogAsync("KEY", "dev"));
        using var doc = System.Text.Json.JsonDocument.Parse(server.Bodies.Single());
        var log = doc.RootElement.GetProperty("log").GetString()!;
        Assert.Equal(80_000, log.Length);
        Assert.EndsWith("LAST LINE", log);
        Assert.Contains("App 1.8.1", doc.RootElement.GetProperty("info").GetString());
    }

    [Fact]
    public async Task TooManyReportsAndNoServerAreTold()
    {
        // With the log file deleted, the report is still sent, and the 429 answer gives -1.
        File.Delete(TunnelRunner.LogPath);
        using (var server = new HttpsListener((path, _) => (429, new byte[0])))
            Assert.Equal(-1, await LogReporter.SendLogAsync("KEY", "dev"));
        Assert.Equal(0, await LogReporter.SendLogAsync("KEY", "dev"));
    }
}
