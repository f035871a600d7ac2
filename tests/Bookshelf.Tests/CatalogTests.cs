/*
 * Checks BookCatalog's import and removal against in-memory catalogs, with a dictionary giving the
 * stored copy path for each source path.
 */
using System;
using System.Collections.Generic;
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
    // Of four sources only new.pdf counts: listed.pdf is already in the library, so its entry is
    // swapped in place for its copy path; again.pdf is already recorded as stored and is not
    // added; missing.pdf has no entry in the map.
    Assert.Equal(1, catalog.Import(null, new[] { "/outside/new.pdf", "/outside/listed.pdf", "/outside/again.pdf", "/outside/missing.pdf" }, resolved));
    Assert.Equal(new[] { "/books/3/listed.pdf", "/books/2/new.pdf" }, catalog.LibraryBooks);
    Assert.Equal(DateTime.Today, catalog.Details("/books/2/new.pdf").Added);
    Assert.Contains(catalog.StoredBooks, book => book.Source == "/outside/new.pdf" && book.Copy == "/books/2/new.pdf");
    // Importing into a shelf adds the copy to that shelf's books but leaves LibraryBooks at two
    // entries.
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
    // Passing the path upper-cased shows that matching ignores case; the shelf itself stays, only
    // its book list empties.
    catalog.RemoveBooks(new[] { file.ToUpperInvariant() });
    Assert.Equal(new[] { "/books/2/kept.pdf" }, catalog.LibraryBooks);
    Assert.Empty(catalog.ManualBookOrder); Assert.Empty(catalog.HomeBooks); Assert.Empty(catalog.Shelves[0].Books);
    Assert.Empty(catalog.StoredBooks); Assert.Empty(catalog.CustomCovers); Assert.Empty(catalog.BookInformation);
    Assert.Empty(catalog.Authors); Assert.Empty(catalog.Titles);
  }
}
