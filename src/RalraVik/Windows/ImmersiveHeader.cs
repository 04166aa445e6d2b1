/*
 * Paints a banner from a background picture that covers the control with a slow zoom, a darkening
 * gradient, a logo and two text lines. A 50 ms timer repaints while the control is visible. The
 * zoom follows a stopwatch, so it depends on elapsed time rather than tick count, and
 * high-contrast mode freezes it.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace RalraVik.Windows;

/// <summary>Theme-robust hero rendered from two cached bitmaps with a procedural camera drift.</summary>
public sealed class ImmersiveHeader : Control
{
    /// <summary>
    /// Both images load at construction and are released in Dispose; a missing file makes
    /// construction throw.
    /// </summary>
    private readonly Image landscape = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "pelvivia-hero.png"));
    private readonly Image logo = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "jaltara-logo.png"));
    private readonly System.Windows.Forms.Timer motion = new() { Interval = 50 };
    private readonly StopwatchClock clock = new();

    public ImmersiveHeader()
    {
        Height = 210;
        Margin = new Padding(0, 0, 0, 14);
        AccessibleName = "PelviVia Lite · Maison Ardent · paysage de fleuve au lever du soleil";
        DoubleBuffered = true;
        motion.Tick += (_, _) => { if (Visible && !SystemInformation.HighContrast) Invalidate(); };
        motion.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 1 || Height < 1 || IsDisposed) return;
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Phase follows a cosine with a 60-second period: 0 at start, 1 at 30 s, 0 again at 60 s.
        float phase = SystemInformation.HighContrast ? 0 : (float)((1 - Math.Cos(clock.Seconds * Math.PI / 30)) / 2);
        // Taking the larger ratio makes the picture cover the control, then it is enlarged 4% to
        // 8% with the phase. Example: a 1000×500 image in an 800×210 control gives max(0.8, 0.42)
        // × 1.04 = 0.832.
        float scale = Math.Max(Width / (float)landscape.Width, Height / (float)landscape.Height) * (1.04f + phase * .04f);
        float imageWidth = landscape.Width * scale, imageHeight = landscape.Height * scale;
        graphics.DrawImage(landscape, (Width - imageWidth) / 2f, (Height - imageHeight) / 2f, imageWidth, imageHeight);
        // The 90-degree gradient darkens from top to bottom, keeping the bottom-anchored text
        // readable.
        using (LinearGradientBrush wash = new(ClientRectangle, Color.FromArgb(25, 7, 22, 50), Color.FromArgb(235, 7, 22, 50), 90f))
            graphics.FillRectangle(wash, ClientRectangle);
        // Under 120 pixels the text moves beside the logo at the top instead of anchoring to the
        // bottom edge.
        bool compact = Height < 120;
        graphics.DrawImage(logo, 16, 16, compact ? 48 : 54, compact ? 48 : 54);
        using Font title = new("Segoe UI", compact ? 19 : 25, FontStyle.Bold);
        using Font subtitle = new("Segoe UI", 11);
        graphics.DrawString("PelviVia Lite", title, Brushes.White, compact ? 80 : 14, compact ? 14 : Height - 76);
        using SolidBrush gold = new(Color.FromArgb(255, 211, 83));
        graphics.DrawString("Maison Ardent · Votre espace média", subtitle, gold, compact ? 80 : 16, compact ? 48 : Height - 34);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            motion.Stop();
            motion.Dispose();
            landscape.Dispose();
            logo.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed class StopwatchClock { private readonly Stopwatch timer = Stopwatch.StartNew(); public double Seconds => timer.Elapsed.TotalSeconds; }
}
