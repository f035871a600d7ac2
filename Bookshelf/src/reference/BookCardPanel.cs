/*
 * Three hand-painted WinForms controls for a bookshelf view. BookCardPanel draws one book either
 * as a tile, with the cover above a dark rounded plaque holding title and author, or as a row with
 * checkbox, thumbnail, title, author, genre badge and date. LayoutCard must run after the panel is
 * sized, because the rectangles it computes are read by painting, hit tests and the mouse
 * handlers. A left press records which region it hit, and the release acts only if it lands in
 * that same region; keys offer the same actions. LibraryCheckBox and SortButton repaint stock
 * controls in the same accent colours, using ReferenceDrawing helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// One shelf entry, drawn either as a cover tile with a title plaque or as a catalogue row.
internal class BookCardPanel : Panel {
    internal static readonly Color PlaqueColor = Color.FromArgb(37, 29, 23);
    /// <summary>
    /// missingAuthor is the text drawn in place of the author when author is null or empty.
    /// </summary>
    private readonly string bookTitle, author, genre, added, missingAuthor;
    private readonly Font titleFont, detailFont;
    /// <summary>
    /// Chosen once at construction: true gives the catalogue-row layout, false the cover tile.
    /// </summary>
    private readonly bool rows;
    private Image cover;
    /// <summary>
    /// pressMenu and pressSelect remember what the left button went down on, so OnMouseUp acts only
    /// when press and release hit the same area.
    /// </summary>
    private bool selected, hover, pressMenu, pressSelect;
    /// <summary>
    /// All of these rectangles stay empty until LayoutCard runs, so hit tests fail and no plaque is
    /// drawn before then.
    /// </summary>
    private Rectangle coverArea, titleArea, authorArea, menuArea;
    private Rectangle checkArea, plaqueArea, genreArea, dateArea;
    internal event EventHandler SelectionChanged;
    internal event Action<Point> MenuRequested;
    internal event EventHandler BookOpened;
    /// <summary>
    /// When set, this callback paints the background instead of a flat BackColor fill, receiving
    /// the panel's Location so the parent's shelf pattern can line up behind the card.
    /// </summary>
    internal Action<Graphics, Point> PaintShelfBackground;
    internal string BookTitle { get { return bookTitle; } }
    internal Image Cover { get { return cover; } }

    internal BookCardPanel(string title, string author, string genre, string added,
            string missingAuthor, bool rows, Font titleFont, Font detailFont) {
        bookTitle = title; this.author = author; this.genre = genre; this.added = added;
        this.missingAuthor = missingAuthor; this.rows = rows;
        this.titleFont = titleFont; this.detailFont = detailFont;
        AccessibleName = title; AccessibleRole = AccessibleRole.ListItem;
        Cursor = Cursors.Hand; TabStop = true;
        // Opaque skips the default background erase, which is why OnPaint always fills the whole
        // client area first.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
            ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.StandardDoubleClick |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal bool Selected {
        get { return selected; }
        set {
            // Setting the same value returns early, so there is no repaint and no SelectionChanged
            // event.
            if (selected == value) return;
            selected = value; Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The card owns the image it is given: the one it replaces is disposed here and the current
    /// one is disposed in Dispose.
    /// </summary>
    internal void ReplaceCover(Image image) {
        Image previous = cover; cover = image;
        if (previous != null) previous.Dispose();
        Invalidate(coverArea);
    }

    internal void LayoutCard(float scale) {
        if (rows) {
            // Row columns are fractions of the width; at Width 600, author starts at 222, genre at
            // 336 and date at 486, menuArea.Left is 568, so dateArea is 78 wide.
            int authorLeft = Width * 37 / 100, genreLeft = Width * 56 / 100, dateLeft = Width * 81 / 100;
            checkArea = new Rectangle(11, 14, 17, 17);
            coverArea = new Rectangle(37, 3, 39, 40);
            titleArea = new Rectangle(84, 2, Math.Max(1, authorLeft - 90), Height - 4);
            authorArea = new Rectangle(authorLeft, 2, genreLeft - authorLeft - 8, Height - 4);
            genreArea = new Rectangle(genreLeft, 2, dateLeft - genreLeft - 8, Height - 4);
            menuArea = new Rectangle(Width - 32, 7, 27, Height - 14);
            dateArea = new Rectangle(dateLeft, 2, Math.Max(1, menuArea.Left - dateLeft - 4), Height - 4);
        } else {
            // Tile example at scale 1, Width 160, Height 260: book 122 wide, plaque 134x46 at top
            // 208, cover (19,15,122,191), title and author each 100x19 on the plaque, checkbox at
            // (122,17).
            int bookWidth = Math.Min(Width - 24, (int)(122 * scale));
            int plaqueWidth = Math.Min(Width - 12, bookWidth + 12);
            int plaqueHeight = Math.Max(44, (int)(46 * scale));
            int plaqueTop = Height - plaqueHeight - 6;
            int topInset = (int)(15 * scale);
            coverArea = new Rectangle((Width - bookWidth) / 2, topInset, bookWidth,
                Math.Max(1, plaqueTop - topInset - 2));
            plaqueArea = new Rectangle((Width - plaqueWidth) / 2, plaqueTop, plaqueWidth, plaqueHeight);
            menuArea = new Rectangle(plaqueArea.Right - 25, plaqueTop + 5, 20, plaqueHeight - 10);
            int textWidth = plaqueWidth - 34, half = (plaqueHeight - 8) / 2;
            titleArea = new Rectangle(plaqueArea.Left + 8, plaqueTop + 4, textWidth, half);
            authorArea = new Rectangle(titleArea.Left, titleArea.Bottom, textWidth, half);
            // The checkbox sits inside the cover's top-right corner.
            checkArea = new Rectangle(coverArea.Right - 19, topInset + 2, 17, 17);
        }
        Invalidate();
    }

    /// <summary>
    /// In row mode the whole panel counts as the book; in tile mode only the cover and plaque do,
    /// so right-clicks in the margin open no menu.
    /// </summary>
    internal bool IsBookSurface(Point point) {
        return rows || coverArea.Contains(point) || plaqueArea.Contains(point);
    }

    internal bool IsAction(Point point) {
        // The checkbox only counts as an action where it is drawn: always for rows, and for tiles
        // only while selected or hovered, matching the DrawCheck condition in OnPaint.
        return menuArea.Contains(point) || ((rows || selected || hover) && checkArea.Contains(point));
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        if (PaintShelfBackground == null) {
            using (SolidBrush brush = new SolidBrush(BackColor)) {
                graphics.FillRectangle(brush, ClientRectangle);
            }
        }
        else {
            PaintShelfBackground(graphics, Location);
        }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (cover != null && coverArea.Width > 0 && coverArea.Height > 0) {
            // Fits the cover without distortion; a 400x600 image in a 122x191 area gets scale
            // min(0.305, 0.318) = 0.305, is drawn 122x183 and centred 4 px below the top.
            double scale = Math.Min((double)coverArea.Width / cover.Width,
                (double)coverArea.Height / cover.Height);
            int drawnWidth = Math.Max(1, (int)(cover.Width * scale));
            int drawnHeight = Math.Max(1, (int)(cover.Height * scale));
            graphics.DrawImage(cover, coverArea.Left + (coverArea.Width - drawnWidth) / 2,
                coverArea.Top + (coverArea.Height - drawnHeight) / 2, drawnWidth, drawnHeight);
        }
        else {
            // With no cover image, the text PDF is centred in the cover area as a placeholder.
            DrawLine(graphics, "PDF", detailFont, coverArea, rows ? ForeColor : Color.White, true);
        }

        // The plaque is filled before the title and author so their text lands on top of it.
        if (!rows && !plaqueArea.IsEmpty) {
            using (GraphicsPath card = ReferenceDrawing.Round(plaqueArea, 8)) {
                using (SolidBrush brush = new SolidBrush(PlaqueColor)) {
                    graphics.FillPath(brush, card);
                }
            }
        }
        Color textColor = rows ? ForeColor : Color.White;
        DrawLine(graphics, bookTitle, titleFont, titleArea, textColor);
        DrawLine(graphics, string.IsNullOrEmpty(author) ? missingAuthor : author, detailFont, authorArea,
            rows ? Color.FromArgb(78, 64, 55) : Color.FromArgb(224, 210, 194));
        if (rows) {
            if (!string.IsNullOrWhiteSpace(genre)) {
                int width = Math.Min(genreArea.Width,
                    TextRenderer.MeasureText(genre, detailFont).Width + 18);
                // The badge is 25 px tall, vertically centred, and as wide as the text plus 18,
                // capped at the genre column.
                Rectangle badge = new Rectangle(genreArea.Left, (Height - 25) / 2, width, 25);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(244, 233, 224)))
                using (GraphicsPath path = ReferenceDrawing.Round(badge, 12)) graphics.FillPath(brush, path);
                // Shrinking the badge by 8 on each side gives the text horizontal padding inside
                // the rounded shape.
                badge.Inflate(-8, 0); DrawLine(graphics, genre, detailFont, badge, textColor);
            }
            DrawLine(graphics, added, detailFont, dateArea, textColor);
            using (Pen pen = new Pen(Color.FromArgb(232, 220, 211))) {
                graphics.DrawLine(pen, 8, Height - 1, Width - 8, Height - 1);
            }
        }
        using (SolidBrush brush = new SolidBrush(textColor)) {
            // Three dots 4 px apart, each 2.4 px across, centred in menuArea.
            for (int dot = -1; dot <= 1; dot++) graphics.FillEllipse(brush, menuArea.Left +
                menuArea.Width / 2f + dot * 4 - 1.2f, menuArea.Top + menuArea.Height / 2f - 1.2f, 2.4f, 2.4f);
        }
        if (rows || selected || hover) DrawCheck(graphics);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
        base.OnPaint(e);
    }

    /// <summary>
    /// Shared drawing helper that silently skips empty text or an area with no width or height.
    /// </summary>
    internal static void DrawLine(Graphics graphics, string text, Font font, Rectangle area, Color color,
            bool centered = false) {
        if (area.Width <= 0 || area.Height <= 0 || string.IsNullOrEmpty(text)) return;
        // Saving and restoring the graphics state keeps the clip and text hint from leaking into
        // later drawing.
        GraphicsState state = graphics.Save();
        graphics.SetClip(area, CombineMode.Intersect);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap)) {
            format.Alignment = centered ? StringAlignment.Center : StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            format.Trimming = StringTrimming.EllipsisCharacter;
            using (SolidBrush brush = new SolidBrush(color)) {
                // Line breaks become spaces so titles stay on a single line alongside NoWrap.
                graphics.DrawString(text.Replace('\r', ' ').Replace('\n', ' '), font, brush, area, format);
            }
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// Uses the same colours and tick shape as LibraryCheckBox, placed at checkArea.
    /// </summary>
    private void DrawCheck(Graphics graphics) {
        Color accent = Color.FromArgb(151, 94, 62);
        using (GraphicsPath path = ReferenceDrawing.Round(checkArea, 3))
        using (SolidBrush brush = new SolidBrush(selected ? accent : Color.FromArgb(252, 248, 243)))
        using (Pen pen = new Pen(selected ? accent : Color.FromArgb(157, 144, 134))) {
            graphics.FillPath(brush, path); graphics.DrawPath(pen, path);
        }
        if (selected) using (Pen pen = new Pen(Color.White, 1.6f)) graphics.DrawLines(pen,
            new[] { new Point(checkArea.X + 4, checkArea.Y + 9), new Point(checkArea.X + 7, checkArea.Y + 12),
                new Point(checkArea.X + 13, checkArea.Y + 5) });
    }

    /// <summary>
    /// Only the checkbox depends on hover, so only its area is repainted.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(checkArea); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(checkArea); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
        pressMenu = e.Button == MouseButtons.Left && menuArea.Contains(e.Location);
        // A press on the menu counts only as a menu press, since IsAction also matches menuArea.
        pressSelect = e.Button == MouseButtons.Left && IsAction(e.Location) && !pressMenu;
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        // A right button release on the book surface opens the menu without any recorded press.
        bool menu = (pressMenu && menuArea.Contains(e.Location)) ||
            (e.Button == MouseButtons.Right && IsBookSurface(e.Location));
        bool select = pressSelect && checkArea.Contains(e.Location);
        pressMenu = pressSelect = false;
        base.OnMouseUp(e);
        if (menu && MenuRequested != null) MenuRequested(e.Location);
        // Toggling through the property raises SelectionChanged and repaints.
        if (select) Selected = !Selected;
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Space) { Selected = !Selected; e.Handled = true; }
        else if (e.KeyCode == Keys.Return && BookOpened != null) { BookOpened(this, EventArgs.Empty); e.Handled = true; }
        else if ((e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10)) && MenuRequested != null) {
            // Keyboard menu requests have no pointer position, so the menu is anchored at the
            // cover's bottom-left corner.
            MenuRequested(new Point(coverArea.Left, coverArea.Bottom)); e.Handled = true;
        }
    }
    protected override void Dispose(bool disposing) {
        // The fonts passed to the constructor are disposed with the card, so each card needs Font
        // objects that nothing else keeps using.
        if (disposing) { if (cover != null) cover.Dispose(); titleFont.Dispose(); detailFont.Dispose(); }
        base.Dispose(disposing);
    }
}

// A checkbox painted in the shelf's colours.
internal class LibraryCheckBox : CheckBox {
    public LibraryCheckBox() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Only a 16x16 box at (2,2) is painted; the checkbox's Text is not drawn.
        RectangleF box = new RectangleF(2, 2, 16, 16);
        Color accent = Color.FromArgb(151, 94, 62);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = ReferenceDrawing.Round(box, 3))
        using (SolidBrush brush = new SolidBrush(Checked ? accent : Color.FromArgb(252, 248, 243)))
        using (Pen pen = new Pen(Checked ? accent : Color.FromArgb(157, 144, 134), 1.2f)) {
            e.Graphics.FillPath(brush, path); e.Graphics.DrawPath(pen, path);
        }
        if (Checked) using (Pen pen = new Pen(Color.White, 1.6f)) {
            e.Graphics.DrawLines(pen, new[] { new Point(6, 10), new Point(9, 13), new Point(14, 7) });
        }
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }
}
// A toolbar sort command with its text beside a chevron.
internal class SortButton : Button {
    public SortButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e) {
        using (SolidBrush brush = new SolidBrush(BackColor)) {
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
        // 26 px on the right are kept for the chevron, and the text is right-aligned against that
        // gap.
        Rectangle textArea = new Rectangle(0, 0, Math.Max(0, Width - 26), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textArea, ForeColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right |
            TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
        // The chevron is an 18x18 icon, vertically centred, in the button's right edge.
        ReferenceDrawing.Icon(e.Graphics, "chevron", new Rectangle(Width - 18, (Height - 18) / 2, 18, 18),
            ForeColor);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
    }
}
