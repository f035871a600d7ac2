using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Wraps a poppler document through native Linux libraries. All page sizes are read once, when the
/// document opens.
/// </summary>
sealed class PdfReader : IDisposable {
  const string Poppler = "libpoppler-glib.so.8", Cairo = "libcairo.so.2";
  [DllImport(Poppler)] static extern IntPtr poppler_document_new_from_file(string uri, string password, out IntPtr error);
  [DllImport(Poppler)] static extern int poppler_document_get_n_pages(IntPtr document);
  [DllImport(Poppler)] static extern IntPtr poppler_document_get_page(IntPtr document, int index);
  [DllImport(Poppler)] static extern void poppler_page_get_size(IntPtr page, out double width, out double height);
  [DllImport(Poppler)] static extern void poppler_page_render(IntPtr page, IntPtr cairo);
  [DllImport("libgobject-2.0.so.0")] static extern void g_object_unref(IntPtr instance);
  [DllImport("libglib-2.0.so.0")] static extern void g_error_free(IntPtr error);
  [DllImport(Cairo)] static extern IntPtr cairo_image_surface_create(int format, int width, int height);
  [DllImport(Cairo)] static extern IntPtr cairo_create(IntPtr surface);
  [DllImport(Cairo)] static extern void cairo_set_source_rgb(IntPtr cairo, double red, double green, double blue);
  [DllImport(Cairo)] static extern void cairo_paint(IntPtr cairo);
  [DllImport(Cairo)] static extern void cairo_scale(IntPtr cairo, double x, double y);
  [DllImport(Cairo)] static extern void cairo_destroy(IntPtr cairo);
  [DllImport(Cairo)] static extern void cairo_surface_flush(IntPtr surface);
  [DllImport(Cairo)] static extern IntPtr cairo_image_surface_get_data(IntPtr surface);
  [DllImport(Cairo)] static extern int cairo_image_surface_get_stride(IntPtr surface);
  [DllImport(Cairo)] static extern void cairo_surface_destroy(IntPtr surface);

  IntPtr document;
  internal readonly int Count;
  internal readonly Size[] Sizes;

  internal PdfReader(string path) {
    IntPtr error;
    // Poppler takes a URI rather than a path, so the path is converted to an absolute file URI.
    document = poppler_document_new_from_file(new Uri(path).AbsoluteUri, null, out error);
    if (document == IntPtr.Zero) {
      // On failure the error is a GError. Its message pointer follows the 32-bit domain and code
      // fields, and the error is freed only after the message has been copied.
      string message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8));
      g_error_free(error);
      throw new IOException(message);
    }
    Count = poppler_document_get_n_pages(document);
    Sizes = new Size[Count];
    for (int i = 0; i < Count; i++) {
      double width, height;
      PageSize(i, out width, out height);
      // PDF sizes are in points (1/72 inch) and are stored at 96 pixels per inch. Worked example:
      // a 612×792 pt page becomes 816×1056.
      Sizes[i] = new Size((int)Math.Round(width * 96 / 72), (int)Math.Round(height * 96 / 72));
    }
  }

  void PageSize(int index, out double width, out double height) {
    IntPtr page = poppler_document_get_page(document, index);
    poppler_page_get_size(page, out width, out height);
    g_object_unref(page);
  }

  /// <summary>
  /// quality is the pixel length of the page's longer side. The other side keeps the aspect ratio
  /// and is at least 1 pixel. Worked example: a 612×792 page at quality 1024 renders at 791×1024.
  /// </summary>
  internal PdfPageImage Page(int index, int quality) {
    double width, height;
    IntPtr page = poppler_document_get_page(document, index);
    poppler_page_get_size(page, out width, out height);
    double scale = quality / Math.Max(width, height);
    int pixelsWide = Math.Max(1, (int)Math.Round(width * scale)), pixelsHigh = Math.Max(1, (int)Math.Round(height * scale));
    IntPtr surface = cairo_image_surface_create(0, pixelsWide, pixelsHigh);
    IntPtr cairo = cairo_create(surface);
    try {
      // Painting white first makes areas the page leaves unpainted opaque white rather than
      // transparent.
      cairo_set_source_rgb(cairo, 1, 1, 1);
      cairo_paint(cairo);
      cairo_scale(cairo, pixelsWide / width, pixelsHigh / height);
      poppler_page_render(page, cairo);
      cairo_surface_flush(surface);
      IntPtr data = cairo_image_surface_get_data(surface);
      int stride = cairo_image_surface_get_stride(surface);
      Bitmap bitmap = new Bitmap(pixelsWide, pixelsHigh, PixelFormat.Format32bppArgb);
      BitmapData target = bitmap.LockBits(new Rectangle(0, 0, pixelsWide, pixelsHigh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      // Copied one row at a time because the cairo stride and the bitmap stride can differ. Both
      // are treated as 4 bytes per pixel.
      byte[] row = new byte[pixelsWide * 4];
      for (int y = 0; y < pixelsHigh; y++) {
        Marshal.Copy(data + y * stride, row, 0, row.Length);
        Marshal.Copy(row, 0, target.Scan0 + y * target.Stride, row.Length);
      }
      bitmap.UnlockBits(target);
      return new PdfPageImage(bitmap);
    } finally {
      g_object_unref(page);
      cairo_destroy(cairo);
      cairo_surface_destroy(surface);
    }
  }

  /// <summary>
  /// A second call does nothing.
  /// </summary>
  public void Dispose() {
    if (document == IntPtr.Zero) return;
    g_object_unref(document);
    document = IntPtr.Zero;
  }
}

sealed class PdfPageImage : IDisposable {
  internal readonly Bitmap Bitmap;
  internal PdfPageImage(Bitmap bitmap) { Bitmap = bitmap; }
  public void Dispose() { Bitmap.Dispose(); }
}
