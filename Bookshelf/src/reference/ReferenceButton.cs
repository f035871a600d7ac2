/*
 * Paints a Button entirely by itself: a face tinted by hover and press state, an optional rounded
 * one-pixel border, and either centred text, a centred icon from ReferenceDrawing.Icon, or an icon
 * followed by text. The mouse overrides only set flags and invalidate, and every property setter
 * also invalidates, so all visual changes go through OnPaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// A flat button with a rounded border and an optional line icon before its text.
internal class ReferenceButton : Button {
    private string symbol;
    private int iconSize = 16, iconGap = 8;
    private bool borderVisible = true, hover, pressed;

    public ReferenceButton() {
        // UserPaint hands all drawing to OnPaint, and double buffering keeps the tint changes from
        // flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal string Symbol { get { return symbol; } set { symbol = value; Invalidate(); } }
    internal int IconSize { get { return iconSize; } set { iconSize = value; Invalidate(); } }
    internal int IconGap { get { return iconGap; } set { iconGap = value; Invalidate(); } }
    internal bool BorderVisible { get { return borderVisible; } set { borderVisible = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        // The corners outside the rounded border are filled with the parent's colour so they blend
        // into whatever the button sits on.
        Color outside = Parent != null ? Parent.BackColor : BackColor;
        // The face is BackColor pushed toward ForeColor: 16% while pressed, 8% on hover, unchanged
        // otherwise; a disabled button ignores both states.
        Color face = !Enabled ? BackColor : ShelfStyle.Mix(BackColor, ForeColor, pressed ? 0.16 : hover ? 0.08 : 0);
        Color ink = Enabled ? ForeColor : ShelfStyle.Mix(ForeColor, BackColor, 0.55);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (borderVisible) {
            using (SolidBrush brush = new SolidBrush(outside)) graphics.FillRectangle(brush, ClientRectangle);
            Color border = FlatAppearance.BorderColor.IsEmpty ? ShelfStyle.Mix(BackColor, ForeColor, 0.2) : FlatAppearance.BorderColor;
            // Offsetting by half a pixel and shrinking by one centres the one-pixel outline on
            // pixel rows and keeps it inside the client area; the corner radius is 8.
            using (GraphicsPath path = ReferenceDrawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8))
            using (SolidBrush brush = new SolidBrush(face))
            using (Pen pen = new Pen(Enabled ? border : ShelfStyle.Mix(border, BackColor, 0.5))) {
                graphics.FillPath(brush, path); graphics.DrawPath(pen, path);
            }
        }
        else {
            using (SolidBrush brush = new SolidBrush(face)) graphics.FillRectangle(brush, ClientRectangle);
        }
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping;
        if (string.IsNullOrEmpty(symbol)) {
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, ink, flags | TextFormatFlags.HorizontalCenter);
        }
        else if (string.IsNullOrEmpty(Text)) {
            ReferenceDrawing.Icon(graphics, symbol, new Rectangle((Width - iconSize) / 2, (Height - iconSize) / 2, iconSize, iconSize), ink);
        }
        else {
            ReferenceDrawing.Icon(graphics, symbol, new Rectangle(Padding.Left, (Height - iconSize) / 2, iconSize, iconSize), ink);
            // Example: Padding.Left 10, a 16px icon and an 8px gap start the text at 34; with
            // Width 120 and Padding.Right 10 it gets 76px, and Math.Max stops a too-narrow button
            // from getting a negative width.
            int left = Padding.Left + iconSize + iconGap;
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(left, 0, Math.Max(0, Width - left - Padding.Right), Height), ink, flags);
        }
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears pressed as well, so dragging out with the button held does not leave the
    /// pressed tint behind.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
        // Only the left button shows the pressed tint; any other button clears it.
        pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
}
