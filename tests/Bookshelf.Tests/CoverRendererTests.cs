/*
 * Exercises CoverRenderer's cache naming, cover rendering through a worker process, custom covers
 * in the library form, and how the renderer handles a worker that never answers. Each test gets a
 * fresh temporary folder with a Cyrillic name that is also the current directory, so relative
 * paths such as the installed worker resolve inside it; Dispose restores the directory and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class CoverRendererTests : IDisposable {
  /// <summary>
  /// The Cyrillic suffix puts every path used by these tests outside ASCII.
  /// </summary>
  readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + " Обложки");
  readonly string current = Environment.CurrentDirectory;

  public CoverRendererTests() {
    Directory.CreateDirectory(folder);
    Environment.CurrentDirectory = folder;
  }

  public void Dispose() {
    Environment.CurrentDirectory = current;
    Directory.Delete(folder, true);
  }

  static string Stub() {
    string directory = AppDomain.CurrentDomain.BaseDirectory, stub;
    // Walks up from the test binaries until a stubs folder holding powershell.exe is found; past
    // the root GetDirectoryName returns null and Path.Combine throws.
    while (!File.Exists(stub = Path.Combine(directory, "stubs", "WindowsPowerShell", "v1.0", "powershell.exe")))
      directory = Path.GetDirectoryName(directory);
    return stub;
  }

  // CoverRenderer starts @"WindowsPowerShell\v1.0\powershell.exe" (Environment.SystemDirectory is
  // empty under Mono): Mono checks that a file of that literal name in the current directory is
  // executable, then runs WindowsPowerShell/v1.0/powershell.exe.
  static void Install(string worker) {
    // Relative to the current directory, which the constructor set to the test folder.
    Directory.CreateDirectory(Path.Combine("WindowsPowerShell", "v1.0"));
    File.Copy(worker, Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"));
    File.Copy(worker, @"WindowsPowerShell\v1.0\powershell.exe");
  }

  static string Encode(string value) {
    return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
  }

  [Fact]
  public void CachePathFollowsSizeAndTime() {
    var covers = new CoverRenderer(Path.Combine(folder, "covers"));
    string book = Path.Combine(folder, "Книга.pdf");
    // A file that does not exist has no cache path.
    Assert.Null(covers.CachePath(book));
    File.WriteAllText(book, "one");
    string first = covers.CachePath(book);
    Assert.Equal(first, covers.CachePath(book));
    // Rewriting with five bytes instead of three, then only moving the write time forward a
    // minute, each yield a new name, so three distinct paths result.
    File.WriteAllText(book, "three");
    string resized = covers.CachePath(book);
    File.SetLastWriteTimeUtc(book, File.GetLastWriteTimeUtc(book).AddMinutes(1));
    Assert.Equal(3, new HashSet<string> { first, resized, covers.CachePath(book) }.Count);
    Assert.Equal(Path.Combine(folder, "covers"), Path.GetDirectoryName(first));
  }

  [Fact]
  public void CardsShowFirstPagesOfTheBooksThatRender() {
    Install(Stub());
    LibraryTests.Run(async (form, books) => {
      string broken = Path.Combine(books, "Сломанная.pdf"), book = LibraryTests.Pdf(books, "Книга.pdf");
      File.WriteAllText(broken, "not a pdf");
      LibraryTests.Commit(form, () => LibraryTests.Get<BookCatalog>(form, "catalog").LibraryBooks.AddRange(new[] { broken, book }));
      LibraryTests.Call(form, "NavigateSection", 1);
      var cards = LibraryTests.Get<Panel>(form, "books").Controls.OfType<BookCardPanel>().ToDictionary(card => (string)card.Tag);
      // Polls every 50ms for up to about 20 seconds until the valid book's card has a cover; the
      // broken file is checked only afterwards.
      for (int wait = 0; cards[book].Cover == null && wait < 400; wait++) await Task.Delay(50);
      Assert.NotNull(cards[book].Cover);
      Assert.Null(cards[broken].Cover);
    });
  }

  [Fact]
  public void ChosenCoverIsShownUntilRestored() {
    LibraryTests.Run((form, books) => {
      string book = LibraryTests.Pdf(books, "Книга.pdf"), image = Path.Combine(books, "cover.png"), catalogFile = Path.Combine(books, "shelves.xml");
      using (var picture = new Bitmap(20, 30)) {
        using (var graphics = Graphics.FromImage(picture)) graphics.Clear(Color.Red);
        picture.Save(image, ImageFormat.Png);
      }
      BookCatalog catalog = LibraryTests.Get<BookCatalog>(form, "catalog");
      LibraryTests.Commit(form, () => catalog.LibraryBooks.Add(book));
      LibraryTests.Call(form, "NavigateSection", 1);
      // The 20×30 red PNG is copied under custom-covers named by the record's Id, saved to
      // shelves.xml, and shown on the card; pixel (10, 15) is its centre.
      LibraryTests.Call(form, "ImportCover", book, image);
      CustomCover cover = Assert.Single(catalog.CustomCovers);
      Assert.Equal(book, cover.FilePath);
      Assert.Equal(cover.Id, Assert.Single(Catalog.Read(catalogFile).CustomCovers).Id);
      string stored = Path.Combine(books, "custom-covers", cover.Id.ToString("N") + ".png");
      Func<Image, int> red = picture => ((Bitmap)picture).GetPixel(10, 15).ToArgb();
      using (var saved = Image.FromFile(stored)) Assert.Equal(Color.Red.ToArgb(), red(saved));
      Func<BookCardPanel> card = () => LibraryTests.Get<Panel>(form, "books").Controls.OfType<BookCardPanel>().Single();
      Assert.Equal(Color.Red.ToArgb(), red(card().Cover));
      // Resetting must undo all of it: the record, the saved catalog entry, the stored file and
      // the card's cover.
      LibraryTests.Call(form, "ResetCover", book);
      Assert.Empty(catalog.CustomCovers);
      Assert.Empty(Catalog.Read(catalogFile).CustomCovers);
      Assert.False(File.Exists(stored));
      Assert.Null(card().Cover);
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void GivesUpOnASilentWorker() {
    // The worker copies everything it reads into a requests file and never writes a reply.
    File.WriteAllText("silent", "#!/bin/sh\ncat > requests\n");
    Process.Start(new ProcessStartInfo("chmod", "+x silent") { UseShellExecute = false }).WaitForExit();
    Install("silent");
    var covers = new CoverRenderer(Path.Combine(folder, "covers"));
    var entries = new Dictionary<string, string>();
    foreach (string name in new[] { "Первая.pdf", "Вторая.pdf" }) {
      string book = Path.Combine(folder, name);
      File.WriteAllText(book, "%PDF-1.4");
      entries[book] = covers.CachePath(book);
    }
    var ready = new List<string>();
    // Render must return within 30 seconds without reporting any cover.
    Assert.True(Task.Run(() => covers.Render(entries, () => false, ready.Add)).Wait(30000));
    Assert.Empty(ready);
    string first = Path.Combine(folder, "Первая.pdf");
    // Only the first book's request, its base64 book path and cache path separated by a space, was
    // sent; the second never was.
    Assert.Equal(new[] { Encode(first) + " " + Encode(entries[first]) },
      File.ReadAllLines(Path.Combine(folder, "requests")));
  }
}
