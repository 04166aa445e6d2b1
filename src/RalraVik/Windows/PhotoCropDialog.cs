namespace RalraVik.Windows;

/// <summary>
/// Lets the user move and size a portrait frame over the chosen photo; OK keeps the framed part as
/// the JPEG to send. The original file is only read.
/// </summary>
sealed class PhotoCropDialog : Form
{
    private const int HandleSize = 14;
    private readonly Bitmap source;
    private readonly Panel canvas = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(4, 13, 30), AccessibleName = "Photo à recadrer" };
    private readonly Label hint = new() { Dock = DockStyle.Top, Height = 52, Text = "Faites glisser le cadre pour choisir votre visage ; tirez son coin inférieur droit pour l’agrandir ou le réduire." };
    private Rectangle crop;
    private Point dragStart;
    private Rectangle dragFrom;
    private bool moving, sizing;

    internal byte[]? PhotoBytes { get; private set; }

    internal PhotoCropDialog(string file)
    {
        var size = new FileInfo(file).Length;
        // Empty files and files over 5 MiB (5 × 1048576 = 5,242,880 bytes) are refused before any
        // decoding is tried.
        if (size is < 1 or > 5 * 1048576) throw new InvalidOperationException("Choisissez une photo de 5 Mo maximum.");
        try
        {
            using var loaded = Image.FromFile(file);
            // The pixels are copied into a new Bitmap so the file is released when loaded is
            // disposed; an image from Image.FromFile keeps its file locked for as long as it
            // lives.
            source = new Bitmap(loaded);
        }
        catch (Exception error) when (error is not IOException)
        {
            // I/O errors reach the caller unchanged. Any other failure becomes this message, such
            // as the OutOfMemoryException GDI+ raises for a file it cannot decode.
            throw new InvalidOperationException("La photo choisie ne peut pas être lue. Choisissez un fichier JPEG ou PNG.");
        }
        // The frame starts as the largest 3:4 portrait centred on the photo.
        int width = Math.Min(source.Width, source.Height * 3 / 4), height = Math.Max(1, width * 4 / 3);
        // Example: a 1200×900 photo gives width min(1200, 675) = 675, height 900, X 262 and Y 0. A
        // photo under 2 pixels tall gives width 0, which both Math.Max calls raise to 1.
        crop = new Rectangle((source.Width - width) / 2, (source.Height - height) / 2, Math.Max(1, width), height);

        Text = "Recadrer ma photo";
        Size = new Size(640, 620);
        MinimumSize = new Size(420, 420);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(7, 22, 50);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        // DoubleBuffered is protected, so it is set through reflection; without it the canvas
        // flickers on every Invalidate during a drag.
        typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(canvas, true);
        canvas.Paint += (_, e) => Draw(e.Graphics);
        // View depends on the canvas size, and a Panel does not repaint all of itself on resize by
        // default.
        canvas.Resize += (_, _) => canvas.Invalidate();
        canvas.MouseDown += (_, e) => StartDrag(e.Location);
        canvas.MouseMove += (_, e) => Drag(e.Location);
        canvas.MouseUp += (_, _) => moving = sizing = false;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var accept = new Button { Text = "Valider le recadrage", AccessibleName = "Valider le recadrage", Width = 200, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 211, 83), ForeColor = Color.FromArgb(7, 22, 50) };
        var cancel = new Button { Text = "Annuler", AccessibleName = "Annuler le recadrage", Width = 120, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 42, 70), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
        // Accept sets DialogResult itself, and only on success, so a failed conversion leaves the
        // dialog open with its message.
        accept.Click += (_, _) => Accept();
        buttons.Controls.Add(accept);
        buttons.Controls.Add(cancel);
        Controls.Add(canvas);
        Controls.Add(hint);
        Controls.Add(buttons);
        AcceptButton = accept;
        CancelButton = cancel;
    }

    /// <summary>Scale and offset that fit the whole photo in the canvas.</summary>
    private (float Scale, PointF Origin) View()
    {
        // Example: a 600×500 canvas and a 1200×900 photo give scale min(0.5, 0.556) = 0.5 and
        // origin (0, 25).
        float scale = Math.Min(canvas.Width / (float)source.Width, canvas.Height / (float)source.Height);
        return (scale, new PointF((canvas.Width - source.Width * scale) / 2, (canvas.Height - source.Height * scale) / 2));
    }

    private RectangleF OnScreen(Rectangle area)
    {
        var (scale, origin) = View();
        return new RectangleF(origin.X + area.X * scale, origin.Y + area.Y * scale, area.Width * scale, area.Height * scale);
    }

    private void Draw(Graphics graphics)
    {
        // A zero-sized canvas would give a zero scale, so nothing is drawn.
        if (canvas.Width < 1 || canvas.Height < 1) return;
        RectangleF photo = OnScreen(new Rectangle(Point.Empty, source.Size)), frame = OnScreen(crop);
        graphics.DrawImage(source, photo);
        // Everything outside the frame is dimmed so the kept part stands out.
        using (var outside = new Region(photo))
        using (var dim = new SolidBrush(Color.FromArgb(150, 7, 22, 50)))
        {
            outside.Exclude(frame);
            graphics.FillRegion(dim, outside);
        }
        using var gold = new Pen(Color.FromArgb(255, 211, 83), 2);
        graphics.DrawRectangle(gold, frame.X, frame.Y, frame.Width, frame.Height);
        using var handle = new SolidBrush(Color.FromArgb(255, 211, 83));
        graphics.FillRectangle(handle, frame.Right - HandleSize / 2f, frame.Bottom - HandleSize / 2f, HandleSize, HandleSize);
    }

    private void StartDrag(Point at)
    {
        RectangleF frame = OnScreen(crop);
        // The grab zone reaches HandleSize pixels each way from the corner, which is wider than
        // the drawn handle. Sizing is tested first, so the corner resizes rather than moves.
        sizing = Math.Abs(at.X - frame.Right) <= HandleSize && Math.Abs(at.Y - frame.Bottom) <= HandleSize;
        moving = !sizing && frame.Contains(at);
        dragStart = at;
        dragFrom = crop;
    }

    private void Drag(Point at)
    {
        if (!moving && !sizing) return;
        float scale = View().Scale;
        // The offset is measured from the drag start and applied to dragFrom, so rounding does not
        // build up over many mouse moves.
        int dx = (int)Math.Round((at.X - dragStart.X) / scale), dy = (int)Math.Round((at.Y - dragStart.Y) / scale);
        if (moving)
        {
            // Both clamps keep the whole frame inside the photo.
            crop.X = Math.Clamp(dragFrom.X + dx, 0, source.Width - crop.Width);
            crop.Y = Math.Clamp(dragFrom.Y + dy, 0, source.Height - crop.Height);
        }
        else
        {
            // The frame keeps its 3:4 portrait shape and stays inside the photo.
            int width = Math.Max(dragFrom.Width + dx, (dragFrom.Height + dy) * 3 / 4);
            // The pull on either axis can grow the frame. The upper bound is the largest 3:4 frame
            // that fits from the current top-left corner.
            width = Math.Clamp(width, 12, Math.Min(source.Width - crop.X, (source.Height - crop.Y) * 3 / 4));
            crop.Size = new Size(width, width * 4 / 3);
        }
        canvas.Invalidate();
    }

    private void Accept()
    {
        try
        {
            // The clone is disposed once PreparePhoto returns.
            using var part = source.Clone(crop, source.PixelFormat);
            PhotoBytes = NativeRequest.PreparePhoto(part);
            DialogResult = DialogResult.OK;
        }
        catch (InvalidOperationException error)
        {
            // Only InvalidOperationException is shown here; any other exception leaves the
            // handler.
            hint.Text = error.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The dialog owns the copied bitmap and disposes it with itself.
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}
