using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Soltadex.UsbShare;

namespace App.Tunnel;

/// <summary>The Lock dialog: who may connect through the tunnel, and the allowed addresses.
/// Every change is saved to Settings at once.</summary>
internal sealed class SecurityForm : Form
{
    private readonly Settings _settings;
    private readonly ListBox _list = new() { Left = 18, Top = 128, Width = 324, Height = 110 };
    private readonly TextBox _ipBox = new() { Left = 18, Top = 266, Width = 130 };
    private readonly TextBox _nameBox = new() { Left = 156, Top = 266, Width = 110 };
    private readonly Label _errorLbl = new() { Left = 18, Top = 294, Width = 324, Height = 20, ForeColor = ColorTranslator.FromHtml("#E8453C") };

    public SecurityForm(Settings settings)
    {
        _settings = settings;
        Text = "Lock";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 360);

        AddMode("Ask me before anyone connects", GuardMode.Ask, 12);
        AddMode("Allowed IPs only", GuardMode.AllowedOnly, 38);
        AddMode("Off (anyone with the address can connect)", GuardMode.Open, 64);
        Controls.Add(new Label { Text = "Allowed IPs", Left = 18, Top = 106, Width = 324 });
        Controls.Add(_list);
        Controls.Add(new Label { Text = "Address", Left = 18, Top = 246, Width = 130 });
        Controls.Add(new Label { Text = "Name (optional)", Left = 156, Top = 246, Width = 110 });
        Controls.Add(_ipBox);
        Controls.Add(_nameBox);
        Controls.Add(_errorLbl);
        var add = new Button { Text = "Add", Left = 272, Top = 264, Width = 70, Height = 26 };
        add.Click += (_, _) => AddAddress(_ipBox.Text, _nameBox.Text);
        var remove = new Button { Text = "Remove", Left = 18, Top = 320, Width = 90, Height = 28 };
        remove.Click += (_, _) => RemoveSelected();
        var done = new Button { Text = "Done", Left = 252, Top = 320, Width = 90, Height = 28, DialogResult = DialogResult.OK };
        Controls.Add(add);
        Controls.Add(remove);
        Controls.Add(done);
        AcceptButton = done;
        CancelButton = done;
        FillList();
    }

    private void AddMode(string text, GuardMode mode, int top)
    {
        var rb = new RadioButton { Text = text, Left = 18, Top = top, Width = 324, Checked = _settings.Security == mode };
        rb.CheckedChanged += (_, _) =>
        {
            if (!rb.Checked) return;
            _settings.Security = mode;
            _settings.Save();
        };
        Controls.Add(rb);
    }

    /// <summary>Adds an address to the allow list; false, with a message, when it is not an IP
    /// address or already listed.</summary>
    internal bool AddAddress(string ip, string name)
    {
        ip = ip.Trim();
        if (!IPAddress.TryParse(ip, out var parsed) || parsed.ToString() != ip)
        {
            _errorLbl.Text = "Enter an IP address such as 203.0.113.5.";
            return false;
        }
        if (_settings.IsAllowed(ip))
        {
            _errorLbl.Text = "This address is already in the list.";
            return false;
        }
        _settings.AllowedIps.Add(new AllowedIp { Ip = ip, Name = name.Trim() });
        _settings.Save();
        _errorLbl.Text = "";
        _ipBox.Text = "";
        _nameBox.Text = "";
        FillList();
        return true;
    }

    private void RemoveSelected()
    {
        if (_list.SelectedIndex < 0) return;
        _settings.AllowedIps.RemoveAt(_list.SelectedIndex);
        _settings.Save();
        FillList();
    }

    private void FillList()
    {
        _list.Items.Clear();
        foreach (var a in _settings.AllowedIps)
            _list.Items.Add(a.Name.Length > 0 ? a.Ip + "  (" + a.Name + ")" : a.Ip);
    }
}
