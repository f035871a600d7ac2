/// <summary>
/// Draws a button as a flat face in its back colour, with a one-pixel light grey border and its
/// text centred, replacing the default button look.
/// </summary>
internal sealed class PrintSheetLink : System.Windows.Forms.Button
{
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        System.Drawing.Rectangle b = ClientRectangle;
        e.Graphics.Clear(BackColor);
        using (System.Drawing.Pen p = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0xCD, 0xCD, 0xCD)))
            e.Graphics.DrawRectangle(p, 0, 0, b.Width - 1, b.Height - 1);
        System.Windows.Forms.TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            b,
            ForeColor,
            System.Windows.Forms.TextFormatFlags.HorizontalCenter |
            System.Windows.Forms.TextFormatFlags.VerticalCenter |
            System.Windows.Forms.TextFormatFlags.NoPadding
        );
    }
}
