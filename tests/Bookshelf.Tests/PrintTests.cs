using System;
using System.Drawing;
using System.Linq;
using Xunit;

public class PrintTests
{
    [Fact]
    public void RangeKeepsTypedOrderOnceAndRejectsPagesOutside()
    {
        Assert.Equal(new[] { 0, 1, 2, 6, 4, 3 }, PdfPrintPlan.ParseRange("1-3, 7; 5–4, 2", 9, true));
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
        Assert.Equal(new[] { "4,3", "2,1", "0" }, sheets.Select(sheet => string.Join(",", sheet.Select(cell => cell.Page))));
    }

    [Fact]
    public void SlotsRunAcrossOrDownFromEitherSide()
    {
        Func<int, PointF> second = order =>
            new PdfPrintPlan { Columns = 2, Rows = 2, Order = order }.Slot(1, new RectangleF(0, 0, 200, 200)).Location;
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
        Assert.Equal(1f, scale(PdfPrintPlan.FitToSheet, false, new Size(96, 96)));
        Assert.Equal(.5f, scale(PdfPrintPlan.FitToSheet, false, new Size(192, 96)));
        Assert.Equal(1f, scale(PdfPrintPlan.FitToSheet, true, new Size(192, 96)));
        Assert.Equal(.5f, scale(PdfPrintPlan.Custom, true, new Size(96, 96)));
    }

    [Fact]
    public void DialogChoosesPagesFromItsSettings()
    {
        var ranges = new SavedPdfRanges { Pages = "2-7", UsePageRange = true };
        Assert.Equal(new[] { 6, 4, 2 },
            LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings { Subset = 1, Reverse = true }, ranges, 9, 0, true));
        Assert.Equal(new[] { 1, 3, 5 }, LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings { Subset = 2 }, ranges, 9, 0, true));
        Assert.Equal(new[] { 4 }, LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings { CurrentPage = true }, ranges, 9, 4, true));
        ranges.UsePageRange = false;
        Assert.Equal(Enumerable.Range(0, 9), LibraryPdfPrintDialog.ChoosePages(new LibraryPrintSettings(), ranges, 9, 4, true));
    }

    [Fact]
    public void DialogChoosesSheetsFromItsSettings()
    {
        var sizes = Enumerable.Repeat(new Size(96, 96), 9).ToArray();
        var pages = Enumerable.Range(0, 9).ToArray();
        Assert.Equal(9, LibraryPdfPrintDialog.Plan(new LibraryPrintSettings(), sizes, pages).Sheets.Length);
        var settings = new LibraryPrintSettings { Scale = PdfPrintPlan.Multiple, Columns = 2, Rows = 2, Quality = 2 };
        var plan = LibraryPdfPrintDialog.Plan(settings, sizes, pages);
        Assert.Equal(3, plan.Sheets.Length);
        Assert.True(plan.Saturated);
        Assert.Equal(new[] { 0, 1, 2 }, LibraryPdfPrintDialog.ChooseSheets(settings, new SavedPdfRanges { Sheets = "" }, 3, true));
        settings.ReverseSheets = true;
        Assert.Equal(new[] { 2, 1 }, LibraryPdfPrintDialog.ChooseSheets(settings, new SavedPdfRanges { Sheets = "2-3" }, 3, true));
        Assert.Throws<FormatException>(() => LibraryPdfPrintDialog.ChooseSheets(settings, new SavedPdfRanges { Sheets = "4" }, 3, true));
    }
}
