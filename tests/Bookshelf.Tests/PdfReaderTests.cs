/*
 * Checks the PDF viewer through the library window, and supplies WritePdf, which builds the small
 * hand-written PDFs used by all three test files. Each viewer test runs inside LibraryTests.Run,
 * opens a file with the window's LaunchPdf, then polls the viewer's private fields until a page is
 * cached or an error message appears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PdfReaderTests {
  /// <summary>
  /// Numbers the objects from 1 in argument order, so the first string must be the catalog that
  /// /Root names. It writes an xref table with free entry 0 and ten-digit offsets; with three
  /// objects, for example, /Size is 4.
  /// </summary>
  internal static void WritePdf(string path, params string[] objects) {
    var text = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++) {
      // The text is ASCII, so a character offset equals the byte offset the xref needs.
      offsets.Add(text.Length);
      text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
    }
    int xref = text.Length;
    text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
    foreach (int offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
    text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
    File.WriteAllText(path, text.ToString(), Encoding.ASCII);
  }

  static object Field(Viewer viewer, string name) {
    return typeof(Viewer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer);
  }

  [Fact]
  public void LibraryOpensABookInTheViewerAndShowsItsPages() {
    LibraryTests.Run(async (form, folder) => {
      string file = Path.Combine(folder, "Книга #1.pdf");
      const string drawing = "0 0 0 rg 30 30 60 40 re f";
      WritePdf(file,
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 150] /Contents 4 0 R >>",
        "<< /Length " + drawing.Length + " >>\nstream\n" + drawing + "\nendstream",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 144 216] /Rotate 90 >>");
      LibraryTests.Call(form, "LaunchPdf", file);
      var viewer = LibraryTests.Get<Viewer>(form, "pdfViewer");
      var cache = (IDictionary)Field(viewer, "cache");
      // Waits up to about 10 seconds for page 0 to reach the render cache.
      for (int wait = 0; !cache.Contains(0) && wait < 200; wait++) await Task.Delay(50);
      Assert.Equal("из 2", ((Label)Field(viewer, "total")).Text);
      var pages = (Rectangle[])Field(viewer, "bounds");
      // Pages show at 96/72 of their point size: 300×150 becomes 400×200, and 144×216 turned by
      // /Rotate 90 becomes 288×192.
      Assert.Equal(new[] { new Size(400, 200), new Size(288, 192) }, pages.Select(page => page.Size));
      var surface = (Control)Field(viewer, "scroll");
      using (var shown = new Bitmap(surface.Width, surface.Height))
      using (var graphics = Graphics.FromImage(shown)) {
        typeof(Viewer).GetMethod("PaintPages", BindingFlags.Instance | BindingFlags.NonPublic)
          .Invoke(viewer, new object[] { graphics, new Rectangle(Point.Empty, surface.Size) });
        // PDF y runs up from the bottom, so the 30,30 60×40 rectangle covers pixels 40–120 across
        // and 107–160 down on the 200-high page. That puts (80,133) inside and (80,50) and
        // (200,133) outside.
        Func<int, int, int> pixel = (x, y) => shown.GetPixel(pages[0].X + x, pages[0].Y + y).ToArgb();
        Assert.Equal(Color.Black.ToArgb(), pixel(80, 133));
        Assert.Equal(Color.White.ToArgb(), pixel(80, 50));
        Assert.Equal(Color.White.ToArgb(), pixel(200, 133));
      }
    });
  }

  [Fact]
  public void ViewerReportsADamagedFile() {
    LibraryTests.Run(async (form, folder) => {
      string file = Path.Combine(folder, "Сломанная.pdf");
      // Only one object, with no xref or trailer.
      File.WriteAllText(file, "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
      LibraryTests.Call(form, "LaunchPdf", file);
      Form message = null;
      for (int wait = 0; message == null && wait < 200; wait++) {
        await Task.Delay(50);
        // Looks for the error message box by its window title.
        message = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Просмотр PDF");
      }
      Assert.NotNull(message);
      message.Close();
      await Task.Delay(100);
      var viewer = LibraryTests.Get<Viewer>(form, "pdfViewer");
      Assert.Equal("Не удалось выполнить операцию.", ((Label)Field(viewer, "footer")).Text);
      Assert.Equal("", ((Label)Field(viewer, "total")).Text);
    });
  }
}
