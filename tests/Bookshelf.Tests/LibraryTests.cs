/*
 * Drives the Bookshelf window end to end through reflection. Each test hands Run a job that starts
 * once the window is shown, on one shared STA thread that runs queued windows one at a time,
 * against a fresh temp folder holding shelves.xml. Jobs reach private members with Call, Get and
 * Set. They queue answers to modal dialogs with Answer before the call that opens them, and wait
 * with Idle until background storing and dialogs settle. Assertions then compare the in-memory
 * catalog, the visible cards, the status label and the catalog reread from disk by Saved.
 */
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
  /// <summary>
  /// Picks the first non-public method of Bookshelf with this name and parameter count where every
  /// argument is null or an instance of its parameter type, so overloads are told apart by argument
  /// types. A null fits any parameter, so with nulls the first match in reflection order wins.
  /// Static methods are invoked without the form. First throws if nothing matches, and exceptions
  /// from inside arrive wrapped in TargetInvocationException.
  /// </summary>
  internal static object Call(Bookshelf form, string name, params object[] args) {
    MethodInfo method = typeof(Bookshelf).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
      .First(item => item.Name == name && item.GetParameters().Length == args.Length &&
        item.GetParameters().Select((parameter, index) => args[index] == null || parameter.ParameterType.IsInstanceOfType(args[index])).All(fits => fits));
    return method.Invoke(method.IsStatic ? null : form, args);
  }
  /// <summary>
  /// Reads a private instance field by its exact name; an unknown name gives a null FieldInfo and
  /// so a NullReferenceException.
  /// </summary>
  internal static T Get<T>(Bookshelf form, string name) {
    return (T)typeof(Bookshelf).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
  }
  internal static void Set(Bookshelf form, string name, object value) {
    typeof(Bookshelf).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
  }
  /// <summary>
  /// Applies a catalog change through the window's own Commit, with -1 and null as its other
  /// arguments, and requires it to return true; the later Saved checks rely on Commit having
  /// written shelves.xml.
  /// </summary>
  internal static void Commit(Bookshelf form, Action change) { Assert.True((bool)Call(form, "Commit", change, -1, null)); }
  /// <summary>
  /// Writes a minimal PDF with a catalog, a page tree and one 200 by 300 point page without
  /// content, and returns its full path.
  /// </summary>
  internal static string Pdf(string folder, string name) {
    string file = Path.Combine(folder, name);
    PdfReaderTests.WritePdf(file, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
      "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >>");
    return file;
  }
  /// <summary>
  /// Rereads shelves.xml from disk, so assertions see what was persisted rather than the window's
  /// in-memory catalog.
  /// </summary>
  static BookCatalog Saved(string folder) { return Catalog.Read(Path.Combine(folder, "shelves.xml")); }

  // Mono's Windows Forms keeps one UI thread per process, so every window of the run shares this one.
  static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();
  /// <summary>
  /// Starts the single consumer thread when the class is first used. It runs queued windows in
  /// order, and each Application.Run blocks the next window until its form closes. The apartment
  /// state must be set before Start. Being a background thread, it does not keep the test process
  /// alive.
  /// </summary>
  static LibraryTests() {
    var thread = new Thread(() => { foreach (Action window in windows.GetConsumingEnumerable()) window(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }

  /// <summary>
  /// Seeds shelves.xml from existing when given and queues the window for the UI thread, then
  /// blocks the test thread up to 60 seconds. The temp folder is deleted after the window closes,
  /// and a failure is rethrown on the test thread with its original stack.
  /// </summary>
  internal static void Run(Func<Bookshelf, string, Task> job, BookCatalog existing = null) {
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    if (existing != null) Catalog.Save(Path.Combine(folder, "shelves.xml"), existing);
    Exception failure = null;
    using (var finished = new ManualResetEventSlim()) {
      windows.Add(() => {
        try {
          using (var form = new Bookshelf(Path.Combine(folder, "shelves.xml"))) {
            // An async handler: the job's first await hands control back to the message loop, so
            // timers, dialogs and background work keep running while the job waits. The form is
            // closed after the job ends or throws, which ends Application.Run.
            form.Shown += async delegate {
              try { await job(form, folder); } catch (Exception error) { failure = error; }
              form.Close();
            };
            Application.Run(form);
          }
        } catch (Exception error) { failure = error; }
        // Reached whether the window ran normally or construction or the loop threw, because both
        // paths are caught just above.
        finished.Set();
      });
      // If the window stays open past the timeout the test fails here and the temp folder is not
      // deleted.
      Assert.True(finished.Wait(60000), "The library window did not close.");
    }
    Directory.Delete(folder, true);
    // Removes one TargetInvocationException layer added by reflected calls, so the test reports
    // the window's own exception or assertion.
    if (failure != null) ExceptionDispatchInfo.Capture(failure is TargetInvocationException ? failure.InnerException : failure).Throw();
  }

  // Answers the modal windows the job opens next, one step each, as a person would, from inside their modal loops.
  static void Answer(params Action<Form>[] steps) {
    // Steps are handed out in order, one to each newly found modal dialog.
    var queue = new Queue<Action<Form>>(steps);
    // Marks dialogs that already received a step, so one still open while its step is processed is
    // not answered again.
    var answered = new HashSet<Form>();
    // A Windows Forms timer ticks on the UI thread, including inside a dialog's ShowDialog loop,
    // which is how a step reaches a dialog while the code that opened it is still blocked.
    var timer = new System.Windows.Forms.Timer { Interval = 50 };
    timer.Tick += delegate {
      // LastOrDefault takes the most recently opened unanswered modal form, so when one dialog
      // opens another the inner one is answered.
      Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && !answered.Contains(form));
      if (dialog == null) return;
      answered.Add(dialog);
      // Disposes the timer before the final step runs, so polling stops once every step has been
      // handed out.
      if (queue.Count == 1) timer.Dispose();
      queue.Dequeue()(dialog);
    };
    // Answer has to be called before the call that shows the dialog, since ShowDialog does not
    // return until a step closes it.
    timer.Start();
  }
  /// <summary>
  /// Builds a step that optionally fills the dialog, then clicks the first button anywhere in its
  /// control tree whose text matches exactly.
  /// </summary>
  static Action<Form> Click(string button, Action<Form> fill = null) {
    return dialog => {
      if (fill != null) fill(dialog);
      Controls(dialog).OfType<Button>().First(item => item.Text == button).PerformClick();
    };
  }
  /// <summary>
  /// Checks the radio button with the given text, then clicks the confirm button.
  /// </summary>
  static Action<Form> Choose(string option) {
    return Click("Подтвердить", dialog => Controls(dialog).OfType<RadioButton>().First(item => item.Text == option).Checked = true);
  }
  /// <summary>
  /// Fills the first text box found depth-first and saves, which suits dialogs with one text field.
  /// </summary>
  static Action<Form> Type(string text) {
    return Click("Сохранить", dialog => Controls(dialog).OfType<TextBox>().First().Text = text);
  }
  /// <summary>
  /// Flattens the control tree depth-first, each control before its descendants, so fields in
  /// nested panels are found too.
  /// </summary>
  static IEnumerable<Control> Controls(Control parent) {
    return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
  }

  // Opens the book's menu on its card with the menu key and clicks the item.
  static async Task Menu(Bookshelf form, string file, params string[] item) {
    // The card is found by its Tag, which holds the book's file path.
    BookCardPanel card = Cards(form).First(each => (string)each.Tag == file);
    // Invokes the card's protected OnKeyDown with the Apps key instead of sending a key message;
    // the items are then read from the form's bookMenu.
    typeof(BookCardPanel).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(card, new object[] { new KeyEventArgs(Keys.Apps) });
    ToolStripItemCollection items = Get<ContextMenuStrip>(form, "bookMenu").Items;
    // Every name except the last steps one submenu down; for example ("Переместить на полку",
    // "To") opens the move submenu and clicks the shelf To.
    for (int i = 0; i < item.Length - 1; i++) items = ((ToolStripMenuItem)items.Cast<ToolStripItem>().First(each => each.Text == item[i])).DropDownItems;
    items.Cast<ToolStripItem>().First(each => each.Text == item[item.Length - 1]).PerformClick();
    // The menu is closed before waiting, so it is not left open for the next step.
    Get<ContextMenuStrip>(form, "bookMenu").Close();
    await Idle(form);
  }
  /// <summary>
  /// Direct BookCardPanel children of the books panel in control order; the ordering assertions
  /// compare this sequence.
  /// </summary>
  static BookCardPanel[] Cards(Bookshelf form) { return Get<Panel>(form, "books").Controls.OfType<BookCardPanel>().ToArray(); }
  static string Status(Bookshelf form) { return Get<Label>(form, "status").Text; }
  /// <summary>
  /// Polls every 50 ms and returns after two quiet polls in a row. It gives up silently after 200
  /// polls (about 10 seconds), leaving the assertions that follow to report what is unfinished.
  /// </summary>
  static async Task Idle(Bookshelf form) {
    // Quiet twice in a row: a dialog that just closed may still have its caller's work ahead in its modal loop.
    for (int wait = 0, quiet = 0; quiet < 2 && wait < 200; wait++) {
      await Task.Delay(50);
      // Busy means a store in progress, the delete dialog flag, or any open modal form; one busy
      // poll resets the count to zero.
      quiet = Get<bool>(form, "storingBooks") || Get<bool>(form, "deleteDialogOpen") || Application.OpenForms.Cast<Form>().Any(dialog => dialog.Modal) ? 0 : quiet + 1;
    }
  }
  /// <summary>
  /// Selects section 2 before opening the shelf; the delete test later expects viewSection to be
  /// back at 2.
  /// </summary>
  static void OpenShelf(Bookshelf form, Shelf shelf) {
    Call(form, "NavigateSection", 2);
    Call(form, "OpenHomeShelf", shelf);
  }

  [Fact]
  public void StartsOnANewAndOnAnExistingCatalog() {
    // With no shelves.xml the window starts in Russian with an empty catalog.
    Run((form, folder) => {
      Assert.Equal("Библиотека", form.Text);
      Assert.Empty(Get<BookCatalog>(form, "catalog").Shelves);
      Assert.Equal("0", Get<Label>(form, "countBadge").Text);
      return Task.CompletedTask;
    });
    // CardScale 77 is seeded but 100 is expected, so the window does not keep that loaded value.
    Run((form, folder) => {
      Assert.Equal("Library", form.Text);
      Assert.Equal(100, Get<BookCatalog>(form, "catalog").CardScale);
      Assert.Equal("1", Get<Label>(form, "countBadge").Text);
      Call(form, "NavigateSection", 1);
      // Section 1 lists the library book and the shelf book together; sorting before comparing
      // ignores their display order.
      Assert.Equal(new[] { "/b/a.pdf", "/b/x.pdf" }, Cards(form).Select(card => (string)card.Tag).OrderBy(file => file));
      return Task.CompletedTask;
    }, new BookCatalog { English = true, CardScale = 77, LibraryBooks = { "/b/x.pdf" },
      Shelves = { new Shelf { Name = "Poems", ShowOnHome = true, Books = { "/b/a.pdf" } }, new Shelf { Name = "Hidden" } } });
  }

  [Fact]
  public void ImportStoresCopiesWithTheirAuthors() {
    Run(async (form, folder) => {
      string tagged = Path.Combine(folder, "Notes.pdf");
      // A PDF with no pages whose third object is an info dictionary. The second trailer appended
      // below points /Info at it, so this author can only come from document metadata.
      PdfReaderTests.WritePdf(tagged, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>", "<< /Author (Anna Writer) >>");
      File.AppendAllText(tagged, "trailer\n<< /Info 3 0 R >>\n");
      // One author comes from the "name - title" file name and one from metadata; the text file is
      // expected to be skipped, leaving two imports.
      string[] files = { Pdf(folder, "Лев Толстой - Война и мир.pdf"), tagged, Path.Combine(folder, "notes.txt") };
      Call(form, "AddDroppedBooks", (IEnumerable<string>)files);
      await Idle(form);
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Assert.Equal(2, catalog.LibraryBooks.Count);
      // Imports are copies under the folder's books directory, not the dropped paths.
      Assert.All(catalog.LibraryBooks, copy => Assert.True(File.Exists(copy) && copy.StartsWith(Path.Combine(folder, "books"))));
      Assert.Equal(new[] { "Anna Writer", "Лев Толстой" }, catalog.LibraryBooks.Select(catalog.AuthorOf).OrderBy(name => name));
      Assert.Equal("Добавлено PDF: 2", Status(form));
      BookCatalog saved = Saved(folder);
      Assert.Equal(catalog.LibraryBooks, saved.LibraryBooks);
      // StoredBooks records each copy's source path in drop order.
      Assert.Equal(files.Take(2), saved.StoredBooks.Select(book => book.Source));
      string locked = Pdf(folder, "Locked.pdf");
      bool told = false;
      // The exclusive handle keeps the import from reading Locked.pdf; the queued step
      // acknowledges the resulting message with OK.
      using (File.Open(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
        Answer(dialog => { told = true; dialog.DialogResult = DialogResult.OK; });
        Call(form, "AddDroppedBooks", (IEnumerable<string>)new[] { Pdf(folder, "Free.pdf"), locked });
        await Idle(form);
      }
      Assert.True(told);
      Assert.False(Get<bool>(form, "storingBooks"));
      // Still two library books and two stored PDFs after the failed batch, so Free.pdf, dropped
      // in the same batch before the locked file, was not kept either.
      Assert.Equal(2, Saved(folder).LibraryBooks.Count);
      Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "books"), "*.pdf", SearchOption.AllDirectories).Length);
    });
  }

  [Fact]
  public void SearchSortAndFiltersChooseTheBooks() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => {
        catalog.LibraryBooks.AddRange(new[] { "/b/Beta.pdf", "/b/Alpha.pdf", "/b/Gamma.pdf", "/b/Delta.pdf" });
        catalog.SetAuthor("/b/Beta.pdf", "Pushkin"); catalog.SetAuthor("/b/Alpha.pdf", "Pushkin");
        catalog.SaveDetails(new BookDetails { Path = "/b/Beta.pdf", Genre = "Poetry" }); catalog.SaveDetails(new BookDetails { Path = "/b/Gamma.pdf", Genre = "Poetry" });
      });
      Call(form, "NavigateSection", 1);
      // Sort 1 gives name order here: Alpha, Beta, Delta, Gamma.
      Call(form, "SetSort", 1);
      // The cast makes the null travel as one argument rather than as the whole params array.
      Assert.Equal(new[] { "/b/Alpha.pdf", "/b/Beta.pdf", "/b/Delta.pdf", "/b/Gamma.pdf" }, Call(form, "OrderedFiles", (Shelf)null));
      // "poet" keeps exactly the two books whose genre is Poetry, so search matches genre text
      // regardless of case.
      Get<TextBox>(form, "search").Text = "poet";
      Assert.Equal(new[] { "/b/Beta.pdf", "/b/Gamma.pdf" }, Call(form, "OrderedFiles", (Shelf)null));
      Get<TextBox>(form, "search").Text = "";
      Answer(Click("Применить", dialog => {
        // The filter dialog's combo boxes are direct children; the first is set by index and the
        // second picks the author.
        ComboBox[] choices = dialog.Controls.OfType<ComboBox>().ToArray();
        choices[0].SelectedIndex = 4;
        choices[1].SelectedItem = "Pushkin";
      }));
      Call(form, "OpenBookFilters");
      Assert.Equal(new[] { "/b/Beta.pdf", "/b/Alpha.pdf" }, Cards(form).Select(card => (string)card.Tag));
      Answer(Click("Применить", dialog => {
        ComboBox[] choices = dialog.Controls.OfType<ComboBox>().ToArray();
        choices[1].SelectedIndex = 0;
        choices[2].SelectedItem = "Poetry";
      }));
      Call(form, "OpenBookFilters");
      // Clearing the author (index 0) and picking the Poetry genre leaves Gamma and Beta, in the
      // order the first choice still sets.
      Assert.Equal(new[] { "/b/Gamma.pdf", "/b/Beta.pdf" }, Cards(form).Select(card => (string)card.Tag));
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void ShelfEditorCreatesAShelf() {
    Run((form, folder) => {
      Call(form, "NavigateSection", 2);
      Call(form, "CreateShelf");
      // The editor is built inside settingsPage: its first control holds exactly one Panel with
      // the fields.
      var fields = Get<Panel>(form, "settingsPage").Controls[0].Controls.OfType<Panel>().Single();
      // The padded name checks that surrounding spaces are trimmed when saved.
      fields.Controls.OfType<TextBox>().First().Text = "  New  ";
      fields.Controls.OfType<CheckBox>().Single().Checked = true;
      fields.Controls.OfType<Button>().First(button => button.Text == "Сохранить").PerformClick();
      Shelf created = Saved(folder).Shelves.Single();
      Assert.Equal("New", created.Name);
      Assert.True(created.ShowOnHome);
      Assert.False(Get<Panel>(form, "settingsPage").Visible);
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void ShelfSettingsKeepATypedTag() {
    var shelf = new Shelf { Name = "Stars", CustomTag = "Космос" };
    Run((form, folder) => {
      OpenShelf(form, Get<BookCatalog>(form, "catalog").Shelves[0]);
      // The dialog's second text box holds the description; the tag was typed in, and saving the
      // description must keep it.
      Answer(Click("Сохранить", dialog => dialog.Controls.OfType<TextBox>().ElementAt(1).Text = "Telescopes"));
      Call(form, "RenameShelf");
      Shelf saved = Saved(folder).Shelves.Single();
      Assert.Equal("Telescopes", saved.Description);
      Assert.Equal("Космос", saved.CustomTag);
      return Task.CompletedTask;
    }, new BookCatalog { Shelves = { shelf } });
  }

  [Fact]
  public void DeletingAShelfRemovesItAndTheBooksOnlyOnIt() {
    Run((form, folder) => {
      // A real file, so File.Exists can show the PDF survives deleting its shelf.
      string only = Pdf(folder, "Only.pdf");
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      // Only.pdf lies on Old alone, while both.pdf also lies on Kept.
      Commit(form, () => catalog.Shelves.AddRange(new[] { new Shelf { Name = "Old", Books = { only, "/b/both.pdf" } }, new Shelf { Name = "Kept", Books = { "/b/both.pdf" } } }));
      OpenShelf(form, catalog.Shelves[0]);
      Answer(Choose("Удалить из приложения, оставив PDF на диске"));
      Call(form, "DeleteShelf");
      BookCatalog saved = Saved(folder);
      Assert.Equal(new[] { "Kept" }, saved.Shelves.Select(shelf => shelf.Name));
      // Kept still has both.pdf after Old and its own book are gone.
      Assert.Equal(new[] { "/b/both.pdf" }, saved.Shelves[0].Books);
      Assert.True(File.Exists(only));
      Assert.Equal(2, Get<int>(form, "viewSection"));
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void ShelvesAreOrderedByNameOrByHand() {
    Run((form, folder) => {
      Call(form, "NavigateSection", 2);
      // Sort 4 turns the seeded A, C, B into C, B, A; sort 0 follows the hand-set slots.
      Set(form, "shelfSort", 4);
      Call(form, "RenderBooks");
      // Current tile order is homeEntries sorted by their Slot field, read back as shelf names.
      Func<string[]> order = () => Get<System.Collections.IList>(form, "homeEntries").Cast<object>().OrderBy(entry => Field<int>(entry, "Slot"))
        .Select(entry => Field<Shelf>(entry, "Shelf").Name).ToArray();
      Assert.Equal(new[] { "C", "B", "A" }, order());
      Set(form, "shelfSort", 0);
      Call(form, "RenderBooks");
      object moving = Get<System.Collections.IList>(form, "homeEntries").Cast<object>().Single(entry => Field<Shelf>(entry, "Shelf").Name == "C");
      // Reproduces a drag: select the tile, mark it as moving, aim at slot 0, then finish the
      // move.
      Call(form, "SelectHomeEntry", moving, false, false);
      Set(form, "movingTile", moving);
      Set(form, "homeTarget", 0);
      Call(form, "FinishHomeMove", moving, true);
      // Moving C to slot 0 pushes A and B one slot on, and the slot is persisted as ShelvesSlot 0.
      Assert.Equal(new[] { "C", "A", "B" }, order());
      Assert.Equal(0, Saved(folder).Shelves.Single(shelf => shelf.Name == "C").ShelvesSlot);
      return Task.CompletedTask;
    }, new BookCatalog { Shelves = { new Shelf { Name = "A" }, new Shelf { Name = "C" }, new Shelf { Name = "B" } } });
  }
  /// <summary>
  /// Reads a private field of a home entry through its runtime type.
  /// </summary>
  static T Field<T>(object entry, string name) {
    return (T)entry.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entry);
  }

  [Fact]
  public void ShelfTakesBooksFromTheLibraryAndFromDisk() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => { catalog.LibraryBooks.AddRange(new[] { "/b/one.pdf", "/b/two.pdf" }); catalog.Shelves.Add(new Shelf { Name = "Shelf" }); });
      OpenShelf(form, catalog.Shelves[0]);
      // The picker lists library cards; only the card marked Selected is added on confirm.
      Call(form, "StartShelfBookPicker");
      Cards(form).First(card => (string)card.Tag == "/b/two.pdf").Selected = true;
      Call(form, "ConfirmShelfBooks");
      Assert.Equal("Добавлено на полку: 1", Status(form));
      // After confirming, the view shows the shelf again holding just the picked book.
      Assert.Equal(new[] { "/b/two.pdf" }, Cards(form).Select(card => (string)card.Tag));
      var drop = new DataObject(DataFormats.FileDrop, new[] { Pdf(folder, "Disk.pdf") });
      // Feeds a FileDrop data object straight into the drop handler; the PDF is copied under books
      // and placed on the open shelf.
      Call(form, "BooksDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
      await Idle(form);
      Assert.Equal("Добавлено PDF: 1", Status(form));
      Shelf saved = Saved(folder).Shelves.Single();
      Assert.Equal(2, saved.Books.Count);
      // The disk copy lands first on the shelf and is not added to LibraryBooks.
      Assert.StartsWith(Path.Combine(folder, "books"), saved.Books[0]);
      Assert.Equal(new[] { "/b/one.pdf", "/b/two.pdf" }, Saved(folder).LibraryBooks);
      Assert.Equal(saved.Books, Cards(form).Select(card => (string)card.Tag));
    });
  }

  [Fact]
  public void BookMenuMovesBooksBetweenShelvesAndRemovesThem() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => catalog.Shelves.AddRange(new[] { new Shelf { Name = "From", Books = { "/b/one.pdf", "/b/two.pdf" } }, new Shelf { Name = "To" } }));
      OpenShelf(form, catalog.Shelves[0]);
      await Menu(form, "/b/one.pdf", "Переместить на полку", "To");
      BookCatalog saved = Saved(folder);
      Assert.Equal(new[] { "/b/two.pdf" }, saved.Shelves[0].Books);
      Assert.Equal(new[] { "/b/one.pdf" }, saved.Shelves[1].Books);
      await Menu(form, "/b/two.pdf", "Убрать с полки");
      Assert.Empty(Saved(folder).Shelves[0].Books);
      Assert.Empty(Cards(form));
    });
  }

  [Fact]
  public void HomePinsBooksAndRearrangesTiles() {
    Run((form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => { catalog.LibraryBooks.AddRange(new[] { "/b/one.pdf", "/b/two.pdf" }); catalog.Shelves.Add(new Shelf { Name = "Shelf", ShowOnHome = true }); });
      Call(form, "TogglePinnedBook", "/b/one.pdf", null);
      Call(form, "TogglePinnedBook", "/b/two.pdf", null);
      // A second toggle unpins the book, so only one.pdf stays pinned.
      Call(form, "TogglePinnedBook", "/b/two.pdf", null);
      Assert.Equal(new[] { "/b/one.pdf" }, catalog.HomeBooks.Select(book => book.FilePath));
      Call(form, "NavigateSection", 0);
      var entries = Get<System.Collections.IList>(form, "homeEntries");
      // Home holds the shelf marked ShowOnHome and the pinned book, the book second.
      Assert.Equal(2, entries.Count);
      object entry = entries[1];
      Assert.Equal(catalog.HomeBooks[0], Field<HomeBook>(entry, "Book"));
      Call(form, "SelectHomeEntry", entry, false, false);
      Set(form, "movingTile", entry);
      Set(form, "homeTarget", 5);
      Call(form, "FinishHomeMove", entry, true);
      // The new slot is stored on the HomeBook itself.
      Assert.Equal(5, Saved(folder).HomeBooks[0].Slot);
      return Task.CompletedTask;
    });
  }

  [Fact]
  public void FavoritesListTheMarkedBooks() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => catalog.LibraryBooks.AddRange(new[] { "/b/one.pdf", "/b/two.pdf" }));
      Call(form, "NavigateSection", 1);
      await Menu(form, "/b/two.pdf", "Добавить в избранное");
      Assert.Equal("Добавлено в избранное: 1", Status(form));
      // Section 3 lists only favorites.
      Call(form, "NavigateSection", 3);
      Assert.Equal(new[] { "/b/two.pdf" }, Cards(form).Select(card => (string)card.Tag));
      await Menu(form, "/b/two.pdf", "Убрать из избранного");
      Assert.Empty(Cards(form));
      Assert.False(Saved(folder).Details("/b/two.pdf").Favorite);
    });
  }

  [Fact]
  public void BookDetailsAreEditedAndAMissingFileRelocated() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      string book = Pdf(folder, "draft.pdf"), renamed = Path.Combine(folder, "Final.pdf");
      Commit(form, () => catalog.LibraryBooks.Add(book));
      Call(form, "NavigateSection", 1);
      Answer(Click("Сохранить", dialog => {
        dialog.Controls.OfType<TextBox>().Single().Text = "Final";
        // Checking the "На диске" box makes the rename change the file too, so draft.pdf becomes
        // Final.pdf on disk.
        dialog.Controls.OfType<CheckBox>().Single(box => box.Text == "На диске").Checked = true;
      }));
      await Menu(form, book, "Изменить название…");
      Assert.True(File.Exists(renamed) && !File.Exists(book));
      Answer(Type("Anna Writer"));
      await Menu(form, renamed, "Изменить автора…");
      Answer(Type("Poetry"));
      await Menu(form, renamed, "Изменить жанр…");
      BookCatalog saved = Saved(folder);
      Assert.Equal(new[] { renamed }, saved.LibraryBooks);
      Assert.Equal("Final", saved.TitleOf(renamed));
      // Titles stays empty while TitleOf answers Final, so the title comes from the renamed file
      // rather than a stored entry.
      Assert.Empty(saved.Titles);
      Assert.Equal("Anna Writer", saved.AuthorOf(renamed));
      Assert.Equal("Poetry", saved.Details(renamed).Genre);
      // The file is moved outside the app, then UpdatePath re-points the entry; title, author and
      // genre must follow it to the new path.
      string moved = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "moved")).FullName, "Final.pdf");
      File.Move(renamed, moved);
      catalog = Get<BookCatalog>(form, "catalog");
      Commit(form, () => catalog.UpdatePath(renamed, moved));
      saved = Saved(folder);
      Assert.Equal(new[] { moved }, saved.LibraryBooks);
      Assert.Equal(new[] { "Final", "Anna Writer", "Poetry" }, new[] { saved.TitleOf(moved), saved.AuthorOf(moved), saved.Details(moved).Genre });
    });
  }

  [Fact]
  public void BooksAreRemovedFromTheAppAndFromDisk() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      string kept = Pdf(folder, "Kept.pdf"), deleted = Pdf(folder, "Deleted.pdf");
      // Kept is also pinned on Home, so removing it must unpin it as well.
      Commit(form, () => { catalog.LibraryBooks.AddRange(new[] { kept, deleted }); catalog.HomeBooks.Add(new HomeBook { FilePath = kept }); });
      Call(form, "NavigateSection", 1);
      Answer(Choose("Удалить из приложения, оставив PDF на диске"));
      await Menu(form, kept, "Удалить…");
      Assert.Equal(new[] { deleted }, Saved(folder).LibraryBooks);
      Assert.Empty(Saved(folder).HomeBooks);
      Assert.True(File.Exists(kept));
      // Deleting from disk takes two answers: the choice, then Yes in a second confirmation
      // dialog.
      Answer(Choose("Удалить из приложения и с диска"), dialog => dialog.DialogResult = DialogResult.Yes);
      await Menu(form, deleted, "Удалить…");
      Assert.Empty(Saved(folder).LibraryBooks);
      Assert.False(File.Exists(deleted));
    });
  }

  [Fact]
  public void StoreAllBooksCopiesTheOutsidePdfsIntoTheApp() {
    Run(async (form, folder) => {
      BookCatalog catalog = Get<BookCatalog>(form, "catalog");
      string outside = Pdf(folder, "Outside.pdf");
      Commit(form, () => catalog.LibraryBooks.Add(outside));
      Call(form, "NavigateSection", 2);
      Get<Button>(form, "storeShelfBooks").PerformClick();
      await Idle(form);
      BookCatalog saved = Saved(folder);
      string copy = saved.LibraryBooks.Single();
      Assert.StartsWith(Path.Combine(folder, "books"), copy);
      // The stored copy is byte for byte the outside file, and its source is recorded.
      Assert.Equal(File.ReadAllBytes(outside), File.ReadAllBytes(copy));
      Assert.Equal(outside, saved.StoredBooks.Single(book => book.Copy == copy).Source);
      bool told = false;
      // A second run finds nothing left to store and shows a message that is acknowledged; the
      // library keeps the single copy.
      Answer(dialog => { told = true; dialog.DialogResult = DialogResult.OK; });
      Get<Button>(form, "storeShelfBooks").PerformClick();
      await Idle(form);
      Assert.True(told);
      Assert.Equal(new[] { copy }, Saved(folder).LibraryBooks);
    });
  }

  [Fact]
  public void SettingsSwitchLanguageAndBookSize() {
    Run((form, folder) => {
      Commit(form, () => Get<BookCatalog>(form, "catalog").Shelves.Add(new Shelf { Name = "Shelf", Books = { "/b/one.pdf" } }));
      OpenShelf(form, Get<BookCatalog>(form, "catalog").Shelves[0]);
      Call(form, "OpenSettings");
      var fields = Get<Panel>(form, "settingsPage").Controls[0].Controls.OfType<Panel>().Single();
      ComboBox[] choices = fields.Controls.OfType<ComboBox>().ToArray();
      // Index 1 of the first box switches to English, and index 4 of the second gives CardScale
      // 130, making the single card 250 high.
      choices[0].SelectedIndex = 1;
      choices[1].SelectedIndex = 4;
      fields.Controls.OfType<Button>().First(button => button.Text == "Сохранить").PerformClick();
      Assert.Equal("Library", form.Text);
      // The navigation buttons are relabelled in the new language at once.
      Assert.Equal("Shelves", Get<Button[]>(form, "navigation")[2].Text);
      Assert.Equal(250, Cards(form).Single().Height);
      BookCatalog saved = Saved(folder);
      Assert.True(saved.English);
      Assert.Equal(130, saved.CardScale);
      return Task.CompletedTask;
    });
  }
}
