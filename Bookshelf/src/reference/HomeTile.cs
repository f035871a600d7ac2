using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

// A shelf or a pinned book on Home and in the shelves overview; it can be selected, opened and dragged.
internal class HomeTile : Control {
    private readonly string title;
    private readonly Shelf shelf;
    private readonly ShelfList list;
    private readonly ContextMenuStrip menu = new ContextMenuStrip();
    private Image cover;
    private bool selected, dropTarget, pressed, dragging;
    private Point grab;
    internal event Action<bool, bool> SelectionRequested;
    internal event Action Open, Edit, TogglePin, Remove, DragEnded, DragCancelled;
    internal event Action<Point> DragStarted, DragMoved;

    internal HomeTile(string title, Shelf shelf, ShelfList list, bool onHome) {
        this.title = title; this.shelf = shelf; this.list = list;
        AccessibleName = title; AccessibleRole = AccessibleRole.ListItem;
        Cursor = Cursors.Hand; TabStop = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardDoubleClick |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        bool english = list.English;
        AddMenuItem(english ? "Open" : "Открыть", () => Open?.Invoke());
        if (shelf != null) AddMenuItem(english ? "Shelf settings" : "Настройки полки", () => Edit?.Invoke());
        bool shown = onHome || shelf.ShowOnHome;
        AddMenuItem(shown ? (english ? "Remove from Home" : "Убрать с главной") : (english ? "Show on Home" : "Показать на главной"),
            () => TogglePin?.Invoke());
        AddMenuItem(english ? "Remove…" : "Удалить…", () => Remove?.Invoke());
        ContextMenuStrip = menu;
    }

    private void AddMenuItem(string text, Action run) {
        menu.Items.Add(text, null, delegate { BeginInvoke(run); });
    }

    internal bool Selected { get { return selected; } set { if (selected != value) { selected = value; Invalidate(); } } }
    internal bool DropTarget { get { return dropTarget; } set { if (dropTarget != value) { dropTarget = value; Invalidate(); } } }

    internal bool LoadCover(string path) {
        if (path == null || !File.Exists(path)) return false;
        Image image;
        try {
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image source = Image.FromStream(stream)) image = new Bitmap(source);
        } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is ArgumentException || error is OutOfMemoryException) {
            return false;
        }
        if (cover != null) cover.Dispose();
        cover = image;
        Invalidate();
        return true;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        AppPalette palette = list.Palette;
        using (SolidBrush brush = new SolidBrush(BackColor)) graphics.FillRectangle(brush, ClientRectangle);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF card = new RectangleF(3, 3, Width - 7, Height - 7);
        Color face = shelf != null ? ShelfStyle.Tone(ShelfStyle.Color(shelf.ColorIndex)) : palette.Surface;
        Color text = shelf != null ? Color.White : palette.Text;
        using (GraphicsPath path = ReferenceDrawing.Round(card, 12))
        using (SolidBrush brush = new SolidBrush(face))
        using (Pen pen = new Pen(ShelfStyle.Mix(face, palette.Text, 0.18))) {
            graphics.FillPath(brush, path); graphics.DrawPath(pen, path);
        }
        using (Font bold = new Font(Font.FontFamily, Font.Size * 1.2f, FontStyle.Bold, Font.Unit)) {
            if (shelf != null) PaintShelf(graphics, face, text, bold);
            else PaintBook(graphics, palette, bold);
        }
        if (selected || dropTarget) {
            using (GraphicsPath path = ReferenceDrawing.Round(new RectangleF(1.5f, 1.5f, Width - 4, Height - 4), 13))
            using (Pen pen = new Pen(selected ? palette.Accent : Color.FromArgb(187, 131, 92), 3)) {
                if (!selected) pen.DashStyle = DashStyle.Dash;
                graphics.DrawPath(pen, path);
            }
        }
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -8, -8));
    }

    private void PaintShelf(Graphics graphics, Color face, Color text, Font bold) {
        bool wide = Width > Height * 3 / 2;
        Rectangle shelfArea = new Rectangle(18, 18, Width - 36, Height - 100);
        int spine = 0, x = shelfArea.Left + 6;
        while (x < shelfArea.Right - 20) {
            int width = 12 + spine * 7 % 9, height = shelfArea.Height - spine * 13 % 23;
            using (SolidBrush brush = new SolidBrush(ShelfStyle.Mix(face, spine % 2 == 0 ? Color.White : Color.Black, 0.18 + spine % 3 * 0.08)))
                graphics.FillRectangle(brush, x, shelfArea.Bottom - height, width, height);
            x += width + 3; spine++;
        }
        using (SolidBrush brush = new SolidBrush(ShelfStyle.Mix(face, Color.Black, 0.35)))
            graphics.FillRectangle(brush, shelfArea.Left, shelfArea.Bottom, shelfArea.Width, 5);
        int top = shelfArea.Bottom + 14;
        string tag = ShelfStyle.TagFor(shelf, list.English);
        int tagWidth = tag.Length == 0 ? 0 : Math.Min(Width / 2 - 18, TextRenderer.MeasureText(tag, Font).Width + 16);
        BookCardPanel.DrawLine(graphics, title, bold, new Rectangle(18, top, Width - 36 - (wide ? tagWidth + 8 : 0), 26), text);
        string count = ShelfStyle.BookCount(shelf.Books.Count, list.English);
        BookCardPanel.DrawLine(graphics, count, Font, new Rectangle(18, top + 28, Width / 2 - 18, 22), ShelfStyle.Mix(text, face, 0.2));
        if (tag.Length > 0) {
            Rectangle badge = new Rectangle(Width - 18 - tagWidth, wide ? top + 1 : top + 27, tagWidth, 24);
            using (GraphicsPath path = ReferenceDrawing.Round(badge, 11))
            using (SolidBrush brush = new SolidBrush(ShelfStyle.Mix(face, Color.White, 0.25))) graphics.FillPath(brush, path);
            TextRenderer.DrawText(graphics, tag, Font, badge, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping);
        }
    }

    private void PaintBook(Graphics graphics, AppPalette palette, Font bold) {
        Rectangle coverArea = new Rectangle(18, 16, Width - 36, Height - 68);
        if (cover != null) {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            double scale = Math.Min((double)coverArea.Width / cover.Width, (double)coverArea.Height / cover.Height);
            int width = Math.Max(1, (int)(cover.Width * scale)), height = Math.Max(1, (int)(cover.Height * scale));
            graphics.DrawImage(cover, coverArea.Left + (coverArea.Width - width) / 2, coverArea.Top + (coverArea.Height - height) / 2, width, height);
        }
        else {
            Rectangle blank = new Rectangle(coverArea.Left + (coverArea.Width - 88) / 2, coverArea.Top, 88, coverArea.Height);
            using (SolidBrush brush = new SolidBrush(ShelfStyle.Mix(palette.Surface, palette.Accent, 0.16))) graphics.FillRectangle(brush, blank);
            ReferenceDrawing.Icon(graphics, "book", new Rectangle(blank.Left + 28, blank.Top + (blank.Height - 32) / 2, 32, 32), palette.Accent);
        }
        TextRenderer.DrawText(graphics, title, bold, new Rectangle(14, Height - 49, Width - 28, 38), palette.Text, TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        Focus();
        if (SelectionRequested != null && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right))
            SelectionRequested(e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == Keys.Control, selected);
        pressed = e.Button == MouseButtons.Left;
        grab = e.Location;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!pressed || (e.Button & MouseButtons.Left) == 0) return;
        if (!dragging) {
            Size limit = SystemInformation.DragSize;
            if (Math.Abs(e.X - grab.X) <= limit.Width / 2 && Math.Abs(e.Y - grab.Y) <= limit.Height / 2) return;
            dragging = true;
            if (DragStarted != null) DragStarted(grab);
        }
        if (DragMoved != null) DragMoved(PointToScreen(e.Location));
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        bool ended = dragging && e.Button == MouseButtons.Left;
        if (e.Button == MouseButtons.Left) pressed = dragging = false;
        base.OnMouseUp(e);
        if (ended && DragEnded != null) DragEnded();
    }

    protected override void OnMouseCaptureChanged(EventArgs e) {
        base.OnMouseCaptureChanged(e);
        if (Capture || !pressed) return;
        bool cancelled = dragging;
        pressed = dragging = false;
        if (cancelled && DragCancelled != null) DragCancelled();
    }

    protected override void OnDoubleClick(EventArgs e) {
        base.OnDoubleClick(e);
        if (Open != null) Open();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Return && Open != null) { Open(); e.Handled = true; }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) { menu.Dispose(); if (cover != null) cover.Dispose(); }
        base.Dispose(disposing);
    }
}
