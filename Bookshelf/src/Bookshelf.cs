/*
 * Builds and runs the main library window. The constructor loads the catalog from the given path
 * and normalizes its card scale. It then creates the toolbar, heading, sidebar navigation and
 * search controls, wires timers and mouse and keyboard handlers for rubber-band selection, book
 * dragging and deferred cover loading, renders the shelves and registers the form as an
 * application message filter. Dispose undoes that registration, ends any move, selection or drag
 * still in progress, and releases the timers, fonts and bitmaps. OpenSettingsPage swaps the main
 * layout for a fresh page and hands its field panel back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Media;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter
{
    public Bookshelf(string catalogPath) {
        path = catalogPath;
        catalog = Catalog.Read(path);
        // A stored scale that is not one of CardScales falls back to 100. The result is a
        // fraction: 125 gives 1.25, so the card font below becomes 9.5 × 1.25 = 11.875.
        if (!Array.Exists(CardScales, s => s == catalog.CardScale)) catalog.CardScale = 100;
        cardScale = catalog.CardScale / 100f;
        themeIndex = 0;
        palette = AppPalette.Options[themeIndex];
        list.Palette = palette;
        list.Dark = palette.Dark;
        list.English = catalog.English;
        bookDirectory = LibraryLocations.GetBookDirectory(Path.GetDirectoryName(path));
        FormClosing += delegate(object sender, FormClosingEventArgs args) {
            // Closing is refused while books are being stored, so the user cannot cut that work
            // off halfway.
            if (storingBooks) args.Cancel = true;
        };
        customCoverDirectory = Path.Combine(Path.GetDirectoryName(path), "custom-covers");
        covers = new CoverRenderer(Path.Combine(Path.GetDirectoryName(path), "covers"));
        // Increments the cover generation counter, so work that kept an earlier value can tell the
        // form has closed.
        FormClosed += delegate { Interlocked.Increment(ref coverGeneration); };
        
        Text = T("Библиотека", "Library");
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = UiFont(9.5f);
        bookCardFont = UiFont(9.5f * cardScale);
        ForeColor = Ink;
        BackColor = Paper;
        AutoScaleMode = AutoScaleMode.None;
        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        // Both sizes are clamped to the primary screen's working area. On an 800×600 area the
        // minimum becomes 800×540 and the client size 800×600.
        MinimumSize = new Size(Math.Min(860, screen.Width), Math.Min(540, screen.Height));
        ClientSize = new Size(Math.Min(1080, screen.Width), Math.Min(700, screen.Height));
        StartPosition = FormStartPosition.CenterScreen;

        InitializeReferenceLayout();
        add = ActionButton(T("Добавить книгу", "Add book"), false, PickBooks);
        ReferenceButton addButton = (ReferenceButton)add;
        addButton.Symbol = "plus"; addButton.IconSize = 18;
        addButton.IconGap = 8; addButton.Padding = new Padding(11, 0, 0, 0);
        add.Font = UiFont(9.5f); toolbar.Controls.Add(add);
        rename = ActionButton(T("Настройки полки", "Shelf settings"), false, RenameShelf);
        remove = ActionButton(T("Удалить полку", "Delete shelf"), false, DeleteShelf);
        pinShelf = ActionButton(T("Показать на главной", "Show on Home"), false, ToggleShelfOnHome);
        headingHost.Controls.AddRange(new Control[] { rename, remove, pinShelf });
        // These two shelf buttons live in the same heading host as the shelf settings buttons.
        addToOpenShelf = ActionButton(T("+ Добавить книги на полку", "+ Add books to shelf"), true, delegate { ChooseShelfBookSource(); });
        confirmShelfBooks = ActionButton(T("Добавить книги на полку", "Add books to shelf"), true, delegate { ConfirmShelfBooks(); });
        headingHost.Controls.AddRange(new Control[] { addToOpenShelf, confirmShelfBooks });
        list.Visible = false;
        Controls.Add(list);
        navigation[0] = Nav(T("Главная", "Home"), delegate { NavigateSection(0); });
        navigation[1] = Nav(T("Книги", "Books"), delegate { NavigateSection(1); });
        navigation[2] = Nav(T("Полки", "Shelves"), delegate { NavigateSection(2); });
        navigation[3] = Nav(T("Избранное", "Favorites"), delegate { NavigateSection(3); });
        navigation[4] = Nav(T("Настройки", "Settings"), OpenSettings);
        string[] navigationIcons = new string[] { "home", "book", "layers", "heart", "settings" };
        // navigationIcons is parallel to navigation, five entries each, and button i goes into row
        // i of the sidebar grid.
        for (int i = 0; i < navigation.Length; i++) {
            ReferenceButton button = (ReferenceButton)navigation[i];
            button.Symbol = navigationIcons[i];
            button.BorderVisible = false;
            button.Dock = DockStyle.Fill;
            navPanel.Controls.Add(button, 0, i);
        }
        LayoutSidebar();
        search.BorderStyle = BorderStyle.None; search.BackColor = CardPaper;
        search.Font = UiFont(10f);
        search.AccessibleName = T("Поиск книг, авторов, жанров", "Search books, authors, genres");
        // The search is debounced. Every keystroke restarts searchDelay, so the filter renders
        // once, after typing pauses, and the tick stops the timer so it fires only once.
        searchDelay.Tick += delegate {
            searchDelay.Stop(); ClearFilteredSelection(); RenderBooks();
        };
        search.TextChanged += delegate {
            searchHost.Invalidate();
            // Text changed during a shelf refresh still repaints the box but schedules no render.
            if (refreshingShelves) return;
            searchDelay.Stop(); searchDelay.Start();
        };
        search.GotFocus += delegate { searchHost.Invalidate(); };
        search.LostFocus += delegate { searchHost.Invalidate(); };
        searchHost.Controls.Add(search);
        sortOptions = SortLabels();
        UpdateSortText(); toolbar.Controls.Add(ViewToggle("grid", false)); toolbar.Controls.Add(ViewToggle("list", true));
        rowHeader.Paint += DrawListHeader;
        selectAll = new LibraryCheckBox { Left = 10, Top = 6, Width = 20, Height = 20, BackColor = Color.Transparent, AccessibleName = T("Выбрать все книги", "Select all books") };
        selectAll.Click += delegate {
            // The flag marks a bulk change while each card's Selected is set, and the finally
            // block clears it even if a card throws.
            updatingSelection = true;
            try {
                selectedBooks.Clear();
                // selectedBooks is rebuilt from the Tag paths of the cards currently shown.
                // Unchecking therefore leaves it empty.
                foreach (BookCardPanel card in books.Controls.OfType<BookCardPanel>()) {
                    card.Selected = selectAll.Checked;
                    if (card.Selected) selectedBooks.Add((string)card.Tag);
                }
            } finally { updatingSelection = false; }
            UpdateBookStatus(Current, books.Controls.OfType<BookCardPanel>().Count());
        };
        rowHeader.Controls.Add(selectAll);
        books.Dock = DockStyle.Fill; books.AutoScroll = true; books.Margin = Padding.Empty;
        // Scrolling, wheel and resize all restart coverDelay, so visible covers load only once
        // movement settles.
        coverDelay.Tick += delegate { coverDelay.Stop(); LoadVisibleCovers(); };
        books.Scroll += delegate(object sender, ScrollEventArgs args) { books.Invalidate(true); coverDelay.Start(); };
        books.MouseWheel += delegate(object sender, MouseEventArgs args) { books.Invalidate(true); coverDelay.Start(); };
        books.Resize += delegate { LayoutBookCards(); coverDelay.Start(); };
        books.Paint += DrawWood;
        dragTracking.Tick += delegate { UpdateBookDrag(Cursor.Position); };
        cardMotion.Tick += delegate { AdvanceCardMotion(); };
        dropFlash.Tick += delegate {
            foreach (BookCardPanel card in books.Controls.OfType<BookCardPanel>().Where(card => droppedFiles.Contains((string)card.Tag))) card.Invalidate();
            // Each tick repaints the freshly dropped cards. After 420 ms on the dropAnimation
            // stopwatch the flash stops and the set is emptied.
            if (dropAnimation.ElapsedMilliseconds >= 420) { dropFlash.Stop(); droppedFiles.Clear(); }
        };
        Shown += delegate { LayoutReferenceChrome(); LayoutBookCards(); coverDelay.Start(); };
        InitializeOnlineUpdates();
        books.MouseDown += delegate(object sender, MouseEventArgs args) {
            if (args.Button == MouseButtons.Left) BeginBookSelection(args.Location, (ModifierKeys & Keys.Control) == Keys.Control);
            else if (args.Button == MouseButtons.Right) ClearBookSelection();
        };
        // While a drag preview exists, movement drives the drag in screen coordinates. Otherwise
        // it extends the rubber-band selection.
        books.MouseMove += delegate(object sender, MouseEventArgs args) { if (dragPreview != null) UpdateBookDrag(books.PointToScreen(args.Location)); else UpdateBookSelection(args.Location); };
        books.MouseUp += delegate(object sender, MouseEventArgs args) {
            if (args.Button != MouseButtons.Left) return;
            // The drop is deferred with BeginInvoke, capturing the current preview and cursor
            // position. The deferred step first checks that the same preview is still active, so a
            // drag already ended or replaced is not finished twice.
            if (dragPreview != null) { BookDragPreview drag = dragPreview; Point point = Cursor.Position; BeginInvoke(new Action(delegate {
                if (!ReferenceEquals(dragPreview, drag)) return;
                UpdateBookDrag(point); EndBookDrag(true);
            })); }
            else if (selectionBase != null) { UpdateBookSelection(args.Location); FinishBookSelection(); }
        };
        // Losing capture while a drag is active is decided later. If the left button is up by
        // then, it counts as a drop at the cursor; if it is still down, the drag is cancelled. A
        // selection in progress is finished at once.
        books.MouseCaptureChanged += delegate(object sender, EventArgs args) {
            if (books.Capture) return;
            if (dragPreview != null) {
                BookDragPreview drag = dragPreview;
                BeginInvoke(new Action(delegate {
                    if (!ReferenceEquals(dragPreview, drag) || books.Capture) return;
                    bool released = (MouseButtons & MouseButtons.Left) == MouseButtons.None;
                    if (released) UpdateBookDrag(Cursor.Position);
                    EndBookDrag(released);
                }));
            }
            FinishBookSelection();
        };
        KeyPreview = true;
        // Escape undoes only one thing, in this order: cancel a drag, clear the book selection,
        // release a moving home tile, or clear the home selection.
        KeyDown += delegate(object sender, KeyEventArgs args) {
            if (args.KeyCode != Keys.Escape) return;
            if (dragPreview != null) { EndBookDrag(false); args.Handled = true; }
            else if (selectedBooks.Count > 0 || selectionBase != null) { ClearBookSelection(); args.Handled = true; }
            else if (movingTile != null) { movingTile.Tile.Capture = false; args.Handled = true; }
            else if (selectedHomeEntries.Count > 0 || homeSelectionBase != null) { FinishHomeSelection(); SelectHomeEntry(null, false, false); args.Handled = true; }
        };
        // A right-click on any of these chrome surfaces clears the book selection, just as it does
        // on the book area.
        foreach (Control surface in new Control[] { headingHost, heading, countBadge, rowHeader, footerHost, status, bookCountStatus, shelfCountStatus, favoriteStatus }) {
            surface.MouseDown += delegate(object sender, MouseEventArgs args) { if (args.Button == MouseButtons.Right) ClearBookSelection(); };
        }
        ConnectBookDrop(books);
        ConnectBookDrop(homeShelves);
        LayoutReferenceChrome();
        // Switching shelves ends the selection, empties it, clears the search and re-renders. A
        // change made by RefreshShelves itself is ignored.
        list.SelectedIndexChanged += delegate {
            if (refreshingShelves) return;
            FinishBookSelection(); selectedBooks.Clear(); search.Clear(); RenderBooks();
        };
        list.AccessibleName = T("Полки", "Shelves"); ApplyTheme(this);
        // The book menu gets the palette's input and text colors only for a theme other than index
        // 0.
        if (themeIndex != 0) { bookMenu.BackColor = palette.Input; bookMenu.ForeColor = palette.Text; }
        // The first shelf is selected when there is one; otherwise -1 is passed.
        RefreshShelves(shelves.Count > 0 ? 0 : -1);
        Application.AddMessageFilter(this);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The filter is removed first, so no messages reach the form while its state is torn
            // down.
            Application.RemoveMessageFilter(this);
            // A home tile move still in progress is finished with false, and a live drag is ended
            // the same way, so neither is applied.
            if (movingTile != null) FinishHomeMove(movingTile, false);
            FinishHomeSelection();
            Interlocked.Increment(ref homeCoverGeneration);
            if (dragPreview != null) EndBookDrag(false);
            FinishBookSelection();
            dragTracking.Dispose();
            cardMotion.Dispose();
            searchDelay.Dispose(); coverDelay.Dispose(); dropFlash.Dispose(); hints.Dispose(); bookMenu.Dispose(); updateTimer.Dispose();
            // These resources may never have been created, hence the null checks.
            if (bookCardFont != null) bookCardFont.Dispose();
            if (sidebarNavFont != null) sidebarNavFont.Dispose();
            if (shelfTexture != null) shelfTexture.Dispose();
            if (shelfRowBitmap != null) shelfRowBitmap.Dispose();
        }
        base.Dispose(disposing);
    }
    private string T(string russian, string english) {
        return catalog.English ? english : russian;
    }

    private Panel OpenSettingsPage(string title, bool forShelf = false) {
        // Returns null while books are being stored, so callers must check before filling the
        // panel. Any open page is closed first, so only one exists at a time.
        if (storingBooks) return null;
        CloseSettingsPage();
        creatingShelf = forShelf;
        Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Paper, Font = Font, Size = settingsPage.ClientSize };
        Button back = ActionButton(T("‹  Назад", "‹  Back"), false, CloseSettingsPage);
        back.SetBounds(18, 12, 90, 34);
        Label pageTitle = new Label { Text = title, Font = heading.Font, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(120, 9, 405, 40) };
        Panel fields = new Panel { Location = new Point(0, 62), Size = new Size(500, 432) };
        page.Controls.AddRange(new Control[] { back, pageTitle, fields });
        if (forShelf) {
            Font fieldFont = UiFont(11f);
            fields.Font = fieldFont;
            // The larger field font belongs to the fields panel and is disposed with it.
            fields.Disposed += delegate { fieldFont.Dispose(); };
            fields.Size = new Size(600, 480);
            fields.BackColor = CardPaper; fields.BorderStyle = BorderStyle.FixedSingle;
            // The scroll minimum is the panel plus margins, 624×562. A smaller window scrolls
            // instead of clipping the editor.
            page.AutoScrollMinSize = new Size(fields.Width + 24, fields.Height + 82);
            // Centers the editor with at least 12 px on the left and 62 px at the top.
            // AutoScrollPosition is negative once scrolled, so adding it keeps the location in
            // display coordinates. In a 1000×700 page this gives x = (1000−600)/2 = 200 and y =
            // (700−480+50)/2 = 135. In a 700×500 page it gives x = 50 and y = max(62, 35) = 62.
            Action centerEditor = delegate {
                Point scroll = page.AutoScrollPosition;
                fields.Location = new Point(Math.Max(12, (page.ClientSize.Width - fields.Width) / 2) + scroll.X,
                    Math.Max(62, (page.ClientSize.Height - fields.Height + 50) / 2) + scroll.Y);
            };
            page.Resize += delegate { centerEditor(); };
            centerEditor();
        }
        settingsPage.Controls.Add(page);
        mainLayout.Hide();
        settingsPage.Show(); settingsPage.BringToFront();
        // A general settings page highlights the Settings entry (index 4) and un-highlights the
        // current section. A shelf editor leaves the sidebar as it is.
        if (!forShelf) { navigation[viewSection].BackColor = SidebarColor; navigation[viewSection].ForeColor = Ink;
            navigation[4].BackColor = Accent; navigation[4].ForeColor = Color.White; }
        back.Focus();
        // The caller receives the field panel to fill. The page, title and back button are already
        // in place.
        return fields;
    }
}
