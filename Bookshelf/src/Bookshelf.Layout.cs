/*
 * Builds and arranges the library window's Home grid of shelf and book tiles, routes back
 * navigation from keys and mouse buttons, and scales or positions the sidebar, heading and toolbar
 * controls. RenderHome rebuilds every tile, wires its events and queues missing covers for
 * background rendering. LayoutHome places tiles on a grid of numbered slots 198 pixels apart. A
 * drag runs DragStarted, then repeated MoveHomeTile calls that preview the drop, then
 * FinishHomeMove, which commits new slots and saves the catalog. The drag steps share movingTile,
 * homeTarget, homeGrab and selectedHomeEntries. ProcessCmdKey and the IMessageFilter hook
 * PreFilterMessage both lead to HandleLibraryKey and GoBack.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;

internal partial class Bookshelf : Form, IMessageFilter {
    // --- Home / pinned-only book tiles -------------------------------------
    private void RenderHome() {
        FinishHomeSelection();
        selectedHomeEntries.Clear();
        homeRemoveSelected.Enabled = false;
        // Bumping the generation makes any cover rendering still running for an earlier RenderHome
        // stop and drop its results, because both its cancel check and its load delegate compare
        // against this captured value.
        int generation = Interlocked.Increment(ref homeCoverGeneration);
        movingTile = null; homeTarget = -1;
        homeShelves.SuspendLayout();
        try {
            // The array copy is needed because disposing a control removes it from the collection
            // being enumerated.
            foreach (Control control in homeShelves.Controls.Cast<Control>().ToArray()) control.Dispose();
            homeEntries = HomeEntries();
            // Forces LayoutHome to call RestoreHomeSlots even when the column count is unchanged,
            // since the entries are new objects.
            homeSlotsNeedLayout = true;
            // Maps a book's file path to the cache path where its rendered cover should land,
            // case-insensitively, so one path gets only one render.
            var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (HomeEntry entry in homeEntries) {
                String title = entry.Shelf != null ? entry.Shelf.Name : catalog.TitleOf(entry.Book.FilePath);
                var tile = new HomeTile(title, entry.Shelf, list, !entry.InShelves){BackColor = Paper};
                entry.Tile = tile;
                tile.SelectionRequested += delegate(bool toggle, bool keepGroup) { SelectHomeEntry(entry, toggle, keepGroup); };
                tile.Open += delegate {
                    if (entry.Shelf != null) OpenHomeShelf(entry.Shelf);
                    else OpenBook(ShelfFor(entry.Book.FilePath), entry.Book.FilePath);
                };
                if (entry.Shelf != null) { tile.Edit += delegate { EditShelf(entry.Shelf); }; hints.SetToolTip(tile, T("Правый клик — меню полки", "Right-click for shelf menu")); }
                // Shelf tiles pass an empty file list to ConfirmRemoval, and book tiles pass their
                // single file.
                String[] tileFiles = entry.Book == null ? new String[0] : new String[]{entry.Book.FilePath};
                tile.TogglePin += delegate {
                    // On Home, unpinning goes through the selection so RemoveSelectedFromHome
                    // handles it. Elsewhere, a book or an already pinned shelf asks for
                    // confirmation, and an unpinned shelf is pinned directly through Commit.
                    if (viewSection == 0) { SelectHomeEntry(entry, false, true); RemoveSelectedFromHome(); }
                    else if (entry.Shelf == null || entry.Shelf.ShowOnHome) ConfirmRemoval(entry.Shelf, tileFiles, true);
                    else Commit(delegate { entry.Shelf.ShowOnHome = true; }, list.SelectedIndex, null);
                };
                tile.Remove += delegate { ConfirmRemoval(entry.Shelf, tileFiles, false); };
                tile.DragStarted += delegate (Point point) {
                    // Selecting with keepGroup true keeps the existing group, so every selected
                    // tile moves together; homeGrab keeps the point that later MoveHomeTile and
                    // LayoutHome-independent offsets are measured from.
                    SelectHomeEntry(entry, false, true); movingTile = entry; homeGrab = point;
                    foreach (HomeEntry selected in selectedHomeEntries) selected.Tile.BringToFront();
                    tile.BringToFront();
                };
                tile.DragMoved += delegate (Point point) { MoveHomeTile(entry, point); };
                tile.DragEnded += delegate { FinishHomeMove(entry, true); };
                tile.DragCancelled += delegate { FinishHomeMove(entry, false); };
                homeShelves.Controls.Add(tile);
                if (entry.Book != null) {
                    String file = entry.Book.FilePath;
                    String cache = covers.CachePath(file);
                    // A custom cover wins over the cached render. The file is queued only when
                    // neither loads and the cover cache gives a path to render into.
                    if (!tile.LoadCover(CustomCoverPath(file)) && !tile.LoadCover(cache) && cache != null) pending[file] = cache;
                }
            }
            if (homeEntries.Count == 0) homeShelves.Controls.Add(new Label{Text = ShelfOverview ? T("Создайте первую полку.", "Create your first shelf.") : T("Добавьте полки и книги, которые хотите видеть на главной.", "Add shelves and books you want to see on Home."), AutoSize = true, Location = new Point(17, 17), ForeColor = Ink});
            LayoutHome();
            if (pending.Count > 0) {
                // Built on the UI thread before the task starts, so the background callback only
                // reads this map and never touches homeEntries.
                var tiles = homeEntries.Where(delegate(HomeEntry entry) { return entry.Book != null; }).ToDictionary(delegate(HomeEntry entry) { return entry.Book.FilePath; }, delegate(HomeEntry entry) { return entry.Tile; }, StringComparer.OrdinalIgnoreCase);
                Task.Run(delegate {
                    covers.Render(pending, delegate { return generation != Volatile.Read(ref homeCoverGeneration); }, delegate(String file) {
                        Action load = delegate {
                            // Runs on the UI thread. The generation and IsDisposed checks skip
                            // tiles that a later RenderHome has already disposed.
                            if (generation == homeCoverGeneration && !tiles[file].IsDisposed) tiles[file].LoadCover(pending[file]);
                        };
                        // BeginInvoke throws InvalidOperationException when the form has no window
                        // handle, as during closing. The finished cover is then dropped.
                        try { BeginInvoke(load); } catch (InvalidOperationException) { }
                    });
                });
            }
        } finally { homeShelves.ResumeLayout(true); }
    }

    private void LayoutHome() {
        // The guard blocks re-entry from layout events raised inside this method. It also freezes
        // the grid during a drag, so dragged tiles keep their preview positions.
        if (layingOutHome || homeShelves.IsDisposed || movingTile != null) return;
        layingOutHome = true;
        try {
            Point scrollPosition = homeShelves.AutoScrollPosition;
            // AutoScroll is off while tiles are placed at unscrolled coordinates (Point.Empty),
            // and the saved position is restored afterwards.
            homeShelves.AutoScroll = false;
            // Cells are 198 pixels wide after a 24-pixel margin and room for a vertical scroll
            // bar. For example, a width of 1000 with a 17-pixel bar gives 959 / 198 = 4 columns.
            // There are never fewer than 2.
            int columns = Math.Max(2, (homeShelves.Width - 24 - SystemInformation.VerticalScrollBarWidth) / 198);
            if (columns != homeColumns || homeSlotsNeedLayout){ homeColumns = columns; RestoreHomeSlots(); homeSlotsNeedLayout = false; }
            int occupied = homeEntries.Count == 0 ? -1 : homeEntries.Max(delegate(HomeEntry item) { return item.Slot; });
            foreach (HomeEntry entry in homeEntries) entry.Tile.Bounds = HomeBounds(entry, entry.Slot, Point.Empty);
            // Scroll height covers every row up to the highest occupied slot. For example, highest
            // slot 9 with 4 columns gives 9 / 4 + 1 = 3 rows, so 3 * 198 + 16 = 610 pixels. An
            // empty grid gets 0.
            homeShelves.AutoScrollMinSize = new Size(0, occupied < 0 ? 0 : (occupied / homeColumns + 1) * 198 + 16);
            homeShelves.AutoScroll = true;
            homeShelves.PerformLayout();
            // The getter returns negative offsets, but the setter takes positive ones, hence the
            // negation.
            homeShelves.AutoScrollPosition = new Point(-scrollPosition.X, -scrollPosition.Y);
            homeSelectAll.Enabled = homeEntries.Count > 0;
        } finally { layingOutHome = false; }
    }
    /// <summary>
    /// Slots fill row by row. With 4 columns, slot 5 is column 1, row 1, at (12 + 198, 8 + 198) =
    /// (210, 206) before the scroll offset.
    /// </summary>
    private Point HomeSlotPoint(int slot, Point scroll) {
        return new Point(12 + (slot % homeColumns) * 198 + scroll.X,
            8 + (slot / homeColumns) * 198 + scroll.Y);
    }
    private Rectangle HomeBounds(HomeEntry entry, int slot, Point scroll) {
        // A tile spanning n slots is n * 198 - 8 wide, which leaves an 8-pixel gap before the next
        // cell. Height is always 190.
        return new Rectangle(HomeSlotPoint(slot, scroll), new Size(entry.Span * 198 - 8, 190));
    }
    private static bool HomeOverlap(HomeEntry item, HomeEntry moving, int target) {
        // Half-open interval test in linear slot numbers. For example, item at slot 3 with span 2
        // covers 3–4; a span-1 tile at target 4 gives 3 < 5 and 4 < 5, so they overlap, while
        // target 5 would not.
        return item.Slot < target + moving.Span && target < item.Slot + item.Span;
    }
    private void MoveHomeTile(HomeEntry entry, Point screen) {
        // Ignores moves from any tile other than the one whose DragStarted set movingTile.
        if (movingTile != entry) return;
        Point client = homeShelves.PointToClient(screen);
        int highest = homeEntries.Max(delegate(HomeEntry item) { return item.Slot; });
        // Rows allowed for a drop cover at least the row after the highest slot, or every row
        // visible in the viewport. They are capped so that rows times columns stays within 8192
        // slots.
        int maxRows = Math.Min(8192 / homeColumns, Math.Max(highest / homeColumns + 1,
            (-homeShelves.AutoScrollPosition.Y + homeShelves.Height - 8) / 198));
        Rectangle clientArea = homeShelves.ClientRectangle;
        // Outside the panel there is no drop target, so FinishHomeMove will only snap the tiles
        // back.
        if (!clientArea.Contains(client)) {
            homeTarget = -1;
            foreach (HomeEntry item in homeEntries) item.Tile.DropTarget = false;
            homeShelves.Invalidate();
            return;
        }
        // Within 22 pixels of the top or bottom edge, each move scrolls 20 pixels that way, never
        // above 0.
        if (homeShelves.VerticalScroll.Visible && (client.Y < 22 || client.Y > clientArea.Bottom - 22)) {
            int scroll = Math.Max(0, -homeShelves.AutoScrollPosition.Y + (client.Y < 22 ? -20 : 20));
            homeShelves.AutoScrollPosition = new Point(-homeShelves.AutoScrollPosition.X, scroll);
        }
        Point scrollPosition = homeShelves.AutoScrollPosition;
        int oldColumn = entry.Slot % homeColumns, oldRow = entry.Slot / homeColumns;
        // DragStarted has already selected the entry, so the selection is non-empty. maxColumn is
        // an exclusive end column that includes each member's span.
        int minColumn = selectedHomeEntries.Min(delegate(HomeEntry item) { return item.Slot % homeColumns; });
        int maxColumn = selectedHomeEntries.Max(delegate(HomeEntry item) { return item.Slot % homeColumns + item.Span; });
        int minRow = selectedHomeEntries.Min(delegate(HomeEntry item) { return item.Slot / homeColumns; });
        int maxRow = selectedHomeEntries.Max(delegate(HomeEntry item) { return item.Slot / homeColumns; });
        int grabColumn = homeGrab.X / 198;
        // Clamped so that the whole group stays inside the grid. For example, with 4 columns and a
        // dragged tile in column 1 of a group covering columns 1–2 (maxColumn 3), targetColumn can
        // range from 0 to 4 - 3 + 1 = 2.
        int targetColumn = Math.Max(oldColumn - minColumn, Math.Min(homeColumns - maxColumn + oldColumn,
            (client.X - 12 - scrollPosition.X) / 198 - grabColumn));
        int targetRow = Math.Max(oldRow - minRow, Math.Min(maxRows, (client.Y - 8 - scrollPosition.Y) / 198));
        int candidateTarget = targetRow * homeColumns + targetColumn;
        // The left side is the group's last slot after the move: its bottom row times columns plus
        // the shifted exclusive end column minus one. If that passes 8192, the drop is refused.
        homeTarget = (targetRow + maxRow - oldRow) * homeColumns + maxColumn + targetColumn - oldColumn - 1 <= 8192
            ? candidateTarget : -1;
        // Only on Home are drops onto other tiles refused. In other sections, overlapped tiles get
        // new slots in FinishHomeMove.
        if (viewSection == 0 && homeTarget >= 0 && HomeDropConflicts(homeTarget - entry.Slot)) homeTarget = -1;
        int shift = homeTarget - entry.Slot;
        // Highlights each unselected tile that a selected member would cover at its shifted slot.
        // With no valid target, nothing is highlighted.
        foreach (HomeEntry item in homeEntries) if (!selectedHomeEntries.Contains(item))
            item.Tile.DropTarget = homeTarget >= 0 && selectedHomeEntries.Any(delegate(HomeEntry member) {
                return HomeOverlap(item, member, member.Slot + shift);
            });
        Point oldOrigin = HomeSlotPoint(entry.Slot, scrollPosition);
        // The grabbed tile's pixel displacement from its own slot is applied to every selected
        // tile, so the group keeps its shape while following the pointer.
        Size offset = new Size(client.X - homeGrab.X - oldOrigin.X, client.Y - homeGrab.Y - oldOrigin.Y);
        foreach (HomeEntry selected in selectedHomeEntries) selected.Tile.Location = HomeSlotPoint(selected.Slot, scrollPosition) + offset;
        homeShelves.Invalidate();
    }
    private bool HomeDropConflicts(int shift) {
        return homeEntries.Any(delegate(HomeEntry item) {
            // Same overlap rule as the highlight in MoveHomeTile, applied to every unselected
            // entry.
            return !selectedHomeEntries.Contains(item) && selectedHomeEntries.Any(delegate(HomeEntry member) {
                return HomeOverlap(item, member, member.Slot + shift);
            });
        });
    }

    private void FinishHomeMove(HomeEntry entry, bool apply) {
        if (movingTile != entry) return;
        int target = homeTarget;
        // Drag state is cleared first, because LayoutHome returns early while movingTile is set
        // and the final call would otherwise do nothing.
        movingTile = null; homeTarget = -1; homeShelves.Invalidate();
        foreach (HomeEntry tile in homeEntries) tile.Tile.DropTarget = false;
        if (apply && target >= 0 && target != entry.Slot) {
            // In shelf overview, sort is reset to 0 so that the manual slots take effect.
            // previousSort lets a failed save put it back.
            int previousSort = shelfSort; if (ShelfOverview) shelfSort = 0;
            // Snapshots taken in homeEntries order, so the rollback below can restore each entry
            // by index.
            int[] savedSlots = homeEntries.Select(delegate(HomeEntry item) { return item.SavedSlot; }).ToArray();
            int[] oldSlots = homeEntries.Select(delegate(HomeEntry item) { return item.Slot; }).ToArray();
            int shift = target - entry.Slot;
            HomeEntry[] moved = homeEntries.Where(delegate(HomeEntry item) {
                return !selectedHomeEntries.Contains(item) && selectedHomeEntries.Any(delegate(HomeEntry member) {
                    return HomeOverlap(item, member, member.Slot + shift);
                });
            }).OrderBy(delegate(HomeEntry item) { return item.Slot; }).ToArray();
            var reserved = new HashSet<int>();
            // Every entry that stays is reserved first: selected ones at their shifted slot, the
            // rest where they are. Displaced entries therefore cannot land on either.
            foreach (HomeEntry item in homeEntries.Except(moved))
                ReserveHomeSlot(item, selectedHomeEntries.Contains(item) ? item.Slot + shift : item.Slot, reserved);
            // origin is read before the shift changes entry.Slot. Displaced tiles are re-placed
            // relative to the dragged tile's former slot.
            int origin = entry.Slot; foreach (HomeEntry item in selectedHomeEntries) item.Slot += shift;
            foreach (HomeEntry item in moved) {
                // Displaced entries are placed in slot order, and each one reserves its slot right
                // away, so later ones cannot take it.
                item.Slot = FindHomeSlot(item, origin, reserved); ReserveHomeSlot(item, item.Slot, reserved);
            }
            foreach (HomeEntry item in homeEntries) item.SavedSlot = item.Slot;
            // SavedSlot is updated before saving, so the catalog is written with the new layout.
            // If saving fails, both slot arrays and the sort are rolled back, and LayoutHome
            // redraws the old arrangement.
            try { Catalog.Save(path, catalog); }
            catch (Exception error) {
                for (int index = 0; index < homeEntries.Count; index++) {
                    HomeEntry item = homeEntries[index]; item.SavedSlot = savedSlots[index]; item.Slot = oldSlots[index];
                }
                shelfSort = previousSort;
                MessageBox.Show(this, error.Message, T("Не удалось сохранить раскладку", "Could not save layout"));
            }
        }
        LayoutHome();
    }
    private void OpenHomeShelf(Shelf shelf) {
        if (!ShowingShelfTiles || storingBooks) return;
        // Recording the current section in shelfOrigin lets GoBack return here instead of walking
        // sectionHistory.
        RememberShelfScroll(); shelfOrigin = viewSection;
        // refreshingShelves is set only while the list selection changes and is cleared even if
        // that throws.
        try { refreshingShelves = true; list.SelectedItem = shelf; } finally { refreshingShelves = false; }
        ShowSection(2);
    }

    // --- Escape and side mouse buttons ---------------------------------------
    private bool GoBack() {
        // Checks run in priority order: the PDF viewer, then busy states that block going back,
        // then settings, picker, shelf origin and history. Returns true only when something was
        // closed or changed.
        if (pdfViewer != null) { ClosePdfViewer(); return true; }
        if (storingBooks || dragPreview != null || movingTile != null) return false;
        if (settingsPage.Visible) { CloseSettingsPage(); return true; }
        if (PickingShelfBooks) { ReturnToPickerShelf(); return true; }
        if (shelfOrigin >= 0) { SetSection(shelfOrigin); return true; }
        // History entries equal to the current section are popped and skipped, so repeated visits
        // never produce a no-op step.
        while (sectionHistory.Count > 0) {
            int backIndex = sectionHistory.Count - 1;
            int previous = sectionHistory[backIndex]; sectionHistory.RemoveAt(backIndex);
            if (previous != viewSection) { SetSection(previous); return true; }
        }
        // With nothing left to go back to, the back button is hidden and the toolbar is re-laid
        // out without it.
        backToShelfTiles.Hide(); LayoutReferenceChrome();
        return false;
    }
    private bool HandleLibraryKey(Keys key, Control source) {
        if (!Enabled || source == null || source.FindForm() != this) return false;
        // Browser Back and Alt+Left always navigate back, even from text fields.
        if (key == Keys.BrowserBack || key == (Keys.Alt | Keys.Left)) return GoBack();
        ComboBox selector = source as ComboBox ?? source.Parent as ComboBox;
        // Text boxes, open drop-downs and editable combo boxes keep Backspace, Delete and Ctrl+A
        // for their own editing.
        if (source is TextBoxBase || selector != null && (selector.DroppedDown || selector.DropDownStyle != ComboBoxStyle.DropDownList)) return false;
        // While a PDF is open, only Backspace is handled here.
        if (pdfViewer != null) return key == Keys.Back && GoBack();
        if (key == Keys.Back) return GoBack();
        if (key == (Keys.Control | Keys.A) && viewSection == 0 && !settingsPage.Visible) { SelectAllHomeEntries(); return true; }
        return key == Keys.Delete && !settingsPage.Visible && !deleteDialogOpen && DeleteSelection();
    }
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        // The message's window may be a child without a Control wrapper. In that case the focused
        // control stands in as the key's source.
        Control source = Control.FromChildHandle(message.HWnd) ?? ActiveControl;
        if (HandleLibraryKey(keyData, source)) return true;
        return base.ProcessCmdKey(ref message, keyData);
    }
    public bool PreFilterMessage(ref Message message) {
        Control source = Control.FromChildHandle(message.HWnd);
        if (source == null || source.FindForm() != this || !Enabled) return false;
        if (IsBackMessage(message)) return GoBack();
        // 0x20A is WM_MOUSEWHEEL. lParam holds signed screen x and y in its low and high words.
        // wParam's high word is the wheel delta, and flag 8 in its low word is MK_CONTROL.
        if (pdfViewer != null && message.Msg == 0x20A) {
            long wheelMessage = message.LParam.ToInt64();
            Point wheelPoint = new Point((short)wheelMessage, (short)(wheelMessage >> 16));
            long modifiers = message.WParam.ToInt64();
            if (pdfViewer.HandleDocumentWheel((short)(modifiers >> 16), wheelPoint, (modifiers & 8) != 0)) return true;
        }
        // Only WM_KEYDOWN (0x100) and WM_SYSKEYDOWN (0x104) reach the key handling.
        if (message.Msg != 0x100 && message.Msg != 0x104) return false;
        Keys key = (Keys)message.WParam.ToInt32() | ModifierKeys;
        bool repeated = (message.LParam.ToInt64() & 0x40000000) != 0;
        // Bit 30 of lParam marks an auto-repeated key. A held Delete outside text inputs is
        // swallowed after the first press, so it deletes only once.
        return key == Keys.Delete && repeated && !(source is TextBoxBase || source is ComboBox) || HandleLibraryKey(key, source);
    }
    private static bool IsBackMessage(Message message) {
        // WM_XBUTTONUP (0x20C) with XBUTTON1 in wParam's high word, or WM_APPCOMMAND (0x319) whose
        // command, the high word of lParam without its top four device bits, is 1
        // (APPCOMMAND_BROWSER_BACKWARD).
        return message.Msg == 0x20C && (message.WParam.ToInt64() >> 16 & 0xFFFF) == 1
            || message.Msg == 0x319 && (message.LParam.ToInt64() >> 16 & 0xFFF) == 1;
    }

    private void LayoutSidebar() {
        // Skips the layout until the last navigation button exists and the page has a width.
        if (navigation[navigation.Length - 1] == null || libraryPage.Width <= 0) return;
        // Scale follows the smaller of width/1080 and (height+36)/600, clamped to 1.0–1.6. For
        // example, 1620 by 864 gives 1.5 both ways, so the sidebar is 297 pixels wide.
        double scale = Math.Max(1.0, Math.Min(1.6, Math.Min(libraryPage.Width / 1080.0, (libraryPage.Height + 36) / 600.0)));
        int width = (int)Math.Round(198 * scale);
        // Nothing is rebuilt when the rounded width is unchanged, which avoids creating a new font
        // on every resize.
        if (sidebarNavFont != null && libraryPage.ColumnStyles[0].Width == width) return;
        // Recomputed from the rounded width so that fonts, margins and icons match the column
        // exactly.
        scale = width / 198.0;
        Font oldFont = sidebarNavFont;
        sidebarNavFont = UiFont((float)(10.5 * scale), FontStyle.Regular);
        libraryPage.SuspendLayout(); navPanel.SuspendLayout();
        try {
            libraryPage.ColumnStyles[0].Width = width;
            navPanel.Height = 5 * (int)Math.Round(38 * scale);
            foreach (Button button in navigation) { ReferenceButton nav = (ReferenceButton)button;
                int horizontal = (int)Math.Round(10 * scale); nav.Margin = new Padding(horizontal, 1, horizontal, 1);
                nav.Padding = new Padding((int)Math.Round(12 * scale), 0, 0, 0);
                nav.IconSize = (int)Math.Round(20 * scale); nav.IconGap = (int)Math.Round(12 * scale);
                nav.Font = sidebarNavFont; }
        } finally { navPanel.ResumeLayout(); libraryPage.ResumeLayout(); if (oldFont != null) oldFont.Dispose(); }
    }
    // Maximizing sets MaximizedBounds to the current screen's work area, so the
    // window stays off the taskbar.
    private void ToggleMaximize() {
        Screen screen = Screen.FromControl(this);
        // MaximizedBounds is relative to the monitor's own origin, so the work area is offset by
        // the screen position. For example, a monitor at x=1920 with a 48-pixel taskbar on the
        // left gives x=48.
        MaximizedBounds = new Rectangle(screen.WorkingArea.Location - (Size)screen.Bounds.Location, screen.WorkingArea.Size);
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        if (books.Visible) LayoutBookCards();
    }
    private void LayoutHeading() {
        if (countBadge == null) return;
        bool shelfOpen = addToOpenShelf != null && addToOpenShelf.Visible;
        bool pickingBooks = confirmShelfBooks != null && confirmShelfBooks.Visible;
        const int actionWidth = 210, spacing = 8;
        // The badge is at least 28 pixels wide, or its text width plus 10.
        int badge = Math.Max(28, TextRenderer.MeasureText(countBadge.Text, countBadge.Font).Width + 10);
        // When an add or confirm button is shown, room is kept for it, the badge and spacing, plus
        // 207 pixels in picker row view for the sort button. Otherwise 230 pixels are reserved.
        int actionArea = shelfOpen || pickingBooks ? actionWidth + badge + spacing * 4 + (pickingBooks && showRows ? 207 : 0) : 230;
        // The title is at least 102 pixels and at most the remaining width, which itself never
        // drops below 60. A long title can be clipped but never collapses.
        int title = Math.Min(Math.Max(102, TextRenderer.MeasureText(heading.Text, heading.Font).Width + 6), Math.Max(60, headingHost.Width - actionArea));
        heading.Bounds = new Rectangle(0, 0, title, 46);
        countBadge.Bounds = new Rectangle(title + 6, 10, badge, 26);
        homeSelectAll.SetBounds(countBadge.Right + spacing + 4, 6, 112, 34);
        homeRemoveSelected.SetBounds(homeSelectAll.Right + spacing, 6, 158, 34);
        if (shelfOpen) addToOpenShelf.Bounds = new Rectangle(countBadge.Right + spacing * 3, 6, actionWidth, 34);
        if (pickingBooks) confirmShelfBooks.Bounds = new Rectangle(countBadge.Right + spacing + 4, 6, actionWidth, 34);
        shelfDetail.Bounds = new Rectangle(431, 45, Math.Max(0, headingHost.Width - 431), 30);
        Region oldRegion = countBadge.Region;
        // Rounds the badge with radius 15. The previous region is disposed after the new one is
        // assigned.
        using (GraphicsPath badgePath = ReferenceDrawing.Round(countBadge.ClientRectangle, 15)) countBadge.Region = new Region(badgePath);
        if (oldRegion != null) oldRegion.Dispose();
    }
    private void LayoutReferenceChrome() {
        // The guard prevents re-entry and skips the layout until the main controls have been
        // created.
        if (arrangingChrome || mainLayout == null || add == null || viewButtons[1] == null) return;
        arrangingChrome = true;
        try {
            mainLayout.SuspendLayout();
            bool shelfDetail = viewSection == 2 && !ShelfOverview;
            bool rows = showRows && !ShowingShelfTiles;
            bool chrome = ShowingShelfTiles || rows || PickingShelfBooks || viewSection == 2 || viewSection == 3;
            // Row 1 is 83 pixels when a single shelf is open, because of the extra rename, pin and
            // remove line. It is 46 pixels for the plain heading and 0 when no heading is shown.
            mainLayout.RowStyles[1].Height = shelfDetail ? 83 : (chrome ? 46 : 0);
            mainLayout.RowStyles[2].Height = rows ? 32 : 0;
            headingHost.Visible = chrome;
            books.Padding = Padding.Empty; books.Margin = Padding.Empty; books.Dock = DockStyle.Fill;
            rowHeader.Visible = rows;
            int width = toolbar.ClientSize.Width;
            const int addWidth = 143;
            viewButtons[1].Bounds = new Rectangle(width - 45, 11, 33, 34);
            viewButtons[0].Bounds = new Rectangle(width - 83, 11, 33, 34);
            int homeLeft = backToShelfTiles.Visible ? 103 : 13;
            // The two Home buttons share the width left after margins and right-side controls,
            // clamped to 142–208 pixels each.
            int homeButtonWidth = Math.Min(208, Math.Max(142, (width - homeLeft - 172) / 2));
            homeAddBook.Bounds = new Rectangle(homeLeft, 11, homeButtonWidth, 34);
            homeAddShelf.Bounds = new Rectangle(homeLeft + homeButtonWidth + 8, 11, homeButtonWidth, 34);
            add.Bounds = new Rectangle(ShowingShelfTiles ? width - 155 : width - 238, 11, addWidth, 34);
            createShelf.Bounds = new Rectangle(homeLeft, 11, 149, 34);
            storeShelfBooks.Bounds = new Rectangle(homeLeft + 157, 11, 181, 34);
            backToShelfTiles.Bounds = new Rectangle(13, 11, 82, 34);
            rename.Bounds = new Rectangle(0, 45, 135, 30);
            pinShelf.Bounds = new Rectangle(143, 45, 155, 30);
            remove.Bounds = new Rectangle(306, 45, 117, 30);
            filterButton.Bounds = new Rectangle(ShelfOverview ? width - 200 : width - 280, 11, 35, 34);
            int searchLeft = homeLeft;
            searchHost.Bounds = new Rectangle(searchLeft, 11, Math.Max(10, width - 291 - searchLeft), 34);
            Panel sortHost = rows ? headingHost : footerHost;
            // The sort button moves into the heading in row view and into the footer otherwise. It
            // is re-added only when its parent actually changes.
            if (sortButton.Parent != sortHost) sortHost.Controls.Add(sortButton);
            sortButton.Visible = !ShowingShelfTiles;
            sortButton.BackColor = sortHost.BackColor;
            sortButton.Bounds = new Rectangle(Math.Max(0, sortHost.Width - 207), rows ? 8 : 2, 194, 29);
            LayoutFooter();
            LayoutHeading();
            mainLayout.ResumeLayout();
        } finally { arrangingChrome = false; }
    }
    private int BookInset { get { return showRows ? 0 : 26; } }
    private static int ShelfColumns(int available, bool maximized) {
        // When not maximized, covers per row grow by one per 130 pixels beyond 836, from 5 up to
        // 8. The count is also limited by 76-pixel columns. For example, 1100 pixels gives min(7,
        // 1081 / 76 = 14) = 7 with a 17-pixel scroll bar.
        int cover = maximized ? 8 : Math.Min(8, 5 + Math.Max(0, available - 836) / 130);
        return Math.Min(cover, Math.Max(1, (available - SystemInformation.VerticalScrollBarWidth - 2) / 76));
    }
}
