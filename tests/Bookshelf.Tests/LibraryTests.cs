using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job runs in a real library window on its own message loop, under the display the test run provides.
public class LibraryTests {
  internal static object Call(Bookshelf form, string name, params object[] args) {
    MethodInfo method = typeof(Bookshelf).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
      .First(item => item.Name == name && item.GetParameters().Length == args.Length &&
        item.GetParameters().Select((parameter, index) => args[index] == null || parameter.ParameterType.IsInstanceOfType(args[index])).All(fits => fits));
    return method.Invoke(method.IsStatic ? null : form, args);
  }
  internal static T Get<T>(Bookshelf form, string name) {
    return (T)typeof(Bookshelf).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
  }
  internal static void Set(Bookshelf form, string name, object value) {
    typeof(Bookshelf).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
  }
  internal static void Commit(Bookshelf form, Action change) { Assert.True((bool)Call(form, "Commit", change, -1, null)); }
  internal static string Pdf(string folder, string name) {
    string file = Path.Combine(folder, name);
    PdfReaderTests.WritePdf(file, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
      "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >>");
    return file;
  }

  // Mono's Windows Forms keeps one UI thread per process, so every window of the run shares this one.
  static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();
  static LibraryTests() {
    var thread = new Thread(() => { foreach (Action window in windows.GetConsumingEnumerable()) window(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }

  internal static void Run(Func<Bookshelf, string, Task> job) {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    Exception failure = null;
    using (var finished = new ManualResetEventSlim()) {
      windows.Add(() => {
        try {
          using (var form = new Bookshelf(Path.Combine(folder, "shelves.xml"))) {
            form.Shown += async delegate {
              try { await job(form, folder); } catch (Exception error) { failure = error; }
              form.Close();
            };
            Application.Run(form);
          }
        } catch (Exception error) { failure = error; }
        finished.Set();
      });
      finished.Wait();
    }
    Directory.Delete(folder, true);
    if (failure != null) ExceptionDispatchInfo.Capture(failure is TargetInvocationException ? failure.InnerException : failure).Throw();
  }

  [Fact]
  public void ImportStoresCopiesShowsThemAndKeepsThemAfterRestart() {
    Run(async (form, folder) => {
      string[] files = { Pdf(folder, "Лев Толстой - Война и мир.pdf"), Pdf(folder, "Notes.pdf") };
      await (Task)Call(form, "StoreBooks", files, null, true, true);
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Assert.Equal(2, catalog.LibraryBooks.Count);
      Assert.All(catalog.LibraryBooks, copy => Assert.True(File.Exists(copy) && copy.StartsWith(Path.Combine(folder, "books"))));
      Assert.Equal("Лев Толстой", catalog.AuthorOf(catalog.LibraryBooks.First(copy => copy.Contains("Война"))));
      Assert.Equal(catalog.LibraryBooks, Get<List<string>>(form, "lastAdded"));
      Call(form, "NavigateSection", 1);
      Assert.Equal(2, Get<Panel>(form, "books").Controls.OfType<BookCardPanel>().Count());
      BookCatalog saved = Catalog.Read(Path.Combine(folder, "shelves.xml"));
      Assert.Equal(catalog.LibraryBooks, saved.LibraryBooks);
      Assert.Equal(files, saved.StoredBooks.Select(book => book.Source));
    });
  }

  [Fact]
  public void SearchSortAndAuthorFilterChooseTheBooks() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => { catalog.LibraryBooks.AddRange(new[] { "/b/Beta.pdf", "/b/Alpha.pdf", "/b/Gamma.pdf" }); catalog.SetAuthor("/b/Gamma.pdf", "Pushkin"); });
      Call(form, "NavigateSection", 1);
      Call(form, "SetSort", 1);
      Assert.Equal(new[] { "/b/Alpha.pdf", "/b/Beta.pdf", "/b/Gamma.pdf" }, Call(form, "OrderedFiles", (Shelf)null));
      Get<TextBox>(form, "search").Text = "push";
      Assert.Equal(new[] { "/b/Gamma.pdf" }, Call(form, "OrderedFiles", (Shelf)null));
      Get<TextBox>(form, "search").Text = "";
      Set(form, "authorFilter", "pushkin");
      Call(form, "SetSort", 4);
      Assert.Equal(new[] { "/b/Gamma.pdf" }, Call(form, "OrderedFiles", (Shelf)null));
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void ShelfEditorCreatesShelfThenBooksMoveAndTheShelfIsDeleted() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      string book = Pdf(folder, "Book.pdf");
      Commit(form, () => catalog.Shelves.Add(new Shelf { Name = "Old", Books = { book } }));
      Call(form, "CreateShelf");
      Control page = Get<Panel>(form, "settingsPage");
      var fields = page.Controls[0].Controls.OfType<Panel>().Single();
      fields.Controls.OfType<TextBox>().First().Text = "  New  ";
      fields.Controls.OfType<CheckBox>().Single().Checked = true;
      fields.Controls.OfType<Button>().First(button => button.Text == "Сохранить").PerformClick();
      Shelf created = catalog.Shelves.Single(shelf => shelf.Name == "New");
      Assert.True(created.ShowOnHome);
      Call(form, "MoveBooks", catalog.Shelves[0], created, new[] { book });
      Assert.Equal(new[] { book }, created.Books);
      Assert.Empty(catalog.Shelves[0].Books);
      Call(form, "RemoveFromCatalog", created, new HashSet<string>(), false);
      Assert.Equal(new[] { "Old" }, Catalog.Read(Path.Combine(folder, "shelves.xml")).Shelves.Select(shelf => shelf.Name));
      Assert.Empty(Get<BookCatalog>(form, "catalog").LibraryBooks);
      Assert.True(File.Exists(book));
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void HomePinsBooksAndRearrangesTiles() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => { catalog.LibraryBooks.AddRange(new[] { "/b/one.pdf", "/b/two.pdf" }); catalog.Shelves.Add(new Shelf { Name = "Shelf", ShowOnHome = true }); });
      Call(form, "TogglePinnedBook", "/b/one.pdf", null);
      Call(form, "TogglePinnedBook", "/b/two.pdf", null);
      Call(form, "TogglePinnedBook", "/b/two.pdf", null);
      Assert.Equal(new[] { "/b/one.pdf" }, catalog.HomeBooks.Select(book => book.FilePath));
      Call(form, "NavigateSection", 0);
      var entries = (System.Collections.IList)typeof(Bookshelf).GetField("homeEntries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
      Assert.Equal(2, entries.Count);
      object entry = entries[1];
      Type type = entry.GetType();
      Assert.Equal(catalog.HomeBooks[0], type.GetField("Book", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entry));
      Call(form, "SelectHomeEntry", entry, false, false);
      Set(form, "movingTile", entry);
      Set(form, "homeTarget", 5);
      Call(form, "FinishHomeMove", entry, true);
      Assert.Equal(5, Catalog.Read(Path.Combine(folder, "shelves.xml")).HomeBooks[0].Slot);
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void FavoriteRenameAuthorAndRemovalKeepTheCatalogTrue() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      string book = Path.Combine(folder, "draft.pdf");
      PdfReaderTests.WritePdf(book, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>", "<< /Author (Anna Writer) >>");
      File.AppendAllText(book, "trailer\n<< /Info 3 0 R >>\n");
      Commit(form, () => catalog.LibraryBooks.Add(book));
      Call(form, "ToggleFavorite", book);
      Call(form, "NavigateSection", 3);
      Assert.Equal(new[] { book }, Call(form, "OrderedFiles", (Shelf)null));
      string renamed = Path.Combine(folder, "Final.pdf");
      Call(form, "RenameFileAndSave", book, renamed, "Final title");
      catalog = Get<BookCatalog>(form, "catalog");
      Assert.True(File.Exists(renamed) && !File.Exists(book));
      Assert.Equal("Final title", catalog.TitleOf(renamed));
      Assert.True(catalog.Details(renamed).Favorite);
      Call(form, "TryDetectAuthor", renamed);
      Assert.Equal("Anna Writer", catalog.AuthorOf(renamed));
      Call(form, "RemoveFromCatalog", null, new HashSet<string> { renamed }, false);
      Assert.Empty(Catalog.Read(Path.Combine(folder, "shelves.xml")).LibraryBooks);
      Assert.True(File.Exists(renamed));
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void SettingsSwitchLanguageAndBookSize() {
    Run((form, folder) => {
      Call(form, "OpenSettings");
      var fields = Get<Panel>(form, "settingsPage").Controls[0].Controls.OfType<Panel>().Single();
      ComboBox[] choices = fields.Controls.OfType<ComboBox>().ToArray();
      choices[0].SelectedIndex = 1;
      choices[1].SelectedIndex = 4;
      fields.Controls.OfType<Button>().First(button => button.Text == "Сохранить").PerformClick();
      Assert.Equal("Library", form.Text);
      BookCatalog saved = Catalog.Read(Path.Combine(folder, "shelves.xml"));
      Assert.True(saved.English);
      Assert.Equal(130, saved.CardScale);
      return Task.CompletedTask;
    });
  }
}
