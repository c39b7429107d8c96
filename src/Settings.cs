using System.Text.Json;
using System.Text.Json.Serialization;

namespace Soltadex.UsbShare;

/// <summary>The app's saved state, kept as JSON in the user's ApplicationData folder.</summary>
internal sealed class Settings
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Soltadex\UsbShare in ApplicationData; settings.json and the logs live here.</summary>
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Soltadex", "UsbShare");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string Key { get; set; } = "";
    public bool Activated { get; set; }
    public bool AutoStart { get; set; }
    public string LastEndpoint { get; set; } = "";
    public List<PortEntry> PortList { get; set; } = new()
    {
        new PortEntry { Name = "USB Redirector", Port = 32032 },
        new PortEntry { Name = "VirtualHere", Port = 7575 },
        new PortEntry { Name = "USB Network Gate", Port = 5475 }
    };
    public int LocalPort { get; set; }
    public List<AllowedIp> AllowedIps { get; set; } = new();
    public GuardMode Security { get; set; } = GuardMode.Ask;
    /// <summary>Minutes without a client before the server stops itself; 0 turns it off.</summary>
    public int IdleStopMinutes { get; set; } = 30;
    public bool TrayHintShown { get; set; }
    /// <summary>Longest session in minutes; 0 = no limit.</summary>
    public int SessionLimitMinutes { get; set; }
    /// <summary>Address the connection test dials on port 443 to tell whether the internet is up.</summary>
    public string InternetCheckHost { get; set; } = "1.1.1.1";

    /// <summary>Reads the saved settings; defaults when the file is missing or unreadable.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOptions);
                if (loaded != null) return loaded;
            }
        }
        catch { /* broken file: defaults */ }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    public bool IsAllowed(string ip) => AllowedIps.Any(a => a.Ip == ip);

    /// <summary>Appends one timestamped line to connections.log beside settings.json.</summary>
    public void LogConnection(string ip, string what)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "connections.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ip + "  " + what + Environment.NewLine);
        }
        catch { /* logging never stops the gate */ }
    }
}
