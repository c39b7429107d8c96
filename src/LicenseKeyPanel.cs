using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace App.Tunnel;

/// <summary>The license key field on the activation screen: a text box in a border that turns
/// red on an error and can shake.</summary>
internal sealed class LicenseKeyPanel : Control
{
    private static readonly Regex KeyPattern = new(@"^TSAFT-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", RegexOptions.Compiled);
    private static readonly Color Normal = ColorTranslator.FromHtml("#DCE2E5");
    private static readonly Color Error = ColorTranslator.FromHtml("#E8453C");

    private bool _error;
    private event Action? ValidChanged;

    public LicenseKeyPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 16f),
            TextAlign = HorizontalAlignment.Center,
            CharacterCasing = CharacterCasing.Upper
        };
        Box.TextChanged += (_, _) =>
        {
            ClearError();
            ValidChanged?.Invoke();
        };
        Controls.Add(Box);
        LayoutBox(0);
    }

    public TextBox Box { get; }

    /// <summary>TSAFT-XXXX-XXXX-XXXX, X a letter or digit; the key comes trimmed and upper-cased.</summary>
    public static bool IsValidKey(string key) => KeyPattern.IsMatch(key);

    /// <summary>Raised as the text changes.</summary>
    public void AddValidChanged(Action handler) => ValidChanged += handler;

    public void SetError(bool error)
    {
        _error = error;
        Invalidate();
    }

    public void ClearError() => SetError(false);

    /// <summary>A short left-right shake of the text box, about 300 ms.</summary>
    public async Task ShakeAsync()
    {
        int[] offsets = { -8, 8, -6, 6, -3, 3, 0 };
        foreach (var dx in offsets)
        {
            if (IsDisposed) return;
            LayoutBox(dx);
            await Task.Delay(40);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutBox(0);
    }

    private void LayoutBox(int dx)
    {
        Box.SetBounds(12 + dx, Math.Max(0, (Height - Box.Height) / 2), Math.Max(10, Width - 24), Box.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.White);
        using var pen = new Pen(_error ? Error : Normal, _error ? 2f : 1f);
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
    }
}
