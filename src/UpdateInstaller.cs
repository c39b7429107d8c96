using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace App.Tunnel;

/// <summary>Downloads the new version's installer, checks it against the license server's
/// SHA-256, and starts it.</summary>
internal static class UpdateInstaller
{
    /// <summary>Only https, and only the product's own download host.</summary>
    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host.Equals("dl.usbshare.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>A SHA-256 written as 64 hex characters.</summary>
    public static bool IsValidHash(string sha256) => Regex.IsMatch(sha256 ?? "", "^[0-9A-Fa-f]{64}$");

    /// <summary>Saves the installer in a temporary folder, reporting percent; returns its path.</summary>
    public static async Task<string> DownloadAsync(string url, IProgress<int> progress)
    {
        var uri = new Uri(url);
        var folder = Path.Combine(Path.GetTempPath(), "SoltadexUpdate");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(uri.AbsolutePath);
        var file = Path.Combine(folder, name.Length > 0 ? name : "SoltadexUsbShareSetup.exe");

        await DownloadService.SaveAsync(uri, file, progress);
        return file;
    }

    public static async Task<bool> VerifyAsync(string file, string sha256)
    {
        using var stream = File.OpenRead(file);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Starts the installer; the app closes itself right after.</summary>
    public static void Install(string file)
    {
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) });
    }
}
