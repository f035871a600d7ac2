using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

public class PdfReaderTests {
  internal static void WritePdf(string path, params string[] objects) {
    var text = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++) {
      offsets.Add(text.Length);
      text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
    }
    int xref = text.Length;
    text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
    foreach (int offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
    text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
    File.WriteAllText(path, text.ToString(), Encoding.ASCII);
  }

  [Fact]
  public void ReadsSizesAndRendersPages() {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + " Книги");
    Directory.CreateDirectory(folder);
    try {
      string path = Path.Combine(folder, "Книга #1.pdf");
      const string drawing = "0 0 0 rg 30 30 60 40 re f";
      WritePdf(path,
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 150] /Contents 4 0 R >>",
        "<< /Length " + drawing.Length + " >>\nstream\n" + drawing + "\nendstream",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 144 216] /Rotate 90 >>");
      using (var reader = new PdfReader(path)) {
        Assert.Equal(2, reader.Count);
        Assert.Equal(new[] { new Size(400, 200), new Size(288, 192) }, reader.Sizes);
        using (var page = reader.Page(0, 600)) {
          Assert.Equal(new Size(600, 300), page.Bitmap.Size);
          Assert.Equal(Color.Black.ToArgb(), page.Bitmap.GetPixel(120, 200).ToArgb());
          Assert.Equal(Color.White.ToArgb(), page.Bitmap.GetPixel(120, 100).ToArgb());
          Assert.Equal(Color.White.ToArgb(), page.Bitmap.GetPixel(300, 200).ToArgb());
        }
        using (var page = reader.Page(1, 300)) Assert.Equal(new Size(300, 200), page.Bitmap.Size);
      }
    } finally { Directory.Delete(folder, true); }
  }

  [Fact]
  public void DamagedFileThrows() {
    string path = Path.GetTempFileName();
    try {
      File.WriteAllText(path, "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
      var error = Assert.Throws<IOException>(() => new PdfReader(path));
      Assert.Equal("PDF document is damaged", error.Message);
    } finally { File.Delete(path); }
  }
}
