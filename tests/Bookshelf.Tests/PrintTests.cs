/*
 * Checks PDF printing. One end-to-end test prints a page range two pages per sheet through the
 * print dialog to a printer named PDF, finds the new file in the PDF folder of the user profile,
 * and reads the colours of its sheets. The other tests call the static PdfPrintPlan and
 * LibraryPdfPrintDialog helpers directly for range parsing, sheet grouping, slot layout, scaling,
 * and page and sheet choice. The end-to-end test moves the stored print settings aside first and
 * restores them at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PrintTests
{
    private static T Control<T>(LibraryPdfPrintDialog dialog, string name)
    {
        return (T)typeof(LibraryPdfPrintDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
    }

    [Fact]
    public void PrintButtonPrintsTheRangeTwoPagesASheet()
    {
        var output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        string printed = null;
        var saved = LibraryLocations.PrintSettingsPath();
        // Keeps any existing settings so the dialog opens with defaults and the file can be
        // restored afterwards.
        var kept = File.Exists(saved) ? File.ReadAllText(saved) : null;
        File.Delete(saved);
        try
        {
            LibraryTests.Run(async (form, folder) =>
            {
                var book = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
                var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 5 0 R 7 0 R 9 0 R 11 0 R] /Count 5 >>" };
                // Five full-page fills: black, red, green, blue, black.
                foreach (var color in new[] { "0 0 0", "1 0 0", "0 1 0", "0 0 1", "0 0 0" })
                {
                    var fill = color + " rg 0 0 200 300 re f";
                    // The page is object Count+1 and its content stream, added next, is object
                    // Count+2.
                    objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Contents " + (objects.Count + 2) + " 0 R >>");
                    objects.Add("<< /Length " + fill.Length + " >>\nstream\n" + fill + "\nendstream");
                }
                PdfReaderTests.WritePdf(book, objects.ToArray());
                using (var reader = new PdfReader(book))
                using (var dialog = new LibraryPdfPrintDialog(reader, 0, book, true))
                {
                    dialog.Show(form);
                    Control<ComboBox>(dialog, "printer").SelectedItem = "PDF";
                    // Range 2-4 selects the red, green and blue pages.
                    Control<TextBox>(dialog, "pages").Text = "2-4";
                    Control<RadioButton>(dialog, "range").Checked = true;
                    Control<ComboBox>(dialog, "scale").SelectedIndex = PdfPrintPlan.Multiple;
                    Directory.CreateDirectory(output);
                    var before = Directory.GetFiles(output);
                    Control<Button>(dialog, "print").PerformClick();
                    await dialog.FinishPreview();
                    // Waits up to 60 seconds for a new file that ends with %%EOF, meaning it has
                    // been fully written.
                    for (var waited = 0; printed == null && waited < 600; waited++)
                    {
                        await Task.Delay(100);
                        printed = Directory.GetFiles(output).Except(before).FirstOrDefault(file => File.ReadAllText(file).TrimEnd().EndsWith("%%EOF"));
                    }
                }
                Func<Color, string> name = pixel => pixel.GetBrightness() > .9 ? "white" : pixel.R > 128 ? "red" : pixel.G > 128 ? "green" : pixel.B > 128 ? "blue" : "black";
                using (var sheets = new PdfReader(printed))
                    Assert.Equal(new[] { "red green", "blue white" }, Enumerable.Range(0, sheets.Count).Select(sheet =>
                    {
                        using (var image = sheets.Page(sheet, 200))
                            return name(image.Bitmap.GetPixel(image.Bitmap.Width / 4, image.Bitmap.Height / 4)) + " " +
                                name(image.Bitmap.GetPixel(image.Bitmap.Width * 3 / 4, image.Bitmap.Height / 4));
                    }));
            });
        }
        finally
        {
            // Removes the printed file and restores or removes the settings even when the run
            // failed.
            if (printed != null)
                File.Delete(printed);
            if (kept == null)
                File.Delete(saved);
            else
                File.WriteAllText(saved, kept);
        }
    }

    [Fact]
    public void RangeKeepsTypedOrderOnceAndRejectsPagesOutside()
    {
        // Typed order is kept and pages are zero-based: 1-3, then 7, then 5–4 counting down, while
        // 2 is already present and dropped. Commas, semicolons and the en dash are accepted.
        Assert.Equal(new[] { 0, 1, 2, 6, 4, 3 }, PdfPrintPlan.ParseRange("1-3, 7; 5–4, 2", 9, true));
        // Zero, an end past 9, text, a three-part range and empty input all fail with the same
        // message.
        foreach (var bad in new[] { "0", "3-10", "x", "1-2-3", "" })
            Assert.Equal("Enter page numbers or ranges within 1–9.",
                Assert.Throws<FormatException>(() => PdfPrintPlan.ParseRange(bad, 9, true)).Message);
    }

    [Fact]
    public void ReversedPagesFillSheetsInOrder()
    {
        var pages = new[] { 0, 1, 2, 3, 4 };
        PdfPrintPlan.Reverse(pages);
        var sheets = PdfPrintPlan.Group(pages.Select(page => new PdfPrintCell(page, new SizeF(96, 96))).ToArray(), 2);
        // Reversed 0–4 grouped two per sheet gives 4,3 then 2,1 then 0 on the last sheet.
        Assert.Equal(new[] { "4,3", "2,1", "0" }, sheets.Select(sheet => string.Join(",", sheet.Select(cell => cell.Page))));
    }

    [Fact]
    public void SlotsRunAcrossOrDownFromEitherSide()
    {
        Func<int, PointF> second = order =>
            new PdfPrintPlan { Columns = 2, Rows = 2, Order = order }.Slot(1, new RectangleF(0, 0, 200, 200)).Location;
        // In a 2×2 grid on 200×200, order 0 runs across from the left, 1 across from the right, 2
        // down from the left and 3 down from the right.
        Assert.Equal(new PointF(100, 0), second(0));
        Assert.Equal(new PointF(0, 0), second(1));
        Assert.Equal(new PointF(0, 100), second(2));
        Assert.Equal(new PointF(100, 100), second(3));
    }

    [Fact]
    public void ScaleFitsTurnsOrKeepsThePercent()
    {
        Func<int, bool, Size, float> scale = (mode, rotate, page) => new PdfPrintPlan
        {
            Columns = 1, Rows = 1, ScaleMode = mode, Percent = 50, Rotate = rotate,
            Sheets = new[] { new[] { new PdfPrintCell(0, page) } }
        }.Scales(0, new RectangleF(0, 0, 100, 200))[0];
        // The results hold when 96 page units equal 100 sheet units: 96×96 fits the 100×200 sheet
        // at 1, 192 wide needs 0.5, and turning it lets it fit at 1. Custom keeps Percent 50.
        Assert.Equal(1f, scale(PdfPrintPlan.FitToSheet, false, new Size(96, 96)));
        Assert.Equal(.5f, scale(PdfPrintPlan.FitToSheet, false, new Size(192, 96)));
        Assert.Equal(1f, scale(PdfPrintPlan.FitToSheet, true, new Size(192, 96)));
        Assert.Equal(.5f, scale(PdfPrintPlan.Custom, true, new Size(96, 96)));
    }

    [Fact]
    public void DialogChoosesPagesFromItsSettings()
    {
        var ranges = new SavedPdfRanges { Pages = "2-7", UsePageRange = true };
        // Subset 1 keeps the odd pages of 2-7 (pages 3, 5, 7, indices 2, 4, 6), which Reverse
        // turns round.
        Assert.Equal(new[] { 6, 4, 2 },
            LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings { Subset = 1, Reverse = true }, ranges, 9, 0, true));
        // CurrentPage overrides the range and yields the current page index.
        Assert.Equal(new[] { 4 }, LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings { CurrentPage = true }, ranges, 9, 4, true));
        ranges.UsePageRange = false;
        // With the range off, all nine pages are chosen.
        Assert.Equal(Enumerable.Range(0, 9), LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings(), ranges, 9, 4, true));
    }

    [Fact]
    public void DialogChoosesSheetsFromItsSettings()
    {
        var settings = new LibraryPrintSettings { Quality = 2, ReverseSheets = true };
        var plan = LibraryPdfPrintDialog.Plan(settings, Enumerable.Repeat(new Size(96, 96), 9).ToArray(), new[] { 6, 4, 2 });
        Assert.Equal(3, plan.Sheets.Length);
        Assert.True(plan.Saturated);
        // Sheets "2-3" with ReverseSheets give zero-based sheets 2 then 1.
        Assert.Equal(new[] { 2, 1 }, LibraryPdfPrintDialog.ChooseSheets(settings, new SavedPdfRanges { Sheets = "2-3" }, 3, true));
    }
}
