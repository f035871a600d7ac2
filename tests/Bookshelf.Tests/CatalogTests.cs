using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class CatalogTests {
  [Fact]
  public void ImportAddsStoresMovesAndSkips() {
    var shelf = new Shelf { Name = "Shelf" };
    var catalog = new BookCatalog { Shelves = { shelf }, LibraryBooks = { "/outside/listed.pdf" },
      StoredBooks = { new StoredPdf("/outside/again.pdf", "/books/1/again.pdf") } };
    var resolved = new Dictionary<string, string> {
      { "/outside/new.pdf", "/books/2/new.pdf" }, { "/outside/listed.pdf", "/books/3/listed.pdf" },
      { "/outside/again.pdf", "/books/4/again.pdf" } };
    Assert.Equal(1, catalog.Import(null, new[] { "/outside/new.pdf", "/outside/listed.pdf", "/outside/again.pdf", "/outside/missing.pdf" }, resolved));
    Assert.Equal(new[] { "/books/3/listed.pdf", "/books/2/new.pdf" }, catalog.LibraryBooks);
    Assert.Equal(DateTime.Today, catalog.Details("/books/2/new.pdf").Added);
    Assert.Contains(catalog.StoredBooks, book => book.Source == "/outside/new.pdf" && book.Copy == "/books/2/new.pdf");
    Assert.Equal(1, catalog.Import(shelf, new[] { "/outside/other.pdf" }, new Dictionary<string, string> { { "/outside/other.pdf", "/books/5/other.pdf" } }));
    Assert.Equal(new[] { "/books/5/other.pdf" }, shelf.Books);
    Assert.Equal(2, catalog.LibraryBooks.Count);
  }

  [Fact]
  public void RemoveBooksClearsEveryRecord() {
    const string file = "/books/1/book.pdf";
    var catalog = new BookCatalog { LibraryBooks = { file, "/books/2/kept.pdf" }, ManualBookOrder = { file },
      HomeBooks = { new HomeBook { FilePath = file } }, Shelves = { new Shelf { Books = { file } } },
      StoredBooks = { new StoredPdf("/outside/book.pdf", file) }, CustomCovers = { new CustomCover { FilePath = file } } };
    catalog.SaveDetails(new BookDetails { Path = file, Favorite = true });
    catalog.SetAuthor(file, "Author");
    catalog.SetTitle(file, "Title");
    catalog.RemoveBooks(new[] { file.ToUpperInvariant() });
    Assert.Equal(new[] { "/books/2/kept.pdf" }, catalog.LibraryBooks);
    Assert.Empty(catalog.ManualBookOrder); Assert.Empty(catalog.HomeBooks); Assert.Empty(catalog.Shelves[0].Books);
    Assert.Empty(catalog.StoredBooks); Assert.Empty(catalog.CustomCovers); Assert.Empty(catalog.BookInformation);
    Assert.Empty(catalog.Authors); Assert.Empty(catalog.Titles);
  }

  [Fact]
  public void FindByTitleIgnoresCase() {
    var catalog = new BookCatalog { LibraryBooks = { "/books/war.pdf" }, Shelves = { new Shelf { Books = { "/books/peace.pdf" } } } };
    catalog.SetTitle("/books/peace.pdf", "Мир");
    Assert.Equal("/books/peace.pdf", catalog.FindByTitle("мир"));
    Assert.Equal("/books/war.pdf", catalog.FindByTitle("WAR"));
    Assert.Null(catalog.FindByTitle("peace"));
  }

  [Fact]
  public void AuthorHintPrefersMetadataThenFileName() {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    try {
      string tagged = Path.Combine(folder, "Someone - Tagged.pdf"), named = Path.Combine(folder, "Лев Толстой - Война и мир.pdf"), plain = Path.Combine(folder, "Plain.pdf");
      PdfReaderTests.WritePdf(tagged, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>", "<< /Author (Real Author) >>");
      File.AppendAllText(tagged, "trailer\n<< /Info 3 0 R >>\n");
      File.WriteAllText(named, "%PDF-1.4\n");
      File.WriteAllText(plain, "%PDF-1.4\n");
      var catalog = new BookCatalog();
      Assert.True(Catalog.ApplyFilenameAuthorHint(catalog, tagged));
      Assert.Equal("Real Author", catalog.AuthorOf(tagged));
      Assert.True(Catalog.ApplyFilenameAuthorHint(catalog, named));
      Assert.Equal("Лев Толстой", catalog.AuthorOf(named));
      Assert.False(Catalog.ApplyFilenameAuthorHint(catalog, plain));
      catalog.SetAuthor(plain, "Kept");
      Assert.False(Catalog.ApplyFilenameAuthorHint(catalog, plain));
      Assert.Equal("Kept", catalog.AuthorOf(plain));
    } finally { Directory.Delete(folder, true); }
  }
}
