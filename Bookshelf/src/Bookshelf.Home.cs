/*
 * Runs the Home tab and the shelf overview. It provides a sort-and-filter dialog for the book
 * list, click and rubber-band selection of Home tiles, removal and pinning of shelves and books,
 * and a grid layout that puts each entry into numbered cells. Selection state is shared between
 * the mouse handlers, UpdateHomeSelection and removal: selectedHomeEntries holds the selection,
 * and homeSelectionBase holds a snapshot taken while a drag is running. HomeEntries builds the
 * entry list, and RestoreHomeSlots then gives each entry a Slot by checking cells against an
 * occupied set with FitsHomeSlot, FindHomeSlot and ReserveHomeSlot. Catalog changes go through
 * Commit together with the current list index.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class Bookshelf : Form, IMessageFilter
{
    /// <summary>
    /// The shelf overview gets the shelf sort menu and any section other than 1 gets the plain sort
    /// menu. Only section 1 opens this dialog with sort, author and genre choices.
    /// </summary>
    private void OpenBookFilters()
    {
        if (ShelfOverview)
        {
            ShowShelfSortMenu();
            return;
        }
        if (viewSection != 1)
        {
            ShowSortMenu(filterButton);
            return;
        }
        // Author and genre options are built from these books, so each list offers only values
        // that occur in the current library.
        List<string> books = AllBooks();
        using var headingFont = UiFont(14, FontStyle.Bold);
        using var bodyFont = UiFont(12);
        using var dialog = new Form {
            Text = T("Фильтры книг", "Book filters"), Font = Font, ClientSize = new Size(432, 260),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        var sortLabel = T("Сортировка", "Sort by");
        var sort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = bodyFont, Bounds = new Rectangle(17, 48, 397, 32), AccessibleName = sortLabel };
        sort.Items.AddRange(sortOptions); sort.SelectedIndex = sortIndex;
        dialog.Controls.Add(new Label { Text = sortLabel, Font = headingFont, ForeColor = Ink, Bounds = new Rectangle(17, 15, 397, 29) });
        dialog.Controls.Add(sort);
        var author = FilterChoice(dialog, T("Автор", "Author"), T("Все авторы", "All authors"), 113, books.Select(catalog.AuthorOf), authorFilter);
        var genre = FilterChoice(dialog, T("Жанр", "Genre"), T("Все жанры", "All genres"), 153, books.Select(file => catalog.Details(file).Genre), genreFilter);
        var reset = new Button { Text = T("Сбросить", "Reset"), Bounds = new Rectangle(17, 209, 95, 32) };
        var apply = new Button { Text = T("Применить", "Apply"), Bounds = new Rectangle(202, 209, 100, 32), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = T("Отмена", "Cancel"), Bounds = new Rectangle(312, 209, 102, 32), DialogResult = DialogResult.Cancel };
        // Reset sets both filters to their first item, the "all" entry, and the sort to index 3.
        // It then closes the dialog with OK, so the apply branch below stores those values as if
        // Apply had been pressed.
        reset.Click += (sender, e) => { author.SelectedIndex = genre.SelectedIndex = 0; sort.SelectedIndex = 3; dialog.DialogResult = DialogResult.OK; };
        dialog.Controls.AddRange(new Control[] { reset, apply, cancel });
        dialog.AcceptButton = apply; dialog.CancelButton = cancel; dialog.ActiveControl = sort;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Index 0 is the "all" entry and is stored as an empty filter string. Any other index
            // stores the chosen text itself.
            authorFilter = author.SelectedIndex > 0 ? (string)author.SelectedItem : "";
            genreFilter = genre.SelectedIndex > 0 ? (string)genre.SelectedItem : "";
            // The chosen sort becomes the active sortIndex and is also remembered for this section
            // in sectionSort.
            sortIndex = sectionSort[viewSection] = sort.SelectedIndex;
            UpdateSortText();
            // The book selection is finished and emptied before the list is drawn again under the
            // new filter and sort.
            ClearFilteredSelection();
            RenderBooks();
        }
    }
    /// <summary>
    /// Blank values are dropped, then case-insensitive duplicates, keeping the first one seen, and
    /// the rest are sorted in the current culture. For example, "Tolkien", "tolkien", " ", "Austen"
    /// gives the items [any, Austen, Tolkien].
    /// </summary>
    private ComboBox FilterChoice(Form dialog, string label, string any, int top, IEnumerable<string> values, string current)
    {
        var options = values.Where(value => !String.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(108, top, 259, 26), AccessibleName = label };
        box.Items.Add(any); box.Items.AddRange(options);
        // FindIndex returns -1 when the current filter matches no option, which includes an empty
        // filter, so the box selects index 0, the "all" item. A match at option i selects item i+1
        // because the "all" item comes first.
        box.SelectedIndex = 1 + Array.FindIndex(options, value => Catalog.SamePath(value, current));
        dialog.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(17, top, 82, 24) });
        dialog.Controls.Add(box);
        return box;
    }
    private void ClearFilteredSelection()
    {
        FinishBookSelection();
        selectedBooks.Clear();
    }

    /// <summary>
    /// The overview is section 2 with a negative shelfOrigin. Tiles are shown either in that
    /// overview or on the Home section 0.
    /// </summary>
    private bool ShelfOverview { get { return viewSection == 2 && shelfOrigin < 0; } }
    private bool ShowingShelfTiles { get { return viewSection == 0 || ShelfOverview; } }
    /// <summary>
    /// Both views draw into homeShelves, so each view keeps its own scroll position and the current
    /// one is saved before switching.
    /// </summary>
    private void RememberShelfScroll()
    {
        if (ShelfOverview) shelvesScroll = homeShelves.AutoScrollPosition;
        else if (viewSection == 0) homeScroll = homeShelves.AutoScrollPosition;
    }
    /// <summary>
    /// Nothing starts while a tile is being moved or books are being stored. Without Ctrl the old
    /// selection is cleared first. The snapshot lets a Ctrl-drag add to what was already selected.
    /// Mouse capture keeps move events coming when the pointer leaves the control.
    /// </summary>
    private void BeginHomeSelection(Point point)
    {
        if (movingTile != null || storingBooks) return;
        homeSelectionStart = point;
        if ((ModifierKeys & Keys.Control) == 0) SelectHomeEntry(null);
        homeSelectionBase = new HashSet<HomeEntry>(selectedHomeEntries);
        homeShelves.Capture = true;
    }
    private void UpdateHomeRectangle(Point point)
    {
        // A null base means no drag is in progress.
        if (homeSelectionBase == null) return;
        Point scroll = homeShelves.AutoScrollPosition;
        Point start = homeSelectionStart;
        // The +1 makes the frame include both corner points, so a press and move to the same
        // point, such as (10,10) to (10,10), gives a 1×1 frame instead of an empty one.
        Rectangle frame = Rectangle.FromLTRB(Math.Min(start.X, point.X), Math.Min(start.Y, point.Y), Math.Max(start.X, point.X) + 1, Math.Max(start.Y, point.Y) + 1);
        // Until the frame window exists, movement smaller than the system drag size in both
        // directions is ignored, so a plain click never draws a rubber band.
        if (homeSelectionFrame == null && frame.Width < SystemInformation.DragSize.Width && frame.Height < SystemInformation.DragSize.Height) return;
        frame.Intersect(homeShelves.ClientRectangle);
        if (frame.IsEmpty) return;
        if (homeSelectionFrame == null) homeSelectionFrame = new BookSelectionFrame();
        // The selection frame is its own window, so its bounds are converted from client to screen
        // coordinates.
        homeSelectionFrame.Bounds = homeShelves.RectangleToScreen(frame);
        if (!homeSelectionFrame.Visible) homeSelectionFrame.Show(this);
        // The selection is rebuilt from the base on every move, so tiles the shrinking rectangle
        // leaves become unselected again. Tile bounds are worked out with the current scroll
        // offset to match the client-space frame.
        selectedHomeEntries.Clear();
        selectedHomeEntries.UnionWith(homeSelectionBase);
        selectedHomeEntries.UnionWith(homeEntries.Where(item => frame.IntersectsWith(HomeBounds(item, item.Slot, scroll))));
        UpdateHomeSelection();
    }
    /// <summary>
    /// Ends the drag and removes the frame, but the selection stays as it is.
    /// </summary>
    private void FinishHomeSelection()
    {
        if (homeSelectionBase == null) return;
        homeSelectionBase = null;
        if (homeSelectionFrame != null) { homeSelectionFrame.Dispose(); homeSelectionFrame = null; }
        homeShelves.Capture = false;
    }
    /// <summary>
    /// Clicks are ignored while a tile is moving. keepGroup leaves a multi-selection untouched when
    /// an already selected entry is clicked. Toggling works only on the Home section with a real
    /// entry. Otherwise the selection is replaced by the entry, and a null entry clears it.
    /// </summary>
    private void SelectHomeEntry(HomeEntry entry, bool toggle = false, bool keepGroup = false)
    {
        if (movingTile != null || (keepGroup && selectedHomeEntries.Contains(entry))) return;
        if (toggle && viewSection == 0 && entry != null) { if (!selectedHomeEntries.Add(entry)) selectedHomeEntries.Remove(entry); }
        else { selectedHomeEntries.Clear(); if (entry != null) selectedHomeEntries.Add(entry); }
        UpdateHomeSelection();
    }
    /// <summary>
    /// Each tile's highlight and the Remove button's enabled state are derived from
    /// selectedHomeEntries.
    /// </summary>
    private void UpdateHomeSelection()
    {
        foreach (HomeEntry entry in homeEntries) entry.Tile.Selected = selectedHomeEntries.Contains(entry);
        homeRemoveSelected.Enabled = selectedHomeEntries.Count > 0;
    }
    private void SelectAllHomeEntries()
    {
        if (viewSection != 0 || movingTile != null || storingBooks) return;
        selectedHomeEntries.UnionWith(homeEntries);
        UpdateHomeSelection();
        homeShelves.Focus();
    }
    /// <summary>
    /// The selection is copied before the dialog opens. Keep is both the accept and cancel button,
    /// so Enter or Escape never removes anything. deleteDialogOpen blocks re-entry and is reset in
    /// finally even when the user keeps the items.
    /// </summary>
    private void RemoveSelectedFromHome()
    {
        if (viewSection != 0 || selectedHomeEntries.Count == 0 || movingTile != null || storingBooks || deleteDialogOpen) return;
        var entries = selectedHomeEntries.ToArray();
        using (var confirm = new Form {
            Text = T("Убрать с главной", "Remove from Home"), Font = Font, ClientSize = new Size(450, 126),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        })
        {
            var text = new Label { Bounds = new Rectangle(16, 14, 418, 51), Text = T("Убрать выбранные элементы с вкладки «Главная»?\nОни останутся в библиотеке.", "Remove the selected items from Home?\nThey will remain in the library.") };
            var remove = new Button { Text = T("Убрать с главной", "Remove from Home"), Bounds = new Rectangle(146, 76, 163, 32), DialogResult = DialogResult.OK };
            var keep = new Button { Text = T("Оставить", "Keep"), Bounds = new Rectangle(319, 76, 115, 32), DialogResult = DialogResult.Cancel };
            confirm.Controls.AddRange(new Control[]{ text, remove, keep }); confirm.AcceptButton = keep; confirm.CancelButton = keep; confirm.ActiveControl = keep;
            deleteDialogOpen = true;
            try { if (confirm.ShowDialog(this) != DialogResult.OK) return; }
            finally { deleteDialogOpen = false; }
        }
        // Shelf entries only lose their ShowOnHome flag and stay in the library. Book entries are
        // removed from HomeBooks, and the set makes sure each pin is removed once.
        var pins = new HashSet<HomeBook>(entries.Where(item => item.Book != null).Select(item => item.Book));
        Commit(() => { foreach (HomeEntry entry in entries) { if (entry.Shelf != null) entry.Shelf.ShowOnHome = false; } foreach (HomeBook pin in pins) catalog.HomeBooks.Remove(pin); }, list.SelectedIndex);
    }
    /// <summary>
    /// Finds the pin whose path matches by Catalog.SamePath, or returns null when the book is not
    /// pinned.
    /// </summary>
    private HomeBook HomeBookFor(string file) { return catalog.HomeBooks.FirstOrDefault(item => Catalog.SamePath(item.FilePath, file)); }
    /// <summary>
    /// The overview lists every shelf, marked InShelves, and no books. Home lists the shelves
    /// flagged ShowOnHome, then the pinned books whose file is still among AllBooks by
    /// case-insensitive path, so pins for absent files stay in the catalog but get no tile.
    /// </summary>
    private List<HomeEntry> HomeEntries()
    {
        bool overview = ShelfOverview;
        List<HomeEntry> entries = shelves.Where(shelf => overview || shelf.ShowOnHome).Select(shelf => new HomeEntry { Shelf = shelf, InShelves = overview }).ToList();
        if (overview) return entries;
        var files = new HashSet<string>(AllBooks(), StringComparer.OrdinalIgnoreCase);
        entries.AddRange(catalog.HomeBooks.Where(book => files.Contains(book.FilePath)).Select(book => new HomeEntry { Book = book }));
        return entries;
    }
    /// <summary>
    /// Cells are numbered row by row with homeColumns per row. An entry covers Span consecutive
    /// cells and may not wrap. With 4 columns and span 2, slot 3 fails (3%4+2=5&gt;4), while slot 2
    /// fits if cells 2 and 3 are free.
    /// </summary>
    private bool FitsHomeSlot(HomeEntry entry, int slot, HashSet<int> occupied)
    {
        return slot >= 0 && slot % homeColumns + entry.Span <= homeColumns && Enumerable.Range(slot, entry.Span).All(cell => !occupied.Contains(cell));
    }
    /// <summary>
    /// A negative start is treated as 0, and the first fitting slot at or after start is returned.
    /// </summary>
    private int FindHomeSlot(HomeEntry entry, int start, HashSet<int> occupied)
    {
        int slot = Math.Max(0, start);
        while (!FitsHomeSlot(entry, slot, occupied)) slot++;
        return slot;
    }
    private static void ReserveHomeSlot(HomeEntry entry, int slot, HashSet<int> occupied)
    { for (int offset = 0; offset < entry.Span; offset++) occupied.Add(slot + offset); }
    private void RestoreHomeSlots()
    {
        var occupied = new HashSet<int>();
        // A sorted overview ignores saved slots. Shelves are placed by name, ascending for
        // shelfSort 1 and descending otherwise, compared case-insensitively in English or Russian
        // culture. Each shelf is packed at or after the end of the previous one.
        if (ShelfOverview && shelfSort != 0)
        {
            var comparer = StringComparer.Create(CultureInfo.GetCultureInfo(catalog.English ? "en" : "ru"), true);
            var ordered = shelfSort == 1 ? homeEntries.OrderBy(item => item.Shelf.Name, comparer) : homeEntries.OrderByDescending(item => item.Shelf.Name, comparer);
            int cursor = 0;
            foreach (HomeEntry entry in ordered)
            {
                entry.Slot = FindHomeSlot(entry, cursor, occupied);
                ReserveHomeSlot(entry, entry.Slot, occupied);
                cursor = entry.Slot + entry.Span;
            }
            return;
        }
        // Otherwise saved slots are honoured in ascending order with unsaved entries last, so on a
        // clash the lower saved slot wins. Slots above 8192 are not kept. For example, with 4
        // columns, A saved at 0 with span 2 takes cells 0 and 1, so B saved at 1 fails this pass.
        var entries = homeEntries.OrderBy(item => item.SavedSlot < 0 ? Int32.MaxValue : item.SavedSlot).ToArray();
        foreach (HomeEntry entry in entries)
        {
            int saved = entry.SavedSlot;
            entry.Slot = saved <= 8192 && FitsHomeSlot(entry, saved, occupied) ? saved : -1;
            if (entry.Slot >= 0) ReserveHomeSlot(entry, entry.Slot, occupied);
        }
        // The entries left over are placed at the first free fit from their saved slot, or from 0
        // when it is above 8192. In the example above, B moves to cell 2.
        foreach (HomeEntry entry in entries.Where(entry => entry.Slot < 0))
        {
            int saved = entry.SavedSlot;
            entry.Slot = FindHomeSlot(entry, saved <= 8192 ? saved : 0, occupied);
            ReserveHomeSlot(entry, entry.Slot, occupied);
        }
    }
    private void PinBooksOnHome(string[] files)
    {
        // known.Add returns false for paths already pinned and for repeats within files, so each
        // path is pinned at most once.
        var known = new HashSet<string>(catalog.HomeBooks.Select(book => book.FilePath), StringComparer.OrdinalIgnoreCase);
        HomeBook[] added = files.Where(known.Add).Select(file => new HomeBook { FilePath = file }).ToArray();
        if (added.Length == 0) return;
        // The status line changes only when Commit reports success.
        if (Commit(() => catalog.HomeBooks.AddRange(added), list.SelectedIndex)) status.Text = T("Добавлено на главную: ", "Added to Home: ") + added.Length;
    }
    /// <summary>
    /// A book without a pin gets pinned, and a pinned book loses its pin.
    /// </summary>
    private void TogglePinnedBook(string file, Shelf shelf)
    {
        HomeBook pinned = HomeBookFor(file);
        if (pinned == null) PinBooksOnHome(new[] { file });
        else Commit(() => catalog.HomeBooks.Remove(pinned), list.SelectedIndex);
    }
    /// <summary>
    /// Gives the cell just past every placed item, with shelves spanning 1 cell when compact and 2
    /// otherwise. A normal shelf at 5 gives 7, a book at 8 gives 9, so the result is 9. With
    /// nothing placed the result is 0.
    /// </summary>
    private int NextHomeSlot()
    {
        return shelves.Where(shelf => shelf.ShowOnHome && shelf.HomeSlot >= 0).Select(shelf => shelf.HomeSlot + (shelf.CompactOnHome ? 1 : 2))
            .Concat(catalog.HomeBooks.Where(book => book.Slot >= 0).Select(book => book.Slot + 1)).DefaultIfEmpty(0).Max();
    }
    private void PickHomeItems(bool pickShelves)
    {
        using var adder = new Form {
            Text = pickShelves ? T("Добавить полки на главную", "Add shelves to Home") : T("Добавить книги на главную", "Add books to Home"), Font = Font,
            ClientSize = new Size(508, 385), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
        };
        var searchLabel = new Label { Text = T("Поиск", "Search"), Bounds = new Rectangle(14, 13, 70, 29), TextAlign = ContentAlignment.MiddleLeft };
        var query = new TextBox { Bounds = new Rectangle(84, 15, 409, 28), AccessibleName = searchLabel.Text };
        var rect = new Rectangle(14, 53, 479, 274);
        var feedback = new Label { Bounds = rect, TextAlign = ContentAlignment.MiddleCenter };
        var picker = new ListBox { Bounds = rect, IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended, DisplayMember = "Name", AccessibleName = T("Выберите элементы", "Choose items") };
        var add = new Button { Text = T("Добавить", "Add"), Bounds = new Rectangle(269, 340, 108, 32), DialogResult = DialogResult.OK, Enabled = false };
        var cancel = new Button { Text = T("Отмена", "Cancel"), Bounds = new Rectangle(385, 340, 108, 32), DialogResult = DialogResult.Cancel };
        // Shelves keep their library order, and books are sorted by title.
        HomeChoice[] options = pickShelves
            ? shelves.Select(shelf => new HomeChoice { Name = shelf.Name, Shelf = shelf }).ToArray()
            : AllBooks().Select(file => new HomeChoice { Name = catalog.TitleOf(file), File = file }).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var pinnedFiles = new HashSet<string>(catalog.HomeBooks.Select(book => book.FilePath), StringComparer.OrdinalIgnoreCase);
        HomeChoice[] available = options.Where(item => pickShelves ? !item.Shelf.ShowOnHome : !pinnedFiles.Contains(item.File)).ToArray();
        Action refresh = () => {
            // Each space-separated term must appear in the name, ignoring case. An empty query has
            // no terms, so everything matches. At most 250 matches are listed.
            var terms = query.Text.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            HomeChoice[] matches = available.Where(item => terms.All(term => item.Name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)).Take(250).ToArray();
            picker.BeginUpdate(); picker.Items.Clear(); picker.Items.AddRange(matches); picker.EndUpdate();
            // The feedback label sits in the same rectangle as the picker and is shown in its
            // place when nothing is available, while books are being stored, or when no match is
            // found.
            bool busy = available.Length == 0 || storingBooks; bool empty = matches.Length == 0 && !busy;
            feedback.Visible = busy || empty; feedback.Text = available.Length == 0 ? (pickShelves ? T("На главной уже есть все полки.", "All shelves are already on Home.") : T("На главной уже есть все книги.", "All books are already on Home.")) : T("Нет совпадений.", "No matches."); feedback.AccessibleName = feedback.Text;
            picker.Visible = !busy && !empty; picker.Enabled = !storingBooks;
            query.Enabled = available.Length != 0 && !storingBooks;
            add.Enabled = picker.SelectedItems.Count > 0 && !storingBooks;
        };
        query.TextChanged += (sender, e) => refresh(); picker.SelectedIndexChanged += (sender, e) => add.Enabled = picker.SelectedItems.Count > 0;
        adder.Controls.AddRange(new Control[]{ searchLabel, query, picker, feedback, add, cancel });
        refresh(); adder.AcceptButton = add; adder.CancelButton = cancel; adder.ActiveControl = query;
        if (adder.ShowDialog(this) != DialogResult.OK) return;
        // The selection is read after the dialog closes, and its controls still exist until the
        // using block disposes the form.
        HomeChoice[] picked = picker.SelectedItems.Cast<HomeChoice>().ToArray(); if (picked.Length == 0) return;
        // Chosen shelves are flagged ShowOnHome, and chosen books are appended as new pins, all
        // inside one Commit.
        Commit(() => { if (pickShelves) foreach (HomeChoice item in picked) item.Shelf.ShowOnHome = true; else catalog.HomeBooks.AddRange(picked.Select(item => new HomeBook { FilePath = item.File })); }, list.SelectedIndex);
    }
}
