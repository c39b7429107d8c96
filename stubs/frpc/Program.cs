// STAND-IN for the frpc tunnel client, which can't be had here. It reads the config that
// TunnelRunner writes (frpc.exe -c <file>), keeps a connection to the tunnel server
// (serverAddr:serverPort), and while it is up listens on 127.0.0.1:remotePort in place of the
// server's public port: each caller is relayed to localIP:localPort, behind a PROXY v2 header with
// the caller's address when transport.proxyProtocolVersion is "v2". It prints the lines the app
// reads: "start proxy success", "connect to server error", "try to reconnect to server...",
// "port already used".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private static readonly byte[] ProxyV2Sig = { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A };

    private static int Main(string[] args)
    {
        var at = Array.IndexOf(args, "-c");
        if (at < 0 || at + 1 >= args.Length) { Log("usage: frpc -c <config>"); return 2; }
        var cfg = ReadConfig(args[at + 1]);
        var name = cfg["name"];
        var localIp = cfg.TryGetValue("localIP", out var l) ? l : "127.0.0.1";
        var localPort = int.Parse(cfg["localPort"]);
        var remotePort = int.Parse(cfg["remotePort"]);
        var proxyV2 = cfg.TryGetValue("transport.proxyProtocolVersion", out var v) && v == "v2";

        while (true)
        {
            var server = new TcpClient();
            try
            {
                server.Connect(cfg["serverAddr"], int.Parse(cfg["serverPort"]));
            }
            catch (Exception ex)
            {
                server.Close();
                Log("connect to server error: " + ex.Message);
                Thread.Sleep(3000);
                Log("try to reconnect to server...");
                continue;
            }
            Log("login to server success");

            var listener = new TcpListener(IPAddress.Loopback, remotePort);
            try { listener.Start(); }
            catch (SocketException)
            {
                Log("[" + name + "] start error: port already used");
                return 1;
            }
            Log("[" + name + "] start proxy success");
            _ = AcceptLoop(listener, localIp, localPort, proxyV2);

            // The server never sends anything; a read that ends means the connection dropped.
            try { server.GetStream().Read(new byte[1], 0, 1); } catch { }
            listener.Stop();
            server.Close();
            Log("connection to server closed, try to reconnect to server...");
            Thread.Sleep(1000);
        }
    }

    private static async Task AcceptLoop(TcpListener listener, string localIp, int localPort, bool proxyV2)
    {
        while (true)
        {
            TcpClient caller;
            try { caller = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Relay(caller, localIp, localPort, proxyV2);
        }
    }

    private static async Task Relay(TcpClient caller, string localIp, int localPort, bool proxyV2)
    {
        using (caller)
        using (var local = new TcpClient())
        {
            try
            {
                await local.ConnectAsync(localIp, localPort);
                var a = caller.GetStream();
                var b = local.GetStream();
                if (proxyV2)
                {
                    var header = ProxyHeader((IPEndPoint)caller.Client.RemoteEndPoint, (IPEndPoint)caller.Client.LocalEndPoint);
                    await b.WriteAsync(header, 0, header.Length);
                }
                await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
            }
            catch (Exception ex)
            {
                Log("proxy error: " + ex.Message);
            }
        }
    }

    // PROXY protocol v2, command PROXY over TCP, source then destination address and port.
    private static byte[] ProxyHeader(IPEndPoint src, IPEndPoint dst)
    {
        var v4 = src.AddressFamily == AddressFamily.InterNetwork;
        var s = src.Address.GetAddressBytes();
        var d = (v4 ? dst.Address.MapToIPv4() : dst.Address.MapToIPv6()).GetAddressBytes();
        var ms = new MemoryStream();
        ms.Write(ProxyV2Sig, 0, ProxyV2Sig.Length);
        ms.WriteByte(0x21);
        ms.WriteByte(v4 ? (byte)0x11 : (byte)0x21);
        var len = s.Length * 2 + 4;
        ms.WriteByte((byte)(len >> 8));
        ms.WriteByte((byte)len);
        ms.Write(s, 0, s.Length);
        ms.Write(d, 0, d.Length);
        foreach (var port in new[] { src.Port, dst.Port })
        {
            ms.WriteByte((byte)(port >> 8));
            ms.WriteByte((byte)port);
        }
        return ms.ToArray();
    }

    // The config as TunnelRunner writes it: key = value lines; strings in double quotes.
    private static Dictionary<string, string> ReadConfig(string path)
    {
        var cfg = new Dictionary<string, string>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (line.StartsWith("#") || line.StartsWith("[") || eq < 0) continue;
            var value = line.Substring(eq + 1).Trim();
            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            cfg[line.Substring(0, eq).Trim()] = value;
        }
        return cfg;
    }

    private static void Log(string text)
    {
        Console.Out.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " [I] " + text);
        Console.Out.Flush();
    }
}
