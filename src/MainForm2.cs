/*
 * Runs the tray-resident window that activates a license key and then starts, watches and restarts
 * a tunnel that exposes a chosen local port to remote clients. At startup the constructor builds
 * both screens and the tray icon, and a one-shot timer runs the saved-license check, which may
 * auto-start the server. A start checks the license, asks for a session, opens the optional client
 * gate in front of the local port and launches TunnelRunner. Tunnel output lines and exits arrive
 * on worker threads and are posted to the UI thread, where they move the shared state flags
 * (connected, lost, license refused, duplicate session). Four repeating timers read and change the
 * same fields: a 5 s health monitor, a 5 min license recheck, a 1 s status refresh and a 5 s
 * auto-retry that keeps restarting while the user still wants the server running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Soltadex.UsbShare;

namespace App.Tunnel;

// The whole customer surface: activation screen, dashboard, tray icon, tunnel
// lifecycle with auto-retry, link-quality monitoring and the client gate.
internal sealed class MainForm2 : Form
{
    /// <summary>
    /// These four texts are used in LicenseErrorMap, and handleTunnelLine compares the matched
    /// message against ExpiredMessage by reference to pick its header text, so they must stay the
    /// shared constants.
    /// </summary>
    private const string ExpiredMessage = "Your license has expired. Please contact Soltadex to renew.";
    private const string BlockedMessage = "This license is blocked. Please contact Soltadex support.";
    private const string DeviceMessage = "This key is activated on another PC. Contact Soltadex support to move it.";
    private const string BadKeyMessage = "This license key is not valid.";
    /// <summary>
    /// Sizes the four parallel tool-row arrays and caps how many catalog entries ParseCatalog
    /// returns. Eight 28 px rows need 224 px, more than the 74 px scroll area, so rows past the
    /// third are reached by scrolling.
    /// </summary>
    private const int maxToolRows = 8;
    private const string EndpointCaptionText = "Share this address with your customer";

    /// <summary>
    /// Loaded once and shared with SessionController and SecurityForm; every edit made here is
    /// written back with Save.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    /// <summary>
    /// Computed once and sent with every license check, session request and log upload.
    /// </summary>
    private readonly string _deviceId = DeviceFingerprint.GetDeviceFingerprint();
    private readonly TunnelRunner _tunnel = new TunnelRunner();
    private readonly System.Windows.Forms.Timer _pulseTimer = new System.Windows.Forms.Timer { Interval = 5000 };        // health monitor (ping + local port)
    private readonly System.Windows.Forms.Timer _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 300000 };  // license
    private readonly System.Windows.Forms.Timer _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };        // session meter + limit
    /// <summary>
    /// Despite its name, this timer only fires once: _startupTick stops it before the saved-license
    /// check, so the check runs from the message loop after the constructor has returned.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pingTimer = new System.Windows.Forms.Timer { Interval = 300 };         // one-shot startup license check
    /// <summary>
    /// Started in the constructor and stopped only while closing; each tick calls
    /// _retryTunnelAsync, which does nothing unless _wantRunning is set and _nextBackoffCheck has
    /// passed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tunnelCheckTimer = new System.Windows.Forms.Timer { Interval = 5000 }; // auto-retry
    private readonly NotifyIcon _tray = new NotifyIcon();
    /// <summary>
    /// Null when the server is stopped, or when the gate failed to start in Open mode and the
    /// tunnel points straight at the local port.
    /// </summary>
    private UsbTunnelGate? _gate;
    private ContextMenuStrip? _licenseMenu;
    // Read from the gate's thread, rebuilt on the UI thread.
    private volatile string[] _allowedCache = Array.Empty<string>();
    private Label _endpointCaption;
    private Button _securityBtn;
    /// <summary>
    /// Filled by applyCheck together with _updateUrl; both must pass UpdateInstaller's checks for
    /// the in-app install path, otherwise the update button falls back to the https download page.
    /// </summary>
    private string _updateSha256 = "";
    private readonly SessionController _session;
    private Button? _sessionBtn;
    private Button _testBtn;
    private Button _openDeviceMgrBtn;
    private MainForm? _helpForm;
    /// <summary>
    /// Rolling window of at most 12 connect times in ms, with -1 for a lost sample, filled only
    /// while the tunnel is confirmed. Every read and write takes the lock on the queue itself.
    /// </summary>
    private readonly Queue<int> _pingLog = new Queue<int>();
    /// <summary>
    /// Last LinkQuality seen by alertOnQualityChange, as an int. -1 matches no quality, so the
    /// first assessment after a start, stop or fresh connection always counts as a change.
    /// </summary>
    private int _currentState = -1;
    /// <summary>
    /// Starts at MinValue so the very first quality balloon is not held back by the 120 s throttle.
    /// </summary>
    private DateTime _lastQualityAlert = DateTime.MinValue;
    /// <summary>
    /// Read by SetVisibleCore. False when the app starts hidden, and set true only by
    /// _showAndFocus, so nothing else can make the window appear.
    /// </summary>
    private bool _startVisible = true;
    /// <summary>
    /// Set only on a real exit (tray Exit or self-update) so _formClosing closes instead of hiding
    /// to the tray.
    /// </summary>
    private bool _exiting;
    // While a license check or tunnel start is in flight: the buttons read "Please wait…".
    private bool _busy;
    /// <summary>
    /// True from the moment the tunnel process is launched until stopServer; it does not mean the
    /// tunnel is connected, which _tunnelConfirmed tracks.
    /// </summary>
    private bool _serverRunning;
    private bool _tunnelConfirmed;   // tunnel currently reported up by the server
    private bool _pingInProgress;
    private bool _retryPending;      // waiting 30 s for the server to release the old session
    /// <summary>
    /// Set while _fillPortCombo rebuilds the list so _portComboChanged does not save each
    /// intermediate selection.
    /// </summary>
    private bool _portUpdating;
    private bool _changingKey;
    /// <summary>
    /// What the user asked for, separate from what is running. While true and the server is down,
    /// the retry timer keeps restarting and the main button reads Cancel.
    /// </summary>
    private bool _wantRunning;
    private int _retryBackoffSec = 5;   // doubles on failures, reset when reconnected
    /// <summary>
    /// Counts tunnel exits that happen within 60 s of launch; five in a row stops the auto-retry. A
    /// connection that stays confirmed past 90 s resets it.
    /// </summary>
    private int _quickExitCount;
    /// <summary>
    /// Earliest time the retry timer may attempt another start; moved forward after each attempt,
    /// timeout and tunnel exit.
    /// </summary>
    private DateTime _nextBackoffCheck = DateTime.MinValue;
    /// <summary>
    /// Start of the current unconfirmed stretch. If the tunnel stays unconfirmed for more than 75 s
    /// after this, _monitorAsync tears it down and lets the retry timer start again.
    /// </summary>
    private DateTime _disconnectedSince = DateTime.UtcNow;
    /// <summary>
    /// Result of the last TCP probe of the local port; false makes the status say nothing is
    /// listening even while connected.
    /// </summary>
    private bool _portReady = true;
    private int _buildFailures;      // "already exists" retries in a row
    /// <summary>
    /// Cancels the pending 30 s retry delay; replaced by each _scheduleRetryAsync call and
    /// cancelled by the Cancel button and by closing.
    /// </summary>
    private CancellationTokenSource? _startCts;
    /// <summary>
    /// Empty while stopped; endpointText then falls back to the last saved endpoint.
    /// </summary>
    private string _endpoint = "";
    private string _server = "";
    /// <summary>
    /// Also used by the connection test, so before any session it probes the default 7000.
    /// </summary>
    private int _bindPort = 7000;
    private int _localPort;
    private int _lastPingMs = -1;
    private string _downloadUrl = "";
    private string _updateUrl = "";
    private string _latestVersion = "";
    private bool _updating;
    /// <summary>
    /// Launch time of the current tunnel process, used for the 25 s slow-connect warning, the 60 s
    /// quick-exit rule and the 90 s quick-exit reset.
    /// </summary>
    private DateTime _tunnelStartTime = DateTime.UtcNow;
    /// <summary>
    /// Time of the first confirmation after being unconfirmed; the status line's uptime counts from
    /// here.
    /// </summary>
    private DateTime _connectedSince = DateTime.UtcNow;
    /// <summary>
    /// Kept on the UI thread from gate callbacks, floored at zero on disconnect; together with
    /// _lastClientChange it drives the idle auto-stop.
    /// </summary>
    private int _clientCount;
    private DateTime _lastClientChange = DateTime.UtcNow;
    private PictureBox _logoBox;
    private Label _headerStatusLbl;
    private Panel _activatePanel;
    private TextBox _licenseBox;
    private Panel _actSub;
    private StatusIndicator _lockIcon;
    private LicenseKeyPanel _licenseField;
    private LinkLabel _buyLink;
    /// <summary>
    /// Each text to fade on the activation screen paired with its final color; the reveal starts
    /// them at the page background color and blends toward these.
    /// </summary>
    private readonly List<(Control, Color)> _fadeControls = new List<(Control, Color)>();
    /// <summary>
    /// Generation counter for the activation reveal. _showDashboard and every new reveal bump it,
    /// so an older animation loop sees a mismatch, stops, and skips its final reset.
    /// </summary>
    private int _paneVersion;
    private Button _activateBtn;
    private Button _cancelActivateBtn;
    private Label _activationMsgLbl;
    private Panel _dashPanel;
    private ComboBox _portCombo;
    private Button _addPortBtn;
    private Button _removePortBtn;
    private CheckBox _autoStartCb;
    private CheckBox _winStartCb;
    private Panel _statusPanel;
    private Label _statusLbl;
    private Label _endpointLineLbl;
    private Button _copyBtn;
    /// <summary>
    /// Blocks a second copy click while the flash animation is still running.
    /// </summary>
    private bool _copyAnimating;
    private Button _connectBtn;
    private Panel _updateStrip;
    private Label _updateStripLbl;
    private Button _updateBtn;
    private Panel _noteStrip;
    private Panel _toolsCard;
    private Panel _toolsScroll;
    /// <summary>
    /// One tool download at a time across all rows; a click on any row while set is ignored.
    /// </summary>
    private bool _installing;
    private Button _whatsBtn;
    private Button _licenseLinkBtn;
    /// <summary>
    /// These four arrays are indexed by row number, so index i in each refers to the same tool row.
    /// </summary>
    private readonly Panel[] _toolRows = new Panel[maxToolRows];
    private readonly Label[] _toolNames = new Label[maxToolRows];
    private readonly Button[] _toolOpenButtons = new Button[maxToolRows];
    private readonly DownloadItem?[] _toolItems = new DownloadItem?[maxToolRows];
    private readonly ToolTip _toolTip = new ToolTip();
    /// <summary>
    /// Last catalog text rendered; starts empty, which matches an empty catalog, so the card stays
    /// hidden until a non-empty list arrives.
    /// </summary>
    private string _toolsCsv = "";

    // Warm, professional palette (teal + orange)
    private static readonly Color primary = ColorTranslator.FromHtml("#12303F");
    /// <summary>
    /// Form-wide palette shared by every builder and by setStatus; the hdr colors below are used
    /// only on the dark header strip.
    /// </summary>
    private static readonly Color accent = ColorTranslator.FromHtml("#12858F");
    private static readonly Color warning = ColorTranslator.FromHtml("#F28A2E");
    private static readonly Color danger = ColorTranslator.FromHtml("#E8453C");
    private static readonly Color goldAccent = ColorTranslator.FromHtml("#F6C453");
    private static readonly Color pageBg = ColorTranslator.FromHtml("#F3F5F6");
    private static readonly Color bodyMuted = ColorTranslator.FromHtml("#5B6B75");
    private static readonly Color borderLight = ColorTranslator.FromHtml("#DCE2E5");
    private static readonly Color warnYellow = ColorTranslator.FromHtml("#FFF4D6");
    private static readonly Color greyPanel = ColorTranslator.FromHtml("#E4EAED");
    private static readonly Color hdrBarBg = ColorTranslator.FromHtml("#0E2A38");
    private static readonly Color hdrMuted = ColorTranslator.FromHtml("#A7BAC4");
    private static readonly Color hdrAccent = ColorTranslator.FromHtml("#49D6CB");
    private static readonly Color hdrWarn = ColorTranslator.FromHtml("#FF7A6E");

    /// <summary>
    /// Checked in order against every tunnel output line by case-insensitive substring, and the
    /// first match wins. The first four markers are error codes; the last four are older marker
    /// texts that map to the same messages.
    /// </summary>
    private static readonly (string, string)[] LicenseErrorMap = new[]
    {
        ("E_BLOCKED", BlockedMessage),
        ("E_EXPIRED", ExpiredMessage),
        ("E_DEVICE", DeviceMessage),
        ("E_BADKEY", BadKeyMessage),
        // legacy fallbacks
        ("Key block hai", BlockedMessage),
        ("License khatam", ExpiredMessage),
        ("Device match nahi", DeviceMessage),
        ("License key galat", BadKeyMessage)
    };

    /// <summary>
    /// Wires the session callbacks, sets form properties, builds all controls and the tray, then
    /// loads initial values before _wireEvents runs. That order means setting Checked and the port
    /// selection here fires no handler, so nothing is saved and the startup registry is not
    /// rewritten.
    /// </summary>
    public MainForm2(bool startHidden)
    {
        _startVisible = !startHidden;
        _session = new SessionController(_settings);
        _session.AddMessageHandler(new Action<string>(onSessionMessage));
        _session.AddStateChangedHandler(new Action(updateSessionButton));
        _session.AddExpiredHandler(new Action(onSessionExpired));
        Text = "Soltadex USB Share";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(460, 680);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = pageBg;
        Font = new Font("Segoe UI", 9f);
        // If the executable's icon cannot be read, Icon stays as it was and the tray falls back to
        // SystemIcons.Application.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        _buildHeader();
        _buildTray();
        if (startHidden)
        {
            // Reading Handle creates the window handle without showing the form, so later
            // BeginInvoke calls from the tunnel and gate threads work while the app lives only in
            // the tray.
            _ = Handle;
        }
        _fillPortCombo();
        rebuildAllowedCache();
        updateSecurityButton();
        // Loaded before _wireEvents, so this assignment does not trigger _autoStartChanged.
        _autoStartCb.Checked = _settings.AutoStart;
        _winStartCb.Checked = StartupRegistry.IsEnabled();
        _endpointLineLbl.Text = _settings.LastEndpoint.Length > 0 ? _settings.LastEndpoint : "—";
        setStatus(Stage.First, "Server is stopped.");
        refreshButtons();
        _wireEvents();
        // The startup check runs from this 300 ms one-shot tick; the retry timer starts at once
        // but stays idle until _wantRunning becomes true.
        _pingTimer.Tick += _startupTick;
        _pingTimer.Start();
        _tunnelCheckTimer.Start();
    }

    /// <summary>
    /// Overrides every request to show the form, including the one from Application.Run, while
    /// _startVisible is false; this keeps a hidden start in the tray.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (!_startVisible)
        {
            value = false;
        }

        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Fixed-size transparent label; callers pass explicit bounds and alignment because AutoSize is
    /// off.
    /// </summary>
    private static Label makeLabel(string text, int left, int top, int width, int height, Font font, Color color, ContentAlignment align = ContentAlignment.TopLeft)
    {
        return new Label
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            Font = font,
            ForeColor = color,
            TextAlign = align,
            AutoSize = false,
            BackColor = Color.Transparent
        };
    }

    // Light grey line under a card on the dashboard.
    private static Panel makeCardLine(int top)
    {
        return new Panel { Left = 18, Top = top, Width = 424, Height = 1, BackColor = borderLight };
    }

    /// <summary>
    /// Flat button with a hand cursor. The outlined variant gets a 1 px border in primary; callers
    /// such as the security and copy buttons recolor that border later.
    /// </summary>
    private static Button makeButton(string text, Color backColor, Color foreColor, Font font, bool outlined = false)
    {
        Button button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = font,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = outlined ? 1 : 0;
        if (outlined)
        {
            button.FlatAppearance.BorderColor = primary;
        }
        return button;
    }

    /// <summary>
    /// Lays out the whole form, not only the header: the dark strip, the two content panels stacked
    /// at the same spot, and the footer row of buttons. The two panels share bounds and only one is
    /// visible at a time; the activation panel starts hidden.
    /// </summary>
    private void _buildHeader()
    {
        // These fonts are handed to the builders and kept for the life of the form.
        Font appFont = new Font("Segoe UI", 9f);
        Font badgeFont = new Font("Segoe UI Semibold", 9.5f);
        Font titleFont = new Font("Segoe UI Semibold", 15f);
        Font buttonFont = new Font("Segoe UI Semibold", 12f);

        // Dark strip with the logo + title + sub + version + license line
        Panel header = new Panel
        {
            Left = 0,
            Top = 0,
            Width = 460,
            Height = 86,
            BackColor = hdrBarBg
        };
        // Added to the form before the accent line and panels; each piece has explicit bounds, so
        // they do not overlap.
        Controls.Add(header);
        // Bottom accent line on the dark bar
        Controls.Add(new Panel
        {
            Left = 0,
            Top = 86,
            Width = 460,
            Height = 3,
            BackColor = warning
        });
        // Logo (loaded from the embedded logo.png)
        _logoBox = new PictureBox
        {
            Left = 18,
            Top = 15,
            Width = 56,
            Height = 56,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = hdrBarBg
        };
        // Loads the image before the box is placed, so the header appears with its logo or empty
        // if loading failed.
        _loadLogo();
        header.Controls.Add(_logoBox);

        header.Controls.Add(makeLabel("Soltadex USB Share", 88, 14, 250, 30, titleFont, Color.White));
        header.Controls.Add(makeLabel("Remote USB sharing, simple and secure", 90, 48, 215, 20, appFont, hdrMuted));
        // The same version literal is parsed in applyCheck to decide whether an update is newer,
        // so both must change together.
        header.Controls.Add(makeLabel("v1.8.1", 372, 16, 70, 20, appFont, hdrMuted, ContentAlignment.TopRight));
        // Written only through _statusLine and cleared by _showActivate; shows the license summary
        // or problem.
        _headerStatusLbl = makeLabel("", 296, 46, 146, 20, badgeFont, hdrAccent, ContentAlignment.TopRight);
        header.Controls.Add(_headerStatusLbl);

        _dashPanel = new Panel
        {
            Left = 0,
            Top = 90,
            Width = 460,
            Height = 506,
            BackColor = pageBg
        };
        _activatePanel = new Panel
        {
            Left = 0,
            Top = 90,
            Width = 460,
            Height = 500,
            BackColor = pageBg,
            Visible = false
        };
        Controls.Add(_dashPanel);
        Controls.Add(_activatePanel);

        // Both builders need the panels created above to exist, since they add their controls
        // straight into them.
        _buildActivation(appFont, badgeFont, buttonFont);
        _buildDashboard(appFont, badgeFont, buttonFont);

        _whatsBtn = makeButton("Support (WhatsApp)", Color.White, primary, appFont, true);
        _whatsBtn.SetBounds(18, 600, 150, 30);
        // Hidden when AppInfo.HasSupportNumber is false; the buy link on the activation screen
        // follows the same rule.
        _whatsBtn.Visible = AppInfo.HasSupportNumber;
        Controls.Add(_whatsBtn);

        _licenseLinkBtn = makeButton("License", Color.White, primary, appFont, true);
        _licenseLinkBtn.SetBounds(176, 600, 100, 30);
        Controls.Add(_licenseLinkBtn);

        _updateBtn = makeButton("Update", accent, Color.White, badgeFont);
        _updateBtn.SetBounds(284, 600, 158, 30);
        // Stays hidden until applyCheck finds a newer version with a usable install or download
        // path.
        _updateBtn.Visible = false;
        Controls.Add(_updateBtn);

        Controls.Add(makeLabel("Developed by Soltadex", 0, 646, 460, 18, appFont, bodyMuted, ContentAlignment.TopCenter));
    }

    /// <summary>
    /// Puts every control on the inner _actSub panel rather than on _activatePanel, so the reveal
    /// animation can slide the content by changing _actSub.Top inside the fixed outer panel.
    /// </summary>
    private void _buildActivation(Font appFont, Font badgeFont, Font buttonFont)
    {
        _actSub = new Panel
        {
            Left = 0,
            Top = 0,
            Width = 460,
            Height = 500,
            BackColor = pageBg
        };
        _activatePanel.Controls.Add(_actSub);

        _lockIcon = new StatusIndicator
        {
            Left = 188,
            Top = 16,
            Width = 84,
            Height = 84,
            BackColor = pageBg
        };
        _actSub.Controls.Add(_lockIcon);

        Label actTitle = makeLabel("Activate your license", 18, 108, 424, 34, new Font("Segoe UI Semibold", 17f), primary, ContentAlignment.TopCenter);
        Label actHint = makeLabel("Enter the key we sent you on WhatsApp.\nYou only need to do this once on this PC.", 18, 148, 424, 44, appFont, bodyMuted, ContentAlignment.TopCenter);
        _actSub.Controls.Add(actTitle);
        _actSub.Controls.Add(actHint);
        // Registered with their final colors so _revealActivationAsync can fade them in from the
        // background color.
        _fadeControls.Add((actTitle, primary));
        _fadeControls.Add((actHint, bodyMuted));

        _licenseField = new LicenseKeyPanel { Left = 18, Top = 204, Width = 424, Height = 56, BackColor = pageBg };
        _actSub.Controls.Add(_licenseField);
        // The inner TextBox of the key field; its text is read on Activate, it receives the Enter
        // key and it gets focus when the screen opens.
        _licenseBox = _licenseField.Box;

        // Red by default; setActivationMessage also uses it in muted and accent colors for
        // progress and success.
        _activationMsgLbl = makeLabel("", 18, 268, 424, 40, badgeFont, danger, ContentAlignment.TopCenter);
        _actSub.Controls.Add(_activationMsgLbl);

        _activateBtn = makeButton("Activate", warning, Color.White, buttonFont);
        _activateBtn.SetBounds(18, 316, 424, 52);
        _actSub.Controls.Add(_activateBtn);

        _buyLink = new LinkLabel
        {
            Text = "Don't have a key? Get one on WhatsApp",
            Left = 18,
            Top = 384,
            Width = 424,
            Height = 22,
            Font = appFont,
            TextAlign = ContentAlignment.TopCenter,
            LinkColor = accent,
            ActiveLinkColor = primary,
            VisitedLinkColor = accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Color.Transparent,
            Visible = AppInfo.HasSupportNumber
        };
        _actSub.Controls.Add(_buyLink);

        Label actNote = makeLabel("One key works on one PC. It is locked to this PC when you activate.", 18, 452, 424, 20, new Font("Segoe UI", 8.5f), bodyMuted, ContentAlignment.TopCenter);
        _actSub.Controls.Add(actNote);
        _fadeControls.Add((actNote, bodyMuted));

        // Shown only when the screen was opened to change the key, so a first activation has no
        // way back to the dashboard.
        _cancelActivateBtn = makeButton("Cancel", Color.White, primary, appFont, true);
        _cancelActivateBtn.SetBounds(175, 414, 110, 32);
        _cancelActivateBtn.Visible = false;
        _actSub.Controls.Add(_cancelActivateBtn);
    }

    /// <summary>
    /// Builds the dashboard top to bottom: port card, status badge, endpoint box with copy and lock
    /// buttons, the start/stop button, then the notice strip and tools card.
    /// </summary>
    private void _buildDashboard(Font appFont, Font badgeFont, Font buttonFont)
    {
        // Port panel (first card)
        _dashPanel.Controls.Add(makeLabel("USB sharing port", 18, 14, 300, 18, badgeFont, primary, ContentAlignment.TopLeft));
        _portCombo = new ComboBox
        {
            Left = 18,
            Top = 36,
            Width = 248,
            Font = new Font("Segoe UI", 11f),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        _dashPanel.Controls.Add(_portCombo);
        _addPortBtn = makeButton("+ Add port", accent, Color.White, appFont);
        _addPortBtn.SetBounds(274, 35, 92, 30);
        _dashPanel.Controls.Add(_addPortBtn);
        _removePortBtn = makeButton("Remove", Color.White, primary, appFont, true);
        _removePortBtn.SetBounds(372, 35, 70, 30);
        _dashPanel.Controls.Add(_removePortBtn);
        _dashPanel.Controls.Add(makeLabel("Choose the port your USB sharing app listens on, or add your own.", 18, 70, 424, 18, appFont, bodyMuted, ContentAlignment.TopLeft));

        _autoStartCb = new CheckBox
        {
            Left = 18,
            Top = 96,
            Width = 190,
            Height = 22,
            Text = "Auto-start server",
            ForeColor = bodyMuted,
            BackColor = Color.Transparent
        };
        _dashPanel.Controls.Add(_autoStartCb);
        _winStartCb = new CheckBox
        {
            Left = 18,
            Top = 120,
            Width = 190,
            Height = 22,
            Text = "Start with Windows",
            ForeColor = bodyMuted,
            BackColor = Color.Transparent
        };
        _dashPanel.Controls.Add(_winStartCb);
        _openDeviceMgrBtn = makeButton("Device Manager", Color.White, primary, appFont, true);
        _openDeviceMgrBtn.SetBounds(212, 106, 112, 34);
        _dashPanel.Controls.Add(_openDeviceMgrBtn);
        // Opens Device Manager through the shell first and falls back to starting mmc with the
        // console file; if both fail the click does nothing.
        _openDeviceMgrBtn.Click += (s, e) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo("mmc", "devmgmt.msc") { UseShellExecute = true });
                }
                catch
                {
                }
            }
        };
        _testBtn = makeButton("Detect device", accent, Color.White, appFont);
        _testBtn.SetBounds(330, 106, 112, 34);
        _dashPanel.Controls.Add(_testBtn);
        // This button opens the help window, not the connection test, which lives in the license
        // menu.
        _testBtn.Click += (s, e) => _openHelpCenter();

        _dashPanel.Controls.Add(makeCardLine(152));

        // Status badge (center)
        _statusPanel = new Panel
        {
            Left = 18,
            Top = 164,
            Width = 424,
            Height = 48,
            BackColor = greyPanel
        };
        // setStatus recolors both the panel and this docked label so the badge reads as one block.
        _statusLbl = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = badgeFont,
            AutoSize = false,
            Padding = new Padding(8, 0, 8, 0)
        };
        _statusPanel.Controls.Add(_statusLbl);
        _dashPanel.Controls.Add(_statusPanel);

        // Copy box (above the start button)
        Panel copyBox = new Panel
        {
            Left = 18,
            Top = 212,
            Width = 424,
            Height = 118,
            BackColor = Color.White
        };
        // Draws a 1 px border just inside the box; the -1 keeps the right and bottom edges within
        // the client area.
        copyBox.Paint += (s, e) =>
        {
            using (Pen border = new Pen(borderLight))
                e.Graphics.DrawRectangle(border, 0, 0, copyBox.Width - 1, copyBox.Height - 1);
        };
        // Also used by updateClientInfo to show who is connected and the traffic, and reset by
        // stopGate. UseMnemonic is off so an ampersand in that text is shown as is.
        _endpointCaption = makeLabel(EndpointCaptionText, 0, 12, 424, 18, appFont, bodyMuted, ContentAlignment.TopCenter);
        _endpointCaption.UseMnemonic = false;
        copyBox.Controls.Add(_endpointCaption);
        // Shown in muted color until the tunnel is confirmed, then in primary; the dash means no
        // endpoint has ever been saved.
        _endpointLineLbl = makeLabel("—", 0, 36, 424, 38, new Font("Consolas", 20f, FontStyle.Bold), bodyMuted, ContentAlignment.MiddleCenter);
        copyBox.Controls.Add(_endpointLineLbl);
        _copyBtn = makeButton("Copy endpoint", Color.White, primary, badgeFont, true);
        _copyBtn.SetBounds(30, 80, 200, 32);
        copyBox.Controls.Add(_copyBtn);

        // Starts with no text; updateSecurityButton fills it from the settings in the constructor.
        _securityBtn = makeButton("", Color.White, primary, badgeFont, true);
        _securityBtn.SetBounds(240, 80, 154, 32);
        copyBox.Controls.Add(_securityBtn);
        _dashPanel.Controls.Add(copyBox);

        // Big Start / Stop button
        _connectBtn = makeButton("Start server", warning, Color.White, buttonFont);
        // Its text and color are owned by refreshButtons, which switches between Start, Stop,
        // Cancel and Please wait.
        _connectBtn.SetBounds(18, 346, 424, 50);
        _dashPanel.Controls.Add(_connectBtn);

        // Tools card plus the notice strip from the license server.
        _noteStrip = new Panel
        {
            Left = 18,
            Top = 404,
            Width = 424,
            Height = 102,
            BackColor = pageBg
        };
        // Holds the notice strip docked on top with the tools card filling the space below it, so
        // a notice pushes the tools down instead of covering them.
        _dashPanel.Controls.Add(_noteStrip);
        _buildToolsCard(appFont, badgeFont);
        _updateStrip = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = warnYellow,
            Visible = false
        };
        _updateStripLbl = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 2, 8, 2),
            ForeColor = primary,
            AutoSize = false,
            Font = appFont,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _updateStrip.Controls.Add(_updateStripLbl);
        _noteStrip.Controls.Add(_updateStrip);
    }

    // "Tools & setups" card: rows from the license server's tool list. Hidden
    // entirely while the list is empty.
    private void _buildToolsCard(Font appFont, Font badgeFont)
    {
        // Fills the notice strip below any visible notice and stays hidden until _renderTools gets
        // a non-empty list.
        _toolsCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Visible = false
        };
        _toolsCard.Paint += (s, e) =>
        {
            using (Pen border = new Pen(borderLight))
                e.Graphics.DrawRectangle(border, 0, 0, _toolsCard.Width - 1, _toolsCard.Height - 1);
        };
        _toolsCard.Resize += (s, e) => _toolsCard.Invalidate();
        // The doubled ampersand shows as one, since label mnemonics are on here.
        _toolsCard.Controls.Add(makeLabel("Tools && setups", 10, 4, 300, 20, badgeFont, primary, ContentAlignment.TopLeft));
        // Anchored on all sides so it follows the card size when a notice appears and the card
        // shrinks.
        _toolsScroll = new Panel
        {
            Left = 1,
            Top = 26,
            Width = 422,
            Height = 74,
            AutoScroll = true,
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _toolsCard.Controls.Add(_toolsScroll);

        // All eight rows are created once and later shown or hidden; _renderTools never adds
        // controls.
        for (int i = 0; i < maxToolRows; i++)
        {
            // A for-loop variable is shared across iterations, so each click handler captures this
            // per-iteration copy to open its own row.
            int index = i;
            // Rows are stacked at fixed 28 px steps: row 3 sits at Top 84, below the visible
            // height, so it is reached by scrolling.
            Panel row = new Panel
            {
                Left = 0,
                Top = i * 28,
                Width = 400,
                Height = 28,
                BackColor = Color.White,
                Visible = false
            };
            Label name = new Label
            {
                Left = 10,
                Top = 0,
                Width = 296,
                Height = 28,
                Font = appFont,
                ForeColor = primary,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                AutoSize = false,
                UseMnemonic = false
            };
            Button open = makeButton("Install", accent, Color.White, appFont);
            open.SetBounds(312, 2, 84, 24);
            open.Click += async (s, e) => await _openDownloadAsync(index);
            row.Controls.Add(name);
            row.Controls.Add(open);
            _toolsScroll.Controls.Add(row);
            _toolRows[i] = row;
            _toolNames[i] = name;
            _toolOpenButtons[i] = open;
        }
        _noteStrip.Controls.Add(_toolsCard);
    }

    // Fill the tool rows (capped at 8). Toggled via Visible so nothing is created.
    private void _renderTools(string csv)
    {
        // Null is treated as an empty catalog. An unchanged catalog returns at once, so the
        // regular license rechecks do not reset tooltips or scroll position.
        if (csv == null) csv = "";
        if (csv == _toolsCsv) return;
        _toolsCsv = csv;
        // ParseCatalog is given the row cap, so the loop below never sees more than eight items.
        List<DownloadItem> list = DownloadService.ParseCatalog(csv, maxToolRows);
        for (int i = 0; i < maxToolRows; i++)
        {
            // Rows past the end of the list get a null item and are hidden; _openDownloadAsync
            // ignores clicks on them.
            DownloadItem? t = i < list.Count ? list[i] : null;
            _toolItems[i] = t;
            _toolRows[i].Visible = t != null;
            if (t != null)
            {
                _toolNames[i].Text = t.Name;
                // File entries read Install; other entries read Open.
                _toolOpenButtons[i].Text = t.IsFile ? "Install" : "Open";
                _toolTip.SetToolTip(_toolNames[i], t.Description);
            }
        }
        _toolsCard.Visible = list.Count > 0;
        // Jumps back to the top so a shorter new list is not shown scrolled past its end.
        _toolsScroll.AutoScrollPosition = new Point(0, 0);
    }

    private async Task _openDownloadAsync(int index)
    {
        // Only one download runs at a time across all rows.
        if (_installing)
        {
            return;
        }
        DownloadItem? item = _toolItems[index];
        if (item == null)
        {
            return;
        }

        Button button = _toolOpenButtons[index];
        string oldText = button.Text;
        _installing = true;
        try
        {
            bool cancelled = false;
            try
            {
                button.Enabled = false;
                button.Text = "…";
                // The Progress is created on the UI thread, so its callbacks are posted back there
                // and can set the button text.
                Progress<int> progress = new Progress<int>(pct => button.Text = pct.ToString() + "%");
                await DownloadService.DownloadAsync(item, progress);
                button.Text = "Done";
                await Task.Delay(1500);
            }
            catch (Win32Exception)
            {
                cancelled = true;
            }
            catch (Exception)
            {
                button.Text = "Failed";
                MessageBox.Show("Could not install " + item.Name + ". Please check your internet connection and try again.", "Soltadex USB Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            if (cancelled)
            {
                button.Text = "Cancelled";
                await Task.Delay(1500);
            }
        }
        finally
        {
            // Restores the original label and enables the button whatever the outcome, unless the
            // form has already been disposed.
            _installing = false;
            if (!IsDisposed)
            {
                button.Text = oldText;
                button.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Copies the embedded resource into memory and clones it into a new Bitmap, so the picture no
    /// longer depends on the streams that the using blocks dispose. A missing resource or any read
    /// failure leaves the logo empty.
    /// </summary>
    private void _loadLogo()
    {
        try
        {
            using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                if (stream == null)
                {
                    return;
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    buffer.Position = 0L;
                    using (Image image = Image.FromStream(buffer))
                    {
                        _logoBox.Image = new Bitmap(image);
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The tray icon stays visible for the life of the app; only _formClosing hides it.
    /// </summary>
    private void _buildTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Open Soltadex USB Share", null, (s, e) => _showAndFocus());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (s, e) => _exitFromTray());
        _tray.Text = "Soltadex USB Share";
        _tray.Icon = Icon ?? SystemIcons.Application;
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (s, e) => _showAndFocus();
        _tray.Visible = true;
    }

    private void _showAndFocus()
    {
        // Must be set before Show, otherwise SetVisibleCore would turn the show request back into
        // a hide.
        _startVisible = true;
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    private async Task _installUpdateAsync()
    {
        if (_updating)
        {
            return;
        }
        // Without an allowed URL and a valid hash, the in-app install is skipped; the download
        // page is opened instead, and only for an https address.
        if (!UpdateInstaller.IsAllowedUrl(_updateUrl) || !UpdateInstaller.IsValidHash(_updateSha256))
        {
            if (_downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                openUrl(_downloadUrl);
            }
            return;
        }
        // Asks before anything is downloaded; any answer but Yes leaves everything as it was.
        if (MessageBox.Show("Version " + _latestVersion + " is ready.\n\nDownload and install it now? The tunnel will stop for a moment and the app will restart by itself.", "Soltadex USB Share", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _updating = true;
        string oldText = _updateBtn.Text;
        try
        {
            try
            {
                _updateBtn.Enabled = false;
                Progress<int> progress = new Progress<int>(_updateToolsProgress);
                string file = await UpdateInstaller.DownloadAsync(_updateUrl, progress);
                _updateBtn.Text = "Checking file…";
                // A file that fails the hash check is deleted and never installed; the button is
                // restored so the user can try again.
                if (!await UpdateInstaller.VerifyAsync(file, _updateSha256))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                    _updateBtn.Text = oldText;
                    _updateBtn.Enabled = true;
                    MessageBox.Show("The update file did not pass the safety check, so it was NOT installed.\n\nPlease contact Soltadex support on WhatsApp.", "Soltadex USB Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _updateBtn.Text = "Installing…";
                // After the installer is handed the file, the form closes with _exiting set, so
                // _formClosing stops the tunnel instead of hiding to the tray.
                UpdateInstaller.Install(file);
                _wantRunning = false;
                _exiting = true;
                Close();
            }
            catch (Exception)
            {
                _updateBtn.Text = oldText;
                _updateBtn.Enabled = true;
                MessageBox.Show("Could not download the update. Please check your internet connection and try again.", "Soltadex USB Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Cleared on every path, including the early return after a failed check.
            _updating = false;
        }
    }

    /// <summary>
    /// Asks for confirmation only when a tunnel is running or a restart is pending; otherwise exits
    /// at once.
    /// </summary>
    private void _exitFromTray()
    {
        if (_serverRunning || _wantRunning)
        {
            if (MessageBox.Show("The server is running. Stop it and exit?", "Soltadex USB Share", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }
        // Ends the session before closing; the tunnel and timers are stopped in _formClosing.
        _session.EndSession("App closed");
        _exiting = true;
        Close();
    }

    /// <summary>
    /// Hooks every handler once. The tunnel's LineReceived and Exited events fire on worker threads
    /// and are posted to the UI thread by their handlers.
    /// </summary>
    private void _wireEvents()
    {
        _activateBtn.Click += _activateTick;
        _licenseBox.KeyDown += _licenseBoxKeyDown;
        _cancelActivateBtn.Click += _cancelTick;
        _licenseField.AddValidChanged(new Action(_licenseKeyChanged));
        // Opens the support chat with a prefilled purchase message.
        _buyLink.LinkClicked += (s, e) => openUrl("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hi Soltadex, I want to buy a Soltadex USB Share license."));
        _licenseLinkBtn.Click += _licenseTick;
        _connectBtn.Click += _connectTick;
        _copyBtn.Click += _copyTick;
        _addPortBtn.Click += _addPortTick;
        _removePortBtn.Click += _removePortTick;
        _portCombo.SelectedIndexChanged += _portComboChanged;
        _updateBtn.Click += _updateTick;
        _securityBtn.Click += _securityTick;
        _whatsBtn.Click += (s, e) =>
        {
            openUrl("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hello Soltadex, I need help with the USB Share tool."));
        };
        _autoStartCb.CheckedChanged += _autoStartChanged;
        _winStartCb.CheckedChanged += _winStartChanged;
        _tunnel.LineReceived += new Action<string>(onTunnelLine);
        _tunnel.Exited += new Action(onTunnelExited);
        _pulseTimer.Tick += _onTick;
        _heartbeatTimer.Tick += _onFiveMin;
        _clockTimer.Tick += _onSecond;
        _tunnelCheckTimer.Tick += _tunnelAliveTick;
        FormClosing += _formClosing;
    }

    private void _showDashboard()
    {
        // Bumping the version stops a reveal that is still running; its reset step is skipped,
        // which is harmless because the panel is hidden and the next reveal starts again from
        // scratch.
        _paneVersion++;
        _activatePanel.Visible = false;
        _dashPanel.Visible = true;
        _licenseLinkBtn.Visible = true;
        _changingKey = false;
    }

    /// <summary>
    /// Resets the activation screen to a clean state each time: empty key, no error, neutral icon
    /// and an optional message. Opening it brings a hidden window to the front.
    /// </summary>
    private void _showActivate(bool changingKey, string? message = null)
    {
        _changingKey = changingKey;
        _dashPanel.Visible = false;
        _activatePanel.Visible = true;
        _licenseLinkBtn.Visible = false;
        _cancelActivateBtn.Visible = changingKey;
        _headerStatusLbl.Text = "";
        _licenseBox.Text = "";
        _licenseField.ClearError();
        _lockIcon.Mode = Slot.First;
        setActivationMessage(message ?? "", danger);
        if (!Visible)
        {
            _showAndFocus();
        }
        _licenseBox.Focus();

        // The reveal runs on its own; a later call bumps _paneVersion and takes over.
        _ = _revealActivationAsync();
    }

    /// <summary>
    /// Built fresh on every click so each item's enabled state matches the current busy and running
    /// flags.
    /// </summary>
    private void _showLicenseMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        string key = _settings.Key;
        // Shows the first 6 and last 4 characters: a 20-character key ABCDE-1234-5678-9XYZ appears
        // as ABCDE- then dots then 9XYZ. Keys shorter than 12 characters are fully masked.
        string masked = key.Length < 12 ? "••••••••" : key.Substring(0, 6) + "••••••••" + key.Substring(key.Length - 4);
        ToolStripMenuItem summary = new ToolStripMenuItem("Key: " + masked) { Enabled = false };
        menu.Items.Add(summary);
        // Changing the key is blocked while the server is running, busy or waiting to retry.
        ToolStripMenuItem changeKey = new ToolStripMenuItem("Change license key…") { Enabled = !_serverRunning && !_busy && !_wantRunning };
        changeKey.Click += _promptChangeKey;
        menu.Items.Add(changeKey);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("How to use (video)", null, (s, e) => openUrl("https://youtu.be/dyET_7u5ZaQ"));
        ToolStripMenuItem test = new ToolStripMenuItem("Test connection") { Enabled = !_busy };
        test.Click += _testTick;
        menu.Items.Add(test);
        ToolStripMenuItem sendLog = new ToolStripMenuItem("Send log to Soltadex") { Enabled = !_busy };
        sendLog.Click += _sendLogTick;
        menu.Items.Add(sendLog);
        menu.Items.Add("Request PC change (WhatsApp)", null, _requestPcChangeTick);

        menu.Items.Add(new ToolStripSeparator());
        // Opens the log in Notepad only if the file exists; any failure is ignored.
        menu.Items.Add("Open tunnel log", null, (s, e) =>
        {
            try
            {
                if (File.Exists(TunnelRunner.LogPath))
                {
                    Process.Start("notepad.exe", "\"" + TunnelRunner.LogPath + "\"");
                }
            }
            catch
            {
            }
        });

        // Each click builds a new menu, so the one shown before is disposed.
        _licenseMenu?.Dispose();
        _licenseMenu = menu;
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Asks first, then uploads while showing the wait cursor. A positive result is the reference
    /// number, -1 means a log was sent too recently, and any other value means the upload failed.
    /// </summary>
    private async Task _sendLogAsync()
    {
        if (MessageBox.Show(this, "This sends your tunnel log and basic PC info (Windows version) to Soltadex support, so we can find the problem quickly.\n\nNo files or passwords are sent.\n\nContinue?", "Send log to Soltadex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        Cursor = Cursors.WaitCursor;
        int reference;
        try
        {
            reference = await LogReporter.SendLogAsync(_settings.Key, _deviceId);
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        if (reference > 0)
        {
            MessageBox.Show(this, "Log sent. Your reference number is #" + reference.ToString() + ".\n\nWhatsApp will open now, just press Send so support knows.", "Send log to Soltadex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Opens the support chat with the reference number and the license key prefilled; the
            // user still has to press Send.
            openUrl("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hello Soltadex, I sent my log from the tool. Reference #" + reference.ToString() + ".\nMy key: " + _settings.Key));
        }
        else if (reference == -1)
        {
            MessageBox.Show(this, "You just sent a log. Please wait a minute and try again.", "Send log to Soltadex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, "Could not send the log. Please check your internet and try again.\n\nYou can also open License > Open tunnel log and send that file on WhatsApp.", "Send log to Soltadex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Runs up to four checks in order and shows them in one message box: a TCP connect to
    /// InternetCheckHost on 443 within 4 s, a license check, and a connect to the tunnel port on
    /// the API host. The advice line names the first check that failed.
    /// </summary>
    private async Task _connectionTestAsync()
    {
        List<string> lines = new List<string>();
        Cursor = Cursors.WaitCursor;
        try
        {
            // Only the host name of this address is used, as the target of the tunnel-port probe.
            string apiHost = new Uri("https://api.usbshare.example").Host;
            bool internetOk = false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Task connectTask = client.ConnectAsync(_settings.InternetCheckHost, 443);
                    // If the 4 s delay finishes first the result is false; disposing the client
                    // afterwards ends the pending connect.
                    internetOk = await Task.WhenAny(connectTask, Task.Delay(4000)) == connectTask && client.Connected;
                }
            }
            catch
            {
            }
            lines.Add(FormatCheckMark(internetOk) + "Internet");

            CheckResponse? check = null;
            try
            {
                check = await ShareApi.CheckAsync(_settings.Key, _deviceId);
            }
            catch
            {
            }
            lines.Add(FormatCheckMark(check != null) + "Soltadex server");
            // Unknown when the server could not be reached, active when Ok, otherwise the server's
            // status text.
            string licenseState = check == null ? "unknown" : check.Ok ? "active" : check.Status;
            lines.Add(FormatCheckMark(check != null && check.Ok) + "License (" + licenseState + ")");

            int tunnelPing = -1;
            try
            {
                tunnelPing = await measurePingMs(apiHost, _bindPort, 3000);
            }
            catch
            {
            }
            lines.Add(FormatCheckMark(tunnelPing >= 0) + "Tunnel port " + _bindPort.ToString() + (tunnelPing >= 0 ? " (" + tunnelPing.ToString() + " ms)" : ""));
            lines.Add(_serverRunning ? "Tunnel is running now." : "Tunnel is stopped.");

            // Checks in the same order as above; for example, internet up but no license answer
            // gives the server-not-reachable advice, even if the port probe would also fail.
            string advice = !internetOk ? "Check your internet connection."
                : check == null ? "Server not reachable. Try again in a minute, or turn off VPN/firewall."
                : !check.Ok ? "Your license needs attention. Contact Soltadex on WhatsApp."
                : tunnelPing < 0 ? "Tunnel port blocked. Allow the app in your antivirus/firewall or try another network."
                : "Everything looks good.";
            lines.Add("");
            lines.Add(advice);
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Connection test", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Startup path. With no activated key it shows the activation screen. Otherwise it shows the
    /// dashboard and checks the key: no answer or rate_limited still counts as usable, invalid or
    /// device_mismatch clears the activation and returns to the activation screen, and any other
    /// refusal stays on the dashboard with a red status. Exceptions are swallowed.
    /// </summary>
    private async Task _checkSavedLicenseAsync()
    {
        try
        {
            if (!_settings.Activated || _settings.Key.Length == 0)
            {
                _showActivate(false, null);
                return;
            }

            _showDashboard();
            _statusLine("Checking license…", hdrMuted);
            CheckResponse? check = await ShareApi.CheckAsync(_settings.Key, _deviceId);
            bool usable = false;
            if (check == null)
            {
                _statusLine("License not verified", hdrMuted);
                usable = true;
            }
            else
            {
                applyCheck(check);
                if (check.Ok)
                {
                    _dashLicense(check);
                    usable = true;
                }
                else
                {
                    string status = check.Status;
                    if (status == "invalid" || status == "device_mismatch")
                    {
                        _settings.Activated = false;
                        _settings.Save();
                        _showActivate(false, friendlyLicenseError(check.Status));
                        return;
                    }
                    if (check.Status == "rate_limited")
                    {
                        _statusLine("License not verified", hdrMuted);
                        usable = true;
                    }
                    else
                    {
                        _licenseBad(check.Status);
                        setStatus(Stage.Fifth, friendlyLicenseError(check.Status));
                    }
                }
            }

            // Auto-start runs only for a usable license, so a blocked or expired key never starts
            // the tunnel on its own.
            if (usable && _settings.AutoStart && !_serverRunning)
            {
                _wantRunning = true;
                await _startServerAsync();
            }
        }
        catch
        {
        }
    }

    // Slides the activation screen up a little and fades its texts in.
    private async Task _revealActivationAsync()
    {
        // Takes a new version number for this run. The 22 px slide distance is scaled by DPI: at
        // 144 DPI it becomes 22 × 144 / 96 = 33 px.
        int version = ++_paneVersion;
        int offset = (int)(22 * CurrentAutoScaleDimensions.Width / 96f);
        _actSub.Top = offset;
        // The texts start in the page background color, so they are invisible until the fade
        // begins.
        foreach ((Control control, Color _) in _fadeControls)
        {
            control.ForeColor = pageBg;
        }
        _lockIcon.StartPulse();

        try
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (version == _paneVersion && !IsDisposed)
            {
                // Ease-out cubic over 420 ms. At 210 ms, progress 0.5 eases to 1 − 0.5³ = 0.875,
                // so at 96 DPI Top is round(22 × 0.125) = 3 px.
                float progress = Math.Min(1f, sw.ElapsedMilliseconds / 420f);
                float easedProgress = 1f - (float)Math.Pow(1f - progress, 3);
                _actSub.Top = (int)Math.Round(offset * (1f - easedProgress));
                foreach ((Control control, Color color) in _fadeControls)
                {
                    control.ForeColor = blendColor(pageBg, color, easedProgress);
                }
                if (progress >= 1f)
                {
                    break;
                }
                // About 15 ms per frame; the loop also ends when another reveal or the dashboard
                // bumps the version.
                await Task.Delay(15);
            }
        }
        finally
        {
            // Snaps to the final position and colors only if this run is still current; a newer
            // run owns them otherwise.
            if (!IsDisposed && version == _paneVersion)
            {
                _actSub.Top = 0;
                foreach ((Control control, Color color) in _fadeControls)
                {
                    control.ForeColor = color;
                }
            }
        }
    }

    /// <summary>
    /// Called by the key field when its validity changes. It drops the error icon set by
    /// showActivationError and clears the message, but not while a check is running, so the
    /// progress text stays.
    /// </summary>
    private void _licenseKeyChanged()
    {
        if (_lockIcon.Mode == Slot.Fourth)
        {
            _lockIcon.Mode = Slot.First;
        }
        if (!_busy)
        {
            setActivationMessage("", danger);
        }
    }

    /// <summary>
    /// Blends linearly from one color to the other over durationMs, about every 15 ms, and always
    /// ends on the target color unless the label is gone.
    /// </summary>
    private static async Task _fadeControlAsync(Label label, Color from, Color to, int durationMs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < durationMs && !label.IsDisposed)
        {
            label.ForeColor = blendColor(from, to, (float)sw.ElapsedMilliseconds / durationMs);
            await Task.Delay(15);
        }

        if (!label.IsDisposed)
        {
            label.ForeColor = to;
        }
    }

    /// <summary>
    /// Marks the field and icon as failed, then fades the message in over 260 ms while the field
    /// shakes, and returns once both are done.
    /// </summary>
    private async Task showActivationError(string message)
    {
        _lockIcon.Mode = Slot.Fourth;
        _licenseField.SetError(true);
        setActivationMessage(message, danger);
        _activationMsgLbl.ForeColor = pageBg;
        Task shake = _licenseField.ShakeAsync();
        await _fadeControlAsync(_activationMsgLbl, pageBg, danger, 260);
        await shake;
    }

    /// <summary>
    /// Validates the typed key locally, then asks the server. The key and Activated flag are saved
    /// only after the server accepts it. applyCheck runs even on a refusal so notices, update and
    /// tools still refresh. Any exception shows a generic error, and busy is always cleared.
    /// </summary>
    private async Task _activateKeyAsync()
    {
        if (_busy)
        {
            return;
        }

        // Trimmed and upper-cased, so pasted keys with spaces or lower case still match.
        string key = _licenseBox.Text.Trim().ToUpperInvariant();
        if (key.Length == 0)
        {
            await showActivationError("Paste or type your license key first.");
            return;
        }
        if (!LicenseKeyPanel.IsValidKey(key))
        {
            await showActivationError("This key looks incomplete. It should look like TSAFT-XXXX-XXXX-XXXX.");
            return;
        }
        setBusy(true);
        try
        {
            _lockIcon.Mode = Slot.Second;
            setActivationMessage("Checking your license…", bodyMuted);
            Stopwatch silentCheck = Stopwatch.StartNew();
            CheckResponse? resp = await ShareApi.CheckAsync(key, _deviceId);
            // Keep the check visible for a moment so a fast answer doesn't flicker.
            if (silentCheck.ElapsedMilliseconds < 800)
            {
                // Example: an answer after 300 ms waits another 500 ms, so the checking state is
                // on screen for 800 ms.
                await Task.Delay(800 - (int)silentCheck.ElapsedMilliseconds);
            }

            if (resp == null)
            {
                await showActivationError("Could not reach the license server. Check your internet connection.");
                return;
            }
            applyCheck(resp);

            if (!resp.Ok)
            {
                await showActivationError(friendlyLicenseError(resp.Status));
                return;
            }

            _settings.Key = key;
            _settings.Activated = true;
            _settings.Save();
            _lockIcon.Mode = Slot.Third;
            setActivationMessage("License activated", accent);
            await Task.Delay(1100);

            _dashLicense(resp);
            _showDashboard();
            setStatus(Stage.First, "License activated. Ready to start.");
        }
        catch
        {
            await showActivationError("Something went wrong. Please try again.");
        }
        finally
        {
            setBusy(false);
        }
    }

    /// <summary>
    /// Any status not listed, including an empty one, gets the generic retry text.
    /// </summary>
    private static string friendlyLicenseError(string status)
    {
        switch (status)
        {
            case "invalid":
                return "This license key is not valid. Please check it and try again.";
            case "blocked":
                return "This license is blocked. Please contact Soltadex support.";
            case "device_mismatch":
                return "This key is already activated on another PC. Contact Soltadex support to move it.";
            case "expired":
                return "Your license has expired. Please contact Soltadex to renew.";
            case "rate_limited":
                return "Too many attempts. Please wait a minute and try again.";
            default:
                return "License check failed. Please try again.";
        }
    }

    // One-line license summary in the header: time left, warned when short.
    private void _dashLicense(CheckResponse d)
    {
        if (d.DaysLeft >= 20000)              // unlimited plan, nothing to warn about
        {
            _statusLine("Lifetime license", hdrAccent);
            return;
        }
        // Five days or fewer are shown in the warning color, with singular wording for 1: 1 gives
        // "1 day left", 0 gives "0 days left".
        if (d.DaysLeft <= 5)
        {
            _statusLine($"{d.DaysLeft} {(d.DaysLeft == 1 ? "day" : "days")} left", hdrWarn);
            return;
        }
        _statusLine($"{d.DaysLeft} days left", hdrAccent);
    }

    /// <summary>
    /// Header text for a refused license: blocked and expired get their own words, every other
    /// status reads License issue.
    /// </summary>
    private void _licenseBad(string state)
    {
        _statusLine(state == "blocked" ? "License blocked" : state == "expired" ? "License expired" : "License issue", hdrWarn);
    }

    // Applies one license response: notice strip, update button and tool list.
    private void applyCheck(CheckResponse check)
    {
        string notice = (check.Notice ?? "").Trim();
        _updateStripLbl.Text = notice;
        _updateStrip.Visible = notice.Length > 0;
        _downloadUrl = check.DownloadUrl ?? "";
        _updateUrl = check.UpdateUrl ?? "";
        _latestVersion = check.LatestVersion ?? "";
        _updateSha256 = (check.UpdateSha256 ?? "").Trim();
        // Newer only when both versions parse and the server's is greater: 1.9.0 shows the button,
        // 1.8.1 or a missing or unparsable version does not.
        bool newer = Version.TryParse(check.LatestVersion, out Version? latest) && Version.TryParse("1.8.1", out Version? current) && latest > current;
        // Visible when either install path in _installUpdateAsync can run: the checked in-app
        // install, or an https download page.
        _updateBtn.Visible = newer && (UpdateInstaller.IsAllowedUrl(_updateUrl) && UpdateInstaller.IsValidHash(_updateSha256) || _downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        if (newer)
        {
            _updateBtn.Text = "Update to v" + check.LatestVersion;
        }
        // For a rate_limited answer the tool list is left as it was.
        if (check.Status != "rate_limited")
        {
            _renderTools(check.Tools);
        }
    }

    /// <summary>
    /// Three-way toggle matching the labels set by refreshButtons. While retrying it cancels the
    /// pending retry; while running it ends the session and stops; otherwise it resets the failure
    /// and backoff counters and starts.
    /// </summary>
    private async Task _toggleServerAsync()
    {
        if (_busy)
        {
            return;
        }
        if (_retryPending || _wantRunning && !_serverRunning)
        {
            _wantRunning = false;
            _startCts?.Cancel();
            _retryPending = false;
            _buildFailures = 0;
            setStatus(Stage.First, "Server is stopped.");
            refreshButtons();
            return;
        }
        if (_serverRunning)
        {
            _wantRunning = false;
            _buildFailures = 0;
            _session.EndSession("Server stopped");
            stopServer("Server stopped.", Stage.First);
            return;
        }

        _buildFailures = 0;
        _retryBackoffSec = 5;
        // Holds the retry timer off for 5 s so it does not fire a second start right after this
        // one.
        _nextBackoffCheck = DateTime.UtcNow.AddSeconds(5);
        _wantRunning = true;
        await _startServerAsync();
    }

    private void showNoConnection()
    {
        setStatus(Stage.Second, "No connection to the server. Retrying automatically…");
    }

    private void showServerBusy()
    {
        setStatus(Stage.Second, "The server is busy. Retrying automatically…");
    }

    /// <summary>
    /// Checks the license, requests a session, opens the gate, launches the tunnel and starts the
    /// timers. No answer or rate_limited keeps _wantRunning so the retry timer tries again later; a
    /// refused license, a bad session or an exception clears it so no retry follows.
    /// </summary>
    private async Task _startServerAsync()
    {
        if (_busy || _serverRunning)
        {
            return;
        }
        setBusy(true);
        try
        {
            try
            {
                // With no port selected nothing is contacted and auto-retry is turned off.
                PortEntry? port = _portCombo.SelectedItem as PortEntry;
                if (port == null)
                {
                    _wantRunning = false;
                    setStatus(Stage.Fifth, "Select a port first.");
                    return;
                }
                int localPort = port.Port;
                setStatus(Stage.Second, "Checking your license…");
                CheckResponse? check = await ShareApi.CheckAsync(_settings.Key, _deviceId);
                if (check == null)
                {
                    showNoConnection();
                    return;
                }
                if (check.Status == "rate_limited")
                {
                    showServerBusy();
                    return;
                }
                applyCheck(check);
                if (!check.Ok)
                {
                    _wantRunning = false;
                    _licenseBad(check.Status);
                    setStatus(Stage.Fifth, friendlyLicenseError(check.Status));
                    return;
                }
                _dashLicense(check);

                setStatus(Stage.Second, "Preparing your tunnel…");
                SessionResponse? session = await ShareApi.StartSessionAsync(_settings.Key, _deviceId);
                if (session == null)
                {
                    showNoConnection();
                    return;
                }
                if (session.Status == "rate_limited")
                {
                    showServerBusy();
                    return;
                }
                // A session without a positive port or without a server name is treated as a
                // failed start and is not retried.
                if (!session.Ok || session.Port <= 0 || string.IsNullOrWhiteSpace(session.Server))
                {
                    _wantRunning = false;
                    setStatus(Stage.Fifth, "Could not create a session. Please try again or contact support.");
                    return;
                }

                _endpoint = session.Endpoint;
                _server = session.Server;
                // A missing or zero bind port falls back to 7000.
                _bindPort = session.BindPort > 0 ? session.BindPort : 7000;
                _localPort = localPort;
                _settings.LastEndpoint = _endpoint;
                _settings.Save();
                _endpointLineLbl.Text = _endpoint;
                _endpointLineLbl.ForeColor = bodyMuted;
                // Measured once here so the first status update already knows whether anything is
                // listening locally.
                _portReady = await isLocalPortOpenAsync("127.0.0.1", localPort, 1200);
                // The gate is opened first; the tunnel then forwards to the gate's port when there
                // is one, or straight to the local port otherwise, and the last argument tells the
                // runner which case applies.
                startGate(localPort);
                _tunnel.StartTunnel(_server, _bindPort, _settings.Key, _deviceId, _gate?.Port ?? localPort, session.Port, _gate != null);
                // State is reset only after the launch succeeded; an exception above goes to the
                // catch, which stops everything.
                _serverRunning = true;
                _tunnelConfirmed = false;
                _lastPingMs = -1;
                lock (_pingLog)
                {
                    _pingLog.Clear();
                }
                _currentState = -1;
                _tunnelStartTime = DateTime.UtcNow;
                // The 75 s connect timeout counts from launch until the first confirmation.
                _disconnectedSince = _tunnelStartTime;
                _clientCount = 0;
                _lastClientChange = DateTime.UtcNow;
                setStatus(Stage.Second, "Connecting to the server…");
                _pulseTimer.Start();
                _heartbeatTimer.Start();
                _clockTimer.Start();
                _session.Start();
            }
            catch (Exception)
            {
                _wantRunning = false;
                stopServer("Could not start. If your antivirus blocked it, allow the Soltadex folder in Windows Defender.", Stage.Fifth);
            }
        }
        finally
        {
            setBusy(false);
        }
    }

    /// <summary>
    /// Stops timers, the tunnel and the gate and resets per-run state, but leaves _wantRunning and
    /// the session untouched: callers decide whether auto-retry continues and end the session
    /// themselves. The endpoint line falls back to the last saved endpoint.
    /// </summary>
    private void stopServer(string? message, Stage stage = Stage.First)
    {
        _pulseTimer.Stop();
        _heartbeatTimer.Stop();
        _clockTimer.Stop();
        _tunnel.StopTunnel();
        stopGate();
        _serverRunning = false;
        _tunnelConfirmed = false;
        _lastPingMs = -1;
        lock (_pingLog)
        {
            _pingLog.Clear();
        }
        _currentState = -1;
        _endpoint = "";
        _endpointLineLbl.Text = _settings.LastEndpoint.Length > 0 ? _settings.LastEndpoint : "—";
        _endpointLineLbl.ForeColor = bodyMuted;
        setStatus(stage, message ?? "Server is stopped.");
        refreshButtons();
    }

    // Waits 30 seconds (cancellable) for the server to drop the old session, then starts again.
    private async Task _scheduleRetryAsync()
    {
        // A newer schedule cancels any delay still pending from an earlier one.
        _startCts?.Cancel();
        _startCts = new CancellationTokenSource();
        CancellationToken token = _startCts.Token;
        try
        {
            await Task.Delay(30000, token);
        }
        catch (TaskCanceledException)
        {
            // Cancelled by the Cancel button, a newer schedule or closing; _retryPending is left
            // for that caller to handle.
            return;
        }

        _retryPending = false;
        refreshButtons();
        // The user may have started the server by hand during the wait.
        if (_serverRunning || _busy)
        {
            return;
        }
        await _startServerAsync();
    }

    /// <summary>
    /// Rebuilds the list from settings with saves suppressed, then selects the entry whose port
    /// equals LocalPort, or the first entry when none matches.
    /// </summary>
    private void _fillPortCombo()
    {
        _portUpdating = true;
        _portCombo.Items.Clear();
        foreach (PortEntry entry in _settings.PortList)
        {
            _portCombo.Items.Add(entry);
        }
        int idx = _settings.PortList.FindIndex(isSelected);
        _portCombo.SelectedIndex = idx >= 0 ? idx : 0;
        _portUpdating = false;
    }

    /// <summary>
    /// Ignored while running or busy. A port number already in the list is only renamed, and only
    /// when a name was typed; either way the added port becomes the selection.
    /// </summary>
    private void _addPort()
    {
        if (_serverRunning || _busy)
        {
            return;
        }

        using (AddPortForm dlg = new AddPortForm())
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            PortEntry? existing = _settings.PortList.FirstOrDefault(p => p.Port == dlg.PortNumber);
            if (existing == null)
            {
                _settings.PortList.Add(new PortEntry
                {
                    Name = dlg.PortName,
                    Port = dlg.PortNumber
                });
            }
            else if (dlg.PortName.Length > 0)
            {
                existing.Name = dlg.PortName;
            }
            _settings.LocalPort = dlg.PortNumber;
            _settings.Save();
            _fillPortCombo();
        }
    }

    /// <summary>
    /// Ignored while running or busy, and the last port can never be removed. If the removed port
    /// was the selected one, the first remaining port becomes selected.
    /// </summary>
    private void _removePort()
    {
        if (_serverRunning || _busy)
        {
            return;
        }

        PortEntry? selected = _portCombo.SelectedItem as PortEntry;
        if (selected == null)
        {
            return;
        }

        if (_settings.PortList.Count <= 1)
        {
            setStatus(Stage.Fourth, "Keep at least one port in the list.");
            return;
        }

        _settings.PortList.Remove(selected);
        if (_settings.LocalPort == selected.Port)
        {
            _settings.LocalPort = _settings.PortList[0].Port;
        }
        _settings.Save();
        _fillPortCombo();
    }

    private string endpointText()
    {
        // If a session is up, use its endpoint; otherwise the last one saved.
        return _endpoint.Length > 0 ? _endpoint : _settings.LastEndpoint;
    }

    /// <summary>
    /// Copies the live or last saved endpoint and flashes the button: accent on success, danger
    /// when the clipboard fails. Flash in, hold 1.3 s, flash back; about 12 × 16 × 2 + 1300 ≈ 1.7 s
    /// in all.
    /// </summary>
    private async Task _copyEndpointAsync()
    {
        string text = endpointText();
        if (text.Length == 0 || _copyAnimating)
        {
            return;
        }

        _copyAnimating = true;
        try
        {
            bool success = true;
            try
            {
                Clipboard.SetText(text);
            }
            catch
            {
                success = false;
            }

            Color flashColor = success ? accent : danger;
            _copyBtn.Text = success ? "Copied!" : "Copy failed";
            await _runCopyAnimationAsync(Color.White, flashColor, primary, Color.White, primary, flashColor);
            await Task.Delay(1300);
            if (IsDisposed)
            {
                return;
            }
            _copyBtn.Text = "Copy endpoint";
            await _runCopyAnimationAsync(flashColor, Color.White, Color.White, primary, flashColor, primary);
        }
        finally
        {
            _copyAnimating = false;
        }
    }

    /// <summary>
    /// Twelve frames with smoothstep easing: step 3 gives 0.25 → 0.0625 × 2.5 ≈ 0.156, and step 6
    /// gives exactly 0.5.
    /// </summary>
    private async Task _runCopyAnimationAsync(Color backFrom, Color backTo, Color foreFrom, Color foreTo, Color borderFrom, Color borderTo)
    {
        for (int step = 1; step <= 12; step++)
        {
            if (IsDisposed)
            {
                return;
            }
            float progress = step / 12f;
            progress = progress * progress * (3f - 2f * progress);
            _copyBtn.BackColor = blendColor(backFrom, backTo, progress);
            _copyBtn.ForeColor = blendColor(foreFrom, foreTo, progress);
            _copyBtn.FlatAppearance.BorderColor = blendColor(borderFrom, borderTo, progress);
            await Task.Delay(16);
        }
    }

    /// <summary>
    /// Linear blend per channel; the result is always opaque. Example: white red channel 255 toward
    /// accent 18 at 0.5 gives 255 + (18 − 255) × 0.5 = 136.5 → 136.
    /// </summary>
    private static Color blendColor(Color from, Color to, float progress)
    {
        return Color.FromArgb(
            (int)(from.R + (to.R - from.R) * progress),
            (int)(from.G + (to.G - from.G) * progress),
            (int)(from.B + (to.B - from.B) * progress));
    }

    // Tunnel output arrives on a worker thread.
    private void onTunnelLine(string line)
    {
        // Without a window handle BeginInvoke cannot be used; a post that fails while the form is
        // closing is dropped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(() => handleTunnelLine(line)));
        }
        catch
        {
        }
    }

    private void onTunnelExited()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(onTunnelStopped));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ignores lines once stopped. Checks run in priority order: license markers stop for good,
    /// duplicate-session errors retry, then the success marker, then connection-lost markers.
    /// </summary>
    private void handleTunnelLine(string line)
    {
        if (!_serverRunning)
        {
            return;
        }

        foreach ((string marker, string message) in LicenseErrorMap)
        {
            if (line.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                _buildFailures = 0;
                _wantRunning = false;
                stopServer(message, Stage.Fifth);
                _statusLine(message == ExpiredMessage ? "License expired" : "License issue", hdrWarn);
                return;
            }
        }

        if (line.Contains("already exists", StringComparison.OrdinalIgnoreCase) || line.Contains("port already used", StringComparison.OrdinalIgnoreCase))
        {
            // Up to four scheduled retries, each 30 s apart; the fifth duplicate error in a row
            // stops and turns auto-retry off.
            if (_buildFailures < 4)
            {
                _buildFailures++;
                _retryPending = true;
                // _wantRunning stays true, but _retryPending keeps the 5 s retry timer away so
                // only the 30 s schedule restarts.
                stopServer("The previous session is still closing on the server. Retrying in 30 seconds…", Stage.Second);
                _ = _scheduleRetryAsync();
                return;
            }
            _buildFailures = 0;
            _wantRunning = false;
            stopServer("The previous session is still active on the server. Wait two minutes and try again.", Stage.Fifth);
            return;
        }

        if (line.Contains("start proxy success", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first success after being unconfirmed resets uptime and the ping window;
            // repeated success lines leave them.
            if (!_tunnelConfirmed)
            {
                _connectedSince = DateTime.UtcNow;
                lock (_pingLog)
                {
                    _pingLog.Clear();
                }
                _currentState = -1;
            }
            _tunnelConfirmed = true;
            _buildFailures = 0;
            _retryBackoffSec = 5;
            _endpointLineLbl.Text = _endpoint;
            _endpointLineLbl.ForeColor = primary;
            setStatus(Stage.Third, "Connected");
            // Takes a sample at once instead of waiting up to 5 s for the next pulse.
            _ = _monitorAsync();
            return;
        }

        if (line.Contains("connect to server error", StringComparison.OrdinalIgnoreCase) || line.Contains("reconnect", StringComparison.OrdinalIgnoreCase))
        {
            // Marks the loss time only on the change from confirmed, so the 75 s timeout counts
            // from the first loss, not from the latest reconnect line.
            if (_tunnelConfirmed)
            {
                _disconnectedSince = DateTime.UtcNow;
            }
            _tunnelConfirmed = false;
            _endpointLineLbl.ForeColor = bodyMuted;
            setStatus(Stage.Second, "Connection lost. Reconnecting…");
        }
    }

    /// <summary>
    /// Every five minutes while running. No answer or rate_limited is ignored so a network blip
    /// never stops the tunnel; a refusal stops it and turns auto-retry off. _serverRunning is
    /// checked again after the await because the user may have stopped meanwhile.
    /// </summary>
    private async Task _recheckLicenseAsync()
    {
        if (!_serverRunning || _settings.Key.Length == 0)
        {
            return;
        }
        try
        {
            CheckResponse? check = await ShareApi.CheckAsync(_settings.Key, _deviceId);
            if (check == null || !_serverRunning || check.Status == "rate_limited")
            {
                return;
            }
            applyCheck(check);
            if (!check.Ok)
            {
                _wantRunning = false;
                _licenseBad(check.Status);
                stopServer(friendlyLicenseError(check.Status), Stage.Fifth);
                return;
            }
            _dashLicense(check);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs from the 5 s pulse and right after a connection is confirmed; _pingInProgress keeps a
    /// slow round from overlapping the next. Each round checks idle stop, connect timeout, the
    /// quick-exit reset and the slow-connect warning before sampling ping and the local port.
    /// </summary>
    private async Task _monitorAsync()
    {
        if (!_serverRunning || _pingInProgress || _server.Length == 0)
        {
            return;
        }
        _pingInProgress = true;
        try
        {
            try
            {
                int idleMinutes = _settings.IdleStopMinutes;
                // Zero disables this. With 15 minutes set and no client for 15 minutes since the
                // last connect, disconnect or launch, the server stops and auto-retry is turned
                // off.
                if (idleMinutes > 0 && _clientCount == 0 && (DateTime.UtcNow - _lastClientChange).TotalMinutes >= idleMinutes)
                {
                    _wantRunning = false;
                    stopServer($"No customer connected for {idleMinutes} min — server auto-stopped to stay secure.", Stage.First);
                    showBalloon("Server auto-stopped (idle — koi customer nahi juda).");
                    return;
                }
                if (!_tunnelConfirmed && (DateTime.UtcNow - _disconnectedSince).TotalSeconds > 75)
                {
                    // The tunnel never confirmed or lost its link more than 75 s ago;
                    // onConnectTimeout stops it but keeps the wish to run.
                    onConnectTimeout();
                    return;
                }
                if (_tunnelConfirmed && (DateTime.UtcNow - _tunnelStartTime).TotalSeconds > 90)
                {
                    _quickExitCount = 0;
                }
                // Only a warning while unconfirmed; the 75 s timeout above does the actual
                // restart.
                if (!_tunnelConfirmed && (DateTime.UtcNow - _tunnelStartTime).TotalSeconds > 25)
                {
                    setStatus(Stage.Second, "Connecting is taking longer than usual. Check your internet connection or contact support.");
                }

                int ping = await measurePingMs(_server, _bindPort, 3000);
                bool portOpen = await isLocalPortOpenAsync("127.0.0.1", _localPort, 600);
                // The user may have stopped the server during the awaits; its state must not be
                // overwritten then.
                if (!_serverRunning)
                {
                    return;
                }
                _lastPingMs = ping;
                // Only samples taken while confirmed enter the window; 12 samples at 5 s cover
                // about a minute.
                if (_tunnelConfirmed)
                {
                    lock (_pingLog)
                    {
                        _pingLog.Enqueue(ping);
                        while (_pingLog.Count > 12)
                        {
                            _pingLog.Dequeue();
                        }
                    }
                }
                _portReady = portOpen;
                updateConnectedStatus();
            }
            catch
            {
            }
        }
        finally
        {
            _pingInProgress = false;
        }
    }

    /// <summary>
    /// Keeps _wantRunning, so the retry timer starts a new tunnel after 3 s.
    /// </summary>
    private void onConnectTimeout()
    {
        stopServer("Connection lost. Reconnecting…", Stage.Second);
        _nextBackoffCheck = DateTime.UtcNow.AddSeconds(3);
    }

    /// <summary>
    /// Called every 5 s. Skips unless a restart is wanted and nothing is running, busy, pending or
    /// exiting, and the backoff time has passed. A start that does not launch doubles the wait, 5 →
    /// 10 → 20 → 40 → 60 s cap; a launch resets it to 5.
    /// </summary>
    private async Task _retryTunnelAsync()
    {
        try
        {
            if (!_wantRunning || _serverRunning || _busy || _retryPending || _exiting)
            {
                return;
            }
            if (DateTime.UtcNow < _nextBackoffCheck)
            {
                return;
            }
            await _startServerAsync();
            _retryBackoffSec = _serverRunning ? 5 : Math.Min(_retryBackoffSec * 2, 60);
            _nextBackoffCheck = DateTime.UtcNow.AddSeconds(_retryBackoffSec);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs every second and after each sample; does nothing unless connected and confirmed. A
    /// closed local port takes priority over link quality.
    /// </summary>
    private void updateConnectedStatus()
    {
        if (!_serverRunning || !_tunnelConfirmed)
        {
            return;
        }
        if (!_portReady)
        {
            setStatus(Stage.Fourth, $"Connected, but nothing is listening on port {_localPort}. Start your USB sharing app.");
            return;
        }

        TimeSpan up = DateTime.UtcNow - _connectedSince;
        // Whole hours are not wrapped: 3725 s shows 01:02:05, and 26 hours shows 26:00:00.
        string uptime = $"{(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}";
        string ping = _lastPingMs >= 0 ? $"{_lastPingMs} ms" : "timeout";
        LinkQuality quality = assessLink(out int average);
        switch (quality)
        {
            case LinkQuality.Unstable:
                setStatus(Stage.Fifth, "Unstable connection (" + ping + "). Do not flash now.");
                break;
            case LinkQuality.Shaky:
                setStatus(Stage.Fourth, $"Connection is shaky, avg {average} ms. Wait before flashing.");
                break;
            case LinkQuality.Stable:
                setStatus(Stage.Third, "Connected, stable, ping " + ping + ", " + uptime);
                break;
            default:
                setStatus(Stage.Third, "Connected, ping " + ping + ", " + uptime);
                break;
        }
        alertOnQualityChange(quality);
    }

    /// <summary>
    /// Needs at least 5 samples. Example [40, 45, -1, 50, 42]: one lost, so Shaky. [40, 45, 50, 42,
    /// 300]: average 95, max 300 is not over 300, but the 260 ms spread is over 200, so Shaky. All
    /// lost gives Unstable.
    /// </summary>
    private LinkQuality assessLink(out int average)
    {
        average = 0;
        int[] samples;
        lock (_pingLog)
        {
            samples = _pingLog.ToArray();
        }
        if (samples.Length < 5)
        {
            return LinkQuality.Unknown;
        }

        int lost = samples.Count(ms => ms < 0);
        int[] answered = samples.Where(ms => ms >= 0).ToArray();
        if (answered.Length == 0)
        {
            return LinkQuality.Unstable;
        }
        average = (int)answered.Average();
        int max = answered.Max();
        int min = answered.Min();
        if (lost >= 2 || average > 400)
        {
            return LinkQuality.Unstable;
        }
        if (lost == 1 || average > 150 || max > 300 || max - min > 200)
        {
            return LinkQuality.Shaky;
        }
        return LinkQuality.Stable;
    }

    /// <summary>
    /// Records every change, but shows a balloon only for Stable to Shaky or Unstable and for Shaky
    /// or Unstable back to Stable, at most once per 120 s. A change during the throttle is recorded
    /// and not reported later; Unknown to Stable is silent.
    /// </summary>
    private void alertOnQualityChange(LinkQuality quality)
    {
        int previous = _currentState;
        int current = (int)quality;
        if (current == previous)
        {
            return;
        }
        _currentState = current;
        if ((DateTime.UtcNow - _lastQualityAlert).TotalSeconds < 120)
        {
            return;
        }
        if (previous == (int)LinkQuality.Stable)
        {
            if (quality == LinkQuality.Shaky || quality == LinkQuality.Unstable)
            {
                _lastQualityAlert = DateTime.UtcNow;
                showBalloon(quality == LinkQuality.Unstable ? "Connection became unstable. Do not flash now." : "Connection is shaky. Wait before flashing.");
                return;
            }
        }
        if (quality == LinkQuality.Stable && previous >= (int)LinkQuality.Shaky)
        {
            _lastQualityAlert = DateTime.UtcNow;
            showBalloon("Connection is stable again.");
        }
    }

    /// <summary>
    /// A failed balloon is ignored; it is only a notice.
    /// </summary>
    private void showBalloon(string body)
    {
        try
        {
            _tray.ShowBalloonTip(4000, "Soltadex USB Share", body, ToolTipIcon.Info);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns when there is no session button. With a limit it shows time left, e.g. 125 s as
    /// 02:05 left, turning red at 120 s or less; without a limit it shows elapsed time.
    /// </summary>
    private void updateSessionButton()
    {
        if (_sessionBtn == null)
        {
            return;
        }
        if (!_session.Active)
        {
            _sessionBtn.Text = "Session";
            _sessionBtn.BackColor = Color.White;
            _sessionBtn.ForeColor = primary;
            return;
        }

        TimeSpan? remaining = _session.Remaining;
        _sessionBtn.Text = remaining.HasValue
            ? $"{(int)Math.Max(0d, remaining.Value.TotalMinutes):00}:{Math.Max(0, remaining.Value.Seconds):00} left"
            : SessionController.FormatDuration(_session.Elapsed);
        bool ending = remaining.HasValue && remaining.Value.TotalSeconds <= 120;
        _sessionBtn.BackColor = ending ? danger : accent;
        _sessionBtn.ForeColor = Color.White;
    }

    /// <summary>
    /// True only if the connect finishes inside the timeout and the socket is connected; any
    /// exception counts as closed.
    /// </summary>
    private static async Task<bool> isLocalPortOpenAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                Task connectTask = client.ConnectAsync(host, port);
                return await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) == connectTask && client.Connected;
            }
        }
        catch
        {
            return false;
        }
    }

    // TCP connect time to host:port in ms (-1 = unreachable).
    private static async Task<int> measurePingMs(string host, int port, int timeoutMs = 3000)
    {
        // The stopwatch starts before ConnectAsync, so name lookup time is included for host
        // names.
        try
        {
            using (TcpClient client = new TcpClient())
            {
                Stopwatch sw = Stopwatch.StartNew();
                Task connectTask = client.ConnectAsync(host, port);
                Task finished = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                sw.Stop();
                if (finished == connectTask && client.Connected)
                {
                    return (int)sw.ElapsedMilliseconds;
                }
            }
        }
        catch
        {
        }
        return -1;
    }

    /// <summary>
    /// Builds a new array and assigns it in one write, so the gate thread reads either the whole
    /// old list or the whole new one.
    /// </summary>
    private void rebuildAllowedCache()
    {
        _allowedCache = _settings.AllowedIps.Select(a => a.Ip).ToArray();
    }

    /// <summary>
    /// Closes any earlier gate, then opens one that asks back for the guard mode, the allow list
    /// and popup confirmation. If it fails to open, Open mode continues without a gate; any other
    /// mode rethrows so the start fails.
    /// </summary>
    private void startGate(int localPort)
    {
        stopGate();
        try
        {
            UsbTunnelGate gate = new UsbTunnelGate(localPort, new Func<GuardMode>(loadGuardMode), new Func<string, bool>(isAllowedIp), new Func<string, Task<bool>>(_confirmAllowed));
            gate.ClientConnected += new Action<string>(onClientConnected);
            gate.ClientDisconnected += new Action<string>(onClientDisconnected);
            gate.AccessDecision += new Action<string, string>(onClientEvent);
            gate.Start();
            _gate = gate;
        }
        catch
        {
            _gate = null;
            if (_settings.Security != GuardMode.Open)
            {
                throw;
            }
        }
    }

    private void stopGate()
    {
        UsbTunnelGate? gate = _gate;
        // The field is cleared before disposing so nothing reads a gate that is being torn down.
        _gate = null;
        gate?.Dispose();
        if (_endpointCaption != null)
        {
            _endpointCaption.Text = EndpointCaptionText;
            _endpointCaption.ForeColor = bodyMuted;
        }
    }

    /// <summary>
    /// Called from the gate's thread; the dialog runs on the UI thread and the answer comes back
    /// through the task. Continuations run asynchronously so the gate's code does not run inline
    /// inside the dialog callback. With Always checked, a known IP not already allowed is saved and
    /// the cache rebuilt. Any dialog error answers false.
    /// </summary>
    private Task<bool> _confirmAllowed(string ip)
    {
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_tryInvoke(delegate
        {
            try
            {
                using (ConnectionRequestForm form = new ConnectionRequestForm(ip))
                {
                    // Owned by this form only when it is visible; a hidden form is not used as
                    // owner.
                    form.ShowDialog(Visible ? this : null);
                    if (form.Allowed && form.Always && ip != "unknown" && !_settings.IsAllowed(ip))
                    {
                        _settings.AllowedIps.Add(new AllowedIp { Ip = ip, Name = "Added from popup" });
                        _settings.Save();
                        rebuildAllowedCache();
                    }
                    tcs.TrySetResult(form.Allowed);
                }
            }
            catch
            {
                tcs.TrySetResult(false);
            }
        }))
        {
            // Form already closed/disposed: fail closed instead of hanging.
            tcs.TrySetResult(false);
        }
        return tcs.Task;
    }

    /// <summary>
    /// Posts the action to the UI thread and reports false when there is no usable window, so
    /// callers can give a safe default.
    /// </summary>
    private bool _tryInvoke(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return false;
        }
        try
        {
            BeginInvoke(action);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// After the dialog closes, refreshes the allow-list cache, calls ClearDecisions on a running
    /// gate and relabels the lock button, so the edited settings take effect at once.
    /// </summary>
    private void _openSecurity()
    {
        using (SecurityForm dlg = new SecurityForm(_settings))
        {
            dlg.ShowDialog(this);
        }
        rebuildAllowedCache();
        _gate?.ClearDecisions();
        updateSecurityButton();
    }

    private void updateSecurityButton()
    {
        switch (_settings.Security)
        {
            case GuardMode.Open:
                _securityBtn.Text = "Lock: OFF";
                _securityBtn.ForeColor = danger;
                _securityBtn.FlatAppearance.BorderColor = danger;
                return;
            case GuardMode.AllowedOnly:
                _securityBtn.Text = "Lock: Allowed IPs";
                _securityBtn.ForeColor = accent;
                _securityBtn.FlatAppearance.BorderColor = accent;
                return;
            default:
                _securityBtn.Text = "Lock: Ask me";
                _securityBtn.ForeColor = accent;
                _securityBtn.FlatAppearance.BorderColor = accent;
                return;
        }
    }

    /// <summary>
    /// Example: two clients give "● 2 connected" plus traffic in accent color; one client shows its
    /// IP. With nobody connected and no traffic yet, the default caption returns.
    /// </summary>
    private void updateClientInfo()
    {
        UsbTunnelGate? gate = _gate;
        if (gate == null || !_serverRunning)
        {
            return;
        }

        ConnectionInfo[] clients = gate.Clients;
        string traffic = "↓ " + UsbTunnelGate.FormatBytes(gate.BytesFromTech) + "   ↑ " + UsbTunnelGate.FormatBytes(gate.BytesToTech);
        if (clients.Length == 0)
        {
            bool hadTraffic = gate.BytesFromTech + gate.BytesToTech > 0L;
            _endpointCaption.Text = hadTraffic ? "Nobody connected now   " + traffic : EndpointCaptionText;
            _endpointCaption.ForeColor = bodyMuted;
            return;
        }

        string who = clients.Length == 1 ? "Connected: " + clients[0].IpAddress : clients.Length.ToString() + " connected";
        _endpointCaption.Text = "● " + who + "   " + traffic;
        _endpointCaption.ForeColor = accent;
    }

    private void setBusy(bool on)
    {
        _busy = on;
        refreshButtons();
    }

    private void refreshButtons()
    {
        // Retrying means a restart is pending or wanted while nothing runs; the button then reads
        // Cancel in red.
        bool retrying = _retryPending || _wantRunning && !_serverRunning;
        // Label priority is busy, then retrying, then running, then idle.
        _connectBtn.Text = _busy ? "Please wait…" : retrying ? "Cancel" : _serverRunning ? "Stop server" : "Start server";
        _connectBtn.BackColor = _serverRunning | retrying ? danger : warning;
        _activateBtn.Text = _busy ? "Please wait…" : "Activate";
        // Port choices are locked while busy, running or retrying; the auto-start box is locked
        // only while busy.
        bool editable = !_busy && !_serverRunning && !retrying;
        _portCombo.Enabled = editable;
        _addPortBtn.Enabled = editable;
        _addPortBtn.BackColor = editable ? accent : greyPanel;
        _removePortBtn.Enabled = editable;
        _autoStartCb.Enabled = !_busy;
    }

    private void _statusLine(string text, Color color)
    {
        _headerStatusLbl.Text = text;
        _headerStatusLbl.ForeColor = color;
    }

    private void setActivationMessage(string text, Color color)
    {
        _activationMsgLbl.Text = text;
        _activationMsgLbl.ForeColor = color;
    }

    /// <summary>
    /// Background and text colors per stage: Third is accent, Second warning, Fourth gold on dark,
    /// Fifth danger, and anything else the neutral grey.
    /// </summary>
    private void setStatus(Stage stage, string text)
    {
        (Color back, Color fore) colors;
        switch (stage)
        {
            case Stage.Third:
                colors = (accent, Color.White);
                break;
            case Stage.Second:
                colors = (warning, Color.White);
                break;
            case Stage.Fourth:
                colors = (goldAccent, primary);
                break;
            case Stage.Fifth:
                colors = (danger, Color.White);
                break;
            default:
                colors = (greyPanel, primary);
                break;
        }
        _statusPanel.BackColor = colors.back;
        _statusLbl.BackColor = colors.back;
        _statusLbl.ForeColor = colors.fore;
        _statusLbl.Text = text;
    }

    /// <summary>
    /// Opens a web address with the default handler; failures are ignored after the fallback.
    /// </summary>
    private static void openUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Mono can't shell-open a URL; the desktop's URL opener can.
            try { Process.Start("xdg-open", url); } catch { }
        }
    }

    /// <summary>
    /// Disposes every timer, the tray icon, tunnel, gate and menu owned by this form along with its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _startCts?.Dispose();
            _pulseTimer.Dispose();
            _heartbeatTimer.Dispose();
            _clockTimer.Dispose();
            _pingTimer.Dispose();
            _tunnelCheckTimer.Dispose();
            _toolTip.Dispose();
            _tray.Dispose();
            _tunnel.Dispose();
            _gate?.Dispose();
            _licenseMenu?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void onSessionMessage(string text)
    {
        showBalloon(text);
    }

    /// <summary>
    /// Ends the session, turns auto-retry off and stops the server, then tells the user through the
    /// tray.
    /// </summary>
    private void onSessionExpired()
    {
        _session.EndSession("Time limit reached");
        _wantRunning = false;
        _buildFailures = 0;
        stopServer("Session time is over. Server stopped.", Stage.First);
        showBalloon("Session time is over. The server was stopped.");
    }

    private void _startupTick(object? sender, EventArgs e)
    {
        // Stops first so this runs once.
        _pingTimer.Stop();
        _ = _checkSavedLicenseAsync();
    }

    // Download progress of the self-update, shown on the update button.
    private void _updateToolsProgress(int pct)
    {
        _updateBtn.Text = "Downloading " + pct.ToString() + "%";
    }

    private async void _activateTick(object? sender, EventArgs e)
    {
        await _activateKeyAsync();
    }

    private void _licenseBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }
        // Suppressing the key press stops the Enter from reaching the text box.
        e.SuppressKeyPress = true;
        _ = _activateKeyAsync();
    }

    private void _cancelTick(object? sender, EventArgs e)
    {
        _showDashboard();
    }

    private void _licenseTick(object? sender, EventArgs e)
    {
        _showLicenseMenu();
    }

    private async void _connectTick(object? sender, EventArgs e)
    {
        await _toggleServerAsync();
    }

    private async void _copyTick(object? sender, EventArgs e)
    {
        await _copyEndpointAsync();
    }

    private void _addPortTick(object? sender, EventArgs e)
    {
        _addPort();
    }

    private void _removePortTick(object? sender, EventArgs e)
    {
        _removePort();
    }

    private void _portComboChanged(object? sender, EventArgs e)
    {
        // Ignored while the list is being rebuilt; otherwise the chosen port is saved at once as
        // LocalPort.
        if (_portUpdating)
        {
            return;
        }

        PortEntry? selected = _portCombo.SelectedItem as PortEntry;
        if (selected != null)
        {
            _settings.LocalPort = selected.Port;
            _settings.Save();
        }
    }

    private async void _updateTick(object? sender, EventArgs e)
    {
        await _installUpdateAsync();
    }

    private void _securityTick(object? sender, EventArgs e)
    {
        _openSecurity();
    }

    private void _autoStartChanged(object? sender, EventArgs e)
    {
        _settings.AutoStart = _autoStartCb.Checked;
        _settings.Save();
    }

    private void _winStartChanged(object? sender, EventArgs e)
    {
        // Written straight to the startup registry, not into settings; the constructor reads it
        // back from there.
        StartupRegistry.SetEnabled(_winStartCb.Checked);
    }

    private async void _onTick(object? sender, EventArgs e)
    {
        await _monitorAsync();
    }

    private async void _onFiveMin(object? sender, EventArgs e)
    {
        await _recheckLicenseAsync();
    }

    private void _onSecond(object? sender, EventArgs e)
    {
        // Refreshes uptime, client info and the session limit every second; CheckLimit may raise
        // the expired event and stop the server.
        updateConnectedStatus();
        updateClientInfo();
        if (_session.Active)
        {
            _session.CheckLimit();
            updateSessionButton();
        }
    }

    private async void _tunnelAliveTick(object? sender, EventArgs e)
    {
        await _retryTunnelAsync();
    }

    /// <summary>
    /// If the user closes the window while a tunnel runs or a restart is pending, it hides to the
    /// tray and shows the hint once. Any other close stops timers, any pending retry and the
    /// tunnel, and removes the tray icon.
    /// </summary>
    private void _formClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_exiting)
        {
            if (_serverRunning || _wantRunning)
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                    if (!_settings.TrayHintShown)
                    {
                        _tray.ShowBalloonTip(3000, "Soltadex USB Share", "Still running in the background. Right-click the tray icon to exit.", ToolTipIcon.Info);
                        _settings.TrayHintShown = true;
                        _settings.Save();
                    }
                    return;
                }
            }
        }

        _startCts?.Cancel();
        _pulseTimer.Stop();
        _wantRunning = false;
        _tunnelCheckTimer.Stop();
        _pulseTimer.Stop();
        _heartbeatTimer.Stop();
        _clockTimer.Stop();
        _tunnel.StopTunnel();
        _tray.Visible = false;
    }

    private void _promptChangeKey(object? sender, EventArgs e)
    {
        _showActivate(true, null);
    }

    private async void _testTick(object? sender, EventArgs e)
    {
        await _connectionTestAsync();
    }

    private async void _sendLogTick(object? sender, EventArgs e)
    {
        await _sendLogAsync();
    }

    private void _requestPcChangeTick(object? sender, EventArgs e)
    {
        // Opens the support chat with a prefilled message that includes the license key.
        openUrl("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hello Soltadex, I want to move my license to a new PC.\nMy key: " + _settings.Key));
    }

    internal static string FormatCheckMark(bool ok)
    {
        // Both marks are seven characters long, so the check names after them start at the same
        // column.
        return ok ? "OK     " : "FAILED ";
    }

    /// <summary>
    /// Predicate for FindIndex in _fillPortCombo.
    /// </summary>
    private bool isSelected(PortEntry entry)
    {
        return entry.Port == _settings.LocalPort;
    }

    private void onTunnelStopped()
    {
        // Exits after stopServer are ignored, since stopServer already cleared _serverRunning.
        if (!_serverRunning)
        {
            return;
        }

        // An exit within 60 s of launch counts toward the limit; a later exit resets the count.
        bool quickExit = (DateTime.UtcNow - _tunnelStartTime).TotalSeconds < 60;
        _quickExitCount = quickExit ? _quickExitCount + 1 : 0;
        if (_quickExitCount >= 5)
        {
            _quickExitCount = 0;
            _wantRunning = false;
            stopServer($"The tunnel keeps stopping (code {_tunnel.LastExitCode}). Allow the Soltadex folder in your antivirus, then press Start server.", Stage.Fifth);
            return;
        }
        stopServer("The tunnel stopped. Reconnecting…", Stage.Second);
        // Waits 3 s times the quick-exit count: the second quick exit waits 6 s, a non-quick exit
        // waits 3 s.
        _nextBackoffCheck = DateTime.UtcNow.AddSeconds(3 * Math.Max(1, _quickExitCount));
    }

    private GuardMode loadGuardMode()
    {
        // Called by the gate on its own thread for each connection.
        return _settings.Security;
    }

    private bool isAllowedIp(string ip)
    {
        // Reads the snapshot array, never the settings list the UI thread may be editing.
        return _allowedCache.Contains(ip);
    }

    private void onClientConnected(string ip)
    {
        // Posted to the UI thread; the count and change time feed the idle auto-stop in
        // _monitorAsync.
        _tryInvoke(() =>
        {
            _clientCount++;
            _lastClientChange = DateTime.UtcNow;
            _settings.LogConnection(ip, "Connected");
            showBalloon("Connected: " + ip);
            updateClientInfo();
        });
    }

    private void onClientDisconnected(string ip)
    {
        _tryInvoke(() =>
        {
            _clientCount = Math.Max(0, _clientCount - 1);
            _lastClientChange = DateTime.UtcNow;
            _settings.LogConnection(ip, "Disconnected");
            showBalloon("Disconnected: " + ip);
            updateClientInfo();
        });
    }

    private void onClientEvent(string ip, string what)
    {
        // Every access decision is logged, but only decisions starting with Blocked raise a
        // balloon.
        _tryInvoke(() =>
        {
            _settings.LogConnection(ip, what);
            if (what.StartsWith("Blocked", StringComparison.Ordinal))
            {
                showBalloon("Blocked a connection from " + ip);
            }
        });
    }

    // Opens the help window once; if it is already open, just focuses it.
    private void _openHelpCenter()
    {
        if (_helpForm != null && !_helpForm.IsDisposed)
        {
            _helpForm.Activate();
            return;
        }

        // MainForm is a separate form type; it opens owned by this window and is reused until
        // disposed.
        _helpForm = new MainForm();
        _helpForm.Show(this);
    }

    /// <summary>
    /// Values are ordered by severity; alertOnQualityChange compares with &gt;= Shaky, so the order
    /// must be kept.
    /// </summary>
    private enum LinkQuality
    {
        Unknown = 0,
        Stable = 1,
        Shaky = 2,
        Unstable = 3,
    }
}
