/*
 * Owner-draws each Shelf item of a ListBox as a fixed 34px row: a rounded colour swatch, the shelf
 * name cut with an ellipsis, and a right-aligned, dimmed book count. HighlightDrop marks one row
 * with a tint and a two-pixel accent frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The shelves as rows with a colour swatch, the name and the number of books.
internal class ShelfList : ListBox {
    private AppPalette palette = AppPalette.Options[0];
    private bool english;
    /// <summary>
    /// -1 means no row is highlighted; HighlightDrop(-1) clears it.
    /// </summary>
    private int dropIndex = -1;

    public ShelfList() {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 34;
    }

    /// <summary>
    /// Unlike Palette and English, setting Dark does not invalidate, so the change shows on the
    /// next repaint.
    /// </summary>
    internal bool Dark { get; set; }
    internal AppPalette Palette { get { return palette; } set { palette = value; Invalidate(); } }
    internal bool English { get { return english; } set { english = value; Invalidate(); } }

    internal void HighlightDrop(int index) {
        dropIndex = index;
        Invalidate();
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        // Indexes outside the item list are ignored.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        Shelf shelf = (Shelf)Items[e.Index];
        Graphics graphics = e.Graphics;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        Color back = selected ? palette.Accent :
            e.Index == dropIndex ? ShelfStyle.Mix(BackColor, Dark ? Color.White : palette.Accent, 0.25) : BackColor;
        Color text = selected ? Color.White : palette.Text;
        using (SolidBrush brush = new SolidBrush(back)) graphics.FillRectangle(brush, e.Bounds);
        if (e.Index == dropIndex)
            using (Pen pen = new Pen(palette.Accent, 2)) graphics.DrawRectangle(pen, e.Bounds.X + 1, e.Bounds.Y + 1, e.Bounds.Width - 2, e.Bounds.Height - 2);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle swatch = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + (e.Bounds.Height - 14) / 2, 14, 14);
        using (GraphicsPath path = ReferenceDrawing.Round(swatch, 3))
        using (SolidBrush brush = new SolidBrush(ShelfStyle.Tone(ShelfStyle.Color(shelf.ColorIndex)))) graphics.FillPath(brush, path);
        string count = ShelfStyle.BookCount(shelf.Books.Count, english);
        // The count is measured first so the name stops short of it: in a 200px row from x 0 with
        // a 50px count, the name spans 33 to 136 and the count 142 to 194.
        int countWidth = TextRenderer.MeasureText(count, Font).Width;
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(graphics, shelf.Name, Font, Rectangle.FromLTRB(swatch.Right + 9, e.Bounds.Top,
            e.Bounds.Right - countWidth - 14, e.Bounds.Bottom), text, flags);
        TextRenderer.DrawText(graphics, count, Font, Rectangle.FromLTRB(e.Bounds.Right - countWidth - 8, e.Bounds.Top,
            e.Bounds.Right - 6, e.Bounds.Bottom), selected ? text : ShelfStyle.Mix(text, back, 0.35), flags);
        if ((e.State & DrawItemState.Focus) != 0 && ShowFocusCues) e.DrawFocusRectangle();
    }
}
