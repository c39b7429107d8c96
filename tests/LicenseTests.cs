/*
 * Checks the license key format and the ShareApi requests against a local HttpsListener. The tests
 * cover what the check request sends and how JSON answers, refusals, HTTP 429, non-JSON bodies and
 * an absent server become results.
 */
using App.Tunnel;
using Xunit;

namespace SoltadexUsbShare.Tests;

public class LicenseTests
{
    /// <summary>
    /// A valid key is exactly "TSAFT" and three dash-separated groups of four letters or digits. A
    /// short last group, a different prefix, punctuation, a leading space and a missing dash are
    /// all refused.
    /// </summary>
    [Theory]
    [InlineData("TSAFT-AB12-CD34-EF56", true)]
    [InlineData("TSAFT-AB12-CD34-EF5", false)]
    [InlineData("TSAFX-AB12-CD34-EF56", false)]
    [InlineData("TSAFT-AB12-CD34-EF5!", false)]
    [InlineData(" TSAFT-AB12-CD34-EF56", false)]
    [InlineData("TSAFT-AB12CD34-EF56", false)]
    public void KeyMustLookLikeTsaftAndThreeGroups(string key, bool valid) =>
        Assert.Equal(valid, LicenseKeyPanel.IsValidKey(key));

    [Fact]
    public async Task CheckSendsKeyDeviceAndVersionAndReadsTheAnswer()
    {
        // Only /api/check gets a JSON answer. Any other path gets 404, so a request to the wrong
        // endpoint would make the check fail.
        using var server = new HttpsListener((path, _) => path == "/api/check"
            ? HttpsListener.Json("{\"ok\":true,\"status\":\"active\",\"days_left\":12,\"tools\":\"a|https://x\",\"latest_version\":\"1.9\",\"update_sha256\":\"ab\"}")
            : (404, new byte[0]));
        var check = await ShareApi.CheckAsync("TSAFT-AB12-CD34-EF56", "dev1");
        Assert.NotNull(check);
        Assert.True(check!.Ok);
        Assert.Equal(12, check.DaysLeft);
        Assert.Equal("a|https://x", check.Tools);
        Assert.Equal("1.9", check.LatestVersion);
        // The body holds key, device_id and version in that order, and version is the app's 1.8.1.
        Assert.Equal("{\"key\":\"TSAFT-AB12-CD34-EF56\",\"device_id\":\"dev1\",\"version\":\"1.8.1\"}", server.Bodies.Single());
    }

    [Fact]
    public async Task SessionReadsRefusalsRateLimitsAndNothingWhenUnreachable()
    {
        using (new HttpsListener((path, _) => HttpsListener.Json("{\"ok\":false,\"status\":\"expired\"}")))
        {
            var refused = await ShareApi.StartSessionAsync("k", "d");
            Assert.False(refused!.Ok);
            Assert.Equal("expired", refused.Status);
        }
        // HTTP 429 is turned into a result with Status "rate_limited" instead of null.
        using (new HttpsListener((path, _) => (429, new byte[0])))
            Assert.Equal("rate_limited", (await ShareApi.StartSessionAsync("k", "d"))!.Status);
        // A body that is not JSON gives null, and with no listener at all the call also returns
        // null rather than throwing.
        using (new HttpsListener((path, _) => HttpsListener.Json("<html>busy</html>")))
            Assert.Null(await ShareApi.CheckAsync("k", "d"));
        Assert.Null(await ShareApi.CheckAsync("k", "d"));
    }

    [Fact]
    public async Task SessionAnswerCarriesTheTunnelEndpoint()
    {
        using var server = new HttpsListener((path, _) => HttpsListener.Json(
            "{\"ok\":true,\"server\":\"t.example\",\"port\":40001,\"bind_port\":7100,\"endpoint\":\"t.example:40001\"}"));
        var s = (await ShareApi.StartSessionAsync("k", "d"))!;
        // bind_port is read into BindPort; the other three fields map by name.
        Assert.Equal(("t.example", 40001, 7100, "t.example:40001"), (s.Server, s.Port, s.BindPort, s.Endpoint));
    }
}
