/*
 * Covers catalog parsing, tool downloads and updater checks, all served by a local HttpsListener
 * whose callback picks the status and body for each request path. Tool downloads must be deleted
 * when their hash is wrong, and a zip must be unpacked into Downloads. The updater may only accept
 * https URLs on the download host, 64-digit hex hashes and files whose hash matches, and it
 * reports progress up to 100.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using App.Tunnel;
using Xunit;

namespace SoltadexUsbShare.Tests;

public class DownloadTests
{
    /// <summary>
    /// (byte)i wraps around, so the bytes count 0 to 255 over and over across 200,000 entries; for
    /// example i = 256 gives 0.
    /// </summary>
    private static readonly byte[] Setup = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Returns upper-case hex with the dashes removed, 64 characters long. Some tests lower-case it
    /// to show that the hash comparison ignores case.
    /// </summary>
    private static string Sha(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    [Fact]
    public void CatalogSkipsCommentsBlanksAndNonHttpsLines()
    {
        var list = DownloadService.ParseCatalog(
            "# tools\n\nDriver | https://dl.usbshare.example/d.exe | USB driver | AB\n" +
            "NoUrl\n | https://dl.usbshare.example/x.exe\nPlain | http://dl.usbshare.example/p.exe\n" +
            "Script | javascript:alert(1)\nBroken | https://\nGuide | https://usbshare.example/guide\nExtra | https://dl.usbshare.example/e.zip", 2);
        Assert.Equal(new[] { "Driver", "Guide" }, list.Select(i => i.Name));
        // The .exe link counts as a file to download, while the guide page does not (see the next
        // assertion).
        Assert.Equal(("USB driver", "AB", true), (list[0].Description, list[0].Sha256, list[0].IsFile));
        Assert.False(list[1].IsFile);
    }

    [Fact]
    public async Task ToolWithAWrongHashIsDeletedAndAZipIsUnpacked()
    {
        // leaveOpen is true so the MemoryStream survives the archive's Dispose. The writer is
        // disposed before the archive, so the entry is complete when ToArray reads the bytes.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(archive.CreateEntry("tool/readme.txt").Open()))
            w.Write("unpacked");
        var zipBytes = zip.ToArray();
        // Paths ending in .zip get the zip bytes and every other path gets Setup.
        using var server = new HttpsListener((path, _) => (200, path.EndsWith(".zip") ? zipBytes : Setup));

        // The expected hash is that of one zero byte, which Setup never matches. The download must
        // throw, and it must leave no file behind in the temp tools folder.
        var bad = new DownloadItem { Name = "Driver", Url = "https://dl.usbshare.example/bad.exe", Sha256 = Sha(new byte[1]) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => DownloadService.DownloadAsync(bad, new Progress<int>()));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SoltadexTools", "bad.exe")));

        // The lower-cased hash is still accepted.
        var good = new DownloadItem { Name = "Tool", Url = "https://dl.usbshare.example/tool.zip", Sha256 = Sha(zipBytes).ToLowerInvariant() };
        // Explorer does not exist here; the unpacking before it is what counts.
        try { await DownloadService.DownloadAsync(good, new Progress<int>()); } catch (Win32Exception) { }
        // The zip is unpacked into a folder named after the file without its extension. The entry
        // keeps its own "tool/" folder, which gives dest/tool/readme.txt.
        var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Soltadex", "tool");
        Assert.Equal("unpacked", File.ReadAllText(Path.Combine(dest, "tool", "readme.txt")));
    }

    /// <summary>
    /// Only https with a host that exactly equals the download host passes. A host that merely
    /// starts with that name, the name placed in the path, the file scheme and an empty string are
    /// all refused.
    /// </summary>
    [Theory]
    [InlineData("https://dl.usbshare.example/SoltadexUsbShareSetup-1.9.0.exe", true)]
    [InlineData("http://dl.usbshare.example/SoltadexUsbShareSetup-1.9.0.exe", false)]
    [InlineData("https://dl.usbshare.example.evil.test/s.exe", false)]
    [InlineData("https://evil.test/dl.usbshare.example/s.exe", false)]
    [InlineData("file:///tmp/s.exe", false)]
    [InlineData("", false)]
    public void UpdatesComeOnlyOverHttpsFromTheDownloadHost(string url, bool allowed) =>
        Assert.Equal(allowed, UpdateInstaller.IsAllowedUrl(url));

    [Fact]
    public async Task UpdateIsDownloadedWithProgressAndCheckedAgainstItsHash()
    {
        // A hash must be 64 hex digits: 63 digits fail, and 64 characters ending in the non-hex
        // "G" also fail.
        Assert.True(UpdateInstaller.IsValidHash(Sha(Setup)));
        Assert.False(UpdateInstaller.IsValidHash(Sha(Setup).Substring(1)));
        Assert.False(UpdateInstaller.IsValidHash(Sha(Setup).Substring(1) + "G"));
        using var server = new HttpsListener((_, _) => (200, Setup));
        var seen = new List<int>();
        // SyncProgress is used instead of Progress<int>, because Progress<T> posts each report to
        // the captured context or the thread pool. The list could then be read before the last
        // report has arrived.
        var file = await UpdateInstaller.DownloadAsync("https://dl.usbshare.example/SoltadexUsbShareSetup-1.9.0.exe", new SyncProgress(seen.Add));
        Assert.Equal(100, seen.Last());
        Assert.True(await UpdateInstaller.VerifyAsync(file, Sha(Setup).ToLowerInvariant()));
        // A wrong hash gives false rather than an exception.
        Assert.False(await UpdateInstaller.VerifyAsync(file, Sha(new byte[1])));
    }

    /// <summary>
    /// Calls the callback on the thread that reports, so every value is in the list by the time
    /// DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
