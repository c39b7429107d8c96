using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SoltadexUsbShare.Tests;

/// <summary>Runs WinForms code on a thread of its own with the WinForms context, as the app's
/// UI thread runs it, and pumps messages until a condition holds.</summary>
internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    // One thread for every UI test, as the app has one: Mono's WinForms context posts to the
    // thread that first used it.
    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ex; }
            done.Set();
        });
        done.Wait();
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    public static bool Pump(Func<bool> done, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Removes the saved settings, so the app starts as on a new PC.</summary>
    public static void FreshSettings() =>
        File.Delete(Path.Combine(Soltadex.UsbShare.Settings.Folder, "settings.json"));
}

/// <summary>Answers HTTPS on 127.0.0.1:443, where stubs/server/setup.sh points api.usbshare.example
/// and dl.usbshare.example, with its certificate; every request gets reply(path, body).</summary>
internal sealed class HttpsListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 443);
    private readonly X509Certificate2 _cert = new(Path.Combine(Root, "stubs/server/certs/server.pfx"), "");
    private readonly Func<string, string, (int, byte[])> _reply;

    public HttpsListener(Func<string, string, (int status, byte[] body)> reply)
    {
        _reply = reply;
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static string Root => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public List<string> Bodies { get; } = new();

    private async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(client));
        }
    }

    private void Answer(TcpClient client)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                tls.AuthenticateAsServer(_cert);
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)tls.ReadByte());
                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                var length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
                if (lines.Any(l => l.StartsWith("Expect: 100", StringComparison.OrdinalIgnoreCase)))
                    tls.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                var body = new byte[length];
                for (int got = 0; got < length;) got += tls.Read(body, got, length - got);
                var text = Encoding.UTF8.GetString(body);
                lock (Bodies) Bodies.Add(text);
                var (status, reply) = _reply(lines[0].Split(' ')[1], text);
                tls.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
                tls.Write(reply);
            }
            catch { /* client went away */ }
        }
    }

    public static (int, byte[]) Json(string json) => (200, Encoding.UTF8.GetBytes(json));

    public void Dispose() => _listener.Stop();
}
