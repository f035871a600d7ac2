/*
 * Builds and runs the borderless main window of the library. The window is a custom title bar
 * above a content panel, which holds a sidebar, a toolbar, a heading, a book canvas, an import
 * progress strip and a footer. Resize handlers on these parts call the Layout methods, so
 * positions are recomputed from current sizes rather than fixed once. `LaunchPdf` and
 * `ClosePdfViewer` swap the library page for an embedded viewer and back, keeping the focused
 * control across the swap. `Main` allows one running copy through a shared mutex and starts any
 * pending update process only after that mutex is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class Bookshelf : Form, IMessageFilter {
  /// <summary>
  /// Closes any open viewer first, so at most one viewer is ever hosted. It then records the
  /// focused control, docks a new viewer over the library content and hides the library page before
  /// the file is opened.
  /// </summary>
  private void LaunchPdf(string file) {
    ClosePdfViewer();
    focusBeforePdf = ActiveControl;
    ContainerControl container = focusBeforePdf as ContainerControl;
    // `Form.ActiveControl` can be a container such as a panel, so the chain of `ActiveControl`
    // values is followed down to the innermost control that really holds focus; that is the
    // control focus returns to later.
    while (container != null && container.ActiveControl != null) {
      focusBeforePdf = container.ActiveControl;
      container = focusBeforePdf as ContainerControl;
    }
    // The viewer is given `ClosePdfViewer` as its close callback, so the viewer can end itself
    // through the same teardown path.
    pdfViewer = new Viewer(catalog.English, palette, ClosePdfViewer) { Dock = DockStyle.Fill };
    libraryContent.Controls.Add(pdfViewer);
    pdfViewer.BringToFront();
    libraryPage.Hide();
    pdfViewer.Open(file, catalog.TitleOf(file));
  }

  /// <summary>
  /// Does nothing when no viewer is open. The field is cleared before the viewer is removed and
  /// disposed, so a nested call made during disposal finds null and returns.
  /// </summary>
  private void ClosePdfViewer() {
    if (pdfViewer == null) return;
    Viewer viewer = pdfViewer;
    pdfViewer = null;
    libraryContent.Controls.Remove(viewer);
    viewer.Dispose();
    libraryPage.Show();
    // Focus is restored only if the saved control can still take it; the field is then cleared so
    // the closed page is not referenced.
    if (focusBeforePdf != null && focusBeforePdf.CanFocus) focusBeforePdf.Focus();
    focusBeforePdf = null;
  }

  /// <summary>
  /// Returns 0 on a normal exit, or when another copy already holds the mutex. Returns 1 when
  /// startup or the update launch throws.
  /// </summary>
  [STAThread]
  private static int Main() {
    // `SetProcessDPIAware` is a user32 call that exists only on the Windows NT family, so other
    // platforms skip it.
    if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    bool owned;
    ProcessStartInfo pendingUpdate = null;
    // `owned` reports whether this process got the mutex. The `finally` that releases it is
    // reached only on the owned path.
    using (Mutex instance = LibraryLocations.OpenSharedMutex(out owned)) {
      if (!owned) { MessageBox.Show("Библиотека уже открыта.", "Библиотека"); return 0; }
      try {
        string file = Path.Combine(LibraryLocations.DataDirectory, "shelves.xml");
        // The form is disposed as soon as `Run` returns, so `pendingUpdate` is copied out while
        // the form still exists.
        using (Bookshelf form = new Bookshelf(file)) {
          Application.Run(form);
          pendingUpdate = form.pendingUpdate;
        }
      } catch (Exception error) {
        MessageBox.Show("Не удалось запустить «Библиотеку».\n" + error.Message, "Библиотека");
        return 1;
      } finally { instance.ReleaseMutex(); }
    }
    // The update process starts after the `using` block, when the mutex has already been released
    // and disposed. A process that opens the same mutex therefore is not turned away as a second
    // copy.
    if (pendingUpdate != null) {
      try { Process.Start(pendingUpdate); }
      catch (Exception error) { MessageBox.Show(error.Message, "Библиотека"); return 1; }
    }
    return 0;
  }

  [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
  [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

  /// <summary>
  /// Converts points to pixels at a fixed 96 per inch, so the size does not follow the system DPI.
  /// For example, 12 points gives 12 × 96 / 72 = 16 pixels. The caller owns the returned Font.
  /// </summary>
  private static Font UiFont(float points, FontStyle style = FontStyle.Regular) {
    return new Font("Segoe UI", points * 96f / 72f, style, GraphicsUnit.Pixel);
  }
  /// <summary>
  /// Scales the 192-pixel base by `cardScale`, with a floor of 148. A `cardScale` of 0.7 gives
  /// 134.4, rounded to 134 and raised to 148; 1.25 gives 240.
  /// </summary>
  private int GridRowHeight { get { return Math.Max(148, (int)Math.Round(192f * cardScale)); } }

  /// <summary>
  /// Returns null when no resource has that name. The image is copied into a new Bitmap because
  /// GDI+ images loaded from a stream need that stream to stay open, and this stream is disposed on
  /// return.
  /// </summary>
  private static Image ResourceImage(string name) {
    using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
      if (stream == null) return null;
      using (Image source = Image.FromStream(stream)) return new Bitmap(source);
    }
  }
  /// <summary>
  /// Creates the whole control tree. The root is two rows: a 36-pixel title bar and the content
  /// panel, which fills the rest.
  /// </summary>
  private void InitializeReferenceLayout() {
    DoubleBuffered = true; FormBorderStyle = FormBorderStyle.None;
    // With no system border, rounded corners come from a 10-pixel rounded window region. When
    // maximized the region is removed, so the window fills the screen square. The old region is
    // disposed only after the new one is set.
    Resize += delegate { Region old = Region;
      if (WindowState == FormWindowState.Maximized) Region = null;
      else using (GraphicsPath path = ReferenceDrawing.Round(new RectangleF(0, 0, Width, Height), 10f)) Region = new Region(path);
      if (old != null) old.Dispose(); };
    shelfTexture = ResourceImage("Shelf.png");
    TableLayoutPanel root = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=Padding.Empty, Padding=Padding.Empty, RowCount=2, ColumnCount=1, BackColor=Paper };
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    Controls.Add(root);
    Panel title = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty, BackColor=Color.FromArgb(64,43,33) };
    // The title bar is painted by hand: a horizontal gradient, a book icon, and the form's `Text`.
    // `TextChanged` invalidates the bar so a new title is redrawn.
    title.Paint += delegate(object sender, PaintEventArgs e){ using(LinearGradientBrush b=new LinearGradientBrush(title.ClientRectangle, Color.FromArgb(72,48,36), Color.FromArgb(49,34,28), 0f)) e.Graphics.FillRectangle(b,title.ClientRectangle);
      ReferenceDrawing.Icon(e.Graphics,"book",new Rectangle(18,8,22,19),Color.FromArgb(250,244,233));
      using(Font font=UiFont(12f)) TextRenderer.DrawText(e.Graphics,Text,font,new Point(49,8),Color.FromArgb(250,244,233)); };
    // Releasing capture and sending `WM_NCLBUTTONDOWN` (0xA1) with `HTCAPTION` (2) makes Windows
    // treat the press as a click on a caption. Windows then drags the borderless window as it
    // would a normal one.
    title.MouseDown += delegate(object sender, MouseEventArgs e){ if(e.Button==MouseButtons.Left && Environment.OSVersion.Platform==PlatformID.Win32NT){ ReleaseCapture(); SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero); } };
    title.DoubleClick += delegate { ToggleMaximize(); };
    TextChanged += delegate { title.Invalidate(); };
    ReferenceButton close=new ReferenceButton{Symbol="close",Text="",BorderVisible=false,BackColor=title.BackColor,ForeColor=Color.White,AccessibleName=T("Закрыть","Close")};
    ReferenceButton maximize=new ReferenceButton{Symbol="maximize",Text="",BorderVisible=false,BackColor=title.BackColor,ForeColor=Color.White,AccessibleName=T("Развернуть","Maximize")};
    ReferenceButton minimize=new ReferenceButton{Symbol="minimize",Text="",BorderVisible=false,BackColor=title.BackColor,ForeColor=Color.White,AccessibleName=T("Свернуть","Minimize")};
    close.Click += delegate { Close(); }; maximize.Click += delegate { ToggleMaximize(); };
    minimize.Click += delegate { WindowState=FormWindowState.Minimized; };
    title.Controls.AddRange(new Control[]{close,maximize,minimize});
    // The three 46-pixel buttons line up from the right edge: close ends 1 pixel short of the
    // edge, then maximize, then minimize, each 46 pixels further left.
    title.Resize += delegate { close.Bounds=new Rectangle(title.Width-47,0,46,35); maximize.Bounds=new Rectangle(title.Width-93,0,46,35); minimize.Bounds=new Rectangle(title.Width-139,0,46,35); };
    root.Controls.Add(title,0,0);
    libraryContent = new Panel{ Dock=DockStyle.Fill, Margin=Padding.Empty, BackColor=Paper };
    root.Controls.Add(libraryContent,0,1);
    libraryPage = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=Padding.Empty, Padding=Padding.Empty, ColumnCount=2, RowCount=1, BackColor=Paper };
    libraryPage.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198f));
    libraryPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    libraryContent.Controls.Add(libraryPage);
    sidebar = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty, BackColor=SidebarColor };
    libraryPage.Controls.Add(sidebar,0,0);
    // The navigation table is 190 pixels tall with five 20% rows, so each row is 38 pixels. Both
    // panels are docked Top, and the later-added 58-pixel spacer docks first. This places the
    // spacer above the navigation, matching the 58-pixel toolbar row on the right.
    navPanel = new TableLayoutPanel { Dock=DockStyle.Top, Height=190, ColumnCount=1, RowCount=5, Margin=Padding.Empty, Padding=Padding.Empty, BackColor=SidebarColor };
    navPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
    for(int r=0;r<5;r++) navPanel.RowStyles.Add(new RowStyle(SizeType.Percent,20f));
    sidebar.Controls.Add(navPanel);
    sidebar.Controls.Add(new Panel{ Dock=DockStyle.Top, Height=58, BackColor=SidebarColor });
    // The six rows are: toolbar 58, heading 46, row header 32, book canvas (all remaining height),
    // import strip (0 here, so it takes no space) and footer 46.
    mainLayout = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=Padding.Empty, Padding=Padding.Empty, RowCount=6, ColumnCount=1, BackColor=Paper };
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,0));
    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
    Panel mainArea = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty, BackColor=Paper };
    libraryPage.Controls.Add(mainArea,1,0);
    mainArea.Controls.Add(mainLayout);
    // The settings page shares `mainArea` with `mainLayout` but starts hidden.
    settingsPage = new Panel { Dock=DockStyle.Fill, Visible=false, BackColor=Paper };
    mainArea.Controls.Add(settingsPage);
    toolbar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Paper};mainLayout.Controls.Add(toolbar,0,0);
    searchHost=new Panel{BackColor=CardPaper};
    searchHost.Paint+=delegate(object sender, PaintEventArgs e){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(GraphicsPath p=ReferenceDrawing.Round(new RectangleF(.5f,.5f,searchHost.Width-1,searchHost.Height-1),9f))using(Pen pen=new Pen(Color.FromArgb(209,196,187),1.3f))e.Graphics.DrawPath(pen,p);ReferenceDrawing.Icon(e.Graphics,"search",new Rectangle(11,8,17,17),Ink);};
    // This label acts as a placeholder over the search box. It shows only while the box is empty
    // and unfocused, and it is brought to the front after each change so it stays above the text
    // box. Clicking it moves focus into the search box.
    Label cue=new Label{AutoEllipsis=true,Text=T("Поиск книг, авторов, жанров...","Search books, authors, genres..."),AutoSize=false,BackColor=CardPaper,ForeColor=Color.FromArgb(118,111,104),Font=UiFont(10f),TextAlign=ContentAlignment.MiddleLeft};
    searchCue=cue; cue.Click+=delegate{search.Focus();}; searchHost.Controls.Add(cue);
    search.TextChanged+=delegate{cue.Visible=search.Text.Length==0&&!search.Focused;cue.BringToFront();};
    search.GotFocus+=delegate{cue.Visible=false;};
    search.LostFocus+=delegate{cue.Visible=search.Text.Length==0;cue.BringToFront();};
    // The text box and the cue start at x = 35, just right of the 17-pixel icon drawn at x = 11.
    // Their width is the host width minus 45, but never below 10.
    searchHost.Resize+=delegate{search.Bounds=new Rectangle(35,8,Math.Max(10,searchHost.Width-45),19);cue.Bounds=new Rectangle(35,3,Math.Max(10,searchHost.Width-45),27);cue.BringToFront();};toolbar.Controls.Add(searchHost);
    homeAddBook=ActionButton(T("+ Добавить книгу на главную","+ Add book to Home"),true,delegate{PickHomeItems(false);});
    homeAddShelf=ActionButton(T("+ Добавить полку на главную","+ Add shelf to Home"),false,delegate{PickHomeItems(true);});
    homeSelectAll=ActionButton(T("Выделить всё","Select all"),false,SelectAllHomeEntries);
    homeRemoveSelected=ActionButton(T("Убрать с главной…","Remove from Home…"),false,RemoveSelectedFromHome);
    createShelf=ActionButton(T("+ Создать полку","+ New shelf"),true,CreateShelf);
    // The button passes itself as the sender to `StoreAllBooks`.
    storeShelfBooks=ActionButton(T("Сохранить все PDF внутри","Store PDFs locally"),false,delegate{StoreAllBooks(storeShelfBooks,EventArgs.Empty);});
    backToShelfTiles=ActionButton(T("‹  Назад","‹  Back"),false,delegate{GoBack();});
    toolbar.Controls.AddRange(new Control[]{homeAddBook,homeAddShelf,createShelf,storeShelfBooks,backToShelfTiles});
    filterButton=new ReferenceButton{Text="",Symbol="filter",BackColor=CardPaper,ForeColor=Ink,AccessibleName=T("Сортировка и фильтры","Sort and filters")};filterButton.IconSize=19;filterButton.Click+=delegate{OpenBookFilters();};toolbar.Controls.Add(filterButton);
    headingHost=new Panel{Dock=DockStyle.Fill,Margin=new Padding(18,0,14,0),BackColor=Paper};mainLayout.Controls.Add(headingHost,0,1);
    heading.Font=UiFont(17f,FontStyle.Bold);heading.TextAlign=ContentAlignment.MiddleLeft;heading.AutoSize=false;heading.BackColor=Paper;headingHost.Controls.Add(heading);
    // The select-all and remove buttons live in the heading host, not the toolbar, so
    // `LayoutHeading` positions them.
    headingHost.Controls.AddRange(new Control[]{homeSelectAll,homeRemoveSelected});
    countBadge=new Label{TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.FromArgb(237,224,213),Font=UiFont(9.5f),ForeColor=Ink};headingHost.Controls.Add(countBadge);
    sortButton=new SortButton{Font=UiFont(9.5f),ForeColor=Ink,BackColor=Paper};sortButton.Click+=delegate{ShowSortMenu(sortButton);};
    rowHeader.Margin=Padding.Empty;mainLayout.Controls.Add(rowHeader,0,2);
    shelfDetail.AutoEllipsis=true;shelfDetail.TextAlign=ContentAlignment.MiddleLeft;
    headingHost.Controls.Add(shelfDetail);

    Panel bookCanvas=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Paper};
    // The book list and the home shelves share one canvas.
    bookCanvas.Controls.Add(books);bookCanvas.Controls.Add(homeShelves);
    // The shelf picker fills the sidebar but starts hidden.
    dropShelfPicker=new Panel{Visible=false,Dock=DockStyle.Fill,BackColor=SidebarColor,Padding=new Padding(6)};
    dropShelfList=new ShelfList{Dock=DockStyle.Fill,BackColor=SidebarColor,BorderStyle=BorderStyle.None,IntegralHeight=false,English=catalog.English,Palette=palette};
    dropShelfPicker.Controls.Add(dropShelfList);
    dropShelfCaption=new Label{Dock=DockStyle.Top,Height=32,TextAlign=ContentAlignment.MiddleLeft,Text=T("Перенести на полку","Move to shelf")};
    dropShelfPicker.Controls.Add(dropShelfCaption);sidebar.Controls.Add(dropShelfPicker);
    homeShelves.BackColor=Paper;
    // Any press focuses the home area. A left press in section 0 starts a rubber-band selection,
    // and a right press calls `SelectHomeEntry` with null.
    homeShelves.MouseDown+=delegate(object sender, MouseEventArgs e){homeShelves.Focus();if(viewSection==0&&e.Button==MouseButtons.Left)BeginHomeSelection(e.Location);else if(e.Button==MouseButtons.Right)SelectHomeEntry(null,false,false);};
    homeShelves.MouseMove+=delegate(object sender, MouseEventArgs e){UpdateHomeRectangle(e.Location);};
    homeShelves.MouseUp+=delegate(object sender, MouseEventArgs e){if(e.Button==MouseButtons.Left&&homeSelectionBase!=null){UpdateHomeRectangle(e.Location);FinishHomeSelection();}};
    // If capture is lost without a `MouseUp`, the selection is finished anyway, so a rectangle is
    // not left open.
    homeShelves.MouseCaptureChanged+=delegate{if(!homeShelves.Capture)FinishHomeSelection();};
    homeShelves.Resize+=delegate{LayoutHome();};
    // While a tile is being dragged to a valid target, dashed outlines show where each selected
    // entry will land. Each entry moves by the same offset as the dragged tile. For example, with
    // the dragged tile in slot 3 and `homeTarget` 5, entries in slots 2 and 3 are outlined at
    // slots 4 and 5, inset by 2 pixels.
    homeShelves.Paint+=delegate(object sender, PaintEventArgs e){
      if(movingTile==null||homeTarget<0)return;
      using(Pen p=new Pen(Color.FromArgb(187,131,92),2f){DashStyle=DashStyle.Dash}){
        foreach(HomeEntry entry in selectedHomeEntries){
          Rectangle bounds=Rectangle.Inflate(HomeBounds(entry,entry.Slot+homeTarget-movingTile.Slot,homeShelves.AutoScrollPosition),-2,-2);
          using(GraphicsPath path=ReferenceDrawing.Round(bounds,10f))e.Graphics.DrawPath(p,path);
        }
      }
    };
    mainLayout.Controls.Add(bookCanvas,0,3);

    footerHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Color.FromArgb(246,235,226)};
    footerHost.Paint+=delegate(object sender, PaintEventArgs e){using(Pen pen=new Pen(Color.FromArgb(225,211,201)))e.Graphics.DrawLine(pen,0,0,footerHost.Width,0);
      // The book and layers icons at x = 14 and x = 122 sit just left of the book-count and
      // shelf-count labels placed by `LayoutFooter`.
      ReferenceDrawing.Icon(e.Graphics,"book",new Rectangle(14,14,17,17),Ink);ReferenceDrawing.Icon(e.Graphics,"layers",new Rectangle(122,14,17,17),Ink);};
    bookCountStatus=FooterLabel();shelfCountStatus=FooterLabel();favoriteStatus=FooterLabel();
    footerHost.Controls.AddRange(new Control[]{bookCountStatus,shelfCountStatus,favoriteStatus});
    status.BackColor=footerHost.BackColor;status.Font=UiFont(9f);status.TextAlign=ContentAlignment.MiddleLeft;status.AutoEllipsis=true;
    footerHost.Controls.Add(status);
    // The version goes in the accessible description because it is otherwise only painted, not
    // shown in a label.
    footerHost.AccessibleDescription=T("Версия ","Version ")+LibraryVersion.Number;
    // A second Paint handler draws the version right-aligned in a 133-pixel box at the bottom
    // right. `LayoutFooter` keeps the status label clear of that area.
    footerHost.Paint+=delegate(object sender, PaintEventArgs e){Rectangle version=new Rectangle(footerHost.Width-145,footerHost.Height-17,133,17);
      using(Font font=UiFont(7.5f)) TextRenderer.DrawText(e.Graphics,"v"+LibraryVersion.Number,font,version,Color.FromArgb(122,104,91),TextFormatFlags.Right|TextFormatFlags.VerticalCenter);};
    footerHost.Resize+=delegate{LayoutFooter();};
    importPanel=new Panel{Dock=DockStyle.Fill,Visible=false,Margin=Padding.Empty,BackColor=Color.FromArgb(246,235,226)};
    importCount=new Label{ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft,Font=UiFont(9f,FontStyle.Bold)};
    importFile=new Label{ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Font=UiFont(9f)};
    importBar=new ProgressBar{Height=9,Style=ProgressBarStyle.Continuous,AccessibleName=T("Прогресс импорта PDF","PDF import progress")};
    importPanel.Controls.AddRange(new Control[]{importCount,importFile,importBar});
    // The import count takes a fixed 210-pixel slot. The file name and the 9-pixel progress bar
    // stretch with the panel, each at least 1 pixel wide.
    importPanel.Resize+=delegate{importCount.Bounds=new Rectangle(14,4,210,24);importFile.Bounds=new Rectangle(225,4,Math.Max(1,importPanel.Width-240),24);importBar.Bounds=new Rectangle(14,31,Math.Max(1,importPanel.Width-28),9);};
    mainLayout.Controls.Add(importPanel,0,4);
    mainLayout.Controls.Add(footerHost,0,5);
    mainLayout.Resize += delegate { LayoutReferenceChrome(); };
    libraryPage.SizeChanged += delegate { LayoutSidebar(); };
    headingHost.Resize += delegate { LayoutHeading(); };
  }
  private Label FooterLabel() { return new Label { BackColor=footerHost.BackColor, Font=UiFont(9f), TextAlign=ContentAlignment.MiddleLeft, ForeColor=Ink, AutoEllipsis=true }; }
  /// <summary>
  /// The favourites label is hidden in section 2, and whenever the footer is narrower than 760
  /// pixels. The status label then starts at 243 instead of 362 and always leaves 206 pixels on the
  /// right. For example, a 900-pixel footer with favourites gives 900 − 362 − 206 = 332 pixels; a
  /// 700-pixel footer gives 700 − 243 − 206 = 251.
  /// </summary>
  private void LayoutFooter() {
    bookCountStatus.Bounds=new Rectangle(36,4,82,36); shelfCountStatus.Bounds=new Rectangle(145,4,90,36);
    favoriteStatus.Visible = viewSection!=2 && footerHost.Width>=760; favoriteStatus.Bounds=new Rectangle(240,4,118,36);
    int statusX = favoriteStatus.Visible ? 362 : 243;
    status.Bounds=new Rectangle(statusX,4,Math.Max(0,footerHost.Width-statusX-206),36);
  }
  private void UpdateSortText() { sortButton.Text=sortOptions[sortIndex]; sortButton.AccessibleName=T("Сортировка: ","Sort: ")+sortButton.Text; }
  /// <summary>
  /// Picking the current order does nothing. Otherwise the choice is stored for the current section
  /// in `sectionSort`, and the filtered selection is cleared before the list is rendered again.
  /// </summary>
  private void SetSort(int index) { if(index==sortIndex)return; sortIndex=sectionSort[viewSection]=index; UpdateSortText(); ClearFilteredSelection(); RenderBooks(); }
  private void ShowSortMenu(Control anchor) {
    ContextMenuStrip menu = new ContextMenuStrip();
    // `order` copies `i` because a `for` variable is shared by all closures. Without the copy,
    // every item would pass the final value of `i`.
    for(int i=0;i<sortOptions.Length;i++){ int order=i; ToolStripMenuItem item=new ToolStripMenuItem(sortOptions[i]); item.Checked=i==sortIndex; item.Click+=delegate{SetSort(order);}; menu.Items.Add(item); }
    // The reset and disposal are posted with `BeginInvoke`, so the strip is not disposed while its
    // `Closed` event is still being raised.
    menu.Closed+=delegate{BeginInvoke(new MethodInvoker(()=>{anchor.BackColor=Color.White;anchor.Invalidate();menu.Dispose();}));}; menu.Show(anchor,new Point(0,anchor.Height));
  }
  private void ShowShelfSortMenu() {
    ContextMenuStrip menu=new ContextMenuStrip();
    // Shelf sorting offers only options 0, 1 and 4. The choice is written to `shelfSort` and to
    // `sectionSort[2]` directly, bypassing `SetSort`, so `sortIndex` and the sort button text stay
    // unchanged.
    foreach(int index in new[]{0,1,4}){int value=index;ToolStripMenuItem item=new ToolStripMenuItem(sortOptions[value]);item.Checked=shelfSort==value;item.Click+=delegate{shelfSort=value;sectionSort[2]=value;RenderBooks();};menu.Items.Add(item);}
    menu.Closed+=delegate{BeginInvoke(new MethodInvoker(()=>{filterButton.BackColor=Color.White;filterButton.Invalidate();menu.Dispose();}));};menu.Show(filterButton,new Point(0,filterButton.Height));
  }
}
