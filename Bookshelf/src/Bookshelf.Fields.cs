/*
 * Holds the main window's state and wires its event handlers: colours, controls, timers, selection
 * sets and the pending shelf edits that the rest of the partial class shares. Most handlers only
 * reset a timer or forward to a helper. Scroll, resize and search events restart short debounce
 * timers, and covers or results load when those timers fire. Book-card layout works out the grid
 * cell size once, and BookSlot turns a card index into a position from that cell. Online updates
 * run on the thread pool, and a flag keeps two checks from overlapping. Book storing is guarded by
 * storingBooks, which also blocks closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

partial class Bookshelf : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter {
	static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb (153, 94, 61);
	static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb (42, 37, 33);
	static readonly System.Drawing.Color Paper = System.Drawing.Color.FromArgb (250, 243, 237);
	static readonly System.Drawing.Color CardPaper = System.Drawing.Color.FromArgb (252, 246, 240);
	static readonly System.Drawing.Color SidebarColor = System.Drawing.Color.FromArgb (244, 232, 222);
	static readonly System.Drawing.Color Input = System.Drawing.Color.FromArgb (255, 253, 250);
	/// <summary>
	/// Allowed values for card scaling, listed in ascending order from 75 to 150.
	/// </summary>
	static readonly int[] CardScales = {75, 90, 100, 115, 130, 150};

	readonly ShelfList list = new ShelfList ();
	readonly System.Windows.Forms.Panel books = new System.Windows.Forms.Panel ();
	readonly System.Windows.Forms.Panel homeShelves = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true };
	readonly System.Windows.Forms.Panel rowHeader = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Paper };
	readonly System.Windows.Forms.Label heading = new System.Windows.Forms.Label (), shelfDetail = new System.Windows.Forms.Label (), status = new System.Windows.Forms.Label ();
	readonly System.Windows.Forms.TextBox search = new System.Windows.Forms.TextBox ();
	readonly System.Windows.Forms.Timer searchDelay = new System.Windows.Forms.Timer { Interval = 250 }, coverDelay = new System.Windows.Forms.Timer { Interval = 120 },
		dragTracking = new System.Windows.Forms.Timer { Interval = 15 }, cardMotion = new System.Windows.Forms.Timer { Interval = 15 },
		dropFlash = new System.Windows.Forms.Timer { Interval = 30 }, updateTimer = new System.Windows.Forms.Timer ();
	readonly System.Windows.Forms.ToolTip hints = new System.Windows.Forms.ToolTip ();
	readonly System.Windows.Forms.ContextMenuStrip bookMenu = new System.Windows.Forms.ContextMenuStrip ();
	readonly System.Windows.Forms.Button[] navigation = new System.Windows.Forms.Button[5], viewButtons = new System.Windows.Forms.Button[2];
	/// <summary>
	/// These sets hold file paths and compare them case-insensitively, so the same file spelled
	/// with different casing counts once in the selection, the drop flash and the cover requests.
	/// </summary>
	readonly HashSet<string> selectedBooks = new HashSet<string> (StringComparer.OrdinalIgnoreCase), droppedFiles = new HashSet<string> (StringComparer.OrdinalIgnoreCase),
		requestedCovers = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
	readonly HashSet<HomeEntry> selectedHomeEntries = new HashSet<HomeEntry> ();
	readonly Dictionary<BookCardPanel, System.Drawing.Point> motionStarts = new Dictionary<BookCardPanel, System.Drawing.Point> ();
	readonly Dictionary<BookCardPanel, int> motionSlots = new Dictionary<BookCardPanel, int> ();
	readonly System.Diagnostics.Stopwatch motionClock = new System.Diagnostics.Stopwatch (), dropAnimation = new System.Diagnostics.Stopwatch ();
	readonly List<int> sectionHistory = new List<int> ();
	/// <summary>
	/// One sort slot for each of the four sections that ShowFirstSection through ShowFourthSection
	/// navigate to.
	/// </summary>
	readonly int[] sectionSort = new int[4];
	readonly ShelfTitleChanges pendingShelfTitles = new ShelfTitleChanges ();
	readonly HashSet<ShelfPathChange> pendingShelfPaths = new HashSet<ShelfPathChange> ();
	List<HomeEntry> homeEntries = new List<HomeEntry> ();
	List<string> lastAdded = new List<string> ();
	BookCatalog catalog;
	string path, bookDirectory, customCoverDirectory, authorFilter = "", genreFilter = "";
	string[] sortOptions, draggedBooks;
	CoverRenderer covers;
	AppPalette palette;
	Viewer pdfViewer;
	System.Windows.Forms.Control focusBeforePdf;
	ShelfList dropShelfList;
	ReferenceButton filterButton;
	SortButton sortButton;
	LibraryCheckBox selectAll;
	BookDragPreview dragPreview;
	BookSelectionFrame selectionFrame, homeSelectionFrame;
	BookCardPanel[] dragCards;
	Shelf draggedShelf, dropShelf;
	HomeEntry movingTile;
	HashSet<string> selectionBase;
	HashSet<HomeEntry> homeSelectionBase;
	System.Windows.Forms.TableLayoutPanel mainLayout, libraryPage, navPanel;
	System.Windows.Forms.Panel libraryContent, sidebar, settingsPage, toolbar, searchHost, headingHost, footerHost, importPanel, dropShelfPicker;
	System.Windows.Forms.Label searchCue, countBadge, bookCountStatus, shelfCountStatus, favoriteStatus, importCount, importFile, dropShelfCaption;
	System.Windows.Forms.ProgressBar importBar;
	System.Windows.Forms.Button add, rename, remove, pinShelf, addToOpenShelf, confirmShelfBooks, homeAddBook, homeAddShelf, homeSelectAll, homeRemoveSelected,
		createShelf, storeShelfBooks, backToShelfTiles;
	System.Drawing.Font bookCardFont, sidebarNavFont;
	System.Drawing.Image shelfTexture;
	System.Drawing.Bitmap shelfRowBitmap;
	System.Drawing.Size bookCell;
	System.Drawing.Point selectionStart, homeSelectionStart, homeGrab, homeScroll, shelvesScroll;
	float cardScale;
	/// <summary>
	/// A value of -1 in dropBoundary, shelfOrigin, shelfPickerIndex, shelfPickerOrigin and
	/// homeTarget means unset; PickingShelfBooks tests shelfPickerIndex against this.
	/// </summary>
	int themeIndex, viewSection, sortIndex, shelfSort, bookColumns = 1, homeColumns, dropBoundary = -1, lastDragScroll, coverGeneration, homeCoverGeneration,
		shelfOrigin = -1, shelfPickerIndex = -1, shelfPickerOrigin = -1, homeTarget = -1;
	bool storingBooks, showRows, refreshingShelves, updatingSelection, deleteDialogOpen, creatingShelf, arrangingCards, arrangingChrome,
		layingOutHome, homeSlotsNeedLayout, shelfChangesPaused, updateCheckedAtStartup;
	System.DateTime lastShelfWrite;

	/// <summary>
	/// Reads straight through to the catalog, so it must not be used before catalog is assigned.
	/// </summary>
	List<Shelf> shelves { get { return catalog.Shelves; } }
	Shelf Current { get { return list.SelectedItem as Shelf; } }
	bool PickingShelfBooks { get { return shelfPickerIndex >= 0; } }

	sealed class ShelfTitleChange {
		internal string OldTitle, NewTitle;
		internal bool WriteBack;
	}

	sealed class ShelfPathChange {
		internal string OldPath;
	}

	/// <summary>
	/// Pending title edits keyed by string, with a helper that removes entries matching a
	/// predicate.
	/// </summary>
	sealed class ShelfTitleChanges : Dictionary<string, ShelfTitleChange> {
		internal void RemoveWhere (Func<KeyValuePair<string, ShelfTitleChange>, bool> match) {
			// Matches are copied with ToArray before removal, because removing from a Dictionary
			// while enumerating it throws.
			foreach (var item in this.Where (match).ToArray ()) Remove (item.Key);
		}
	}

	void LayoutBookCards () {
		// arrangingCards blocks re-entry when the layout calls below raise resize events that lead
		// back here.
		if (arrangingCards || books.IsDisposed) return;
		// A drag in progress is cancelled rather than dropped, since its slot positions are about
		// to change.
		if (dragPreview != null) EndBookDrag (false);
		arrangingCards = true;
		books.SuspendLayout ();
		try {
			cardMotion.Stop ();
			var cards = books.Controls.OfType<BookCardPanel> ().ToArray ();
			int rowHeight = showRows ? 46 : GridRowHeight;
			// AutoScrollPosition.Y is zero or negative, so this is the current scroll distance; it
			// is restored once the new scroll size is set.
			int topOffset = Math.Max (0, -books.AutoScrollPosition.Y);
			// AutoScroll is switched off during placement, so cards are positioned from an origin
			// of Point.Empty with no scroll offset.
			books.AutoScroll = false;
			// Measure the grid before choosing its column count: reserving scroll space first can
			// make a row fit while its right edge is barely clipped.
			int availableWidth = Math.Max (1, books.Width - (showRows ? 0 : 46));
			bookColumns = showRows ? 1 : ShelfColumns (availableWidth, WindowState == System.Windows.Forms.FormWindowState.Maximized);
			// Ceiling division: 10 cards in 4 columns gives (10 + 3) / 4 = 3 rows.
			int rowCount = (cards.Length + bookColumns - 1) / bookColumns;
			// When the rows overflow the visible height, a vertical scrollbar will appear, so its
			// width is taken from the space before the cell width is worked out.
			if (rowCount * rowHeight > books.ClientSize.Height)
				availableWidth = Math.Max (1, availableWidth - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
			// For example, 802 pixels of space and 4 columns give cells (802 - 2) / 4 = 200 wide;
			// the cell width never drops below 1.
			bookCell = new System.Drawing.Size (Math.Max (1, (availableWidth - 2) / bookColumns), rowHeight);
			for (int i = 0; i < cards.Length; i++) {
				cards [i].Bounds = new System.Drawing.Rectangle (BookSlot (i, System.Drawing.Point.Empty), bookCell);
				cards [i].LayoutCard (cardScale);
			}
			foreach (var label in books.Controls.OfType<System.Windows.Forms.Label> ())
				label.Location = new System.Drawing.Point (BookInset + 12, 15);
			// Only the height is declared, so the panel scrolls vertically and never horizontally.
			books.AutoScrollMinSize = new System.Drawing.Size (0, rowCount * rowHeight);
			books.AutoScroll = true;
			books.PerformLayout ();
			books.AutoScrollPosition = new System.Drawing.Point (0, topOffset);
			rowHeader.Invalidate ();
			books.Invalidate ();
		}
		finally { books.ResumeLayout (true); arrangingCards = false; }
	}

	System.Drawing.Point BookSlot (int index) { return BookSlot (index, books.AutoScrollPosition); }
	System.Drawing.Point BookSlot (int index, System.Drawing.Point offset) {
		// Column is index % bookColumns and row is index / bookColumns. With 4 columns and 200x46
		// cells, index 5 lands at BookInset + 200 across and 46 down, plus the scroll offset.
		return new System.Drawing.Point (BookInset + (index % bookColumns) * bookCell.Width + offset.X, (index / bookColumns) * bookCell.Height + offset.Y);
	}

	protected override void WndProc (ref System.Windows.Forms.Message m) {
		// A back message that GoBack handles is marked with result 1 and never reaches default
		// processing.
		if (Enabled && IsBackMessage (m) && GoBack ()) { m.Result = new System.IntPtr (1); return; }
		base.WndProc (ref m);
		// Only the Windows hit-test message (0x84) is adjusted, and only for a normal,
		// non-maximized window on Windows NT.
		if (m.Msg != 0x84 || WindowState != System.Windows.Forms.FormWindowState.Normal || System.Environment.OSVersion.Platform != System.PlatformID.Win32NT) return;
		long lparam = m.LParam.ToInt64 ();
		// The screen coordinates come packed into LParam as two signed 16-bit halves; casting to
		// short keeps negative values on monitors left of or above the primary one.
		var point = PointToClient (new System.Drawing.Point ((short) (lparam & 0xffff), (short) ((lparam >> 16) & 0xffff)));
		bool left = point.X < 6, right = point.X >= Width - 6, top = point.Y < 6, bottom = point.Y >= Height - 6;
		// A point within 6 pixels of an edge returns that edge's or corner's code in place of the
		// default result, so the strip works as a resize border. Corners are checked before sides,
		// and 0 leaves the default untouched.
		int code = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
		if (code != 0) m.Result = new System.IntPtr (code);
	}

	void InitializeOnlineUpdates () {
		// When the protocol setting is not the system default (0), TLS 1.2 is forced for the
		// update requests.
		if (System.Net.ServicePointManager.SecurityProtocol != 0) System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		updateTimer.Interval = 12000;
		updateTimer.Tick += (sender, args) => {
			// The first tick fires 12 seconds after the form is shown, and the interval then
			// switches to one hour. Timer checks pass manual = false, so they stay silent unless
			// an update is found.
			if (!updateCheckedAtStartup) { updateCheckedAtStartup = true; updateTimer.Interval = 3600000; }
			CheckOnlineUpdates (false);
		};
		Shown += (sender, args) => updateTimer.Start ();
	}
	void AddUpdateButton (System.Windows.Forms.Panel fields) {
		var update = ActionButton (T ("Проверить обновления", "Check for updates"), false, () => CheckOnlineUpdates (true));
		update.SetBounds (157, 170, 224, 34);
		fields.Controls.Add (update);
	}
	System.Diagnostics.ProcessStartInfo pendingUpdate;
	bool checkingUpdates;
	async void CheckOnlineUpdates (bool manual) {
		// Stops a timer tick and a button click from starting two checks at once; finally always
		// clears the flag again.
		if (checkingUpdates) return;
		checkingUpdates = true;
		try {
			LibraryUpdateFeed feed;
			// The update channel settings are read from an embedded resource and not from a file
			// on disk.
			using (var channel = System.Reflection.Assembly.GetExecutingAssembly ().GetManifestResourceStream ("update-channel.xml"))
				feed = LibraryUpdateFeed.ReadConfiguration (channel);
			// Runs the network check off the UI thread. A null result means no release newer than
			// the running version.
			var release = await System.Threading.Tasks.Task.Run (() => feed.Check (Version.Parse (LibraryVersion.Number)));
			if (release == null) {
				if (manual) System.Windows.Forms.MessageBox.Show (this, T ("Установлена последняя версия «Библиотеки».", "The library is up to date."), Text);
				return;
			}
			string question = T ("Доступна новая версия «Библиотеки»: ", "A new version of the library is available: ") + release.Version
				+ (release.Notes.Length > 0 ? "\n\n" + release.Notes : "")
				+ T ("\n\nУстановить её? «Библиотека» закроется на время установки.", "\n\nInstall it? The library will close while it installs.");
			if (System.Windows.Forms.MessageBox.Show (this, question, Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
			// Once the user has agreed to install, any later download failure is reported even if
			// the check itself was automatic.
			manual = true;
			string installer = await System.Threading.Tasks.Task.Run (() => feed.Download (release));
			// The installer gets the current process id after its flag. The start info is only
			// stored in pendingUpdate here, and the form is then closed.
			pendingUpdate = new System.Diagnostics.ProcessStartInfo (installer, "--after-library-exit " + System.Diagnostics.Process.GetCurrentProcess ().Id);
			Close ();
		}
		catch (Exception error) {
			// Failures of automatic checks are swallowed, so an unreachable feed never interrupts
			// the user unprompted.
			if (manual) System.Windows.Forms.MessageBox.Show (this, T ("Не удалось проверить или загрузить обновление.\n", "Could not check for or download the update.\n") + error.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
		}
		finally { checkingUpdates = false; }
	}

	/// <summary>
	/// Closing is refused while books are being stored.
	/// </summary>
	void CancelCloseWhileStoring (object sender, System.Windows.Forms.FormClosingEventArgs args) { if (storingBooks) args.Cancel = true; }
	/// <summary>
	/// Increments coverGeneration atomically, so the change is safe against other threads reading
	/// the counter.
	/// </summary>
	void StopCoverLoading (object sender, System.Windows.Forms.FormClosedEventArgs args) { System.Threading.Interlocked.Increment (ref coverGeneration); }
	void ShowFirstSection () { NavigateSection (0); }
	void ShowSecondSection () { NavigateSection (1); }
	void ShowThirdSection () { NavigateSection (2); }
	void ShowFourthSection () { NavigateSection (3); }
	/// <summary>
	/// Runs once the 250 ms debounce expires: selection of books hidden by the new filter is
	/// cleared before the list is rendered again.
	/// </summary>
	void SearchDelayElapsed (object sender, System.EventArgs args) { searchDelay.Stop (); ClearFilteredSelection (); RenderBooks (); }
	void SearchTextChanged (object sender, System.EventArgs args) {
		searchHost.Invalidate ();
		// Text changes made while shelves are being refreshed do not start a search.
		if (refreshingShelves) return;
		// Stopping before starting restarts the 250 ms countdown, so typing quickly renders only
		// once after the last keystroke.
		searchDelay.Stop ();
		searchDelay.Start ();
	}
	void SearchEntered (object sender, System.EventArgs args) { searchHost.Invalidate (); }
	void SearchLeft (object sender, System.EventArgs args) { searchHost.Invalidate (); }
	void SelectAllChanged (object sender, System.EventArgs args) {
		// updatingSelection is set while card Selected flags change, and the set is rebuilt from
		// the card tags so it matches the check box exactly.
		updatingSelection = true;
		try {
			selectedBooks.Clear ();
			foreach (var card in books.Controls.OfType<BookCardPanel> ()) {
				card.Selected = selectAll.Checked;
				if (card.Selected) selectedBooks.Add ((string)card.Tag);
			}
		}
		finally { updatingSelection = false; }
		UpdateBookStatus (Current, books.Controls.OfType<BookCardPanel> ().Count ());
	}
	void CoverDelayElapsed (object sender, System.EventArgs args) { coverDelay.Stop (); LoadVisibleCovers (); }
	/// <summary>
	/// Scrolling repaints at once, but covers load only after 120 ms without further scrolling.
	/// </summary>
	void BooksScrolled (object sender, System.Windows.Forms.ScrollEventArgs args) { books.Invalidate (true); coverDelay.Start (); }
	void BooksMouseWheel (object sender, System.Windows.Forms.MouseEventArgs args) { books.Invalidate (true); coverDelay.Start (); }
	void BooksResized (object sender, System.EventArgs args) { LayoutBookCards (); coverDelay.Start (); }
	void DragTimerTick (object sender, System.EventArgs args) { UpdateBookDrag (System.Windows.Forms.Cursor.Position); }
	void CardMotionTick (object sender, System.EventArgs args) { AdvanceCardMotion (); }
	void DropFlashTick (object sender, System.EventArgs args) {
		foreach (var card in books.Controls.OfType<BookCardPanel> ().Where (card => droppedFiles.Contains ((string)card.Tag))) card.Invalidate ();
		// Dropped cards repaint every 30 ms for 420 ms, about 14 ticks. The timer then stops and
		// the set is emptied, ending the flash.
		if (dropAnimation.ElapsedMilliseconds >= 420) { dropFlash.Stop (); droppedFiles.Clear (); }
	}
	void FormResized (object sender, System.EventArgs args) { LayoutReferenceChrome (); LayoutBookCards (); coverDelay.Start (); }
	void BooksMouseDown (object sender, System.Windows.Forms.MouseEventArgs args) {
		// A left press starts a rubber-band selection, and holding Ctrl is passed on so the helper
		// can act on it. A right press clears the selection.
		if (args.Button == System.Windows.Forms.MouseButtons.Left) BeginBookSelection (args.Location, (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control);
		else if (args.Button == System.Windows.Forms.MouseButtons.Right) ClearBookSelection ();
	}
	void BooksMouseMove (object sender, System.Windows.Forms.MouseEventArgs args) {
		if (dragPreview != null) UpdateBookDrag (books.PointToScreen (args.Location));
		else UpdateBookSelection (args.Location);
	}
	void BooksMouseUp (object sender, System.Windows.Forms.MouseEventArgs args) {
		if (args.Button == System.Windows.Forms.MouseButtons.Left) {
			if (dragPreview != null) {
				// The preview and cursor position are captured now, and the drop is finished after
				// the current message is handled. If a different drag or none is active by then,
				// the deferred call does nothing.
				var active = dragPreview;
				var mouse = System.Windows.Forms.Cursor.Position;
				BeginInvoke (new System.Action (() => {
					if (dragPreview != active) return;
					UpdateBookDrag (mouse);
					EndBookDrag (true);
				}));
			}
			else if (selectionBase != null) { UpdateBookSelection (args.Location); FinishBookSelection (); }
		}
	}
	void BooksCaptureChanged (object sender, System.EventArgs args) {
		// Only the loss of capture matters; gaining it is ignored.
		if (books.Capture) return;
		if (dragPreview != null) {
			var active = dragPreview;
			// Deferred like the mouse-up path, and skipped if capture returned or the drag has
			// already changed.
			BeginInvoke (new System.Action (() => {
				if (dragPreview != active || books.Capture) return;
				// Capture may already be gone after the last movement. Refresh against the live
				// button state, but finish through the one completion path so a rendered preview can
				// never survive as a visible ghost with nothing responsible for removing it.
				bool released = (System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == 0;
				if (released) UpdateBookDrag (System.Windows.Forms.Cursor.Position);
				EndBookDrag (released);
			}));
		}
		// Any rubber-band selection is finished whenever capture is lost, whether or not a drag
		// was running.
		FinishBookSelection ();
	}
	void FormKeyDown (object sender, System.Windows.Forms.KeyEventArgs args) {
		// Escape undoes one thing per press, in this order: a drag, a book selection, a tile move
		// (by releasing its capture), then a home selection.
		if (args.KeyCode != System.Windows.Forms.Keys.Escape) return;
		if (dragPreview != null) { EndBookDrag (false); args.Handled = true; }
		else if (selectedBooks.Count > 0 || selectionBase != null) { ClearBookSelection (); args.Handled = true; }
		else if (movingTile != null) { movingTile.Tile.Capture = false; args.Handled = true; }
		else if (selectedHomeEntries.Count > 0 || homeSelectionBase != null) { FinishHomeSelection (); SelectHomeEntry (null, false, false); args.Handled = true; }
	}
	void ClearOnRightClick (object sender, System.Windows.Forms.MouseEventArgs args) {
		if (args.Button == System.Windows.Forms.MouseButtons.Right) ClearBookSelection ();
	}
	/// <summary>
	/// A shelf change made by the user drops the selection and the search text before rendering;
	/// changes made during a refresh are ignored.
	/// </summary>
	void ShelfSelectionChanged (object sender, System.EventArgs args) { if (!refreshingShelves) { FinishBookSelection (); selectedBooks.Clear (); search.Clear (); RenderBooks (); } }
	bool IsNotStoredBook (string file) { return !IsStoredBook (file); }
	static string CardFile (BookCardPanel card) { return (string)card.Tag; }
	static bool IsHiddenCard (BookCardPanel card) { return !card.Visible; }
	static string CardPath (BookCardPanel card) { return (string)card.Tag; }
	static bool IsNotEmpty (string value) { return value.Length > 0; }
	static string HomeBookFile (HomeBook book) { return book.FilePath; }
	static HomeBook CreateHomeBook (string file) { return new HomeBook { FilePath = file }; }

	/// <summary>
	/// Places a shelf or a single book on the home or shelves grid. Exactly one of Shelf and Book
	/// is expected, because SavedSlot reads Book whenever Shelf is null.
	/// </summary>
	sealed class HomeEntry {
		internal Shelf Shelf;
		internal HomeBook Book;
		internal int Slot;
		internal HomeTile Tile;
		internal bool InShelves;
		/// <summary>
		/// A shelf takes two slots unless it is marked compact for the grid it appears in; books
		/// and compact shelves take one.
		/// </summary>
		internal int Span => Shelf != null && !(InShelves ? Shelf.CompactInShelves : Shelf.CompactOnHome) ? 2 : 1;
		internal int SavedSlot {
			// Routes the slot to where it is stored: the book's own slot, or the shelf's shelves
			// or home slot depending on InShelves.
			get { return Shelf != null ? (InShelves ? Shelf.ShelvesSlot : Shelf.HomeSlot) : Book.Slot; }
			set {
				if (Shelf == null) Book.Slot = value;
				else if (InShelves) Shelf.ShelvesSlot = value;
				else Shelf.HomeSlot = value;
			}
		}
	}

	sealed class HomeChoice {
		internal Shelf Shelf;
		internal string File;
		public string Name { get; set; }
	}

	async void StoreAllBooks (object sender, System.EventArgs args) {
		if (storingBooks) return;
		// Only books not yet stored in the app are sent; an empty list gives a message and nothing
		// is stored.
		string[] files = AllBooks ().Where (IsNotStoredBook).ToArray ();
		if (files.Length == 0) {
			System.Windows.Forms.MessageBox.Show (this, T ("Все книги уже сохранены в приложении.", "All books are already stored in the app."), Text);
			return;
		}
		await StoreBooks (files, null, true, false);
	}

	async void AddDroppedBooks (IEnumerable<string> files) {
		if (storingBooks) return;
		// Keeps only files with a .pdf extension in any letter case, with case-insensitive
		// duplicates removed.
		string[] pdf = files.Where (file => string.Equals (System.IO.Path.GetExtension (file), ".pdf", StringComparison.OrdinalIgnoreCase)).Distinct (StringComparer.OrdinalIgnoreCase).ToArray ();
		if (pdf.Length == 0) return;
		// Dropped books go to the open shelf only in section 2 outside the shelf overview.
		// Otherwise there is no target, and the last argument passed to StoreBooks is true.
		Shelf target = viewSection == 2 && !ShelfOverview ? Current : null;
		await StoreBooks (pdf, target, true, target == null);
	}
}
