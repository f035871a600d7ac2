/*
 * Builds rounded-rectangle paths and draws named outline icons. Round returns a new GraphicsPath
 * that the caller must dispose. Icon maps a 24-unit square design space onto the given rectangle,
 * strokes the named shape with one round-capped pen and then puts the Graphics back as it found
 * it. A name with no matching case draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Rounded shapes and the line icons of the library window, drawn on a 24 × 24 grid.
internal static class ReferenceDrawing {
    /// <summary>
    /// Traces the four corner arcs clockwise from the top-left; each AddArc is joined to the
    /// previous one by a straight edge, and CloseFigure adds the last edge up the left side.
    /// </summary>
    internal static GraphicsPath Round(RectangleF bounds, float radius) {
        GraphicsPath path = new GraphicsPath();
        // Clamping to the shorter side keeps opposite arcs from overlapping: for a 100×30 box a
        // radius of 8 gives 16-unit corners, while a radius of 20 gives 30 and turns the short
        // ends into half circles.
        float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        // A zero or negative radius, or a box with no width or height, gives a plain rectangle.
        if (diameter <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    internal static void Icon(Graphics graphics, string name, Rectangle area, Color color) {
        // The icon stays square using the shorter side, centred in a non-square area; an empty
        // area draws nothing and leaves the Graphics untouched.
        float size = Math.Min(area.Width, area.Height);
        if (size <= 0) return;
        // The transform and smoothing mode changed below are undone by Restore at the end, so
        // callers can keep drawing in their own coordinates.
        GraphicsState state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TranslateTransform(area.X + (area.Width - size) / 2f, area.Y + (area.Height - size) / 2f);
        // Scaling also scales the pen: in a 16px area the factor is 16/24 ≈ 0.67, so the 1.8-unit
        // stroke comes out about 1.2px wide.
        graphics.ScaleTransform(size / 24f, size / 24f);
        // Round caps turn the half-unit segments used by list and pdf-actual into dots.
        using (Pen pen = new Pen(color, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            switch (name) {
                case "book":
                    graphics.DrawRectangle(pen, 5, 3, 14, 18);
                    graphics.DrawLine(pen, 8.5f, 3, 8.5f, 21);
                    graphics.DrawLine(pen, 11.5f, 8, 16, 8);
                    break;
                case "plus":
                    graphics.DrawLine(pen, 12, 5, 12, 19);
                    graphics.DrawLine(pen, 5, 12, 19, 12);
                    break;
                case "home":
                    graphics.DrawLines(pen, new[] { new PointF(3, 11.5f), new PointF(12, 3.5f), new PointF(21, 11.5f) });
                    graphics.DrawLines(pen, new[] { new PointF(5.5f, 9.5f), new PointF(5.5f, 20.5f), new PointF(18.5f, 20.5f), new PointF(18.5f, 9.5f) });
                    graphics.DrawLines(pen, new[] { new PointF(10, 20.5f), new PointF(10, 14.5f), new PointF(14, 14.5f), new PointF(14, 20.5f) });
                    break;
                case "layers":
                    graphics.DrawPolygon(pen, new[] { new PointF(12, 3), new PointF(21, 8), new PointF(12, 13), new PointF(3, 8) });
                    graphics.DrawLines(pen, new[] { new PointF(3, 12), new PointF(12, 17), new PointF(21, 12) });
                    graphics.DrawLines(pen, new[] { new PointF(3, 16), new PointF(12, 21), new PointF(21, 16) });
                    break;
                case "heart":
                    using (GraphicsPath heart = new GraphicsPath()) {
                        // Four Bézier segments meet end to end, from the bottom point up the left
                        // lobe, across the notch at (12, 7.5) and back down, so the outline closes
                        // on itself at (12, 20).
                        heart.AddBezier(12, 20, 5, 15, 2, 11, 3.5f, 7.5f);
                        heart.AddBezier(3.5f, 7.5f, 5, 3.5f, 10, 3.5f, 12, 7.5f);
                        heart.AddBezier(12, 7.5f, 14, 3.5f, 19, 3.5f, 20.5f, 7.5f);
                        heart.AddBezier(20.5f, 7.5f, 22, 11, 19, 15, 12, 20);
                        graphics.DrawPath(pen, heart);
                    }
                    break;
                case "settings":
                    graphics.DrawEllipse(pen, 9, 9, 6, 6);
                    // The outer ring has radius 6.5 around (12, 12), the same radius at which each
                    // tooth starts.
                    graphics.DrawEllipse(pen, 5.5f, 5.5f, 13, 13);
                    for (int tooth = 0; tooth < 8; tooth++) {
                        // Eight teeth at 45° steps; tooth 0 at angle 0 runs from (18.5, 12) to
                        // (21.5, 12), and the rest rotate about the centre.
                        double angle = tooth * Math.PI / 4;
                        float x = (float)Math.Cos(angle), y = (float)Math.Sin(angle);
                        graphics.DrawLine(pen, 12 + 6.5f * x, 12 + 6.5f * y, 12 + 9.5f * x, 12 + 9.5f * y);
                    }
                    break;
                case "grid":
                    // Each square is 7 units with a 2-unit gap, together covering 4 to 20 on both
                    // axes.
                    foreach (PointF corner in new[] { new PointF(4, 4), new PointF(13, 4), new PointF(4, 13), new PointF(13, 13) })
                        graphics.DrawRectangle(pen, corner.X, corner.Y, 7, 7);
                    break;
                case "list":
                    for (int row = 0; row < 3; row++) {
                        // Rows sit at y 6, 12 and 18; the first segment is only half a unit long
                        // and shows as a round dot before each line.
                        graphics.DrawLine(pen, 4, 6 + row * 6, 4.5f, 6 + row * 6);
                        graphics.DrawLine(pen, 8.5f, 6 + row * 6, 20, 6 + row * 6);
                    }
                    break;
                case "search":
                    graphics.DrawEllipse(pen, 4, 4, 12, 12);
                    graphics.DrawLine(pen, 14.5f, 14.5f, 20, 20);
                    break;
                case "filter":
                    graphics.DrawPolygon(pen, new[] { new PointF(3.5f, 5), new PointF(20.5f, 5), new PointF(14, 12.5f),
                        new PointF(14, 19.5f), new PointF(10, 17.5f), new PointF(10, 12.5f) });
                    break;
                case "chevron":
                    graphics.DrawLines(pen, new[] { new PointF(7, 10), new PointF(12, 15), new PointF(17, 10) });
                    break;
                case "down":
                    graphics.DrawLine(pen, 12, 5, 12, 19);
                    graphics.DrawLines(pen, new[] { new PointF(7, 14), new PointF(12, 19), new PointF(17, 14) });
                    break;
                case "close":
                    graphics.DrawLine(pen, 7, 7, 17, 17);
                    graphics.DrawLine(pen, 17, 7, 7, 17);
                    break;
                case "maximize":
                    graphics.DrawRectangle(pen, 7, 7, 10, 10);
                    break;
                case "minimize":
                    graphics.DrawLine(pen, 7, 12, 17, 12);
                    break;
                case "pdf-previous":
                    graphics.DrawLines(pen, new[] { new PointF(15, 6), new PointF(9, 12), new PointF(15, 18) });
                    break;
                case "pdf-next":
                    graphics.DrawLines(pen, new[] { new PointF(9, 6), new PointF(15, 12), new PointF(9, 18) });
                    break;
                case "pdf-first":
                    // First and last add a vertical bar on the side the chevron points to.
                    graphics.DrawLine(pen, 7, 6, 7, 18);
                    graphics.DrawLines(pen, new[] { new PointF(17, 6), new PointF(11, 12), new PointF(17, 18) });
                    break;
                case "pdf-last":
                    graphics.DrawLine(pen, 17, 6, 17, 18);
                    graphics.DrawLines(pen, new[] { new PointF(7, 6), new PointF(13, 12), new PointF(7, 18) });
                    break;
                case "pdf-print":
                    graphics.DrawLines(pen, new[] { new PointF(7, 8), new PointF(7, 3.5f), new PointF(17, 3.5f), new PointF(17, 8) });
                    graphics.DrawLines(pen, new[] { new PointF(7, 17), new PointF(3.5f, 17), new PointF(3.5f, 8),
                        new PointF(20.5f, 8), new PointF(20.5f, 17), new PointF(17, 17) });
                    graphics.DrawRectangle(pen, 7, 13.5f, 10, 7);
                    break;
                case "pdf-actual":
                    // Two hooked vertical strokes with two short dots between them at x 12.
                    graphics.DrawLines(pen, new[] { new PointF(5.5f, 8.5f), new PointF(7.5f, 7), new PointF(7.5f, 17) });
                    graphics.DrawLines(pen, new[] { new PointF(14.5f, 8.5f), new PointF(16.5f, 7), new PointF(16.5f, 17) });
                    graphics.DrawLine(pen, 12, 9.5f, 12, 10);
                    graphics.DrawLine(pen, 12, 14, 12, 14.5f);
                    break;
                case "pdf-fit":
                    graphics.DrawRectangle(pen, 8.5f, 6.5f, 7, 11);
                    graphics.DrawLines(pen, new[] { new PointF(3, 7), new PointF(3, 3), new PointF(7, 3) });
                    graphics.DrawLines(pen, new[] { new PointF(17, 3), new PointF(21, 3), new PointF(21, 7) });
                    graphics.DrawLines(pen, new[] { new PointF(21, 17), new PointF(21, 21), new PointF(17, 21) });
                    graphics.DrawLines(pen, new[] { new PointF(7, 21), new PointF(3, 21), new PointF(3, 17) });
                    break;
                case "pdf-width":
                    graphics.DrawRectangle(pen, 7, 3.5f, 10, 17);
                    // A horizontal line across the page ends in arrowheads touching x 2.5 and
                    // 21.5.
                    graphics.DrawLine(pen, 2.5f, 12, 21.5f, 12);
                    graphics.DrawLines(pen, new[] { new PointF(5, 9.5f), new PointF(2.5f, 12), new PointF(5, 14.5f) });
                    graphics.DrawLines(pen, new[] { new PointF(19, 9.5f), new PointF(21.5f, 12), new PointF(19, 14.5f) });
                    break;
                case "pdf-single-flow":
                case "pdf-pair-flow":
                    // Both cases share this code: one 10-unit page at x 7, or two 8.5-unit pages
                    // at x 2.5 and 13 that together span 2.5 to 21.5.
                    float[] columns = name == "pdf-single-flow" ? new[] { 7f } : new[] { 2.5f, 13f };
                    float width = name == "pdf-single-flow" ? 10f : 8.5f;
                    foreach (float left in columns) {
                        // Each column is a page outline from y 2.5 to 15 plus the open top of
                        // another page starting at y 18.5.
                        graphics.DrawRectangle(pen, left, 2.5f, width, 12.5f);
                        graphics.DrawLines(pen, new[] { new PointF(left, 21.5f), new PointF(left, 18.5f),
                            new PointF(left + width, 18.5f), new PointF(left + width, 21.5f) });
                    }
                    break;
            }
        }
        graphics.Restore(state);
    }
}
