/*
 * Drags book cards inside the book panel: a floating preview follows the pointer, the dragged
 * cards are hidden, and the other cards slide toward their slots around the insertion point. A
 * drop either reorders the books or moves them to another shelf picked from a side list.
 * BeginBookDrag fills the shared drag fields (dragPreview, draggedShelf, draggedBooks, dragCards,
 * dropBoundary, dropShelf), UpdateBookDrag reads them on each pointer update, and EndBookDrag
 * clears them before saving through TransferDraggedBooks or SaveBookOrder. Card slides are started
 * by AnimateCardOrder and stepped by AdvanceCardMotion. The rest covers file drops from outside,
 * shelf membership and favorite edits, section navigation and the saved grid-or-list view choice.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter
{
    /// <summary>
    /// A non-null dragPreview marks a drag in progress, so a second start while one is running is
    /// ignored.
    /// </summary>
    private void BeginBookDrag(BookCardPanel card, Shelf shelf, string file, Point start)
    {
        if (dragPreview != null)
            return;
        FinishBookSelection();
        // Resetting to -1 makes the first UpdateBookDrag below lay the cards out again whenever
        // the pointer is over the panel.
        dropBoundary = -1;
        hints.Hide(card);
        draggedShelf = shelf;
        // If the grabbed book is selected, the whole selection moves; otherwise only that book
        // moves.
        draggedBooks = BooksToMove(shelf, file);
        dragCards = books.Controls.OfType<BookCardPanel>().ToArray();
        var moving = new HashSet<string>(draggedBooks, StringComparer.OrdinalIgnoreCase);
        var floating = dragCards.Where(c => moving.Contains((string)c.Tag));
        dragPreview = new BookDragPreview(card, start, draggedBooks.Length, floating);
        dragPreview.ShowAt(this, Cursor.Position);
        dropShelfList.Items.Clear();
        // Other shelves are offered as targets only in section 2, and never the source shelf;
        // elsewhere the list stays empty and the picker stays hidden.
        if (viewSection == 2)
            dropShelfList.Items.AddRange(shelves.Where(item => item != shelf).ToArray());
        if (dropShelfList.Items.Count > 0)
        {
            dropShelfPicker.BringToFront();
            dropShelfPicker.Show();
        }
        // Capturing the mouse keeps pointer input going to the panel while the preview is dragged
        // outside it.
        books.Capture = true;
        // Hidden cards are skipped by AnimateCardOrder but still take up slot numbers, so they
        // leave a gap where the preview would land.
        foreach (var dragged in dragCards.Where(c => moving.Contains((string)c.Tag)))
            dragged.Visible = false;
        UpdateBookDrag(Cursor.Position);
        dragTracking.Start();
    }
    /// <summary>
    /// Takes screen coordinates; a pointer over the shelf picker chooses a target shelf and
    /// suppresses any insertion boundary in the book panel.
    /// </summary>
    private void UpdateBookDrag(Point screenPoint)
    {
        if (dragPreview == null)
            return;
        dragPreview.Follow(screenPoint);
        var pointerOnList = dropShelfPicker.Visible && dropShelfPicker.ClientRectangle.Contains(dropShelfPicker.PointToClient(screenPoint));
        var pickerPoint = dropShelfList.PointToClient(screenPoint);
        // Near the picker's top or bottom 20 pixels the list scrolls one item, at most once every
        // 160 ms.
        if (pointerOnList && dropShelfList.ClientRectangle.Contains(pickerPoint) && Environment.TickCount - lastDragScroll > 160)
        {
            var edgeDirection = pickerPoint.Y < 20 ? -1 : pickerPoint.Y > dropShelfList.ClientSize.Height - 20 ? 1 : 0;
            if (edgeDirection != 0)
            {
                dropShelfList.TopIndex = Math.Max(0, Math.Min(dropShelfList.Items.Count - 1, dropShelfList.TopIndex + edgeDirection));
                lastDragScroll = Environment.TickCount;
            }
        }
        var index = (pointerOnList && dropShelfList.ClientRectangle.Contains(pickerPoint)) ? dropShelfList.IndexFromPoint(pickerPoint) : -1;
        // A target shelf is set only when the point lies inside the rectangle of the item
        // IndexFromPoint returned.
        var target = index >= 0 && dropShelfList.GetItemRectangle(index).Contains(pickerPoint) ? (Shelf)dropShelfList.Items[index] : null;
        if (target != dropShelf)
        {
            dropShelf = target;
            dropShelfList.HighlightDrop(target == null ? -1 : index);
        }

        var bookPoint = books.PointToClient(screenPoint);
        var boundary = -1;
        if (!pointerOnList && books.ClientRectangle.Contains(bookPoint))
        {
            // Auto-scroll moves 14 pixels within 23 pixels of either edge, at most once every 45
            // ms; AutoScrollPosition reads back negative, hence the sign flip before setting it.
            if (books.VerticalScroll.Visible && Environment.TickCount - lastDragScroll > 45)
            {
                const int AutoScrollMargin = 23;
                var direction = bookPoint.Y < AutoScrollMargin ? -1 : bookPoint.Y > books.ClientSize.Height - AutoScrollMargin ? 1 : 0;
                if (direction != 0)
                {
                    books.AutoScrollPosition = new Point(0, Math.Max(0, -books.AutoScrollPosition.Y + direction * 14));
                    lastDragScroll = Environment.TickCount;
                    books.Invalidate(true);
                    coverDelay.Start();
                }
            }

            // Example: slot 0 at Y=10, cell height 100, pointer Y=175 gives row 1; in list mode
            // 175 is not above 10+100+50=160, so the boundary is 2.
            var slot = BookSlot(0);
            var row = Math.Max(0, (bookPoint.Y - slot.Y) / bookCell.Height);
            if (showRows)
                boundary = row + (bookPoint.Y < slot.Y + row * bookCell.Height + bookCell.Height / 2 ? 0 : 1);
            else
            {
                // Adding half a cell width rounds to the nearest gap: with slot X=10, width 120
                // and pointer X=250, (250-10+60)/120 = 2, clamped to bookColumns.
                var column = Math.Max(0, Math.Min(bookColumns, (bookPoint.X - slot.X + bookCell.Width / 2) / bookCell.Width));
                boundary = row * bookColumns + column;
            }
            // A boundary past the last card is clamped to the card count, which means appending at
            // the end.
            boundary = Math.Min(dragCards.Length, boundary);
        }
        // Re-laying out only on a boundary change keeps the slide from restarting on every pointer
        // update.
        if (boundary == dropBoundary)
            return;
        dropBoundary = boundary;
        var current = dragCards.Select(card => (string)card.Tag).ToArray();
        // With no boundary the cards slide back to their original order.
        AnimateCardOrder(boundary < 0 ? current : InsertDraggedBooks(current, draggedBooks, boundary));
    }
    /// <summary>
    /// apply=false cancels; the drag state is copied into locals first because it is all cleared
    /// before the drop is processed.
    /// </summary>
    private void EndBookDrag(bool apply)
    {
        if (dragPreview == null)
            return;
        var source = draggedShelf;
        var destination = dropShelf;
        var moved = draggedBooks;
        var cards = dragCards;
        var boundary = dropBoundary;
        // The preview's final position in panel coordinates is where the hidden cards reappear, so
        // they slide from the drop point.
        var floatingLocation = books.PointToClient(dragPreview.Location);
        dragTracking.Stop();
        var previous = dragPreview;
        // Clearing dragPreview first makes any nested call to UpdateBookDrag or EndBookDrag return
        // early.
        dragPreview = null;
        previous.Hide();
        if (IsHandleCreated && !Disposing)
            BeginInvoke(new Action(previous.Dispose));
        else
            previous.Dispose();
        draggedShelf = dropShelf = null;
        draggedBooks = null;
        dragCards = null;
        dropBoundary = -1;
        dropShelfList.HighlightDrop(-1);
        dropShelfPicker.Hide();
        books.Capture = false;
        var current = cards.Select(card => (string)card.Tag).ToArray();
        // Moving to another shelf comes first; if that save fails, control falls through to the
        // reorder path, and the cards return to their old slots.
        if (apply && destination != null && TransferDraggedBooks(source, destination, moved))
            return;
        if (apply && boundary >= 0)
        {
            var proposed = InsertDraggedBooks(current, moved, boundary);
            // An unchanged order is not saved; after a save, OrderExistingCards makes the child
            // order match the new order.
            if (!proposed.SequenceEqual(current) && SaveBookOrder(source, proposed))
            {
                OrderExistingCards(proposed);
                foreach (var card in cards.Where(card => !card.Visible))
                {
                    // Kept inside the client area, leaving room for the vertical scroll bar plus 2
                    // pixels.
                    var x = Math.Max(0, Math.Min(books.ClientSize.Width - card.Width - SystemInformation.VerticalScrollBarWidth - 2, floatingLocation.X));
                    var y = Math.Max(0, Math.Min(books.ClientSize.Height - card.Height - 2, floatingLocation.Y));
                    card.Location = new Point(x, y);
                }
                current = proposed;
                AnimateDroppedBooks(moved);
            }
        }
        // All cards are shown again, then slide to the saved order or, without a save, back to the
        // original one.
        foreach (var card in cards)
            card.Visible = true;
        AnimateCardOrder(current);
    }
    /// <summary>
    /// Records a start point and target slot for each visible card that is not already at its slot;
    /// a file with no card, or a hidden card, keeps its slot number empty.
    /// </summary>
    private void AnimateCardOrder(string[] order)
    {
        var byFile = books.Controls.OfType<BookCardPanel>().ToDictionary(card => (string)card.Tag, StringComparer.OrdinalIgnoreCase);
        motionStarts.Clear();
        motionSlots.Clear();
        for (var slot = 0; slot < order.Length; slot++)
        {
            BookCardPanel card;
            if (!byFile.TryGetValue(order[slot], out card) || !card.Visible)
                continue;
            var target = BookSlot(slot);
            if (card.Location != target)
            {
                // Starts are kept in scrolled content coordinates (Location minus the negative
                // AutoScrollPosition), so scrolling during the slide does not make cards jump.
                motionStarts.Add(card, card.Location - (Size)books.AutoScrollPosition);
                motionSlots.Add(card, slot);
            }
        }
        // If nothing needs to move, any running slide is stopped.
        if (motionSlots.Count == 0)
        {
            cardMotion.Stop();
            return;
        }
        motionClock.Restart();
        cardMotion.Start();
    }
    private void AdvanceCardMotion()
    {
        // The slide lasts 180 ms with cubic ease-out: at progress 0.5, eased = 1 - 0.5³ = 0.875.
        var progress = Math.Min(1, motionClock.Elapsed.TotalMilliseconds / 180);
        var eased = 1 - Math.Pow(1 - progress, 3);
        var scroll = books.AutoScrollPosition;
        foreach (var item in motionSlots)
        {
            if (item.Key.IsDisposed)
                continue;
            var start = motionStarts[item.Key] + (Size)scroll;
            var end = BookSlot(item.Value);
            item.Key.Location = new Point((int)Math.Round(start.X + (end.X - start.X) * eased), (int)Math.Round(start.Y + (end.Y - start.Y) * eased));
        }
        if (progress >= 1)
        {
            cardMotion.Stop();
            motionStarts.Clear();
            motionSlots.Clear();
            // The scroll extent is updated only once no drag is running.
            if (dragPreview == null)
                UpdateBookScrollExtent();
        }
    }
    private void UpdateBookScrollExtent()
    {
        var cards = books.Controls.OfType<BookCardPanel>().Count();
        // Height is whole rows: 7 cards in 3 columns give (7+2)/3 = 3 rows of bookCell.Height.
        books.AutoScrollMinSize = new Size(0, (cards + bookColumns - 1) / bookColumns * bookCell.Height);
    }
    /// <summary>
    /// Sets each card's child index to its slot; ResumeLayout(false) does not trigger a layout pass
    /// at once.
    /// </summary>
    private void OrderExistingCards(string[] order)
    {
        var byFile = books.Controls.OfType<BookCardPanel>().ToDictionary(card => (string)card.Tag, StringComparer.OrdinalIgnoreCase);
        books.SuspendLayout();
        try
        {
            for (var slot = 0; slot < order.Length; slot++)
                books.Controls.SetChildIndex(byFile[order[slot]], slot);
        }
        finally { books.ResumeLayout(false); }
    }
    /// <summary>
    /// Selected books are returned in the shelf's displayed order, not in the order they were
    /// selected.
    /// </summary>
    private string[] BooksToMove(Shelf shelf, string file)
    {
        if (!selectedBooks.Contains(file))
            return new[] { file };
        var order = OrderedFiles(shelf);
        return order.Where(selectedBooks.Contains).ToArray();
    }
    /// <summary>
    /// Copies of both lists are kept so a failed save restores them and shows the error without
    /// touching the cards.
    /// </summary>
    private bool TransferDraggedBooks(Shelf source, Shelf destination, string[] files)
    {
        var moved = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var sourceBooks = new List<string>(source.Books);
        var destinationBooks = new List<string>(destination.Books);
        Catalog.Add(destination, files);
        source.Books.RemoveAll(moved.Contains);
        try { Catalog.Save(path, catalog); }
        catch (Exception error) { source.Books = sourceBooks; destination.Books = destinationBooks; ShowOrderSaveError(error); return false; }
        cardMotion.Stop();
        motionStarts.Clear();
        motionSlots.Clear();
        selectedBooks.ExceptWith(moved);
        // Cards of moved books are removed at once; their disposal is deferred with BeginInvoke.
        foreach (var card in books.Controls.OfType<BookCardPanel>().Where(card => moved.Contains((string)card.Tag)).ToArray())
        {
            hints.SetToolTip(card, null);
            card.Visible = false;
            books.Controls.Remove(card);
            BeginInvoke(new Action(card.Dispose));
        }
        list.Invalidate();
        var order = books.Controls.OfType<BookCardPanel>().Select(card => (string)card.Tag).ToArray();
        // An emptied panel is rendered from scratch; otherwise the remaining cards slide to close
        // the gaps.
        if (order.Length == 0)
            RenderBooks();
        else
        {
            AnimateCardOrder(order);
            // If no slide started, the extent is set now; otherwise AdvanceCardMotion sets it when
            // the slide ends, since dragPreview is already null.
            if (!cardMotion.Enabled)
                UpdateBookScrollExtent();
            countBadge.Text = order.Length.ToString();
            selectAll.Checked = order.All(selectedBooks.Contains);
            UpdateBookStatus(source, order.Length);
        }
        status.Text = T("Перемещено: ", "Moved: ") + files.Length;
        return true;
    }
    private void MoveBooks(Shelf source, Shelf destination, string[] files)
    {
        // When the source shelf is the one on screen in section 2, the animated path is used;
        // otherwise the change goes through Commit, and the status is set only if Commit returns
        // true.
        if (viewSection == 2 && !ShelfOverview && Current == source)
        {
            TransferDraggedBooks(source, destination, files);
            return;
        }
        var moved = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        if (Commit(() => {
            Catalog.Add(destination, files);
            source.Books.RemoveAll(moved.Contains);
        }, list.SelectedIndex)) status.Text = T("Перемещено: ", "Moved: ") + files.Length;
    }
    private void RemoveBooksFromShelf(Shelf shelf, HashSet<string> files)
    {
        Commit(() => shelf.Books.RemoveAll(files.Contains), list.SelectedIndex);
    }
    private void RemoveBooksFromShelf(Shelf shelf, string[] files, string reason = null)
    {
        // Wraps the paths in a case-insensitive set for membership tests.
        RemoveBooksFromShelf(shelf, new HashSet<string>(files, StringComparer.OrdinalIgnoreCase));
    }
    private void AddBooksToShelf(Shelf shelf, string[] files)
    {
        Commit(() => Catalog.Add(shelf, files), list.SelectedIndex);
    }
    /// <summary>
    /// Lets the surface accept files dropped from outside the application.
    /// </summary>
    private void ConnectBookDrop(Control surface)
    {
        surface.AllowDrop = true;
        surface.DragEnter += (sender, args) => BooksDragOver(args);
        surface.DragOver += (sender, args) => BooksDragOver(args);
        surface.DragDrop += (sender, args) => BooksDragDrop(args);
    }
    private void BooksDragOver(DragEventArgs args)
    {
        // A copy is allowed only for a file list, and only while storingBooks is false.
        args.Effect = !storingBooks && args.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }
    /// <summary>
    /// Example: order [A,B,C,D,E], moving [B,D], boundary 4 leaves [A,C,E]; two unmoved books lie
    /// before the boundary, giving [A,C,B,D,E]. Moved books keep their relative order from order.
    /// </summary>
    internal static string[] InsertDraggedBooks(string[] order, string[] moving, int boundary)
    {
        var selected = new HashSet<string>(moving, StringComparer.OrdinalIgnoreCase);
        var remaining = order.Where(file => !selected.Contains(file)).ToList();
        var insertAt = order.Take(boundary).Count(file => !selected.Contains(file));
        remaining.InsertRange(insertAt, order.Where(selected.Contains));
        return remaining.ToArray();
    }
    private void BooksDragDrop(DragEventArgs args)
    {
        var paths = args.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths != null && !storingBooks)
            BeginInvoke(new Action(() => AddDroppedBooks(paths)));
    }
    /// <summary>
    /// Writes the preview order into only the positions held by visible books: current [A,X,B,C]
    /// with preview [C,A,B] becomes [C,X,A,B], so filtered-out books keep their places.
    /// </summary>
    private bool SaveBookOrder(Shelf shelf, string[] preview)
    {
        var visible = new HashSet<string>(preview, StringComparer.OrdinalIgnoreCase);
        // In section 2 the shelf's own list is edited in place, with a copy kept for rollback;
        // otherwise a fresh manual order is built and stored.
        var currentOrder = viewSection == 2 ? shelf.Books : ManualBooks().ToList();
        var previousOrder = viewSection == 2 ? new List<string>(shelf.Books) : catalog.ManualBookOrder;
        var next = 0;
        for (var index = 0; index < currentOrder.Count; index++)
            if (visible.Contains(currentOrder[index])) currentOrder[index] = preview[next++];
        if (viewSection != 2)
            catalog.ManualBookOrder = currentOrder;
        try { Catalog.Save(path, catalog); }
        catch (Exception error) { if (viewSection == 2) shelf.Books = previousOrder; else catalog.ManualBookOrder = previousOrder; ShowOrderSaveError(error); return false; }
        // A successful reorder resets the section's sort choice to index 0.
        sortIndex = sectionSort[viewSection] = 0;
        UpdateSortText();
        rowHeader.Invalidate();
        return true;
    }
    private void ShowOrderSaveError(Exception error)
    {
        MessageBox.Show(this, T("Не удалось сохранить порядок книг.\n", "Could not save book order.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    private void AnimateDroppedBooks(string[] files)
    {
        droppedFiles.Clear();
        droppedFiles.UnionWith(files);
        dropAnimation.Restart();
        dropFlash.Start();
    }
    private void EditGenre(string file)
    {
        var old = catalog.Details(file);
        // The validator accepts any text, so an empty genre is allowed; null means the prompt was
        // cancelled.
        var genre = AskName(T("Жанр", "Genre"), old.Genre, value => true, "", null, T("Введите жанр или оставьте поле пустым.", "Enter a genre or leave the field blank."));
        if (genre == null) return;
        // The favorite flag and added date are carried over unchanged.
        Commit(() => catalog.SaveDetails(new BookDetails { Path = file, Genre = genre, Favorite = old.Favorite, Added = old.Added }), list.SelectedIndex);
    }
    private void ToggleFavorite(string file)
    {
        SetBookFavorites(new[] { file }, !catalog.Details(file).Favorite);
    }
    private void SetBookFavorites(string[] files, bool favorite)
    {
        // Only books whose flag would change are saved; the status message appears only when
        // adding favorites.
        var changes = files.Select(catalog.Details).Where(book => book.Favorite != favorite).ToArray();
        if (changes.Length == 0) return;
        if (Commit(() => {
            foreach (var book in changes)
                catalog.SaveDetails(new BookDetails { Path = book.Path, Genre = book.Genre, Favorite = favorite, Added = book.Added });
        }, list.SelectedIndex) && favorite) status.Text = T("Добавлено в избранное: ", "Added to favorites: ") + changes.Length;
    }
    private Button Nav(string name, Action action)
    {
        var button = ActionButton(name, false, action);
        button.Dock = DockStyle.Fill;
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Padding = new Padding(12, 0, 0, 0);
        return button;
    }
    /// <summary>
    /// The section being left, or shelfOrigin when set, is pushed onto the history unless it is the
    /// target or already the last entry.
    /// </summary>
    private void NavigateSection(int section)
    {
        var wasSettings = settingsPage.Visible;
        CloseSettingsPage();
        if (viewSection != section)
        {
            var previous = shelfOrigin >= 0 ? shelfOrigin : viewSection;
            if (previous != section && (sectionHistory.Count == 0 || sectionHistory[sectionHistory.Count - 1] != previous))
                sectionHistory.Add(previous);
        }
        // Leaving the settings page back to the same section does not render the section again.
        if (!wasSettings || viewSection != section)
            SetSection(section);
    }
    private void SetSection(int section)
    {
        if (section != 1) shelfPickerIndex = -1;
        // Re-entering the current section is ignored unless a shelf was opened from it
        // (shelfOrigin >= 0).
        if (viewSection == section && shelfOrigin < 0) return;
        RememberShelfScroll();
        shelfOrigin = -1;
        ShowSection(section);
        if (ShowingShelfTiles)
        {
            var scroll = ShelfOverview ? shelvesScroll : homeScroll;
            // Stored scroll offsets are positive and are negated here to restore the tile
            // position.
            homeShelves.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
        }
    }
    private void ShowSection(int section)
    {
        FinishHomeSelection();
        if (movingTile != null) FinishHomeMove(movingTile, false);
        // The cover generation is bumped atomically before the section changes.
        Interlocked.Increment(ref homeCoverGeneration);
        viewSection = section;
        sortIndex = sectionSort[section];
        showRows = ViewAsList(section);
        UpdateSortText();
        search.Clear();
        ClearFilteredSelection();
        RenderBooks();
    }
    private bool ViewAsList(int section)
    {
        // Sections 1 to 3 have saved view flags; any other section always uses the grid.
        switch (section)
        {
            case 1: return catalog.BooksViewAsList;
            case 2: return catalog.ShelvesViewAsList;
            case 3: return catalog.FavoritesViewAsList;
            default: return false;
        }
    }
    /// <summary>
    /// The choice is saved first; if saving fails, the flag is restored and the view stays as it
    /// was.
    /// </summary>
    private void SetSectionView(bool rows)
    {
        if (ShowingShelfTiles || storingBooks || showRows == rows) return;
        var previous = showRows;
        StoreSectionView(rows);
        try { Catalog.Save(path, catalog); }
        catch (Exception error) { StoreSectionView(previous); MessageBox.Show(this, T("Не удалось сохранить выбранный вид.\n", "Could not save the selected view.\n") + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        showRows = rows;
        ClearFilteredSelection();
        RenderBooks();
    }
    private void StoreSectionView(bool rows)
    {
        switch (viewSection)
        {
            case 1: catalog.BooksViewAsList = rows; break;
            case 2: catalog.ShelvesViewAsList = rows; break;
            case 3: catalog.FavoritesViewAsList = rows; break;
        }
    }
    private List<string> AllBooks()
    {
        // Library books then shelf books, each path once ignoring case, in order of first
        // appearance.
        return catalog.LibraryBooks.Concat(shelves.SelectMany(item => item.Books)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    private IEnumerable<string> ManualBooks()
    {
        var all = AllBooks();
        var remaining = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
        // ToArray runs the removals once: stored order entries that still exist come first, each
        // once, followed by the remaining books in AllBooks order.
        return catalog.ManualBookOrder.Where(remaining.Remove).ToArray().Concat(all.Where(remaining.Contains));
    }
    private Shelf ShelfFor(string file)
    {
        // In section 2 the open shelf is used; elsewhere it is the first shelf holding the file,
        // or null if none does.
        return viewSection == 2 && Current != null ? Current : shelves.FirstOrDefault(item => item.Books.Contains(file, StringComparer.OrdinalIgnoreCase));
    }
    private Button ViewToggle(string label, bool rows)
    {
        var button = ActionButton("", false, () => SetSectionView(rows));
        ((ReferenceButton)button).Symbol = label;
        button.Width = 42;
        button.AccessibleName = rows ? T("Список", "List") : T("Полки с обложками", "Cover shelves");
        // Slot 0 holds the grid button and slot 1 the list button.
        viewButtons[rows ? 1 : 0] = button;
        return button;
    }
}
