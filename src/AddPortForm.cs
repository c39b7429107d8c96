using System.Drawing;
using System.Windows.Forms;

namespace App.Tunnel;

/// <summary>Asks for a port to add to the list: an optional name and a number from 1 to 65535.</summary>
internal sealed class AddPortForm : Form
{
    private readonly TextBox _nameBox = new() { Left = 18, Top = 40, Width = 284 };
    private readonly TextBox _portBox = new() { Left = 18, Top = 100, Width = 120 };
    private readonly Label _errorLbl = new() { Left = 18, Top = 130, Width = 284, Height = 20, ForeColor = ColorTranslator.FromHtml("#E8453C") };

    public AddPortForm()
    {
        Text = "Add port";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(320, 200);

        var ok = new Button { Text = "Add", Left = 122, Top = 158, Width = 86, Height = 28 };
        var cancel = new Button { Text = "Cancel", Left = 216, Top = 158, Width = 86, Height = 28, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        Controls.Add(new Label { Text = "Name (optional)", Left = 18, Top = 18, Width = 284 });
        Controls.Add(_nameBox);
        Controls.Add(new Label { Text = "Port (1-65535)", Left = 18, Top = 78, Width = 284 });
        Controls.Add(_portBox);
        Controls.Add(_errorLbl);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public string PortName { get; private set; } = "";
    public int PortNumber { get; private set; }

    /// <summary>Closes with OK only for a whole number from 1 to 65535; anything else stays
    /// in the dialog with a message.</summary>
    internal void Accept()
    {
        if (!int.TryParse(_portBox.Text.Trim(), out var port) || port < 1 || port > 65535)
        {
            _errorLbl.Text = "Enter a port number from 1 to 65535.";
            return;
        }
        PortName = _nameBox.Text.Trim();
        PortNumber = port;
        DialogResult = DialogResult.OK;
    }
}
