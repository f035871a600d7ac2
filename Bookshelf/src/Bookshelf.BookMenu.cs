/*
 * Builds the book list view and everything the user does to a single book from it. OrderedFiles
 * chooses, filters, searches and sorts the files for the current section, and UpdateViewChrome
 * sets the visibility, headings and highlights to match that list. The paint handlers draw the
 * wooden shelf rows behind the grid and the column header in row view. ShowBookMenu builds a
 * context menu whose actions run later through BeginInvoke and change the shared catalog. Those
 * changes are saved with snapshot-and-rollback, either through SaveCatalogReportingFailure or
 * through Commit, so that a failed save leaves the in-memory catalog as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter
{
    /// <summary>
    /// Returns nothing while shelf tiles are shown. Section 2 takes the open shelf's books (none if
    /// no shelf is given). Every other section takes ManualBooks() when sortIndex is 0, left in
    /// that order, and AllBooks() otherwise. Section 3 keeps only favorites, and section 1 applies
    /// the author and genre filters. The search text matches title, author or genre
    /// case-insensitively. OrderBy on a bool puts false first, so in cases 2, 5 and 6 books with an
    /// empty author, an unset date or an empty genre go last. For example, authors "", "Bunin" and
    /// "Akhmatova" sort as Akhmatova, Bunin, then the empty one.
    /// </summary>
    private string[] OrderedFiles(Shelf shelf) { if (ShowingShelfTiles) return new string[0]; IEnumerable<string> files = viewSection == 2 ? (shelf == null ? new List<string>() : shelf.Books) : (sortIndex == 0 ? ManualBooks() : AllBooks()); if (viewSection == 3) files = files.Where(file => catalog.Details(file).Favorite); if (viewSection == 1 && authorFilter.Length > 0) files = files.Where(file => Catalog.SamePath(catalog.AuthorOf(file), authorFilter)); if (viewSection == 1 && genreFilter.Length > 0) files = files.Where(file => Catalog.SamePath(catalog.Details(file).Genre, genreFilter)); var comparer = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo(catalog.English ? "en" : "ru"), true); var query = search.Text.Trim(); var books = files.Select(file => new { File = file, Title = catalog.TitleOf(file), Author = catalog.AuthorOf(file), Genre = catalog.Details(file).Genre, catalog.Details(file).Added }); if (query.Length > 0) books = books.Where(book => new[] { book.Title, book.Author, book.Genre }.Any(value => value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)); switch (sortIndex) { case 1: books = books.OrderBy(book => book.Title, comparer); break; case 2: books = books.OrderBy(book => book.Author.Length == 0).ThenBy(book => book.Author, comparer).ThenBy(book => book.Title, comparer); break; case 3: books = books.OrderByDescending(book => book.Added); break; case 4: books = books.OrderByDescending(book => book.Title, comparer); break; case 5: books = books.OrderBy(book => book.Added == DateTime.MinValue).ThenBy(book => book.Added); break; case 6: books = books.OrderBy(book => book.Genre.Length == 0).ThenBy(book => book.Genre, comparer).ThenBy(book => book.Title, comparer); break; } return books.Select(book => book.File).ToArray(); }
    /// <summary>
    /// Derives all toolbar and heading state from viewSection, ShelfOverview, PickingShelfBooks and
    /// the list just computed, so it must run after OrderedFiles. The navigation highlight moves to
    /// index 4 while the settings page is visible and no shelf is being created. In the view-button
    /// loop, `i == 1 == showRows` reads as (i == 1) == showRows, so button 1 is lit in row view and
    /// button 0 in grid view. Select-all is checked only when the list is non-empty and every file
    /// is selected.
    /// </summary>
    private void UpdateViewChrome(string[] files) { bool home = viewSection == 0; var shelfOpen = viewSection == 2 && !ShelfOverview; homeShelves.Visible = ShowingShelfTiles; books.Visible = !ShowingShelfTiles; searchHost.Visible = !ShowingShelfTiles; filterButton.Visible = !home; backToShelfTiles.Visible = shelfOpen || PickingShelfBooks || sectionHistory.Count > 0; heading.Text = home ? T("Главная", "Home") : viewSection == 2 ? (!shelfOpen || Current == null ? T("Полки", "Shelves") : Current.Name) : viewSection == 3 ? T("Избранное", "Favorites") : PickingShelfBooks ? T("На полку «", "To shelf “") + shelves[shelfPickerIndex].Name + T("»", "”") : T("Все книги", "All books"); heading.AutoEllipsis = PickingShelfBooks; hints.SetToolTip(heading, PickingShelfBooks ? heading.Text : null); countBadge.Text = (ShowingShelfTiles ? HomeEntries().Count : files.Length).ToString(); homeAddBook.Visible = homeAddShelf.Visible = home; homeSelectAll.Visible = homeRemoveSelected.Visible = home; createShelf.Visible = storeShelfBooks.Visible = ShelfOverview; rename.Visible = remove.Visible = pinShelf.Visible = shelfOpen; addToOpenShelf.Visible = shelfOpen && Current != null; confirmShelfBooks.Visible = PickingShelfBooks; add.Visible = !PickingShelfBooks; add.Text = home ? T("Импорт PDF", "Import PDF") : T("Добавить книгу", "Add book"); bool filters = viewSection == 1 && (authorFilter.Length > 0 || genreFilter.Length > 0); filterButton.BackColor = filters ? Accent : CardPaper; filterButton.ForeColor = filters ? Color.White : Ink; hints.SetToolTip(filterButton, ShelfOverview ? T("Порядок полок", "Shelf order") : !filters ? T("Фильтры книг", "Book filters") : T("Фильтр: ", "Filter: ") + string.Join(" · ", new[] { authorFilter, genreFilter }.Where(value => value.Length > 0))); for (int i = 0; i < navigation.Length; i++) { bool on = i == ((settingsPage.Visible && !creatingShelf) ? 4 : viewSection); navigation[i].BackColor = on ? Accent : SidebarColor; navigation[i].ForeColor = on ? Color.White : Ink; } for (int i = 0; i < viewButtons.Length; i++) { bool on = i == 1 == showRows; viewButtons[i].Visible = !ShowingShelfTiles; viewButtons[i].BackColor = on ? Accent : CardPaper; viewButtons[i].ForeColor = on ? Color.White : Ink; } books.BackColor = showRows ? CardPaper : Color.FromArgb(86, 48, 27); selectAll.Checked = files.Length > 0 && files.All(selectedBooks.Contains); LayoutReferenceChrome(); }
    /// <summary>
    /// The wood is painted only in grid view. Row view keeps the plain CardPaper background set in
    /// UpdateViewChrome.
    /// </summary>
    private void DrawWood(object sender, PaintEventArgs e) { if (!showRows) PaintShelfBackground(e.Graphics, Point.Empty); }
    /// <summary>
    /// Tiles one cached shelf-row image down the visible height of the book panel. Each row is
    /// shifted up and left by offset, and DrawWood passes Point.Empty.
    /// </summary>
    private void PaintShelfBackground(Graphics graphics, Point offset) {
        // A zero or negative client width can't back a Bitmap, so painting stops there.
        int width = books.ClientSize.Width; if (width <= 0) return;
        int height = GridRowHeight;
        // The row image is rebuilt only when the panel width or GridRowHeight changes. The old
        // bitmap is disposed first so its GDI memory is not held.
        if (shelfRowBitmap == null || shelfRowBitmap.Width != width || shelfRowBitmap.Height != height) {
            if (shelfRowBitmap != null) shelfRowBitmap.Dispose();
            shelfRowBitmap = new Bitmap(width, height);
            using (var tile = Graphics.FromImage(shelfRowBitmap)) {
                tile.Clear(books.BackColor);
                if (shelfTexture != null) {
                    tile.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // A fixed border is cut from the texture and the rest is stretched across one
                    // full row. Without a texture the row keeps the plain background color.
                    var source = new Rectangle(12, 15, shelfTexture.Width - 25, shelfTexture.Height - 29);
                    tile.DrawImage(shelfTexture, new Rectangle(0, 0, width, height), source, GraphicsUnit.Pixel);
                }
            }
        }
        // AutoScrollPosition.Y is zero or negative while scrolled, so the phase is too. With a row
        // height of 200 and a scroll of 450, Y is -450 and the phase is -50. The first row then
        // starts 50 px above the top, and the wood moves in step with the cards.
        int phase = books.AutoScrollPosition.Y % height;
        var clip = graphics.VisibleClipBounds;
        for (int y = phase; y < books.ClientSize.Height; y += height) {
            var destination = new Rectangle(-offset.X, y - offset.Y, width, height);
            // Rows outside the clip are skipped, so a partial repaint draws only the rows it
            // touches.
            if (clip.IntersectsWith(destination)) graphics.DrawImageUnscaled(shelfRowBitmap, destination.Location);
        }
    }
    /// <summary>
    /// The columns line up with the first card's width, or with the panel width when no Panel card
    /// exists. With a width of 1000 the labels start at x = 82, 374, 568 and 810. A down arrow
    /// follows "Date added" only when sorting by newest added (sortIndex 3) and the 14 px icon fits
    /// inside the header.
    /// </summary>
    private void DrawListHeader(object sender, PaintEventArgs e) { int width = books.Controls.OfType<Panel>().Select(card => card.Width).FirstOrDefault(); if (width == 0) width = books.ClientSize.Width; e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var panel = ReferenceDrawing.Round(new RectangleF(0, 0, rowHeader.Width, rowHeader.Height), 11f)) using (var brush = new SolidBrush(Color.FromArgb(233, 219, 209))) e.Graphics.FillPath(brush, panel); int[] x = { 82, width * 37 / 100 + 4, width * 56 / 100 + 8, width * 81 / 100 }; string[] labels = { T("Название книги", "Book title"), T("Автор", "Author"), T("Жанр", "Genre"), T("Дата добавления", "Date added") }; for (int i = 0; i < labels.Length; i++) TextRenderer.DrawText(e.Graphics, labels[i], Font, new Point(x[i], 8), Ink); int dateArrow = x[3] + TextRenderer.MeasureText(labels[3], Font).Width + 4; if (sortIndex == 3 && dateArrow + 14 < rowHeader.Width) ReferenceDrawing.Icon(e.Graphics, "down", new Rectangle(dateArrow, 9, 14, 14), Ink); }
    /// <summary>
    /// Rebuilds the shared bookMenu for each request. file is the clicked book, and files is the
    /// set that BooksToMove returns for the bulk, move, remove and delete actions.
    /// </summary>
    private void ShowBookMenu(Control anchor, Shelf shelf, string file, Point click) {
        // The old items are disposed before Clear, because clearing a ToolStrip collection removes
        // items without disposing them.
        foreach (var old in bookMenu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose(); bookMenu.Items.Clear(); var files = BooksToMove(shelf, file);
        // With more than one file, bulk Home and favorite actions carry the count, and each is
        // enabled only if at least one file still needs it. After bulk-favoriting, the open shelf
        // is reordered so favorites come first. OrderBy is stable, so the existing order holds
        // within each group. The direct edits to details are then saved through
        // FinishBookMetadataChange.
        if (files.Length > 1) { var suffix = " (" + files.Length + ")"; AddBookAction(bookMenu.Items, T("Добавить выбранные на главную", "Add selected books to Home") + suffix, () => { foreach (var path in files) if (HomeBookFor(path) == null) TogglePinnedBook(path, null); }).Enabled = files.Any(path => HomeBookFor(path) == null); AddBookAction(bookMenu.Items, T("Добавить выбранные в избранное", "Add selected books to favorites") + suffix, () => { foreach (var path in files) { var details = catalog.Details(path); if (!details.Favorite) { details.Favorite = true; catalog.SaveDetails(details); } } if (viewSection == 2 && Current != null) Current.Books = Current.Books.OrderBy(item => !catalog.Details(item).Favorite).ToList(); FinishBookMetadataChange(null); }).Enabled = files.Any(path => !catalog.Details(path).Favorite); }
        else { bool pinned = HomeBookFor(file) != null; AddBookAction(bookMenu.Items, pinned ? T("Убрать с главной", "Remove from Home") : T("Добавить книгу на главную", "Add book to Home"), () => TogglePinnedBook(file, shelf)); }
        // "Restore PDF cover" is enabled only when the catalog holds a custom cover entry for this
        // file.
        bookMenu.Items.Add(new ToolStripSeparator()); AddBookAction(bookMenu.Items, T("Изменить название…", "Edit title…"), () => RenameBook(file)); AddBookAction(bookMenu.Items, T("Изменить автора…", "Edit author…"), () => EditAuthor(file)); AddBookAction(bookMenu.Items, T("Изменить обложку…", "Change cover…"), () => ChooseCover(file)); AddBookAction(bookMenu.Items, T("Вернуть обложку из PDF", "Restore PDF cover"), () => ResetCover(file)).Enabled = CustomCoverPath(file) != null;
        var move = new ToolStripMenuItem(shelf == null ? T("Добавить на полку", "Add to shelf") : files.Length > 1 ? T("Переместить выбранные книги (", "Move selected books (") + files.Length + ")" : T("Переместить на полку", "Move to shelf"));
        // Every shelf except the one the menu came from becomes a destination. When shelf is null,
        // this adds to a shelf instead of moving.
        foreach (var destination in shelves.Where(item => item != shelf)) AddBookAction(move.DropDownItems, destination.Name, () => {
            AddBooksToShelf(destination, files);
            // Books leave the source shelf only after they have been added to the destination, and
            // never when the source and destination are the same object.
            if (shelf != null && !ReferenceEquals(destination, shelf)) RemoveBooksFromShelf(shelf, files, "MoveToShelf");
            RefreshShelves(list.SelectedIndex);
            ReferenceToasts.Show(this, T("Книги перемещены", "Books moved"), T("Выбранные файлы PDF обновлены в «", "The selected PDFs are on “") + destination.Name + "”.");
        });
        // The submenu is disabled when there is no other shelf to pick.
        move.Enabled = move.DropDownItems.Count > 0; bookMenu.Items.Add(move);
        if (shelf != null) AddBookAction(bookMenu.Items, T("Убрать с полки", "Remove from shelf"), () => RemoveBooksFromShelf(shelf, files));
        AddBookAction(bookMenu.Items, T("Удалить…", "Remove…"), () => RemoveBooksFromData(files, shelf)); AddBookAction(bookMenu.Items, T("Определить автора по PDF", "Detect author from PDF"), () => TryDetectAuthor(file)); AddBookAction(bookMenu.Items, T("Изменить жанр…", "Edit genre…"), () => EditGenre(file)); AddBookAction(bookMenu.Items, catalog.Details(file).Favorite ? T("Убрать из избранного", "Remove from favorites") : T("Добавить в избранное", "Add to favorites"), () => ToggleFavorite(file));
        bookMenu.Show(anchor, click);
    }
    private void RemoveBooksFromData(string[] files, Shelf shelf) { ConfirmRemoval(null, files); }
    /// <summary>
    /// An empty result from PdfAuthor.Read only sets the status text. Otherwise the author is
    /// stored through Commit.
    /// </summary>
    private void TryDetectAuthor(string file) { var author = PdfAuthor.Read(file); if (author.Length == 0) status.Text = T("Автор в метаданных PDF не найден.", "No author found in the PDF metadata."); else Commit(() => catalog.SetAuthor(file, author), list.SelectedIndex); }
    /// <summary>
    /// Takes a snapshot before running change, then saves. If Catalog.Save throws, the snapshot
    /// replaces the catalog and the error is shown against owner. Returns true only when the save
    /// succeeded.
    /// </summary>
    private bool SaveCatalogReportingFailure(Action change, IWin32Window owner) { var snapshot = Snapshot(); change(); try { Catalog.Save(path, catalog); return true; } catch (Exception error) { catalog = snapshot; MessageBox.Show(owner, T("Не удалось сохранить изменения.\n", "Could not save changes.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; } }
    /// <summary>
    /// Passes an empty change, so this simply saves edits already made in place on catalog objects
    /// (such as details.Favorite) and then refreshes.
    /// </summary>
    private void FinishBookMetadataChange(IWin32Window owner) { SaveCatalogReportingFailure(() => { }, owner ?? this); RefreshKeepingSelection(); }
    private void RefreshKeepingSelection() { RefreshShelves(list.SelectedIndex); }
    /// <summary>
    /// The handler only calls BeginInvoke, so run executes later from the form's message queue,
    /// after the menu's click handling has returned.
    /// </summary>
    private ToolStripItem AddBookAction(ToolStripItemCollection items, string label, Action run) { return items.Add(label, null, (sender, args) => BeginInvoke(run)); }
    /// <summary>
    /// Custom covers live in customCoverDirectory as the cover Id in "N" format (32 hex digits, no
    /// dashes) plus ".png". Returns null when the file has no cover entry.
    /// </summary>
    private string CustomCoverPath(string file) { var cover = catalog.CustomCovers.Find(item => Catalog.SamePath(item.FilePath, file)); return cover == null ? null : Path.Combine(customCoverDirectory, cover.Id.ToString("N") + ".png"); }
    private void ChooseCover(string file) { using (var dialog = new OpenFileDialog { Title = T("Выбрать обложку книги", "Choose a book cover"), Filter = T("Изображения (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp") }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; try { ImportCover(file, dialog.FileName); } catch (Exception ex) { MessageBox.Show(this, T("Не удалось загрузить обложку.\n", "Could not load the cover.\n") + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); } } }
    /// <summary>
    /// The image is scaled so its longer side is at most 640 px, and it is never enlarged. For
    /// example, 1280×960 becomes 640×480 and 300×200 stays as it is. The PNG is written under a new
    /// Guid before the catalog is touched. The finally block then deletes the previous cover if the
    /// commit succeeded, or otherwise the new file, so only one of the two remains. If there was no
    /// previous cover, nothing is deleted.
    /// </summary>
    private void ImportCover(string file, string imagePath) { var id = Guid.NewGuid(); var previous = CustomCoverPath(file); var image = Path.Combine(customCoverDirectory, id.ToString("N") + ".png"); var committed = false; try { Directory.CreateDirectory(customCoverDirectory); using (var stream = File.OpenRead(imagePath)) using (var source = Image.FromStream(stream, true, true)) { double scale = Math.Min(1.0, 640.0 / Math.Max(source.Width, source.Height)); int width = Math.Max(1, (int)Math.Round(source.Width * scale)), height = Math.Max(1, (int)Math.Round(source.Height * scale)); using (var resized = new Bitmap(width, height)) { using (var graphics = Graphics.FromImage(resized)) { graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.DrawImage(source, new Rectangle(0, 0, width, height)); } resized.Save(image, ImageFormat.Png); } } committed = Commit(() => { catalog.CustomCovers.RemoveAll(cover => Catalog.SamePath(cover.FilePath, file)); catalog.CustomCovers.Add(new CustomCover { FilePath = file, Id = id }); }, list.SelectedIndex, null); } finally { DeleteCoverImage(committed ? previous : image); } }
    /// <summary>
    /// The image file is deleted only after the catalog change commits. If the commit fails, the
    /// entry still points at an existing file.
    /// </summary>
    private void ResetCover(string file) { var previous = CustomCoverPath(file); if (previous != null && Commit(() => catalog.CustomCovers.RemoveAll(cover => Catalog.SamePath(cover.FilePath, file)), list.SelectedIndex, null)) DeleteCoverImage(previous); }
    /// <summary>
    /// IO and access errors are swallowed, so a leftover cover file never interrupts the caller.
    /// </summary>
    private static void DeleteCoverImage(string image) { if (image == null) return; try { File.Delete(image); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// The author suggestions are deduplicated case-insensitively. The validator accepts any text,
    /// including blank. A null result from AskName leaves the catalog untouched.
    /// </summary>
    private void EditAuthor(string file) { var suggestions = new AutoCompleteStringCollection(); suggestions.AddRange(catalog.Authors.Select(author => author.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray()); string name = AskName(T("Автор книги", "Book author"), catalog.AuthorOf(file), value => true, "", suggestions, T("Введите автора. Пустое поле удалит имя автора.", "Enter the author. Leave blank to remove the author.")); if (name != null) Commit(() => catalog.SetAuthor(file, name), list.SelectedIndex, null); }
    /// <summary>
    /// A trailing ".pdf" is stripped first, so "Book.pdf" is checked as "Book". The name is
    /// rejected if it is empty, has leading or trailing spaces, ends with a dot, contains invalid
    /// filename characters, or has a Windows reserved device name before its first dot. For
    /// example, "con.notes" is rejected because its stem is "con".
    /// </summary>
    private static bool ValidFileName(string name) { if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4); return name.Length > 0 && name.Trim().Length == name.Length && !name.EndsWith(".") && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Regex.IsMatch(name.Split('.')[0], @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])\s*$", RegexOptions.IgnoreCase); }
    private void RenameBook(string file) {
        string currentTitle = catalog.TitleOf(file);
        using (var dialog = new Form { Text = T("Изменить название", "Edit title"), Font = Font, ClientSize = new Size(490, 159), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
        {
            var input = new TextBox { Text = currentTitle, Left = 16, Top = 15, Width = 458, MaxLength = 250, AccessibleName = T("Новое название", "New title") };
            var shelf = new CheckBox { Text = T("На полке", "On shelf"), Left = 16, Top = 51, AutoSize = true, Checked = true };
            var disk = new CheckBox { Text = T("На диске", "On disk"), Left = 130, Top = 51, AutoSize = true };
            var ok = new Button { Text = T("Сохранить", "Save"), Left = 251, Top = 112, Width = 105, Height = 30 };
            var cancel = new Button { Text = T("Отмена", "Cancel"), Left = 369, Top = 112, Width = 105, Height = 30, DialogResult = DialogResult.Cancel };
            var hint = new Label { Left = 16, Top = 80, Width = 458, Height = 24, Text = T("Имя PDF на диске сохранится.", "The PDF filename will stay the same.") };
            // Save is enabled when at least one box is checked, the trimmed title is a valid
            // filename, and, if "On shelf" is checked, no other book in the catalog already has
            // that title. The book's own current title counts as free.
            Action update = () => { ok.Enabled = (shelf.Checked || disk.Checked) && ValidFileName(input.Text.Trim()) && (!shelf.Checked || catalog.FindByTitle(input.Text.Trim()) == null || Catalog.SamePath(catalog.FindByTitle(input.Text.Trim()), file)); };
            shelf.CheckedChanged += (sender, args) => { if (!shelf.Checked) cancel.DialogResult = DialogResult.Cancel; update(); };
            disk.CheckedChanged += (sender, args) => update();
            ok.Click += (sender, args) =>
            {
                string title = input.Text.Trim();
                if (!ValidFileName(title)) { MessageBox.Show(dialog, T("Название книги пустое, слишком длинное или содержит запрещённые для файла символы.", "The title is empty, too long, or contains characters that are invalid in file names."), Text); return; }
                // This repeats the enable rule, because Enter can trigger the accept button.
                if (!shelf.Checked && !disk.Checked) return;
                if (shelf.Checked)
                {
                    var duplicate = catalog.FindByTitle(title);
                    if (duplicate != null && !Catalog.SamePath(duplicate, file)) { MessageBox.Show(dialog, T("В каталоге уже есть книга с таким названием. Используйте другое имя полки.", "The catalog already contains a book with this title. Choose a different shelf filename."), Text); return; }
                    // While shelfChangesPaused is set, another catalog save is in progress, and
                    // the rename refuses to start its own.
                    if (shelfChangesPaused) { MessageBox.Show(dialog, T("Каталог сейчас занят другим сохранением. Повторите попытку через секунду.", "The catalog is busy with another save. Try again in a second."), Text); return; }
                }
                // clean is true when the file is already named exactly title.pdf. The comparison
                // is ordinal, so a change of case alone still renames. A clash is reported only if
                // the existing file is not this same book's path. After a successful rename, file
                // points at the new path, so the title save below targets the renamed entry. When
                // "On shelf" is unchecked, RenameFileAndSave gets null and takes the title from
                // the new filename.
                if (disk.Checked) { string directory = Path.GetDirectoryName(file); string replacement = Path.Combine(directory, title + ".pdf"); bool clean = Path.GetFileName(file).Equals(title + ".pdf", StringComparison.Ordinal); if (!clean && File.Exists(replacement) && !Catalog.SamePath(replacement, file)) { MessageBox.Show(dialog, T("Файл с таким именем уже существует в этой папке.", "A file with this name already exists in this folder."), Text); return; } if (!clean) { try { RenameFileAndSave(file, replacement, shelf.Checked ? title : null); file = replacement; } catch (Exception ex) { MessageBox.Show(dialog, T("Не удалось переименовать файл книги.\n", "Could not rename the book file.\n") + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; } } }
                // The title is saved with shelfChangesPaused held around it. Only after a
                // successful save are pending title and path changes for this file dropped. A new
                // pending title change with WriteBack false is then recorded if the title differs
                // in more than letter case.
                if (shelf.Checked) { string old = currentTitle; shelfChangesPaused = true; bool saved = SaveCatalogReportingFailure(() => catalog.SetTitle(file, title), dialog); shelfChangesPaused = false; if (!saved) return; pendingShelfTitles.RemoveWhere(pending => Catalog.SamePath(pending.Key, file)); pendingShelfPaths.RemoveWhere(pending => Catalog.SamePath(pending.OldPath, file)); if (!string.Equals(old, title, StringComparison.OrdinalIgnoreCase)) pendingShelfTitles[file] = new ShelfTitleChange { OldTitle = old, NewTitle = title, WriteBack = false }; }
                else if (disk.Checked) lastShelfWrite = DateTime.UtcNow;
                RefreshKeepingSelection();
                // The book panel is repainted only while a shelf list entry is selected.
                if (list.SelectedIndex >= 0) books.Invalidate();
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            };
            // update also runs on Shown, so the Save button's initial state matches the prefilled
            // title.
            dialog.Controls.AddRange(new Control[] { input, shelf, disk, hint, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel; ApplyTheme(dialog); dialog.Shown += (sender, args) => { input.SelectAll(); update(); input.Focus(); }; dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// The file is moved first, then the catalog path and title are updated and saved. If any of
    /// that throws, the file is moved back, the catalog snapshot is restored, the shelves are
    /// refreshed and the original exception is rethrown. If moving back also fails, an IOException
    /// naming the new path is thrown instead, with the rollback error inside.
    /// </summary>
    private void RenameFileAndSave(string file, string replacement, string displayTitle = null) { var previousCatalog = Snapshot(); File.Move(file, replacement); try { catalog.UpdatePath(file, replacement); catalog.SetTitle(replacement, displayTitle ?? Path.GetFileNameWithoutExtension(replacement)); Catalog.Save(path, catalog); } catch { try { File.Move(replacement, file); } catch (Exception rollback) { throw new IOException(T("Файл сохранён под новым именем: ", "The file was saved under its new name: ") + replacement + T("\nОбновление каталога и возврат исходного имени не удались.", "\nCould not update the catalog or restore the original filename."), rollback); } catalog = previousCatalog; RefreshShelves(list.SelectedIndex); throw; } }
    /// <summary>
    /// A missing file offers a relocate dialog. Choosing a PDF commits the path change and then
    /// launches the new path through Commit's callback. Declining or cancelling does nothing, and
    /// the old path is never launched.
    /// </summary>
    private void OpenBook(Shelf shelf, string file) { if (!File.Exists(file)) { if (MessageBox.Show(this, T("Файл не найден. Указать его новое расположение?", "File not found. Choose its new location?"), Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return; using (var dialog = new OpenFileDialog { Filter = T("Книги PDF (*.pdf)|*.pdf", "PDF books (*.pdf)|*.pdf"), FileName = Path.GetFileName(file) }) if (dialog.ShowDialog(this) == DialogResult.OK) { string replacement = dialog.FileName; Commit(() => catalog.UpdatePath(file, replacement), list.SelectedIndex, () => LaunchPdf(replacement)); } return; } LaunchPdf(file); }
}
