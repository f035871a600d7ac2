/*
 * Lays out PDF pages on printed sheets and draws them. ParseRange turns a page list into
 * zero-based indexes, and Group splits cells into sheets of Columns times Rows. Slot places each
 * cell on a sheet. Paint scales each page image from the caller's callback, and can also rotate
 * it, center it and adjust its color. Sheets must be filled before Paint or Scales is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

internal sealed class PdfPrintCell
{
    internal readonly int Page;
    internal readonly SizeF Size;

    internal PdfPrintCell(int page, SizeF size)
    {
        Page = page;
        Size = size;
    }
}

internal sealed class PdfPrintPlan
{
    internal const int FitToSheet = 0;
    internal const int Custom = 1;
    internal const int Multiple = 2;
    internal static readonly int[] QualityDpi = new[] { 150, 300, 300, 450, 600 };

    internal PdfPrintCell[][] Sheets;
    internal int Columns, Rows, Order, ScaleMode, Percent, Dpi;
    internal bool Rotate, Center, Gray, Saturated;

    /// <summary>
    /// Swaps mirror positions in place; the middle element of an odd-length array stays put.
    /// </summary>
    internal static void Reverse(int[] indexes)
    {
        for (var left = 0; left < indexes.Length / 2; left++)
        {
            var right = indexes.Length - 1 - left;
            var value = indexes[left];
            indexes[left] = indexes[right];
            indexes[right] = value;
        }
    }

    /// <summary>
    /// Items split on commas or semicolons, en and em dashes count as hyphens, and a range may run
    /// backwards. With count 5, "3-1, 2; 5" yields 2, 1, 0, 4: the repeated 2 is dropped and pages
    /// become zero-based. An empty, out-of-range or non-numeric item throws FormatException with an
    /// English or Russian message.
    /// </summary>
    internal static int[] ParseRange(string text, int count, bool english)
    {
        var ordered = new List<int>();
        var seen = new HashSet<int>();
        var enterWithin = english ? "Enter page numbers or ranges within 1–" : "Введите номера или диапазоны от 1 до ";
        var normalized = text.Replace('–', '-').Replace('—', '-');
        foreach (var item in normalized.Split(new[] { ',', ';' }))
        {
            var bounds = item.Split('-');
            int first;
            int last;
            if (bounds.Length > 2 || !TryPage(bounds[0], count, out first) ||
                bounds.Length == 2 && !TryPage(bounds[1], count, out last))
                throw new FormatException(enterWithin + count + ".");
            // Both bounds already passed TryPage, so this parse cannot fail.
            last = bounds.Length == 1 ? first : int.Parse(bounds[1], CultureInfo.InvariantCulture);
            var step = first <= last ? 1 : -1;
            for (var page = first; ; page += step)
            {
                if (seen.Add(page))
                    ordered.Add(page - 1);
                if (page == last)
                    break;
            }
        }
        return ordered.ToArray();
    }

    private static bool TryPage(string text, int count, out int value)
    {
        // NumberStyles.None after trimming rejects signs, decimals and separators, and the value
        // must lie in 1..count.
        return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) &&
            value >= 1 && value <= count;
    }

    internal static PdfPrintCell[][] Group(PdfPrintCell[] pages, int perSheet)
    {
        // Ceiling division: 5 cells at 4 per sheet give 2 sheets holding 4 and 1; perSheet must be
        // positive.
        var result = new PdfPrintCell[(pages.Length + perSheet - 1) / perSheet][];
        for (var sheet = 0; sheet < result.Length; sheet++)
        {
            var start = sheet * perSheet;
            var count = Math.Min(perSheet, pages.Length - start);
            result[sheet] = new PdfPrintCell[count];
            Array.Copy(pages, start, result[sheet], 0, count);
        }
        return result;
    }

    internal RectangleF Slot(int index, RectangleF area)
    {
        // Orders 0 and 1 fill rows, with 1 mirrored right to left; orders 2 and 3 fill columns top
        // to bottom, with 3 mirrored. With 2 columns and 2 rows, index 1 lands at column 1, row 0
        // for order 0, but at column 0, row 1 for order 2.
        var byRows = Order >= 2;
        var column = byRows ? index / Rows : index % Columns;
        var row = byRows ? index % Rows : index / Columns;
        if (Order % 2 == 1)
            column = Columns - 1 - column;
        var width = area.Width / Columns;
        var height = area.Height / Rows;
        return new RectangleF(area.Left + column * width, area.Top + row * height, width, height);
    }

    private static float Fit(SizeF size, RectangleF area)
    {
        return Math.Min(area.Width / size.Width, area.Height / size.Height);
    }

    internal void Paint(Graphics graphics, RectangleF area, int sheet, Func<int, RectangleF, Bitmap> imageFor,
        bool preview)
    {
        using (var frame = new Pen(Color.FromArgb(160, 155, 152), .4f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
        using (var colors = new ImageAttributes())
        {
            if (Gray || Saturated)
            {
                // In Gray mode each output channel becomes .299R + .587G + .114B. In Saturated
                // mode R' is 1.25R minus a quarter of that luminance, and green and blue follow
                // the same rule, which pushes colors away from gray.
                var boost = Gray ? 0f : 1.25f;
                var red = .299f * (1 - boost);
                var green = .587f * (1 - boost);
                var blue = .114f * (1 - boost);
                colors.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { red + boost, red, red, 0f, 0f },
                    new[] { green, green + boost, green, 0f, 0f },
                    new[] { blue, blue, blue + boost, 0f, 0f },
                    new[] { 0f, 0f, 0f, 1f, 0f },
                    new[] { 0f, 0f, 0f, 0f, 1f }
                }));
            }
            var cells = Sheets[sheet];
            // Every slot is visited even past the last cell, so preview frames still outline the
            // empty positions on a partial sheet.
            for (var index = 0; index < Columns * Rows; index++)
            {
                var slot = Slot(index, area);
                var cell = index < cells.Length ? cells[index] : null;
                if (cell != null)
                    PaintCell(graphics, slot, cell, colors, imageFor);
                if (preview && Columns * Rows > 1)
                    graphics.DrawRectangle(frame, slot.X, slot.Y, slot.Width, slot.Height);
            }
        }
    }

    /// <summary>
    /// Gives the scale each cell would be drawn at, using the same slot and rotation choice as
    /// PaintCell.
    /// </summary>
    internal float[] Scales(int sheet, RectangleF area)
    {
        var result = new List<float>();
        for (var index = 0; index < Sheets[sheet].Length; index++)
        {
            bool unused;
            result.Add(CellScale(Sheets[sheet][index].Size, Slot(index, area), out unused));
        }
        return result.ToArray();
    }

    private float CellScale(SizeF page, RectangleF slot, out bool rotated)
    {
        // Sizes are scaled by 100/96, so 816 becomes 850. Rotation is chosen only when allowed and
        // when it fits more than .001 larger; Custom mode then uses Percent instead of either fit.
        var normal = new SizeF(page.Width * 100 / 96, page.Height * 100 / 96);
        var turned = new SizeF(normal.Height, normal.Width);
        var fitted = Fit(normal, slot);
        var turnedFit = Fit(turned, slot);
        rotated = Rotate && turnedFit > fitted + .001f;
        return ScaleMode == Custom ? Percent / 100f : (rotated ? turnedFit : fitted);
    }

    private void PaintCell(Graphics gfx, RectangleF slot, PdfPrintCell cell, ImageAttributes colors,
        Func<int, RectangleF, Bitmap> imageFor)
    {
        var normal = new SizeF(cell.Size.Width * 100 / 96, cell.Size.Height * 100 / 96);
        bool rotated;
        var scale = CellScale(cell.Size, slot, out rotated);
        var width = (rotated ? normal.Height : normal.Width) * scale;
        var height = (rotated ? normal.Width : normal.Height) * scale;
        // Centering splits the leftover space, which goes negative when a custom scale overflows
        // the slot.
        var left = slot.X + (Center ? (slot.Width - width) / 2 : 0);
        var top = slot.Y + (Center ? (slot.Height - height) / 2 : 0);
        var saved = gfx.Save();
        try
        {
            // Clipping keeps an oversized page off its neighbours, and Restore undoes the clip and
            // transform for the next cell.
            gfx.SetClip(slot, System.Drawing.Drawing2D.CombineMode.Intersect);
            // For rotation the origin moves to the turned box's right edge before the 90 degree
            // turn, so the unrotated cellRect covers width by height. imageFor may return null to
            // leave the cell blank.
            gfx.TranslateTransform(left + (rotated ? width : 0), top);
            if (rotated)
                gfx.RotateTransform(90);
            var cellRect = new RectangleF(0, 0, normal.Width * scale, normal.Height * scale);
            var image = imageFor(cell.Page, cellRect);
            if (image != null)
                gfx.DrawImage(image, Rectangle.Round(cellRect), 0, 0, image.Width, image.Height,
                    GraphicsUnit.Pixel, colors);
        }
        finally
        {
            gfx.Restore(saved);
        }
    }
}
