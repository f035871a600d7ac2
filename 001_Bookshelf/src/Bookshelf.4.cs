using System;
using System.Collections.Generic;
using System.Linq;

partial class Bookshelf : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter {
	static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb (153, 94, 61);
	static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb (42, 37, 33);
	static readonly System.Drawing.Color Paper = System.Drawing.Color.FromArgb (250, 243, 237);
	static readonly System.Drawing.Color CardPaper = System.Drawing.Color.FromArgb (252, 246, 240);
	static readonly System.Drawing.Color SidebarColor = System.Drawing.Color.FromArgb (244, 232, 222);
	static readonly int[] CardScales = {75, 90, 100, 115, 130, 150};

	void LayoutBookCards () {
		if (arrangingCards || books.IsDisposed) return;
		if (dragPreview != null) EndBookDrag (false);
		arrangingCards = true;
		books.SuspendLayout ();
		try {
			cardMotion.Stop ();
			var cards = books.Controls.OfType<BookCardPanel> ().ToArray ();
			int rowHeight = showRows ? 46 : GridRowHeight;
			int topOffset = Math.Max (0, -books.AutoScrollPosition.Y);
			books.AutoScroll = false;
			// Measure the grid before choosing its column count: reserving scroll space first can
			// make a row fit while its right edge is barely clipped.
			int availableWidth = Math.Max (1, books.Width - (showRows ? 0 : 46));
			bookColumns = showRows ? 1 : ShelfColumns (availableWidth, WindowState == System.Windows.Forms.FormWindowState.Maximized);
			int rowCount = (cards.Length + bookColumns - 1) / bookColumns;
			if (rowCount * rowHeight > books.ClientSize.Height)
				availableWidth = Math.Max (1, availableWidth - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
			bookCell = new System.Drawing.Size (Math.Max (1, (availableWidth - 2) / bookColumns), rowHeight);
			for (int i = 0; i < cards.Length; i++) {
				cards [i].Bounds = new System.Drawing.Rectangle (BookSlot (i, System.Drawing.Point.Empty), bookCell);
				cards [i].LayoutCard (cardScale);
			}
			foreach (var label in books.Controls.OfType<System.Windows.Forms.Label> ())
				label.Location = new System.Drawing.Point (BookInset + 12, 15);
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
		return new System.Drawing.Point (BookInset + (index % bookColumns) * bookCell.Width + offset.X, (index / bookColumns) * bookCell.Height + offset.Y);
	}

	protected override void WndProc (ref System.Windows.Forms.Message m) {
		if (Enabled && IsBackMessage (m) && GoBack ()) { m.Result = new System.IntPtr (1); return; }
		base.WndProc (ref m);
		if (m.Msg != 0x84 || WindowState != System.Windows.Forms.FormWindowState.Normal || System.Environment.OSVersion.Platform != System.PlatformID.Win32NT) return;
		long lparam = m.LParam.ToInt64 ();
		var point = PointToClient (new System.Drawing.Point ((short) (lparam & 0xffff), (short) ((lparam >> 16) & 0xffff)));
		bool left = point.X < 6, right = point.X >= Width - 6, top = point.Y < 6, bottom = point.Y >= Height - 6;
		int code = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
		if (code != 0) m.Result = new System.IntPtr (code);
	}

	void InitializeOnlineUpdates () {
		if ((int)System.Net.ServicePointManager.SecurityProtocol != 0) System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		updateTimer.Interval = 12000;
		updateTimer.Tick += (sender, args) => {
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

	void CancelCloseWhileStoring (object sender, System.Windows.Forms.FormClosingEventArgs args) { if (storingBooks) args.Cancel = true; }
	void StopCoverLoading (object sender, System.Windows.Forms.FormClosedEventArgs args) { System.Threading.Interlocked.Increment (ref coverGeneration); }
	void ShowFirstSection () { NavigateSection (0); }
	void ShowSecondSection () { NavigateSection (1); }
	void ShowThirdSection () { NavigateSection (2); }
	void ShowFourthSection () { NavigateSection (3); }
	void SearchDelayElapsed (object sender, System.EventArgs args) { searchDelay.Stop (); ClearFilteredSelection (); RenderBooks (); }
	void SearchTextChanged (object sender, System.EventArgs args) {
		searchHost.Invalidate ();
		if (refreshingShelves) return;
		searchDelay.Stop ();
		searchDelay.Start ();
	}
	void SearchEntered (object sender, System.EventArgs args) { searchHost.Invalidate (); }
	void SearchLeft (object sender, System.EventArgs args) { searchHost.Invalidate (); }
	void SelectAllChanged (object sender, System.EventArgs args) {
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
	void BooksScrolled (object sender, System.Windows.Forms.ScrollEventArgs args) { books.Invalidate (true); coverDelay.Start (); }
	void BooksMouseWheel (object sender, System.Windows.Forms.MouseEventArgs args) { books.Invalidate (true); coverDelay.Start (); }
	void BooksResized (object sender, System.EventArgs args) { LayoutBookCards (); coverDelay.Start (); }
	void DragTimerTick (object sender, System.EventArgs args) { UpdateBookDrag (System.Windows.Forms.Cursor.Position); }
	void CardMotionTick (object sender, System.EventArgs args) { AdvanceCardMotion (); }
	void DropFlashTick (object sender, System.EventArgs args) {
		foreach (var card in books.Controls.OfType<BookCardPanel> ().Where (card => droppedFiles.Contains ((string)card.Tag))) card.Invalidate ();
		if (dropAnimation.ElapsedMilliseconds >= 420) { dropFlash.Stop (); droppedFiles.Clear (); }
	}
	void FormResized (object sender, System.EventArgs args) { LayoutReferenceChrome (); LayoutBookCards (); coverDelay.Start (); }
	void BooksMouseDown (object sender, System.Windows.Forms.MouseEventArgs args) {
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
		if (books.Capture) return;
		if (dragPreview != null) {
			var active = dragPreview;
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
		FinishBookSelection ();
	}
	void FormKeyDown (object sender, System.Windows.Forms.KeyEventArgs args) {
		if (args.KeyCode != System.Windows.Forms.Keys.Escape) return;
		if (dragPreview != null) { EndBookDrag (false); args.Handled = true; }
		else if (selectedBooks.Count > 0 || selectionBase != null) { ClearBookSelection (); args.Handled = true; }
		else if (movingTile != null) { movingTile.Tile.Capture = false; args.Handled = true; }
		else if (selectedHomeEntries.Count > 0 || homeSelectionBase != null) { FinishHomeSelection (); SelectHomeEntry (null, false, false); args.Handled = true; }
	}
	void ClearOnRightClick (object sender, System.Windows.Forms.MouseEventArgs args) {
		if (args.Button == System.Windows.Forms.MouseButtons.Right) ClearBookSelection ();
	}
	void ShelfSelectionChanged (object sender, System.EventArgs args) { if (!refreshingShelves) { FinishBookSelection (); selectedBooks.Clear (); search.Clear (); RenderBooks (); } }
	bool IsNotStoredBook (string file) { return !IsStoredBook (file); }
	static string CardFile (BookCardPanel card) { return (string)card.Tag; }
	static bool IsHiddenCard (BookCardPanel card) { return !card.Visible; }
	static string CardPath (BookCardPanel card) { return (string)card.Tag; }
	static bool IsNotEmpty (string value) { return value.Length > 0; }
	static string HomeBookFile (HomeBook book) { return book.FilePath; }
	static HomeBook CreateHomeBook (string file) { return new HomeBook { FilePath = file }; }

	sealed class HomeEntry {
		internal Shelf Shelf;
		internal HomeBook Book;
		internal int Slot;
		internal HomeTile Tile;
		internal bool InShelves;
		internal int Span => Shelf != null && !(InShelves ? Shelf.CompactInShelves : Shelf.CompactOnHome) ? 2 : 1;
		internal int SavedSlot {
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
		string[] files = AllBooks ().Where (IsNotStoredBook).ToArray ();
		if (files.Length == 0) {
			System.Windows.Forms.MessageBox.Show (this, T ("Все книги уже сохранены в приложении.", "All books are already stored in the app."), Text);
			return;
		}
		await StoreBooks (files, null, true, false);
	}

	async void AddDroppedBooks (IEnumerable<string> files) {
		if (storingBooks) return;
		string[] pdf = files.Where (file => string.Equals (System.IO.Path.GetExtension (file), ".pdf", StringComparison.OrdinalIgnoreCase)).Distinct (StringComparer.OrdinalIgnoreCase).ToArray ();
		if (pdf.Length == 0) return;
		Shelf target = viewSection == 2 && !ShelfOverview ? Current : null;
		await StoreBooks (pdf, target, true, target == null);
	}
}
