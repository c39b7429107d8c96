using System.Drawing;
using System.Windows.Forms;

namespace App.Tunnel;

/// <summary>Asks the customer whether a computer that came in through the tunnel may connect.</summary>
internal sealed class ConnectionRequestForm : Form
{
    private readonly CheckBox _alwaysCb = new() { Text = "Always allow this address", Left = 18, Top = 78, Width = 300 };

    public ConnectionRequestForm(string ip)
    {
        Text = "Connection request";
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(340, 160);

        Controls.Add(new Label
        {
            Text = "A computer wants to use your USB device:\n" + ip,
            Left = 18, Top = 16, Width = 304, Height = 52,
            UseMnemonic = false
        });
        Controls.Add(_alwaysCb);
        var allow = new Button { Text = "Allow", Left = 140, Top = 116, Width = 86, Height = 30, DialogResult = DialogResult.OK };
        var deny = new Button { Text = "Deny", Left = 236, Top = 116, Width = 86, Height = 30, DialogResult = DialogResult.Cancel };
        Controls.Add(allow);
        Controls.Add(deny);
        CancelButton = deny;
    }

    public bool Allowed => DialogResult == DialogResult.OK;

    /// <summary>Add the address to the allow list (only with Allowed).</summary>
    public bool Always => _alwaysCb.Checked;
}
