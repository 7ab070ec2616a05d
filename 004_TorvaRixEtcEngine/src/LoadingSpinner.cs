using System.Drawing.Drawing2D;

namespace TorvaRix.EtcEngine;

/// <summary>
/// A 48 px busy indicator: twelve spokes, the brightest one turning while started.
/// </summary>
public sealed class LoadingSpinner : Control
{
    private const int Spokes = 12;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 80 };
    private int step;

    public LoadingSpinner()
    {
        // These styles let the 80 ms redraws paint without flicker, and
        // SupportsTransparentBackColor must be set before BackColor can be Transparent.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(48, 48);
        BackColor = Color.Transparent;
        ForeColor = ConsoleTheme.Blue;
        // step wraps from 11 back to 0, so it always names a spoke.
        timer.Tick += (_, _) => { step = (step + 1) % Spokes; Invalidate(); };
    }

    public void Start()
    {
        step = 0; Visible = true; timer.Start(); Invalidate();
    }

    public void Stop()
    {
        timer.Stop(); Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The 3 px margin leaves room for the round caps; at 48 px, outer is 21, inner 9.45 and
        // the pen 4 px wide.
        float size = Math.Min(ClientSize.Width, ClientSize.Height), outer = size / 2 - 3, inner = outer * 0.45f;
        var center = new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f);
        for (var i = 0; i < Spokes; i++)
        {
            // The spoke at the current step is opaque; each one behind it fades a little more.
            var age = (step - i + Spokes) % Spokes;
            // Alpha falls with age by integer division: age 0 gives 255, age 11 gives 255 -
            // 2200/12 = 72.
            using var pen = new Pen(Color.FromArgb(255 - age * 200 / Spokes, ForeColor), Math.Max(2f, size / 12)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            var angle = i * 2 * Math.PI / Spokes;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            e.Graphics.DrawLine(pen, center.X + cos * inner, center.Y + sin * inner, center.X + cos * outer, center.Y + sin * outer);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
