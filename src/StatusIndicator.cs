using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Tunnel;

/// <summary>The lock picture on the activation screen: a round badge whose colour and lock
/// follow Mode, with a short pulse when the screen appears.</summary>
internal sealed class StatusIndicator : Control
{
    private Slot _mode = Slot.First;
    private float _scale = 1f;

    public StatusIndicator()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    }

    public Slot Mode
    {
        get => _mode;
        set { _mode = value; Invalidate(); }
    }

    /// <summary>Grows the badge a little and back, over about 400 ms.</summary>
    public async void StartPulse()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 400 && !IsDisposed)
        {
            _scale = 1f + 0.12f * (float)Math.Sin(Math.PI * sw.ElapsedMilliseconds / 400.0);
            Invalidate();
            await Task.Delay(15);
        }
        _scale = 1f;
        if (!IsDisposed) Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color back = _mode switch
        {
            Slot.Second => ColorTranslator.FromHtml("#F28A2E"),
            Slot.Third => ColorTranslator.FromHtml("#12858F"),
            Slot.Fourth => ColorTranslator.FromHtml("#E8453C"),
            _ => ColorTranslator.FromHtml("#12303F")
        };
        float size = Math.Min(Width, Height) * 0.86f * _scale;
        float x = (Width - size) / 2f, y = (Height - size) / 2f;
        using (var brush = new SolidBrush(back))
            g.FillEllipse(brush, x, y, size, size);

        // The lock: a body and a shackle, open once the key is accepted.
        float bw = size * 0.42f, bh = size * 0.30f;
        float bx = x + (size - bw) / 2f, by = y + size * 0.48f;
        using var pen = new Pen(Color.White, Math.Max(2f, size * 0.07f));
        float sw2 = bw * 0.64f;
        float sx = bx + (bw - sw2) / 2f + (_mode == Slot.Third ? bw * 0.28f : 0f);
        g.DrawArc(pen, sx, by - sw2 * 0.75f, sw2, sw2 * 1.1f, 180, 180);
        g.DrawLine(pen, sx, by - sw2 * 0.2f, sx, by);
        g.DrawLine(pen, sx + sw2, by - sw2 * 0.2f, sx + sw2, by);
        using (var white = new SolidBrush(Color.White))
            g.FillRectangle(white, bx, by, bw, bh);
        using (var hole = new SolidBrush(back))
            g.FillEllipse(hole, bx + bw / 2f - bh * 0.14f, by + bh * 0.3f, bh * 0.28f, bh * 0.28f);
    }
}
