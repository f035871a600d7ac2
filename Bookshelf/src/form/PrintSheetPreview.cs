/// <summary>
/// Grey panel that hands its Graphics and client rectangle to the PaintSheet callback on each
/// repaint, redrawn double-buffered whenever it resizes.
/// </summary>
internal sealed class PrintSheetPreview : System.Windows.Forms.Panel
{
    internal System.Action<System.Drawing.Graphics, System.Drawing.Rectangle> PaintSheet;

    internal PrintSheetPreview()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = System.Drawing.Color.FromArgb(0x99, 0x99, 0x99);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        // With no callback set, only the grey background is painted.
        if (PaintSheet != null)
            PaintSheet(e.Graphics, ClientRectangle);
    }
}
