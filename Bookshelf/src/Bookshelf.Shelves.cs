/*
 * Runs the form's settings page, shelf editor, language and theme switching, and removal dialogs.
 * Every catalog edit goes through Commit: it snapshots the catalog, applies the change, and saves
 * to disk. If the save fails it restores the snapshot; either way RefreshShelves then rebuilds the
 * shelf list and redraws the books. The settings page and the new-shelf editor are hosted in
 * settingsPage in place of mainLayout, while an existing shelf is edited in a modal dialog placed
 * near the pointer. Removal choices are collected in ConfirmRemoval and run only after the user
 * confirms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;

partial class Bookshelf : Form, IMessageFilter {
    /// <summary>
    /// An empty settingsPage means nothing is open, so the call does nothing. Otherwise it disposes
    /// the hosted page, moves the highlight from navigation item 4 back to the current section, and
    /// focuses whichever view is now visible.
    /// </summary>
    void CloseSettingsPage() {
        if (settingsPage.Controls.Count == 0) return;
        settingsPage.Hide();
        settingsPage.Controls[0].Dispose();
        creatingShelf = false;
        navigation[4].BackColor = SidebarColor;
        navigation[4].ForeColor = Ink;
        navigation[viewSection].BackColor = Accent;
        navigation[viewSection].ForeColor = Color.White;
        mainLayout.Show();
        if (backToShelfTiles.Visible)
            backToShelfTiles.Focus();
        else if (ShowingShelfTiles)
            homeShelves.Focus();
        else
            books.Focus();
    }
    /// <summary>
    /// OpenSettingsPage may return null, and then nothing is built. Save does nothing beyond
    /// closing when neither value changed. Commit returning false means the catalog was already
    /// rolled back and an error shown, so the page stays open.
    /// </summary>
    void OpenSettings() {
        var page = OpenSettingsPage(T("Настройки", "Settings"), false);
        if (page == null) return;
        page.Height = 240;
        var language = SettingsChoice(page, T("Язык", "Language"), 18, new[] {"Русский", "English"}, catalog.English ? 1 : 0);
        // Array.IndexOf gives -1 when the stored scale is not one of CardScales; SettingsChoice
        // clamps that to 0, so the first size is preselected.
        var zoom = SettingsChoice(page, T("Масштаб книг", "Book size"), 63, CardScales.Select(value => value + "%").ToArray(), Array.IndexOf(CardScales, catalog.CardScale));
        var save = ActionButton(T("Сохранить", "Save"), true, () => {
            var english = language.SelectedIndex == 1;
            bool switchedLanguage = catalog.English != english;
            bool changed = switchedLanguage || catalog.CardScale != CardScales[zoom.SelectedIndex];
            if (!changed) { CloseSettingsPage(); return; }
            // The current list selection is passed to Commit so that the rebuilt shelf list keeps
            // the same shelf selected.
            int original = list.SelectedIndex;
            if (!Commit(() => {
                if (zoom.SelectedIndex < 0 || zoom.SelectedIndex >= CardScales.Length) throw new ArgumentOutOfRangeException();
                catalog.English = english;
                catalog.CardScale = CardScales[zoom.SelectedIndex];
            }, original)) return;
            // CardScale is a percentage; for example 125 becomes 1.25f, and the card font becomes
            // 9.5 × 1.25 = 11.875 pt.
            cardScale = catalog.CardScale / 100f;
            bookCardFont.Dispose(); bookCardFont = UiFont(9.5f * cardScale);
            CloseSettingsPage();
            // Commit already redrew the books, but that was before cardScale and the font were
            // updated, so a second RenderBooks is needed to show the new size.
            ApplyLanguage();
            RenderBooks();
        });
        var cancel = ActionButton(T("Отмена", "Cancel"), false, CloseSettingsPage);
        // The buttons share the combo column: 157 + 106 + 12 gap = 275, and 275 + 106 = 381
        // matches the combo's right edge, 157 + 224.
        save.SetBounds(157, 117, 106, 32);
        cancel.SetBounds(275, 117, 106, 32);
        page.Controls.AddRange(new Control[] { save, cancel });
        AddUpdateButton(page);
    }


    /// <summary>
    /// Relabels every visible caption and accessible name for catalog.English. Navigation indices 0
    /// to 4 follow the order Home, Books, Shelves, Favorites, Settings, which is why
    /// CloseSettingsPage treats index 4 as Settings. The sort labels are rebuilt and the row header
    /// repainted so that their text changes too.
    /// </summary>
    void ApplyLanguage() {
        list.English = dropShelfList.English = catalog.English;
        Text = T("Библиотека", "Library");
        string[] names = { T("Главная", "Home"), T("Книги", "Books"), T("Полки", "Shelves"), T("Избранное", "Favorites"), T("Настройки", "Settings") };
        for (int i = 0; i < names.Length; i++) navigation[i].Text = names[i];
        homeAddBook.Text = T("+ Добавить книгу на главную", "+ Add book to Home");
        homeAddShelf.Text = T("+ Добавить полку на главную", "+ Add shelf to Home");
        homeSelectAll.Text = T("Выделить всё", "Select all");
        homeRemoveSelected.Text = T("Убрать с главной…", "Remove from Home…");
        createShelf.Text = T("+ Создать полку", "+ New shelf");
        storeShelfBooks.Text = T("Сохранить все PDF внутри", "Store PDFs locally");
        backToShelfTiles.Text = T("‹  Назад", "‹  Back");
        rename.Text = T("Настройки полки", "Shelf settings");
        remove.Text = T("Удалить полку", "Delete shelf");
        addToOpenShelf.Text = T("+ Добавить книги на полку", "+ Add books to shelf");
        confirmShelfBooks.Text = T("Добавить книги на полку", "Add books to shelf");
        searchCue.Text = T("Поиск книг, авторов, жанров…", "Search books, authors, genres…");
        dropShelfCaption.Text = T("Перенести на полку", "Move to shelf");
        filterButton.AccessibleName = T("Сортировка и фильтры", "Sort and filters");
        search.AccessibleName = T("Поиск книг, авторов, жанров", "Search books, authors, genres");
        selectAll.AccessibleName = T("Выбрать все книги", "Select all books");
        viewButtons[0].AccessibleName = T("Полки с обложками", "Cover shelves");
        viewButtons[1].AccessibleName = T("Список", "List");
        sortOptions = SortLabels();
        UpdateSortText();
        rowHeader.Invalidate();
    }
    /// <summary>
    /// Callers use the position of each label in this array, so reordering it changes which label
    /// belongs to which sort index.
    /// </summary>
    string[] SortLabels() {
        return new[] { T("Свой порядок", "Custom order"), T("Название А–Я", "Title A–Z"),
            T("По автору", "By author"), T("Сначала новые", "Newest first"),
            T("Название Я–А", "Title Z–A"), T("Сначала старые", "Oldest first"), T("По жанру", "By genre") };
    }
    /// <summary>
    /// Adds a caption at x = 20, shifted 4 px down to line up with the combo, and a DropDownList
    /// combo at x = 157. A negative selection becomes 0. Because of that, options must not be
    /// empty.
    /// </summary>
    ComboBox SettingsChoice(Control dialog, string label, int top, string[] options, int selected) {
        var title = new Label { Text = label, Left = 20, Top = top + 4, Width = 134, Height = 26 };
        var combo = new ComboBox { Left = 157, Top = top, Width = 224, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = label };
        combo.Items.AddRange(options);
        combo.SelectedIndex = Math.Max(0, selected);
        dialog.Controls.AddRange(new Control[] { title, combo });
        return combo;
    }
    /// <summary>
    /// Theme 0 keeps the built-in colors. Other themes pick a palette slot by looking at the
    /// control's current color: Accent stays accent with white text, text and combo boxes get the
    /// input color, and pictures, buttons, check boxes and paper or white backgrounds get the
    /// surface color. Everything else gets the page background. The controls are expected to still
    /// carry their default colors when this runs.
    /// </summary>
    void ApplyTheme(Control control) {
        if (themeIndex == 0) return;
        Color back = control.BackColor;
        bool accent = back == Accent;
        bool input = control is TextBox || control is ComboBox;
        bool surface = control is PictureBox || control is Button || control is CheckBox || back == CardPaper || back == Color.White;
        control.BackColor = accent ? palette.Accent : input ? palette.Input : surface ? palette.Surface : palette.Background;
        control.ForeColor = accent ? Color.White : palette.Text;
        var button = control as Button;
        if (button != null && button.FlatStyle == FlatStyle.Flat && !accent)
            button.FlatAppearance.BorderColor = ShelfStyle.Mix(palette.Surface, palette.Text, 0.23);
        // Recursion themes the whole subtree, so theming a dialog once covers every control added
        // to it beforehand.
        foreach (Control child in control.Controls) ApplyTheme(child);
    }
    /// <summary>
    /// Multiplies the card size, margins and each child's position and size by cardScale, rounding
    /// half to even. For example, at 1.25 a child at (8, 10) sized 100 × 20 moves to (10, 12) and
    /// becomes 125 × 25, and the margins become 15 and 16. The card must be unscaled, because a
    /// second call would compound the factor.
    /// </summary>
    void ScaleBookCard(Panel card) {
        if (cardScale == 1f) return;
        card.Size = ScaleCardSize(card.Size);
        card.Margin = new Padding(0, 0, (int)Math.Round(12f * cardScale), (int)Math.Round(13f * cardScale));
        foreach (Control child in card.Controls) {
            child.Location = new Point((int)Math.Round(child.Left * cardScale), (int)Math.Round(child.Top * cardScale));
            child.Size = ScaleCardSize(child.Size);
            child.Font = bookCardFont;
        }
    }
    Size ScaleCardSize(Size size) { return new Size((int)Math.Round(size.Width * cardScale), (int)Math.Round(size.Height * cardScale)); }
    /// <summary>
    /// Primary buttons are accent-filled with white text; secondary ones are paper-colored with a
    /// light gray border. The default 200 × 35 size is usually overridden with SetBounds.
    /// </summary>
    Button ActionButton(string text, bool primary, Action run) {
        var button = new ReferenceButton { Text = text, FlatStyle = FlatStyle.Flat, Width = 200, Height = 35,
            BackColor = primary ? Accent : CardPaper, ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(222, 217, 215);
        button.Click += (sender, args) => run();
        return button;
    }
    /// <summary>
    /// refreshingShelves stays raised while the list is rebuilt and is lowered in finally even if a
    /// step throws. Selecting -1 leaves no shelf selected. Book selection and the search text are
    /// cleared, and the books are redrawn only after the list update ends.
    /// </summary>
    void RefreshShelves(int selected) {
        refreshingShelves = true;
        list.BeginUpdate();
        try {
            list.Items.Clear();
            list.Items.AddRange(shelves.ToArray());
            list.SelectedIndex = selected;
            selectedBooks.Clear();
            search.Clear();
        } finally {
            list.EndUpdate();
            refreshingShelves = false;
        }
        RenderBooks();
    }
    /// <summary>
    /// The selection is recorded before the change runs, and the snapshot is taken before it too,
    /// so a failed save can undo the in-memory edits and restore the earlier selection. On success
    /// the list is refreshed with the requested selection and then after runs. change is called
    /// outside the try, so an exception it throws reaches the caller.
    /// </summary>
    bool Commit(Action change, int selected, Action after = null) {
        int original = list.SelectedIndex;
        var snapshot = Snapshot(); change();
        try {
            Catalog.Save(path, catalog);
        } catch (Exception error) {
            catalog = snapshot;
            RefreshShelves(original);
            MessageBox.Show(this, T("Не удалось сохранить изменения.\n", "Could not save changes.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        RefreshShelves(selected);
        if (after != null) after();
        return true;
    }
    /// <summary>
    /// Shelves and home entries are rebuilt field by field, so later edits to those objects do not
    /// reach the snapshot. The other lists are new List instances holding the same elements.
    /// </summary>
    BookCatalog Snapshot() {
        return new BookCatalog {
            Shelves = shelves.Select(shelf => new Shelf {
                Name = shelf.Name, Description = shelf.Description, ColorIndex = shelf.ColorIndex, MarkerIndex = shelf.MarkerIndex,
                TagIndex = shelf.TagIndex, CustomTag = shelf.CustomTag, ShowOnHome = shelf.ShowOnHome, HomeSlot = shelf.HomeSlot,
                ShelvesSlot = shelf.ShelvesSlot, CompactOnHome = shelf.CompactOnHome, CompactInShelves = shelf.CompactInShelves,
                Books = new List<string>(shelf.Books)
            }).ToList(), ManualBookOrder = new List<string>(catalog.ManualBookOrder), LibraryBooks = new List<string>(catalog.LibraryBooks),
            HomeBooks = catalog.HomeBooks.Select(book => new HomeBook { FilePath = book.FilePath, Slot = book.Slot }).ToList(),
            BookInformation = new List<BookDetails>(catalog.BookInformation), English = catalog.English, Dark = catalog.Dark,
            ThemeIndex = catalog.ThemeIndex, CardScale = catalog.CardScale,
            BooksViewAsList = catalog.BooksViewAsList, ShelvesViewAsList = catalog.ShelvesViewAsList, FavoritesViewAsList = catalog.FavoritesViewAsList,
            StoredBooks = new List<StoredPdf>(catalog.StoredBooks), Authors = new List<BookAuthor>(catalog.Authors),
            Titles = new List<BookTitle>(catalog.Titles), CustomCovers = new List<CustomCover>(catalog.CustomCovers)
        };
    }
    /// <summary>
    /// Keeps reopening the dialog until the trimmed name passes validation, returning that name, or
    /// until the user cancels, returning null. Without a custom validator, a name must be non-empty
    /// and unused, compared case-insensitively. When value is non-empty the Current shelf is
    /// skipped, so renaming "Poetry" to "poetry" is accepted.
    /// </summary>
    string AskName(string title, string value, Func<string, bool> valid = null, string validationMessage = null, AutoCompleteStringCollection suggestions = null, string instruction = null) {
        using (var dialog = new Form { Text = title, Font = Font, ClientSize = new Size(480, 126), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false }) {
            // The input moves from y 15 to y 44 when an instruction label takes the top row.
            var input = new TextBox { Text = value, Left = 15, Top = instruction == null ? 15 : 44, Width = 450, MaxLength = 250 };
            if (instruction != null) dialog.Controls.Add(new Label { Text = instruction, Left = 15, Top = 13, Width = 450, Height = 25 });
            if (suggestions != null && suggestions.Count > 0) {
                input.AutoCompleteCustomSource = suggestions;
                input.AutoCompleteSource = AutoCompleteSource.CustomSource;
                input.AutoCompleteMode = AutoCompleteMode.Suggest;
            }
            var ok = new Button { Text = T("Сохранить", "Save"), DialogResult = DialogResult.OK, Left = 255, Top = 83, Width = 100, Height = 30 };
            var cancel = new Button { Text = T("Отмена", "Cancel"), DialogResult = DialogResult.Cancel, Left = 365, Top = 83, Width = 100, Height = 30 };
            dialog.Controls.AddRange(new Control[] { input, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            // Selecting the whole text when the dialog appears lets typing replace the prefilled
            // name.
            dialog.Shown += (sender, args) => input.SelectAll();
            ApplyTheme(dialog);
            while (dialog.ShowDialog(this) == DialogResult.OK) {
                string name = input.Text.Trim();
                bool accepted = valid != null ? valid(name) :
                    name.Length > 0 && !shelves.Any(shelf => (value.Length == 0 || shelf != Current) && string.Equals(shelf.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (accepted) return name;
                MessageBox.Show(dialog, validationMessage ?? T("Введите непустое название, которого ещё нет в списке полок.", "Enter a shelf name that is not already in use."), this.Text);
            }
            return null;
        }
    }
    void CreateShelf() {
        EditShelf(null);
    }
    /// <summary>
    /// A shelf already on Home goes through the removal dialog with onlyHome set, which offers only
    /// "Remove from Home". Otherwise the flag is set directly.
    /// </summary>
    void ToggleShelfOnHome() {
        var shelf = Current; if (shelf == null) return;
        if (shelf.ShowOnHome) ConfirmRemoval(shelf, new string[0], true);
        else Commit(() => shelf.ShowOnHome = true, list.SelectedIndex);
    }
    void RenameShelf() {
        if (Current != null) EditShelf(Current);
    }
    /// <summary>
    /// Does nothing while books are being stored. A new shelf is edited inside the settings page,
    /// closed by CloseSettingsPage. An existing shelf gets a modal dialog, which setting
    /// DialogResult to OK closes.
    /// </summary>
    void EditShelf(Shelf shelf) {
        if (storingBooks) return;
        if (shelf == null) {
            var page = OpenSettingsPage(T("Новая полка", "New shelf"), true);
            if (page != null) PopulateShelfEditor(page, null, CloseSettingsPage);
            return;
        }
        // The pointer is read before the dialog exists, so the dialog opens next to where the
        // command was given.
        var pointer = Cursor.Position;
        using (var dialog = new Form { Text = T("Настройки полки", "Shelf settings"), Font = Font, BackColor = Paper, ForeColor = Ink, ClientSize = new Size(500, 438),
            AutoScaleMode = AutoScaleMode.None, StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false }) {
            PopulateShelfEditor(dialog, shelf, () => dialog.DialogResult = DialogResult.OK);
            Rectangle workArea = Screen.FromPoint(pointer).WorkingArea;
            dialog.Location = ShelfDialogLocation(pointer, dialog.Size, workArea);
            // Placement is computed again on Load using the size the form has by then, so the
            // overflow checks use the final size.
            dialog.Load += (sender, args) => dialog.Location = ShelfDialogLocation(pointer, dialog.Size, workArea);
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Prefers 12 px below and right of the pointer, flips to the other side on any axis that would
    /// overflow, then clamps into the work area. For example, with the pointer at (1800, 900), a
    /// 520 × 470 dialog and a 1920 × 1040 area, left flips to 1268 and top flips to 418.
    /// </summary>
    static Point ShelfDialogLocation(Point pointer, Size size, Rectangle workArea) {
        int left = pointer.X + 12, top = pointer.Y + 12;
        if (left + size.Width > workArea.Right) left = pointer.X - size.Width - 12;
        if (top + size.Height > workArea.Bottom) top = pointer.Y - size.Height - 12;
        return new Point(Math.Max(workArea.Left, Math.Min(left, workArea.Right - size.Width)),
            Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - size.Height)));
    }
    /// <summary>
    /// Builds the same editor on a Form or on the settings page. shelfIndex records where the shelf
    /// sat when editing began.
    /// </summary>
    void PopulateShelfEditor(Control dialog, Shelf shelf, Action closeEditor) {
        int shelfIndex = shelf == null ? -1 : shelves.IndexOf(shelf);
        var name = new TextBox { Left = 153, Top = 17, Width = 326, Text = shelf == null ? "" : shelf.Name, MaxLength = 80 };
        var description = new TextBox { Left = 153, Top = 60, Width = 326, Height = 79, Multiline = true,
            ScrollBars = ScrollBars.Vertical, MaxLength = 600, Text = shelf == null ? "" : shelf.Description };
        dialog.Controls.AddRange(new Control[] { new Label { Text = T("Название", "Name"), Left = 20, Top = 21, Width = 126 },
            new Label { Text = T("Описание", "Description"), Left = 20, Top = 64, Width = 126 }, name, description });
        var colors = SettingsChoice(dialog, T("Цвет", "Color"), 154, new[] { T("Ореховый", "Walnut"), T("Шалфейный", "Sage"),
            T("Терракотовый", "Terracotta"), T("Сливовый", "Plum"), T("Охристый", "Ochre"), T("Дымчато-синий", "Smoky blue"), T("Каменно-серый", "Stone gray") },
            shelf == null || shelf.ColorIndex < 0 || shelf.ColorIndex > 6 ? 0 : shelf.ColorIndex);
        string[] tagOptions = ShelfStyle.Tags(catalog.English);
        var tags = SettingsChoice(dialog, T("Метка", "Tag"), 199, tagOptions,
            shelf == null || shelf.TagIndex < 0 || shelf.TagIndex >= tagOptions.Length ? 0 : shelf.TagIndex);
        // An editable drop-down lets the user type a custom tag of up to 36 characters instead of
        // choosing a preset.
        tags.Width = 326; tags.DropDownStyle = ComboBoxStyle.DropDown; tags.MaxLength = 36;
        if (shelf != null) {
            string customTag = ShelfStyle.TagFor(shelf, catalog.English);
            // Clearing the selection makes SelectedIndex -1, which SaveShelfFields reads as a
            // custom tag. The tag text is then shown in the box.
            if (!string.IsNullOrEmpty(shelf.CustomTag)) tags.SelectedIndex = -1;
            if (customTag.Length > 0) tags.Text = customTag;
        }
        var tagHint = new Label { Text = T("Выберите готовую метку или напишите свою.", "Choose a tag or type your own."), Left = 153, Top = 233, Width = 326, Height = 24 };
        var swatch = new Panel { Left = 400, Top = 154, Width = 79, Height = 25 };
        Action preview = () => { swatch.BackColor = ShelfStyle.Tone(ShelfStyle.Color(colors.SelectedIndex)); description.BackColor = Input; };
        EventHandler selectedSwatch = null;
        // The handler is declared as null first so that its lambda can refer to itself and
        // unsubscribe once the swatch has been disposed.
        selectedSwatch = (sender, args) => { if (swatch.IsDisposed) colors.SelectedIndexChanged -= selectedSwatch; else preview(); };
        colors.SelectedIndexChanged += selectedSwatch;
        string[] layoutOptions = { T("1 × 2 — широкая", "1 × 2 — wide"), T("1 × 1 — компактная", "1 × 1 — compact") };
        var homeSize = SettingsChoice(dialog, T("На главной", "On Home"), 260, layoutOptions, shelf != null && shelf.CompactOnHome ? 1 : 0);
        var shelvesSize = SettingsChoice(dialog, T("В разделе «Полки»", "In Shelves"), 300, layoutOptions, shelf != null && shelf.CompactInShelves ? 1 : 0);
        homeSize.AccessibleName = T("Размер на главной", "Size on Home");
        shelvesSize.AccessibleName = T("Размер в разделе «Полки»", "Size in Shelves");
        var showOnHome = new CheckBox { Text = T("Показывать на главной", "Show on Home"), Checked = shelf != null && shelf.ShowOnHome, Left = 153, Top = 337, Width = 326, Height = 26 };
        var ok = new Button { Text = T("Сохранить", "Save"), Left = 249, Top = 386, Width = 110, Height = 32 };
        var cancel = new Button { Text = T("Отмена", "Cancel"), Left = 369, Top = 386, Width = 110, Height = 32 };
        ok.Click += (sender, args) => {
            // If the shelf is no longer at its recorded index, the editor closes and the list is
            // refreshed without saving.
            if (shelf != null && (shelfIndex < 0 || shelfIndex >= shelves.Count || shelves[shelfIndex] != shelf)) {
                closeEditor(); RefreshShelves(list.SelectedIndex); return;
            }
            string shelfName = name.Text.Trim();
            // Duplicate names are checked case-insensitively against every other shelf; the shelf
            // being edited may keep its own name.
            if (shelfName.Length == 0 || shelves.Any(other => other != shelf && string.Equals(other.Name, shelfName, StringComparison.CurrentCultureIgnoreCase))) {
                MessageBox.Show(dialog, T("Введите непустое название, которого ещё нет в списке полок.", "Enter a shelf name that is not already in use."), Text);
                return;
            }
            List<string> targetBooks = shelf == null ? new List<string>() : shelf.Books;
            int target = shelf == null ? -1 : (showOnHome.Checked == shelf.ShowOnHome ? NextHomeSlot() : -1);
            int originalSelection = list.SelectedIndex;
            var snapshot = Snapshot();
            try {
                // For a new shelf, the user can choose to fill it with a copy of the books from
                // the file just opened.
                if (shelf == null && lastAdded.Count > 0 && MessageBox.Show(dialog, T("Перенести книги только что открытого файла в выбранные места на полке?", "Move the books from the file you just opened into the selected spots on this shelf?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) targetBooks = new List<string>(lastAdded);
                // The editor closes only when Commit saved. Exceptions thrown inside
                // SaveShelfFields escape Commit, which is why this catch restores the snapshot
                // itself.
                if (Commit(() => SaveShelfFields(shelf, name.Text, description.Text, colors.SelectedIndex, tags.SelectedIndex, tags.Text, showOnHome.Checked, target, targetBooks, homeSize.SelectedIndex == 1, shelvesSize.SelectedIndex == 1), list.SelectedIndex))
                    closeEditor();
            } catch (Exception error) {
                catalog = snapshot; RefreshShelves(originalSelection);
                MessageBox.Show(dialog, T("Не удалось сохранить изменения.\n", "Could not save changes.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        dialog.Controls.AddRange(new Control[] { swatch, tagHint, showOnHome, ok, cancel });
        // On the settings page every control is enlarged: x and width by 6/5, and y by 11/10 with
        // integer division. Height also grows by 11/10, except for single-line text boxes. The
        // name box, for example, moves from (153, 17) to (183, 18) and widens from 326 to 391.
        if (shelf == null)
            foreach (Control control in dialog.Controls) {
                var bounds = control.Bounds;
                int height = control is TextBoxBase && !((TextBoxBase)control).Multiline ? bounds.Height : bounds.Height * 11 / 10;
                control.SetBounds(bounds.X * 6 / 5, bounds.Y * 11 / 10, bounds.Width * 6 / 5, height);
            }
        // In a Form, Enter and Escape map to Save and Cancel, and Cancel closes the modal. On the
        // page, Cancel calls closeEditor.
        if (dialog is Form) {
            ((Form)dialog).AcceptButton = ok;
            ((Form)dialog).CancelButton = cancel;
            cancel.DialogResult = DialogResult.Cancel;
        } else cancel.Click += (sender, args) => closeEditor();
        ApplyTheme(dialog);
        // preview runs after theming, so the swatch and description colors are not overwritten by
        // ApplyTheme.
        preview();
    }

    /// <summary>
    /// A null shelf is created and appended to catalog.Shelves. A tag of -1 stores index 0 plus the
    /// trimmed typed text, so " Poetry " becomes CustomTag "Poetry". Hiding a shelf clears its Home
    /// slot; showing it keeps an existing slot and otherwise takes slot. The books list is stored
    /// as the same instance.
    /// </summary>
    void SaveShelfFields(Shelf shelf, string name, string description, int color, int tag, string tagText, bool showOnHome, int slot,
        List<string> books, bool compactOnHome, bool compactInShelves) {
        if (shelf == null) { shelf = new Shelf(); catalog.Shelves.Add(shelf); }
        shelf.Name = name.Trim(); shelf.Description = description.Trim(); shelf.ColorIndex = Math.Max(0, color);
        shelf.TagIndex = Math.Max(0, tag); shelf.CustomTag = tag >= 0 ? "" : tagText.Trim();
        if (!showOnHome) shelf.HomeSlot = -1; else if (shelf.HomeSlot < 0) shelf.HomeSlot = slot;
        shelf.ShowOnHome = showOnHome; shelf.Books = books;
        shelf.CompactOnHome = compactOnHome; shelf.CompactInShelves = compactInShelves;
    }

    void DeleteShelf() {
        var shelf = Current;
        if (shelf != null) ConfirmRemoval(shelf, new string[0], false);
    }
    /// <summary>
    /// Returns false, doing nothing, while storing, dragging, moving a tile, during an open delete
    /// dialog, or with nothing selected. In tile views, Home removes every selected entry, while
    /// other sections expect exactly one selected entry. In book views, the file paths are read
    /// from the selected cards' Tag values.
    /// </summary>
    bool DeleteSelection() {
        if (storingBooks || dragPreview != null || movingTile != null || deleteDialogOpen) return false;
        if (ShowingShelfTiles) {
            if (selectedHomeEntries.Count == 0) return false;
            if (viewSection == 0) RemoveSelectedFromHome();
            else { var entry = selectedHomeEntries.Single(); ConfirmRemoval(entry.Shelf, new string[0], false); }
        } else {
            string[] files = books.Controls.OfType<BookCardPanel>().Where(card => card.Selected).Select(card => (string)card.Tag).ToArray();
            if (files.Length == 0) return false;
            ConfirmRemoval(null, files, false);
        }
        return true;
    }
    /// <summary>
    /// Each option is a radio button that records its action in chosen. Confirm stays disabled
    /// until an option is picked, and the action runs only after the dialog returns OK.
    /// </summary>
    void ConfirmRemoval(Shelf shelf, string[] files, bool onlyHome = false) {
        using (var dialog = new Form { Text = T("Удаление", "Remove"), Font = Font, ClientSize = new Size(520, 260), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false }) {
            // The title shows the shelf name, the single book's title, or a count such as "Books
            // selected: 3".
            string target = shelf != null ? shelf.Name : files.Length == 1 ? catalog.TitleOf(files[0]) : T("Выбрано книг: ", "Books selected: ") + files.Length;
            var title = new Label { Text = target, AutoEllipsis = true, Bounds = new Rectangle(16, 12, 488, 22) };
            var options = new FlowLayoutPanel { Location = new Point(16, 40), Size = new Size(488, 158), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Action chosen = null;
            Action<string, Action> add = (label, action) => {
                var option = new RadioButton { Width = 480, Height = 24, Text = label };
                option.CheckedChanged += (sender, args) => { if (option.Checked) chosen = action; };
                options.Controls.Add(option);
            };
            // Paths are matched ignoring case in all the removal actions below.
            var selected = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            bool homeRemovalAvailable = shelf != null ? shelf.ShowOnHome : catalog.HomeBooks.Any(book => selected.Contains(book.FilePath));
            if (homeRemovalAvailable) add(T("Убрать с главной", "Remove from Home"), () => Commit(() => {
                if (shelf != null) { shelf.ShowOnHome = false; shelf.HomeSlot = -1; }
                else catalog.HomeBooks.RemoveAll(book => selected.Contains(book.FilePath));
            }, list.SelectedIndex));
            // Only offered in the Shelves section while one shelf is open. The shelf is captured
            // now, so the action targets it even if the selection changes later.
            if (!onlyHome && shelf == null && viewSection == 2 && !ShelfOverview && Current != null) { var currentShelf = Current; add(T("Убрать с этой полки", "Remove from this shelf"), () => RemoveBooksFromShelf(currentShelf, selected)); }
            // Rewrites each book's details keeping only Path, Added and Genre.
            if (!onlyHome && shelf == null && viewSection == 3) add(T("Убрать из избранного", "Remove from favorites"),
                () => Commit(() => { foreach (string path in files) { var details = catalog.Details(path); catalog.SaveDetails(new BookDetails { Path = path, Added = details.Added, Genre = details.Genre }); } }, list.SelectedIndex));
            if (!onlyHome) add(T("Удалить из приложения, оставив PDF на диске", "Remove from the app and keep PDFs on disk"), () => RemoveFromCatalog(shelf, selected, false));
            // Disk deletion is hidden for an empty shelf.
            if (!onlyHome && (shelf == null || shelf.Books.Count > 0)) add(shelf == null ? T("Удалить из приложения и с диска", "Remove from the app and disk") : T("Удалить полку и PDF, которые есть только на ней", "Delete the shelf and PDFs found only on it"),
                () => RemoveFromCatalog(shelf, selected, true));
            var apply = new Button { Text = T("Подтвердить", "Confirm"), Bounds = new Rectangle(258, 211, 116, 32), DialogResult = DialogResult.OK, Enabled = false };
            foreach (RadioButton option in options.Controls) option.CheckedChanged += (sender, args) => { if (option.Checked) apply.Enabled = true; };
            var cancel = new Button { Text = T("Отмена", "Cancel"), Bounds = new Rectangle(386, 211, 118, 32), DialogResult = DialogResult.Cancel };
            // Focus starts on Cancel. deleteDialogOpen makes DeleteSelection ignore repeats until
            // finally lowers it.
            dialog.Controls.AddRange(new Control[] { title, options, apply, cancel }); dialog.AcceptButton = apply; dialog.CancelButton = cancel; dialog.ActiveControl = cancel; deleteDialogOpen = true;
            try {
                if (dialog.ShowDialog(this) == DialogResult.OK && chosen != null) chosen();
            } finally { deleteDialogOpen = false; }
        }
    }
}
