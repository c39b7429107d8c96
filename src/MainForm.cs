/*
 * Shows a window listing connected phone-mode USB devices as cards, rescanning on Windows
 * device-change messages, every two seconds, on load and on Refresh. RunScanAsync is the single
 * entry point: it drops overlapping calls via _busy, throttles with _lastDeviceEventUtc, runs
 * DeviceScanner.ScanDevices on a worker thread, then calls RenderDevices on the UI thread.
 * RenderDevices rebuilds the cards and sets _anyDriverMissing, which controls whether the footer's
 * install button appears. That button downloads a driver installer through DownloadService and
 * reports progress in the status line. The poll timer starts once the form is shown and stops when
 * it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.Tunnel;

// "Is device me kya kya connect hai" — app ke andar ek dedicated panel.
// USB plug/unplug hote hi apne aap refresh (WM_DEVICECHANGE) + kabhi-kabhi poll.
internal sealed class MainForm : Form
{
    /// <summary>
    /// WM_DEVICECHANGE, which Windows sends to top-level windows when devices arrive or are
    /// removed.
    /// </summary>
    private const int WmDevicechange = 0x0219;

    private static readonly Color AccentTeal   = ColorTranslator.FromHtml("#12858F");
    private static readonly Color DarkText     = ColorTranslator.FromHtml("#12303F");
    private static readonly Color OrangeWarn   = ColorTranslator.FromHtml("#F28A2E");
    private static readonly Color RedError     = ColorTranslator.FromHtml("#E8453C");
    private static readonly Color GreenOk      = ColorTranslator.FromHtml("#1FA971");
    private static readonly Color MutedText    = ColorTranslator.FromHtml("#8A979E");
    private static readonly Color BorderLine   = ColorTranslator.FromHtml("#E4E9EC");
    private static readonly Color Background   = ColorTranslator.FromHtml("#F3F5F6");

    private readonly FlowLayoutPanel _list;
    private readonly Label _statusLine;
    private readonly Button _installBtn;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so scans it starts resume there and can touch
    /// controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };

    /// <summary>
    /// True while a scan is in flight; triggers arriving meanwhile are dropped, not queued.
    /// </summary>
    private bool _busy;
    private bool _anyDriverMissing;
    /// <summary>
    /// UTC start time of the last scan, shared by WndProc and RunScanAsync for throttling; MinValue
    /// lets the first scan through.
    /// </summary>
    private DateTime _lastDeviceEventUtc = DateTime.MinValue;

    public MainForm()
    {
        Text = "Device Detector";
        BackColor = Background;
        Font = new Font("Segoe UI", 9.5F);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 540);

        SetIcon();
        // Readonly fields can only be assigned in the constructor, so BuildUi hands the controls
        // back through out parameters.
        BuildUi(out _list, out _statusLine, out _installBtn);

        _poll.Tick += async (_, _) => await RunScanAsync();
        Load += async (_, _) => await RunScanAsync();
        // Polling starts only after Shown, so the Load scan goes first; a tick during that scan
        // returns immediately because _busy is set.
        Shown += (_, _) => _poll.Start();
        FormClosed += (_, _) => _poll.Stop();
    }

    private void SetIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Uses the icon embedded in the running executable; any failure keeps the default form
            // icon.
            if (exe != null) Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { /* default icon */ }
    }

    private void BuildUi(out FlowLayoutPanel list, out Label statusLine, out Button installBtn)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        var title = new Label
        {
            Text = "Connected phones",
            ForeColor = DarkText,
            Font = new Font("Segoe UI Semibold", 13f),
            AutoSize = true
        };
        // AutoSize overrides the 10×10 size, so only the position matters here and in the card
        // labels below.
        title.SetBounds(20, 18, 10, 10);

        var refreshBtn = MakeButton("Refresh", AccentTeal, Color.White);
        refreshBtn.SetBounds(330, 15, 90, 34);
        // force bypasses the 350 ms throttle but not the _busy guard, so a click during a running
        // scan does nothing.
        refreshBtn.Click += async (_, _) => await RunScanAsync(true);

        var underline = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BorderLine };

        header.Controls.Add(title);
        header.Controls.Add(refreshBtn);
        header.Controls.Add(underline);

        list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16, 14, 16, 14),
            BackColor = Background
        };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Color.White };
        var topLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = BorderLine };

        statusLine = new Label
        {
            Text = "Phone connect karo…",
            ForeColor = MutedText,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
        statusLine.SetBounds(20, 10, 400, 30);

        installBtn = MakeButton("Install mobile drivers", OrangeWarn, Color.White);
        installBtn.SetBounds(20, 44, 400, 40);
        installBtn.Visible = false;
        installBtn.Click += async (_, _) => await InstallDriversAsync();

        footer.Controls.Add(statusLine);
        footer.Controls.Add(installBtn);
        footer.Controls.Add(topLine);

        // Docking is laid out in reverse order of addition, so header and footer claim their edges
        // first and the Fill list gets the space left between them.
        Controls.Add(list);
        Controls.Add(footer);
        Controls.Add(header);
    }

    private Button MakeButton(string text, Color back, Color fore)
    {
        var b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = fore,
            Font = new Font("Segoe UI Semibold", 10f),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    // Har USB device change pe instant refresh (400ms coalesce).
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Each device-change message starts a scan unless one started under 400 ms ago; the task
        // is discarded because RunScanAsync catches its own errors.
        if (m.Msg == WmDevicechange &&
            (DateTime.UtcNow - _lastDeviceEventUtc).TotalMilliseconds > 400)
        {
            _ = RunScanAsync();
        }
    }

    private async Task RunScanAsync(bool force = false)
    {
        if (_busy) return;
        // Example: a device event at t=0 starts a scan and stamps the time; a poll tick at t=200
        // ms is skipped here, while a forced Refresh at that moment still runs if the first scan
        // has finished.
        if (!force && (DateTime.UtcNow - _lastDeviceEventUtc).TotalMilliseconds < 350) return;
        _busy = true;
        // Stamped before scanning, so the throttle window counts from scan start, not completion.
        _lastDeviceEventUtc = DateTime.UtcNow;
        try
        {
            var all = await Task.Run(() => DeviceScanner.ScanDevices());
            // The form may have closed during the background scan; rendering into disposed
            // controls is then skipped.
            if (IsDisposed) return;
            RenderDevices(all);
        }
        catch
        {
            /* next poll retries */
        }
        finally
        {
            _busy = false;
        }
    }

    private void RenderDevices(System.Collections.Generic.List<PortInfo> all)
    {
        _list.SuspendLayout();
        // Old cards are disposed, not just removed, so each card's Disposed handler frees its
        // fonts. The ToList copy keeps enumeration valid, because disposing a child also detaches
        // it from the collection.
        foreach (Control c in _list.Controls.Cast<Control>().ToList()) c.Dispose();
        _list.Controls.Clear();

        // A single device without a working driver is enough to show the install button and turn
        // the status orange.
        _anyDriverMissing = all.Any(d => !d.DriverOk);

        if (all.Count == 0)
        {
            var empty = new Label
            {
                Text = "Koi phone nahi laga.\n\n" +
                       "Phone ko EDL 9008 / BROM / Fastboot / ADB / Download mode me\n" +
                       "USB se connect karo — yahan apne aap dikh jayega.",
                ForeColor = MutedText,
                AutoSize = false,
                Size = new Size(392, 140),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _list.Controls.Add(empty);
        }
        else
        {
            foreach (var d in all)
                _list.Controls.Add(CreateDeviceCard(d));
        }

        _installBtn.Visible = _anyDriverMissing;
        // E.g. one device gives "1 device mila", and three devices with one driver missing gives
        // "3 devices mila" followed by the missing-driver note.
        _statusLine.Text = all.Count == 0 ? "Phone connect karo…"
            : $"{all.Count} device{(all.Count > 1 ? "s" : "")} mila" +
              (_anyDriverMissing ? " — ek ka driver missing hai." : ".");
        _statusLine.ForeColor = _anyDriverMissing ? OrangeWarn : MutedText;

        _list.ResumeLayout();
    }

    private Panel CreateDeviceCard(PortInfo d)
    {
        // The card's left accent bar color is chosen from the mode text.
        var accent = ModeAccent(d.Mode);

        var card = new Panel
        {
            Width = 392,
            Height = 76,
            BackColor = Color.White,
            Margin = new Padding(0, 0, 0, 8)
        };

        // Border and bar are painted on every repaint rather than built from controls, so they
        // always match the card's current size.
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderLine);
            // Width - 1 and Height - 1 keep the one-pixel border's right and bottom edges inside
            // the drawable area.
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);

            using var bar = new SolidBrush(accent);
            e.Graphics.FillRectangle(bar, 0, 0, 5, card.Height);
        };

        var modeLabel = new Label
        {
            Text = (d.Brand.Length > 0 ? d.Brand + "   •   " : "") + d.Mode,
            ForeColor = DarkText,
            Font = new Font("Segoe UI Semibold", 11.5f),
            AutoSize = true,
            BackColor = Color.White
        };
        modeLabel.SetBounds(18, 12, 10, 10);

        var ids = new Label
        {
            Text = "VID_" + d.Vid + "  PID_" + d.Pid + (d.Com.Length > 0 ? "    •    " + d.Com : ""),
            ForeColor = MutedText,
            Font = new Font("Consolas", 9.5f),
            AutoSize = true,
            BackColor = Color.White
        };
        ids.SetBounds(19, 38, 10, 10);

        var driver = new Label
        {
            Text = d.DriverOk ? "✓ Driver OK" : "✕ " + d.DriverMsg,
            ForeColor = d.DriverOk ? GreenOk : RedError,
            Font = new Font("Segoe UI Semibold", 9.5f),
            AutoSize = true,
            BackColor = Color.White
        };
        driver.SetBounds(19, 56, 10, 10);

        card.Controls.Add(modeLabel);
        card.Controls.Add(ids);
        card.Controls.Add(driver);
        // Disposing a label leaves the font it was given, so the card's three fonts go with it.
        var fonts = new[] { modeLabel.Font, ids.Font, driver.Font };
        card.Disposed += (_, _) => { foreach (var f in fonts) f.Dispose(); };
        return card;
    }

    private static Color ModeAccent(string mode)
    {
        // Checks run in order and the first match wins, so a mode containing both "EDL" and
        // "Download" gets red; unmatched modes get the dark text color.
        if (mode.Contains("EDL")) return RedError;
        if (mode.Contains("BROM") || mode.Contains("Preloader") || mode.Contains("Download")) return OrangeWarn;
        if (mode.Contains("Fastboot") || mode.Contains("Bootloader")) return AccentTeal;
        if (mode.Contains("ADB")) return GreenOk;
        if (mode.Contains("MTP")) return MutedText;
        return DarkText;
    }

    private async Task InstallDriversAsync()
    {
        // Disabled during the download so repeated clicks cannot start parallel downloads; the
        // finally block re-enables it even on failure.
        _installBtn.Enabled = false;
        _statusLine.ForeColor = MutedText;
        _statusLine.Text = "Drivers download ho rahe hain…";
        try
        {
            // Progress<int> created on the UI thread posts its callbacks back to that thread, so
            // the label is updated directly.
            var progress = new Progress<int>(p =>
                _statusLine.Text = $"Drivers download ho rahe hain… {p}%");
            await DownloadService.DownloadAsync(new DownloadItem
            {
                Name = "SoltadexDriverInstaller.exe",
                Url = "https://dl.usbshare.example/SoltadexDriverInstaller.exe",
                Description = "Mobile USB drivers"
            }, progress);
            _statusLine.Text = "Driver installer khul gaya. Install hone ke baad Refresh dabao.";
        }
        catch (Exception ex)
        {
            // Any download exception shows its message in red; the button stays visible because
            // _anyDriverMissing is unchanged until the next scan.
            _statusLine.Text = "Driver download fail: " + ex.Message;
            _statusLine.ForeColor = RedError;
        }
        finally
        {
            _installBtn.Enabled = true;
        }
    }
}
