/*
 * Manages the books in the catalog: removing them (optionally deleting the PDFs from disk), adding
 * PDFs from disk or from the library to a shelf, copying PDFs into the app's book folder with a
 * progress panel, and drawing book cards with lazy cover loading, rubber-band selection and drag
 * starts. Catalog changes go through Commit with the list index to restore, and a false result
 * stops the follow-up steps. StoreBooks runs on the UI thread and yields after each file so the
 * progress panel repaints, while storingBooks (set by SetImportProgress) blocks other edits. Cover
 * loading is tied to coverGeneration, which RenderBooks increments so stale background renders
 * stop or are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter {
    /// <summary>
    /// When a shelf is given, its books are added to files and then trimmed to those found on no
    /// other shelf and not in the library, so only books that belong to this shelf alone are
    /// removed with it. With a null shelf, files is used as passed.
    /// </summary>
    private void RemoveFromCatalog(Shelf shelf, HashSet<string> files, bool deleteFromDisk) {
        if (shelf != null) {
            files.UnionWith(shelf.Books);
            files.ExceptWith(shelves.Where(other => !ReferenceEquals(other, shelf)).SelectMany(other => other.Books));
            files.ExceptWith(catalog.LibraryBooks);
        }
        // The confirmation is asked before anything changes, so answering No leaves both the
        // catalog and the disk untouched.
        if (deleteFromDisk && files.Count > 0 && MessageBox.Show(this, T("Удалить PDF с диска без возможности восстановления через корзину? Файлов: ",
            "Permanently delete the PDFs from disk? Files: ") + files.Count,
            T("Удаление PDF с диска", "Delete PDFs from disk"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Records whether the shelf being removed is the one open in the shelf view, so the view
        // can step back once it no longer exists.
        var wasOpen = shelf != null && viewSection == 2 && !ShelfOverview && ReferenceEquals(Current, shelf);
        // Removing a shelf shortens the list by one, so the selection is clamped: with 5 shelves
        // and index 4 selected, Math.Min(4, 3) gives 3.
        var selection = shelf == null ? list.SelectedIndex : Math.Min(list.SelectedIndex, shelves.Count - 2);
        if (!Commit(() => { catalog.RemoveBooks(files); if (shelf != null) catalog.Shelves.Remove(shelf); }, selection)) return;
        if (wasOpen) GoBack();
        if (!deleteFromDisk) return;
        var failed = new List<string>();
        foreach (var file in files) {
            // Paths of 260 characters or more on Windows are given the extended prefix so
            // File.Delete can reach them.
            try { File.Delete(Environment.OSVersion.Platform == PlatformID.Win32NT && file.Length >= 260 ? WindowsExtendedPath(file) : file); }
            catch (IOException) { failed.Add(file); }
            catch (UnauthorizedAccessException) { failed.Add(file); }
            catch (ArgumentException) { failed.Add(file); }
            catch (NotSupportedException) { failed.Add(file); }
        }
        // Files that fail are already out of the catalog, so the message lists at most the first 5
        // paths and only reports the count for the rest.
        if (failed.Count > 0) MessageBox.Show(this, T("Удалено из приложения. Не удалось удалить PDF с диска: ", "Removed from the app. Could not delete PDFs from disk: ")
            + failed.Count + "\n\n" + string.Join("\n", failed.Take(5)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void PickBooks() {
        using (var dialog = new OpenFileDialog {
            Filter = T("Книги PDF (*.pdf)|*.pdf", "PDF books (*.pdf)|*.pdf"),
            Multiselect = true,
            Title = T("Добавить книги", "Add books")
        })
            if (dialog.ShowDialog(this) == DialogResult.OK) AddDroppedBooks(dialog.FileNames);
    }

    /// <summary>
    /// Only acts while a single shelf is open in section 2 and no import is running. Yes picks PDFs
    /// from disk and No starts choosing from the library, while Cancel or closing the dialog does
    /// nothing.
    /// </summary>
    private void ChooseShelfBookSource() {
        if (storingBooks || Current == null || viewSection != 2 || ShelfOverview) return;
        using (var dialog = new Form {
            Text = T("Добавить книги на полку", "Add books to shelf"),
            Font = Font,
            BackColor = Paper,
            ClientSize = new Size(422, 140),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        }) {
            var prompt = new Label {
                Text = T("Откуда добавить книги?", "Where should the books come from?"),
                Bounds = new Rectangle(16, 16, 390, 25)
            };
            var disk = new Button {
                Text = T("С диска", "From disk"),
                Bounds = new Rectangle(16, 50, 180, 32),
                DialogResult = DialogResult.Yes
            };
            var library = new Button {
                Text = T("Из программы", "From the library"),
                Bounds = new Rectangle(206, 50, 200, 32),
                DialogResult = DialogResult.No
            };
            var cancel = new Button {
                Text = T("Отмена", "Cancel"),
                Bounds = new Rectangle(300, 96, 106, 30),
                DialogResult = DialogResult.Cancel
            };
            dialog.Controls.AddRange(new Control[] { prompt, disk, library, cancel });
            dialog.CancelButton = cancel;
            var result = dialog.ShowDialog(this);
            if (result == DialogResult.Yes) PickBooks();
            else if (result == DialogResult.No) StartShelfBookPicker();
        }
    }

    /// <summary>
    /// Saves the shelf's list index and origin so ReturnToPickerShelf can restore them after the
    /// library view (section 1) is used to pick books. Clearing shelfOrigin keeps the picker from
    /// inheriting it.
    /// </summary>
    private void StartShelfBookPicker() {
        shelfPickerIndex = list.SelectedIndex;
        shelfPickerOrigin = shelfOrigin;
        shelfOrigin = -1;
        ShowSection(1);
    }

    private void ReturnToPickerShelf() {
        var index = shelfPickerIndex;
        shelfPickerIndex = -1;
        shelfOrigin = shelfPickerOrigin;
        // refreshingShelves is raised only while the saved index is restored, and finally clears
        // it even if the assignment throws.
        refreshingShelves = true;
        try { list.SelectedIndex = index; }
        finally { refreshingShelves = false; }
        ShowSection(2);
    }

    /// <summary>
    /// Needs picker mode, no running import and at least one selected book. The files follow the
    /// library's current order from OrderedFiles(null), not the order they were clicked.
    /// </summary>
    private void ConfirmShelfBooks() {
        if (!PickingShelfBooks || storingBooks || selectedBooks.Count == 0) return;
        var target = shelves[shelfPickerIndex];
        var files = OrderedFiles(null).Where(selectedBooks.Contains).ToArray();
        var added = 0;
        // Catalog.Add reports how many books were new, so 0 means every selected book was already
        // on the shelf. The view goes back to the shelf only when the commit succeeds.
        if (Commit(() => added = Catalog.Add(target, files), shelfPickerIndex)) {
            ReturnToPickerShelf();
            status.Text = added > 0
                ? T("Добавлено на полку: ", "Added to shelf: ") + added
                : T("Выбранные книги уже на полке.", "The selected books are already on this shelf.");
        }
    }

    /// <summary>
    /// First copies the given files into the app without a shelf, then yields once before
    /// StoreExistingBooks looks at library books kept elsewhere.
    /// </summary>
    private async void ImportBooks(IEnumerable<string> files) {
        await StoreBooks(files, null, true, true);
        await Task.Yield();
        StoreExistingBooks();
    }

    private async void StoreExistingBooks() {
        // Holding Ctrl makes the pass copy outside books into the app. Without it, StoreBooks
        // keeps the files in place and only reads author hints.
        var store = ModifierKeys == Keys.Control;
        var requested = new HashSet<string>(catalog.LibraryBooks.Where(file => !IsStoredBook(file)), StringComparer.OrdinalIgnoreCase);
        // With nothing to process, the progress panel is flashed for 80 ms so the action still
        // shows a response. The status wording depends on whether sortIndex is 5.
        if (requested.Count == 0) {
            SetImportProgress(true, 0);
            await Task.Delay(80);
            SetImportProgress(false, 0);
            status.Text = sortIndex == 5
                ? T("Все книги библиотеки уже находятся внутри приложения.", "All library books are already stored in the app.")
                : T("Нет книг, сохранённых в другом месте.", "No books are stored outside the app.");
            return;
        }
        await StoreBooks(requested, null, store, false);
    }

    /// <summary>
    /// CopyPdf stores each book as bookDirectory\&lt;folder&gt;\&lt;name&gt;, so a file counts as
    /// stored when its grandparent folder is bookDirectory or the default book directory for path,
    /// or when it is a recorded stored copy.
    /// </summary>
    private bool IsStoredBook(string file) {
        var folder = Path.GetDirectoryName(file);
        var parent = folder == null ? null : Path.GetDirectoryName(folder);
        return Catalog.SamePath(parent, bookDirectory)
            || Catalog.SamePath(parent, LibraryLocations.DefaultBookDirectory(Path.GetDirectoryName(path)))
            || catalog.StoredBooks.Any(book => Catalog.SamePath(book.Copy, file));
    }

    /// <summary>
    /// Reads at most the first 1024 bytes and looks for the "%PDF-" marker anywhere in them. An
    /// empty or unreadable file gives false.
    /// </summary>
    private static bool IsLikelyPdf(string file) {
        try {
            using (var input = File.OpenRead(file)) {
                var start = new byte[1024];
                return System.Text.Encoding.ASCII.GetString(start, 0, input.Read(start, 0, start.Length)).Contains("%PDF-");
            }
        } catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Files are accepted if they exist and either have a .pdf extension or pass the header check.
    /// A copy failure removes every copy made so far, hides the progress panel and returns before
    /// anything is committed, so one bad file cancels the whole batch.
    /// </summary>
    private async Task StoreBooks(IEnumerable<string> files, Shelf target, bool copyFiles = true, bool importWithoutShelf = false) {
        var requested = files.ToArray();
        var copies = new List<StoredPdf>();
        // Maps each source path to its stored path, which is the source itself when copyFiles is
        // false. FinishStoringBooks hands it to catalog.Import.
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var detectedAuthors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The total is counted before the loop, so a file that vanishes in the meantime is skipped
        // and done ends below total.
        var total = requested.Count(file => File.Exists(file) && (StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(file), ".pdf") || IsLikelyPdf(file)));
        var done = 0;
        SetImportProgress(true, total);
        await Task.Yield();
        foreach (var file in requested) {
            // The && binds tighter than ||, so a file is skipped when it is missing, or when it
            // has neither a .pdf extension nor a PDF header.
            if (!File.Exists(file) || !StringComparer.OrdinalIgnoreCase.Equals(Path.GetExtension(file), ".pdf") && !IsLikelyPdf(file)) continue;
            string copy;
            try { copy = copyFiles ? CopyPdf(file) : file; }
            catch (Exception error) {
                foreach (var created in copies) RemoveFailedCopy(created.Copy);
                SetImportProgress(false, total);
                MessageBox.Show(this, T("Не удалось сохранить PDF.\n", "Could not store the PDF.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (copyFiles) copies.Add(new StoredPdf(file, copy));
            resolved[file] = copy;
            // Authors found from the file name are keyed by the stored file's name, and their
            // count feeds the status message when nothing is copied.
            if (Catalog.ApplyFilenameAuthorHint(catalog, copy)) detectedAuthors[Path.GetFileName(copy)] = catalog.AuthorOf(copy);
            done++;
            importBar.Value = done;
            importCount.Text = (copyFiles ? T("Сохранение PDF: ", "Storing PDFs: ") : T("Поиск авторов PDF: ", "Reading PDF authors: ")) + done + " / " + total;
            importFile.Text = catalog.TitleOf(file) + (catalog.AuthorOf(file).Length == 0 ? "" : " - " + catalog.AuthorOf(file));
            importFile.AccessibleDescription = (copyFiles ? T("Сохранение PDF. ", "Storing PDFs. ") : T("Поиск авторов PDF. ", "Reading PDF authors. "))
                + done + T(" из ", " of ") + total + ". " + importFile.Text;
            // Yielding after each file returns control to the message loop, so the bar and labels
            // repaint during long imports.
            await Task.Yield();
        }
        FinishStoringBooks(requested, target, resolved, copies, detectedAuthors, copyFiles, importWithoutShelf);
        SetImportProgress(false, total);
    }

    /// <summary>
    /// While active, the panels that could start other catalog changes are disabled. Row 4 of the
    /// main layout is set to 48 pixels to show the import panel, and to 0 to hide it again.
    /// </summary>
    private void SetImportProgress(bool active, int total) {
        storingBooks = active;
        toolbar.Enabled = sidebar.Enabled = headingHost.Enabled = rowHeader.Enabled = books.Enabled = homeShelves.Enabled = sortButton.Enabled = !active;
        @add.Enabled = !active;
        if (active) {
            importBar.Maximum = total;
            importBar.Value = 0;
            importCount.Text = T("Импорт PDF: 0 / ", "PDF import: 0 / ") + total;
            importFile.Text = "";
        }
        mainLayout.RowStyles[4].Height = active ? 48 : 0;
        importPanel.Visible = active;
        mainLayout.PerformLayout();
        LayoutBookCards();
        books.Invalidate(true);
        importPanel.Invalidate(true);
    }

    private void FinishStoringBooks(string[] requested, Shelf target, Dictionary<string, string> resolved, List<StoredPdf> created,
        Dictionary<string, string> detectedAuthors, bool copyFiles, bool importWithoutShelf) {
        var added = 0;
        // When nothing was resolved, no commit is attempted and changed is true. When the commit
        // fails, the new copies are deleted so no orphan folders stay in the book directory.
        var changed = resolved.Count == 0 || Commit(() => added = catalog.Import(target, requested, resolved), list.SelectedIndex);
        if (!changed) {
            foreach (var copy in created) RemoveFailedCopy(copy.Copy);
        } else {
            // lastAdded is only replaced for shelf adds and fresh imports, not for the pass over
            // existing library books.
            if (target != null || importWithoutShelf) lastAdded = resolved.Values.ToList();
            // With no target and no import, this was the pass over existing books: it reports
            // stored copies, or author names found when copyFiles is false. Otherwise it reports
            // how many PDFs the catalog actually added.
            status.Text = target == null && !importWithoutShelf
                ? (copyFiles ? T("Сохранено PDF: ", "PDFs stored: ") + resolved.Count : detectedAuthors.Count == 0 ? T("Новых имён авторов в метаданных нет.", "No new author names found in metadata.") : T("Автор указан для книг: ", "Books with authors added: ") + detectedAuthors.Count)
                : (added > 0 ? T("Добавлено PDF: ", "PDFs added: ") + added : T("Все выбранные PDF уже добавлены.", "All selected PDFs are already added."));
        }
    }

    /// <summary>
    /// Each copy gets its own folder named with a 32-digit hex GUID, so books with the same file
    /// name never collide. If the full path reaches 260 characters the name falls back to book.pdf,
    /// and if it is still too long the method throws before any folder is created.
    /// </summary>
    private string CopyPdf(string source) {
        var folder = Path.Combine(bookDirectory, Guid.NewGuid().ToString("N"));
        var copy = Path.Combine(folder, Path.GetFileName(source));
        if (copy.Length >= 260) copy = Path.Combine(folder, "book.pdf");
        if (folder.Length >= 248 || copy.Length >= 260)
            throw new PathTooLongException(T("Путь к папке библиотеки слишком длинный. Переместите библиотеку ближе к корню диска.",
                "The library folder path is too long. Move the library closer to the drive root."));
        Directory.CreateDirectory(folder);
        try {
            // Long or already prefixed sources are copied by CopyFileW with extended paths, and
            // failIfExists is true. Other sources are streamed into a file opened with CreateNew,
            // which also refuses to overwrite.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                (source.Length >= 260 || source.StartsWith(@"\\?\", StringComparison.Ordinal))) {
                if (!CopyFileLongPath(WindowsExtendedPath(source), WindowsExtendedPath(copy), true)) {
                    var error = Marshal.GetLastWin32Error();
                    throw new IOException(new Win32Exception(error).Message);
                }
            } else using (var input = File.Open(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = File.Open(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
            return copy;
        } catch { RemoveFailedCopy(copy); throw; }
    }

    [DllImport("kernel32.dll", EntryPoint = "CopyFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CopyFileLongPath(string source, string destination, bool failIfExists);

    /// <summary>
    /// C:\a.pdf becomes \\?\C:\a.pdf, \\server\share\a.pdf becomes \\?\UNC\server\share\a.pdf, and
    /// a path that already has the prefix is returned unchanged.
    /// </summary>
    private static string WindowsExtendedPath(string file) {
        if (file.StartsWith(@"\\?\", StringComparison.Ordinal)) return file;
        if (!file.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + file;
        return @"\\?\UNC\" + file.Substring(2);
    }

    /// <summary>
    /// Deletes the file and then its folder. Directory.Delete is not recursive, so a folder that
    /// still holds files raises IOException, which is swallowed like every other cleanup error
    /// here.
    /// </summary>
    private static void RemoveFailedCopy(string copy) {
        try {
            File.Delete(copy);
            Directory.Delete(Path.GetDirectoryName(copy));
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Rebuilds the card list from scratch: it ends any drag preview, stops card motion, and
    /// increments coverGeneration so cover renders already in flight see they are stale.
    /// </summary>
    private void RenderBooks() {
        if (dragPreview != null) EndBookDrag(false);
        cardMotion.Stop();
        motionStarts.Clear();
        motionSlots.Clear();
        var shelf = Current;
        searchDelay.Stop();
        Interlocked.Increment(ref coverGeneration);
        requestedCovers.Clear();
        @add.Enabled = !storingBooks;
        rename.Enabled = remove.Enabled = pinShelf.Enabled = shelf != null;
        pinShelf.Text = shelf != null && shelf.ShowOnHome
            ? T("Убрать с главной", "Hide from Home")
            : T("Показать на главной", "Show on Home");
        search.Enabled = sortButton.Enabled = !storingBooks;
        heading.Text = shelf == null ? T("Библиотека", "Library") : shelf.Name;
        books.SuspendLayout();
        hints.RemoveAll();
        var description = shelf == null ? "" : shelf.Description ?? "";
        shelfDetail.Text = string.IsNullOrWhiteSpace(description)
            ? T("Выделите книги рамкой и перетащите их на нужную полку.", "Draw a box around books, then drag them to a shelf.")
            : description;
        if (!string.IsNullOrWhiteSpace(description)) hints.SetToolTip(shelfDetail, description);
        // Old cards are disposed, not just removed, so their bitmaps and handles are released
        // before new cards are made.
        foreach (var control in books.Controls.Cast<Control>().ToArray()) control.Dispose();
        var files = OrderedFiles(shelf);
        UpdateViewChrome(files);
        // Shelf-tile views are drawn by RenderHome, and this path skips card creation and
        // coverDelay.
        if (ShowingShelfTiles) {
            RenderHome();
            books.ResumeLayout();
            UpdateBookStatus(shelf, 0);
            return;
        }
        foreach (var file in files) {
            var card = BookCard(ShelfFor(file), file);
            books.Controls.Add(card);
            // Custom covers are loaded right away, and other covers are left to the delayed
            // visible-area pass started by coverDelay.
            var custom = CustomCoverPath(file);
            if (custom != null) LoadCover(card, custom);
        }
        if (files.Length == 0) {
            // The empty message tells apart an empty library, an empty open shelf, and a search or
            // filter with no match.
            var empty = AllBooks().Count == 0 ? T("Добавьте первую книгу.", "Add your first book.") : (viewSection == 2 && shelf != null && shelf.Books.Count == 0 ? T("На этой полке пока нет книг.", "This shelf is empty.") : T("Книги не найдены.", "No books found."));
            books.Controls.Add(new Label {
                Text = empty,
                AutoSize = true,
                ForeColor = showRows ? Ink : Color.White,
                Margin = new Padding(4, 20, 0, 0)
            });
        }
        books.ResumeLayout();
        LayoutBookCards();
        coverDelay.Start();
        UpdateBookStatus(shelf, files.Length);
    }

    /// <summary>
    /// Loads covers only for cards within the viewport plus a margin above and below of max(140,
    /// height / 2) pixels, so a 600-pixel-high view looks 300 pixels beyond each edge.
    /// requestedCovers makes each file be requested only once per generation.
    /// </summary>
    private void LoadVisibleCovers() {
        if (IsDisposed || !books.IsHandleCreated) return;
        var generation = coverGeneration;
        var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pictures = new Dictionary<string, BookCardPanel>(StringComparer.OrdinalIgnoreCase);
        var viewport = books.ClientRectangle;
        viewport.Inflate(0, Math.Max(140, viewport.Height / 2));
        foreach (var card in books.Controls.OfType<BookCardPanel>()) {
            var file = (string)card.Tag;
            if (viewport.IntersectsWith(card.Bounds) && requestedCovers.Add(file) && card.Cover == null) {
                var cached = covers.CachePath(file);
                // A cached cover that cannot be loaded yet is queued, so the background render can
                // write it to that same path.
                if (cached != null && !LoadCover(card, cached)) {
                    pending[file] = cached;
                    pictures[file] = card;
                }
            }
        }
        if (pending.Count == 0) return;
        // The render runs off the UI thread and stops once coverGeneration has moved on. Each
        // finished cover is marshalled back with BeginInvoke and applied only if the generation
        // still matches and the card is not disposed.
        Task.Run(() => covers.Render(pending,
            () => generation != Volatile.Read(ref coverGeneration),
            file => {
                try {
                    BeginInvoke(new Action(() => {
                        if (generation == coverGeneration && !pictures[file].IsDisposed) LoadCover(pictures[file], pending[file]);
                    }));
                } catch (InvalidOperationException) { }
            }));
    }

    /// <summary>
    /// Snapshots the selection to build on: existing picks are kept with Ctrl or in picker mode,
    /// otherwise the box starts from nothing. The mouse is captured so moves keep arriving outside
    /// the card that was pressed.
    /// </summary>
    private void BeginBookSelection(Point start, bool keepSelected) {
        if (ShowingShelfTiles) return;
        books.Focus();
        selectionStart = start;
        selectionBase = keepSelected || PickingShelfBooks
            ? new HashSet<string>(selectedBooks, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ApplyBookSelection(Rectangle.Empty);
        books.Capture = true;
    }

    private void UpdateBookSelection(Point current) {
        if (selectionBase == null) return;
        // The +1 makes the rectangle include the pointer's own pixel, so a start equal to the
        // current point still gives a 1x1 box.
        var rectangle = Rectangle.FromLTRB(Math.Min(selectionStart.X, current.X), Math.Min(selectionStart.Y, current.Y),
            Math.Max(selectionStart.X, current.X) + 1, Math.Max(selectionStart.Y, current.Y) + 1);
        // No frame appears until the drag reaches the system drag size in width or height. With a
        // 4x4 drag size, moving 5 pixels right starts the box.
        if (selectionFrame == null && rectangle.Width < SystemInformation.DragSize.Width && rectangle.Height < SystemInformation.DragSize.Height) return;
        rectangle.Intersect(books.ClientRectangle);
        if (rectangle.Width == 0 || rectangle.Height == 0) return;
        if (selectionFrame == null) selectionFrame = new BookSelectionFrame();
        // The frame is a separate window placed in screen coordinates, so the clipped client
        // rectangle is converted first.
        selectionFrame.Bounds = books.RectangleToScreen(rectangle);
        if (!selectionFrame.Visible) selectionFrame.Show(this);
        ApplyBookSelection(rectangle);
    }

    /// <summary>
    /// The selection is rebuilt from the base set on every move. Outside picker mode, cards under
    /// the box toggle against the base, so a Ctrl-drag over a selected card deselects it. In picker
    /// mode the box only adds.
    /// </summary>
    private void ApplyBookSelection(Rectangle rectangle) {
        selectedBooks.Clear();
        selectedBooks.UnionWith(selectionBase);
        // updatingSelection keeps each card's SelectionChanged handler from editing selectedBooks
        // while this loop sets card.Selected.
        updatingSelection = true;
        try {
            foreach (var card in books.Controls.OfType<BookCardPanel>()) {
                var file = (string)card.Tag;
                if (rectangle.IntersectsWith(card.Bounds) && !selectedBooks.Add(file) && !PickingShelfBooks) selectedBooks.Remove(file);
                card.Selected = selectedBooks.Contains(file);
            }
        } finally { updatingSelection = false; }
        UpdateBookStatus(Current, books.Controls.OfType<Panel>().Count());
    }

    private void FinishBookSelection() {
        if (selectionBase == null) return;
        selectionBase = null;
        if (selectionFrame != null) { selectionFrame.Dispose(); selectionFrame = null; }
        books.Capture = false;
    }

    private void ClearBookSelection() {
        // Does nothing during a drag, or when no book is selected and no box selection is in
        // progress.
        if (dragPreview != null || selectedBooks.Count == 0 && selectionBase == null) return;
        FinishBookSelection();
        selectedBooks.Clear();
        updatingSelection = true;
        try { foreach (var card in books.Controls.OfType<BookCardPanel>()) if (card.Selected) card.Selected = false; }
        finally { updatingSelection = false; }
        UpdateBookStatus(Current, books.Controls.OfType<BookCardPanel>().Count());
    }

    private void UpdateBookStatus(Shelf shelf, int shownCount) {
        var all = AllBooks();
        bookCountStatus.Text = T("Книги: ", "Books: ") + all.Count;
        shelfCountStatus.Text = T("Полки: ", "Shelves: ") + shelves.Count;
        favoriteStatus.Text = T("Избранное: ", "Favorites: ") + all.Count(file => catalog.Details(file).Favorite);
        // Favorites are shown only outside the shelf view and when the footer is at least 760
        // pixels wide.
        favoriteStatus.Visible = viewSection != 2 && footerHost.Width >= 760;
        // Select-all shows as checked only when every shown card is selected, and stays unchecked
        // for an empty view.
        selectAll.Checked = shownCount > 0 && selectedBooks.Count == shownCount;
        confirmShelfBooks.Enabled = !storingBooks && selectedBooks.Count > 0;
        status.Text = selectedBooks.Count > 0
            ? T("Выбрано: ", "Selected: ") + selectedBooks.Count
            : (PickingShelfBooks ? T("Отметьте книги для полки.", "Select books for the shelf.")
            : (viewSection == 2 && !ShelfOverview && shelf != null ? T("На полке: ", "On shelf: ") + shownCount : ""));
    }

    /// <summary>
    /// The image is copied into a new Bitmap so the file stream can be closed. An Image made by
    /// FromStream depends on its stream staying open. Missing, unreadable or invalid image files
    /// return false.
    /// </summary>
    private static bool LoadCover(BookCardPanel card, string path) {
        if (!File.Exists(path)) return false;
        try {
            using (var stream = File.OpenRead(path)) using (var image = Image.FromStream(stream))
                card.ReplaceCover(new Bitmap(image));
            return true;
        } catch (IOException) {
            return false;
        } catch (ArgumentException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    private BookCardPanel BookCard(Shelf shelf, string file) {
        var title = catalog.TitleOf(file);
        var author = catalog.AuthorOf(file);
        var details = catalog.Details(file);
        // A default Added date is shown as a dash instead of 01.01.0001.
        var added = details.Added == default(DateTime) ? "—" : details.Added.ToString("dd.MM.yyyy");
        var card = new BookCardPanel(title, author, details.Genre, added,
            T("Автор не указан", "No author"), showRows,
            UiFont(showRows ? 9.5f : 9f, FontStyle.Bold), UiFont(showRows ? 9f : 8.5f, FontStyle.Regular)) {
            Tag = file,
            Size = new Size(164, showRows ? 46 : GridRowHeight),
            BackColor = CardPaper,
            ForeColor = Ink,
            Margin = Padding.Empty,
            Font = Font,
            Selected = selectedBooks.Contains(file)
        };
        if (!showRows) card.PaintShelfBackground = PaintShelfBackground;
        var tip = title + (string.IsNullOrWhiteSpace(author) ? "" : "\n" + author);
        hints.SetToolTip(card, tip);
        card.BookOpened += (sender, eventArguments) => OpenBook(shelf, file);
        card.MenuRequested += point => ShowBookMenu(card, shelf, file, point);
        card.MouseDown += (sender, eventArguments) => {
            if (eventArguments.Button != MouseButtons.Right) return;
            // A right-click outside the book area clears the selection. On the book, an empty
            // selection becomes this card, so the menu has a target.
            if (!card.IsBookSurface(eventArguments.Location)) { ClearBookSelection(); return; }
            card.Focus();
            if (selectedBooks.Count == 0) card.Selected = true;
        };
        // Syncs single-card selection changes into selectedBooks, except during bulk updates
        // guarded by updatingSelection.
        card.SelectionChanged += (sender, eventArguments) => {
            if (updatingSelection) return;
            if (card.Selected) selectedBooks.Add(file); else selectedBooks.Remove(file);
            UpdateBookStatus(shelf, books.Controls.OfType<BookCardPanel>().Count());
        };
        card.Paint += (sender, eventArguments) => {
            if (card.Selected)
                using (var pen = new Pen(Accent, 2f)) eventArguments.Graphics.DrawRectangle(pen, 1, 1, card.Width - 3, card.Height - 3);
            // The drop highlight fades from alpha 220 to 0 over 420 ms: after 210 ms, 220 - 210 *
            // 220 / 420 gives 110.
            if (droppedFiles.Contains(file)) {
                var age = dropAnimation.ElapsedMilliseconds;
                var alpha = Math.Max(0, 220 - (int)(age * 220 / 420));
                using (var pen = new Pen(Color.FromArgb(alpha, 229, 152, 75), 3f))
                    eventArguments.Graphics.DrawRectangle(pen, 2, 2, card.Width - 5, card.Height - 5);
            }
        };
        EnableBookDrag(card, shelf, file);
        ConnectBookDrop(card);
        return card;
    }

    /// <summary>
    /// Each card keeps its own press point, armed flag and click count in the closure, which the
    /// three mouse handlers share.
    /// </summary>
    private void EnableBookDrag(BookCardPanel card, Shelf shelf, string file) {
        var start = Point.Empty;
        var armed = false;
        var clicks = 0;
        card.MouseDown += (sender, eventArguments) => {
            armed = false;
            if (eventArguments.Button != MouseButtons.Left) return;
            card.Focus();
            // Presses on action areas are left to the card. Presses off the book surface start a
            // box selection, and Ctrl-clicks toggle the card outside picker mode.
            if (card.IsAction(eventArguments.Location)) return;
            if (!card.IsBookSurface(eventArguments.Location)) {
                BeginBookSelection(books.PointToClient(card.PointToScreen(eventArguments.Location)), (ModifierKeys & Keys.Control) != 0);
                return;
            }
            if (!PickingShelfBooks && (ModifierKeys & Keys.Control) != 0) { card.Selected = !card.Selected; return; }
            armed = true;
            clicks = eventArguments.Clicks;
            start = eventArguments.Location;
        };
        card.MouseMove += (sender, eventArguments) => {
            if (!armed || eventArguments.Button != MouseButtons.Left || storingBooks) return;
            // Dragging to reorder or move is allowed only in picker mode, in the shelf view, or
            // when sortIndex is 0.
            if (!PickingShelfBooks && viewSection != 2 && sortIndex != 0) return;
            var minimum = SystemInformation.DragSize;
            // The dead zone is centred on the press point, so the drag starts once the pointer
            // leaves a drag-size box around it.
            var area = new Rectangle(start.X - minimum.Width / 2, start.Y - minimum.Height / 2, minimum.Width, minimum.Height);
            if (area.Contains(eventArguments.Location)) return;
            armed = false;
            // In picker mode, dragging from a card turns into a box selection that keeps existing
            // picks, anchored at the original press point.
            if (PickingShelfBooks) {
                var anchor = books.PointToClient(card.PointToScreen(start));
                var current = books.PointToClient(card.PointToScreen(eventArguments.Location));
                BeginBookSelection(anchor, true);
                UpdateBookSelection(current);
            } else BeginBookDrag(card, shelf, file, start);
        };
        // A click that ends on the book surface without a drag selects only this card. In picker
        // mode it just adds the card. The click count saved at MouseDown lets a double click open
        // the book.
        card.MouseUp += (sender, eventArguments) => {
            var selectOnly = armed && eventArguments.Button == MouseButtons.Left && card.IsBookSurface(eventArguments.Location)
                && !card.IsAction(eventArguments.Location);
            armed = false;
            if (!selectOnly) return;
            if (PickingShelfBooks) { card.Selected = true; return; }
            updatingSelection = true;
            try {
                selectedBooks.Clear();
                selectedBooks.Add(file);
                foreach (var other in books.Controls.OfType<BookCardPanel>()) other.Selected = ReferenceEquals(other, card);
            } finally { updatingSelection = false; }
            UpdateBookStatus(shelf, books.Controls.OfType<BookCardPanel>().Count());
            if (clicks == 2) OpenBook(shelf, file);
        };
    }
}
