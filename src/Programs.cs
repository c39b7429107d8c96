using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace App.Tunnel;

/// <summary>A program offered for download.</summary>
internal sealed class DownloadItem
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>SHA-256 of the file, uppercase hex. Empty = not verified.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Installers and archives are downloaded; anything else is just opened.</summary>
    public bool IsFile
    {
        get
        {
            var ext = GetFileExtension(Url);
            return ext is ".exe" or ".msi" or ".zip";
        }
    }

    public static string GetFileExtension(string url)
    {
        // A relative or malformed URL yields "", so it is treated as a link to open.
        try { return Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant(); }
        catch { return ""; }
    }
}

/// <summary>Downloads a program and runs it (or just opens a link).</summary>
internal static class DownloadService
{
    // Programs can be large, so this client has its own, generous time limit.
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    static DownloadService()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelmeRio/" + AppInfo.Version);
    }

    /// <summary>Reads the list the desk sends back; lines that don't make sense are skipped.</summary>
    public static List<DownloadItem> ParseCatalog(string json, int maxItems)
    {
        var result = new List<DownloadItem>();
        foreach (var line in (json ?? "").Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith('#')) continue;
            var parts = t.Split('|').Select(p => p.Trim()).ToArray();
            // Each line is Name|Url|Description|Sha256, with the last two optional and any extra
            // fields ignored.
            if (parts.Length < 2 || parts[0].Length == 0) continue;
            // The URL must look like a web address: no scripts, no local files.
            if (!parts[1].StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Uri.TryCreate(parts[1], UriKind.Absolute, out _)) continue;

            result.Add(new DownloadItem
            {
                Name = parts[0],
                Url = parts[1],
                Description = parts.Length > 2 ? parts[2] : "",
                Sha256 = parts.Length > 3 ? parts[3] : ""
            });
            // The check runs after Add, so a maxItems of zero or less still returns one item.
            if (result.Count >= maxItems) break;
        }
        return result;
    }

    private static string FileNameFor(string url, string ext)
    {
        // Unescaping can bring back separators. For example, "a%2Fb.exe" becomes "a/b.exe" and
        // then "a_b.exe".
        var name = Uri.UnescapeDataString(url ?? "");
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // An empty name, as with a path ending in '/', falls back to "setup" plus the extension.
        return name.Length > 0 ? name : "setup" + ext;
    }

    /// <summary>Downloads the file and starts it; .zip files are opened in Explorer instead.</summary>
    public static async Task DownloadAsync(DownloadItem item, IProgress<int> progress)
    {
        if (!item.IsFile)
        {
            try { Process.Start(new ProcessStartInfo(item.Url) { UseShellExecute = true }); }
            // Mono can't shell-open a URL; the desktop's URL opener can.
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", item.Url); }
            return;
        }

        var uri = new Uri(item.Url);
        var ext = DownloadItem.GetFileExtension(item.Url);

        var folder = Path.Combine(Path.GetTempPath(), "SoltadexTools");
        Directory.CreateDirectory(folder);
        // A repeated download reuses this path, and File.Create in SaveAsync overwrites the old
        // file.
        var file = Path.Combine(folder, FileNameFor(Path.GetFileName(uri.AbsolutePath), ext));

        await SaveAsync(uri, file, progress);

        // A downloaded program is run, so prove it is exactly the one the search vouched
        // for before letting it anywhere near the customer's PC.
        if (item.Sha256.Length > 0)
        {
            string hash;
            using (var verify = File.OpenRead(file))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(verify));
            }
            if (!hash.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so that the mismatch exception is what the caller
                // sees.
                try { File.Delete(file); } catch { }
                throw new InvalidOperationException("Checksum mismatch.");
            }
        }

        if (ext == ".zip")
        {
            var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "Soltadex", Path.GetFileNameWithoutExtension(file));
            Directory.CreateDirectory(dest);
            using (var zip = ZipFile.OpenRead(file))
            {
                // Same as ExtractToDirectory with overwrite, which net48 lacks: files stay inside dest.
                var root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
                // Entries with an empty Name are directories, and their folders are created as
                // files need them.
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // root ends with a separator, so a sibling such as "...\tool2" doesn't pass a
                    // prefix check meant for "...\tool".
                    if (!target.StartsWith(root, StringComparison.Ordinal)) throw new IOException("Bad entry in " + file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dest + "\"") { UseShellExecute = true });
        }
        else
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = folder });
        }
    }

    /// <summary>Saves what uri answers in file, reporting percent when the size is known.</summary>
    internal static async Task SaveAsync(Uri uri, string file, IProgress<int> progress)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering the whole program in
        // memory.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // When there is no Content-Length, total is -1 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? -1;
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = File.Create(file);
        var buffer = new byte[81920];
        long got = 0;
        int last = -1, read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            got += read;
            if (total > 0)
            {
                // This is computed in long. For example, 5,000,000 of 20,000,000 bytes gives 25.
                var pct = (int)(got * 100 / total);
                // A report is sent only when the percentage changes, so there are at most 101
                // reports.
                if (pct != last) { last = pct; progress.Report(pct); }
            }
        }
    }
}
