// STAND-IN for the vendor's servers, which can't be had here. One program on this machine:
// - https://api.usbshare.example (127.0.0.1:443): POST /api/check and /api/session always refuse
//   the key ({"ok":false,"status":"invalid"}): it is a license server. The check answer still
//   carries the notice, the tools list and the newest update, read from the data folder
//   (notice.txt, tools.txt, SoltadexUsbShareSetup-<version>.exe). POST /api/log stores a ticket
//   and answers {"status":"ok","id":N}; the same device again within a minute gets HTTP 429.
// - https://dl.usbshare.example (127.0.0.1:443): GET /<name> serves that file from the data folder.
// - the tunnel server's port, 127.0.0.1:7000: accepts connections and holds them.
// setup.sh (run once as root) makes the certificate and maps both names to 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var data = Path.GetFullPath(Environment.GetEnvironmentVariable("STUB_DATA") ?? "stubs/server/data");
var pfx = Environment.GetEnvironmentVariable("STUB_CERT") ?? "stubs/server/certs/server.pfx";
Directory.CreateDirectory(data);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(pfx)));
var app = builder.Build();

string Read(string name) => File.Exists(Path.Combine(data, name)) ? File.ReadAllText(Path.Combine(data, name)) : "";

app.MapPost("/api/check", () =>
{
    var newest = Directory.GetFiles(data, "SoltadexUsbShareSetup-*.exe")
        .Select(f => (file: f, m: Regex.Match(Path.GetFileName(f), @"^SoltadexUsbShareSetup-(\d+(\.\d+){1,3})\.exe$")))
        .Where(x => x.m.Success)
        .OrderByDescending(x => Version.Parse(x.m.Groups[1].Value))
        .FirstOrDefault();
    var url = newest.file == null ? "" : "https://dl.usbshare.example/" + Path.GetFileName(newest.file);
    return Results.Json(new Dictionary<string, object>
    {
        ["ok"] = false,
        ["status"] = "invalid",
        ["notice"] = Read("notice.txt"),
        ["tools"] = Read("tools.txt"),
        ["latest_version"] = newest.file == null ? "" : newest.m.Groups[1].Value,
        ["update_url"] = url,
        ["download_url"] = url,
        ["update_sha256"] = newest.file == null ? "" : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.file)))
    });
}).RequireHost("api.usbshare.example");

app.MapPost("/api/session", () => Results.Json(new { ok = false, status = "invalid" }))
    .RequireHost("api.usbshare.example");

var lastLog = new Dictionary<string, DateTime>();
var ticket = 0;
app.MapPost("/api/log", async (HttpRequest request) =>
{
    using var doc = await JsonDocument.ParseAsync(request.Body);
    var device = doc.RootElement.TryGetProperty("device_id", out var d) ? d.GetString() ?? "" : "";
    int id;
    lock (lastLog)
    {
        if (lastLog.TryGetValue(device, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(1))
            return Results.StatusCode(429);
        lastLog[device] = DateTime.UtcNow;
        id = ++ticket;
    }
    Directory.CreateDirectory(Path.Combine(data, "tickets"));
    await File.WriteAllTextAsync(Path.Combine(data, "tickets", "ticket-" + id + ".json"), doc.RootElement.GetRawText());
    return Results.Json(new { status = "ok", id });
}).RequireHost("api.usbshare.example");

app.MapGet("/{name}", (string name) =>
{
    var file = Path.Combine(data, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
}).RequireHost("dl.usbshare.example");

// The tunnel server's port: connections are accepted and held until this program ends.
var tunnelPort = new TcpListener(IPAddress.Loopback, 7000);
tunnelPort.Start();
var held = new List<TcpClient>();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await tunnelPort.AcceptTcpClientAsync();
        lock (held) held.Add(client);
    }
});

Console.WriteLine("stub server: https://api.usbshare.example, https://dl.usbshare.example, tunnel port 7000; data " + data);
app.Run();
