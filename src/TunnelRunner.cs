using System.Diagnostics;
using System.Text;

namespace App.Tunnel;

/// <summary>Runs the tunnel client (frpc.exe beside the app) for one session and passes its
/// output on, line by line.</summary>
internal sealed class TunnelRunner : IDisposable
{
    private readonly object _gate = new();
    private Process? _process;

    /// <summary>tunnel.log beside settings.json; LogReporter sends its tail to support.</summary>
    public static string LogPath => Path.Combine(Soltadex.UsbShare.Settings.Folder, "tunnel.log");

    public event Action<string>? LineReceived;
    public event Action? Exited;

    public int LastExitCode { get; private set; }

    public void StartTunnel(string server, int bindPort, string key, string deviceId, int localPort, int remotePort, bool proxyProtocol)
    {
        StopTunnel();
        Directory.CreateDirectory(Soltadex.UsbShare.Settings.Folder);
        var config = Path.Combine(Soltadex.UsbShare.Settings.Folder, "frpc.toml");
        File.WriteAllText(config, BuildConfig(server, bindPort, key, deviceId, localPort, remotePort, proxyProtocol));

        // Shared for reading, so LogReporter (and Notepad) can open it while the tunnel runs.
        var log = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frpc.exe"), "-c \"" + config + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            },
            EnableRaisingEvents = true
        };
        process.OutputDataReceived += (_, e) => OnLine(log, e.Data);
        process.ErrorDataReceived += (_, e) => OnLine(log, e.Data);
        process.Exited += (_, _) => OnExited(process, log);
        lock (_gate) _process = process;
        try
        {
            process.Start();
        }
        catch
        {
            lock (_gate) _process = null;
            process.Dispose();
            log.Dispose();
            throw;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal static string BuildConfig(string server, int bindPort, string key, string deviceId, int localPort, int remotePort, bool proxyProtocol)
    {
        var sb = new StringBuilder();
        sb.AppendLine("serverAddr = " + Quote(server));
        sb.AppendLine("serverPort = " + bindPort);
        sb.AppendLine("metadatas.key = " + Quote(key));
        sb.AppendLine("metadatas.device_id = " + Quote(deviceId));
        sb.AppendLine();
        sb.AppendLine("[[proxies]]");
        sb.AppendLine("name = " + Quote("usb-" + deviceId));
        sb.AppendLine("type = \"tcp\"");
        sb.AppendLine("localIP = \"127.0.0.1\"");
        sb.AppendLine("localPort = " + localPort);
        sb.AppendLine("remotePort = " + remotePort);
        // The gate reads the caller's address from the PROXY v2 header.
        if (proxyProtocol)
            sb.AppendLine("transport.proxyProtocolVersion = \"v2\"");
        return sb.ToString();
    }

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private void OnLine(StreamWriter log, string? line)
    {
        if (line == null) return;
        try
        {
            lock (log) log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
        }
        catch { /* log closed by StopTunnel */ }
        LineReceived?.Invoke(line);
    }

    private void OnExited(Process process, StreamWriter log)
    {
        // Lets the last output lines arrive before the exit is reported.
        try { process.WaitForExit(); } catch { }
        try { LastExitCode = process.ExitCode; } catch { }
        lock (_gate)
        {
            if (_process == process) _process = null;
        }
        lock (log) log.Dispose();
        process.Dispose();
        Exited?.Invoke();
    }

    public void StopTunnel()
    {
        Process? process;
        lock (_gate) process = _process;
        try
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch { /* already gone */ }
    }

    public void Dispose() => StopTunnel();
}
