/*
 * Draws a spinning gold arc as a busy indicator. It is visible and animated only after
 * SetActive(true), and a 50 ms timer advances the arc's start angle and repaints it.
 */
namespace RalraVik.Windows;

sealed class ActivitySpinner : Control
{
    private float angle;
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 50 };

    internal ActivitySpinner()
    {
        Size = new Size(28, 28);
        DoubleBuffered = true;
        Visible = false;
        AccessibleName = "Opération en cours";
        // Each tick adds 18 degrees, so one full turn takes 20 ticks, about one second. The modulo
        // keeps the angle within 0–360.
        animation.Tick += (_, _) => { angle = (angle + 18f) % 360f; Invalidate(); };
    }

    internal void SetActive(bool active)
    {
        Visible = active;
        if (active) animation.Start(); else animation.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Below 10 pixels the 4-pixel inset would leave a rectangle of 2 pixels or less, so
        // painting is skipped.
        if (Width < 10 || Height < 10) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using Pen pen = new(Color.FromArgb(255, 211, 83), 3)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        // The 4-pixel inset keeps the 3-pixel round caps inside the control. The 265-degree sweep
        // leaves a visible gap in the ring.
        e.Graphics.DrawArc(pen, new Rectangle(4, 4, Width - 8, Height - 8), angle, 265f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
