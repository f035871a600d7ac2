/*
 * Shows a PDF as a vertically scrolling column of pages, one or two per row, with a title and zoom
 * bar above and page navigation and layout buttons below. Opening builds the reader on a worker
 * thread, then LayoutPages turns page sizes and the zoom ratio into page rectangles and row
 * bottoms, which painting, hit testing and the render scheduler all share. Scrolling, zooming and
 * relayout all pass through ViewChanged, which arms the refresh timer; each tick renders one page
 * in the background and rearms the timer until nothing visible or nearby is missing. Rendered
 * bitmaps live in a cache limited by CacheBudget that evicts pages farthest from the viewport
 * center. The busy, rendering, printing and closing flags let disposal wait for running work,
 * whose finally blocks then close the reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Viewer : UserControl
{
    /// <summary>
    /// ScrollingPixels caps the longest bitmap side used while scrolling, zooming or prefetching;
    /// CacheBudget is 256 MiB of 4-byte pixels; FacingContinuous is the mode value for two columns,
    /// so the viewer starts with pairs.
    /// </summary>
    const int ScrollingPixels = 2304; const long CacheBudget = 256L*1024L*1024L; const int PagePadding = 14; const int RowGap = 10; const int FacingContinuous = 1;
    readonly bool english; readonly AppPalette palette; readonly PdfSurface scroll = new PdfSurface();
    readonly ComboBox zoom = new ComboBox(); readonly Button print;
    /// <summary>
    /// The array index equals the mode value: 0 is one column, 1 is two columns.
    /// </summary>
    readonly ReferenceButton[] modes = new ReferenceButton[2];
    readonly ToolTip tips = new ToolTip();
    readonly Button previous; readonly TextBox pageInput = new TextBox(); readonly Label total = new Label(); readonly Button next;
    readonly Button firstPage; readonly Button lastPage;
    readonly Label bookTitle = new Label(); readonly Label footer = new Label();
    readonly Button actualSize; readonly TrackBar zoomSlider = new TrackBar();
    readonly Button fitPage; readonly Button fitWidth;
    /// <summary>
    /// Both timers tick every 16 ms; refresh acts as one-shot because its Tick stops it, and the
    /// render loop changes its interval to 45 or 1.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 16 };
    readonly System.Windows.Forms.Timer zoomAnimation = new System.Windows.Forms.Timer { Interval = 16 };
    /// <summary>
    /// zoomClock times the 145 ms zoom easing; scrollClock restarts whenever the viewport top moves
    /// and feeds IsScrolling.
    /// </summary>
    readonly Stopwatch zoomClock = new Stopwatch(); readonly Stopwatch scrollClock = new Stopwatch();
    /// <summary>
    /// cache maps a page index to its rendered bitmap; pages whose render threw go into failedPages
    /// and are skipped until ClearCache empties it.
    /// </summary>
    readonly Dictionary<int,CachedPage> cache = new Dictionary<int,CachedPage>(); readonly HashSet<int> failedPages = new HashSet<int>();
    PdfReader reader; Rectangle[] bounds = new Rectangle[0];
    /// <summary>
    /// first is the current page index; metricsColumns records the column count the maxRow sizes
    /// were measured for, so they are recomputed only when the layout changes.
    /// </summary>
    int mode = FacingContinuous, first, rowCount, metricsColumns, maxRowWidth, maxRowHeight, zoomPage;
    /// <summary>
    /// rowBottoms holds each row's bottom edge without the gap, ascending, for RowAt; zoomPoint is
    /// the zoom anchor in viewport pixels and zoomLocation the same spot as fractions of page
    /// zoomPage's width and height.
    /// </summary>
    int[] rowBottoms = new int[0]; Point zoomPoint; PointF zoomLocation; double zoomStart, zoomTarget;
    /// <summary>
    /// scrollDirection is 1 for downward and -1 for upward movement and biases prefetching;
    /// layingOut blocks re-entry while bounds are half-built.
    /// </summary>
    int scrollDirection = 1, lastViewportTop; double ratio = 1; long cacheBytes; bool busy,rendering,printing,layingOut,closing;
    string filename;
    readonly Action closeViewer;
    /// <summary>
    /// fitMode is -1 for a fixed ratio, 0 for fit page and 1 for fit width; displayedZoom is the
    /// last text written to the zoom box, used to detect user edits.
    /// </summary>
    int fitMode = -1; string displayedZoom;
    /// <summary>
    /// The running background render, kept so Print can wait for it before handing the reader to
    /// the dialog.
    /// </summary>
    Task<PdfPageImage> pendingRender;
    string T(string russian,string translated) { return english ? translated : russian; }
    /// <summary>
    /// Mode 0 gives one column, mode 1 gives two.
    /// </summary>
    int Columns { get { return mode + 1; } }

    public Viewer(bool english, AppPalette palette, Action close) {
        this.english=english; this.palette=palette; Text=T("Просмотр PDF","PDF viewer");
        Font=new Font("Segoe UI",9F); BackColor=palette.Background; ForeColor=palette.Text;
        var root = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=3, ColumnCount=1 };
        // Three rows: a 43-pixel toolbar, the page surface taking the remaining height, and a
        // 39-pixel bottom bar.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,43)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,39));
        Controls.Add(root);
        var topBar = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty, BackColor=palette.Surface }; root.Controls.Add(topBar,0,0);
        var actions = BottomGroup(); var zoomTools = BottomGroup();
        topBar.Controls.AddRange(new Control[]{ actions, bookTitle, zoomTools });
        IconButton(actions,"pdf-previous",T("Вернуться в библиотеку","Back to library"),close,true);
        print=IconButton(actions,"pdf-print",T("Печать…","Print…"),Print,true);
        bookTitle.TextAlign=ContentAlignment.MiddleLeft;
        bookTitle.AutoEllipsis=true;
        actualSize = IconButton(zoomTools, "pdf-actual", T("Фактический размер (100%)", "Actual size (100%)"), delegate { SetZoom(100); }, true);
        fitPage    = IconButton(zoomTools, "pdf-fit",    T("Целая страница", "Fit page"),                 delegate { SetFit(0); }, true);
        fitWidth   = IconButton(zoomTools, "pdf-width",  T("По ширине", "Fit width"),                      delegate { SetFit(1); }, true);
        zoom.BackColor=palette.Input; zoom.ForeColor=palette.Text;
        zoom.AccessibleName=T("Масштаб","Zoom");
        zoom.Width=74; zoom.DropDownWidth=122; zoom.Margin=new Padding(4,2,4,0);
        // Items 0 and 1 stand for the fit modes; the rest are percentages, and "33,3%" parses
        // because ApplyZoomText turns the comma into a point.
        zoom.Items.AddRange(new object[]{ T("Целая страница","Fit page"), T("По ширине","Fit width"),"25%","33,3%","50%","75%","100%","125%","150%","200%","250%","300%" });
        zoomTools.Controls.Add(zoom);
        // Presets are copied into the text and parsed, so picked and typed values share one path
        // through ApplyZoomText.
        zoom.SelectionChangeCommitted += delegate { if (zoom.SelectedIndex >= 0) { if (zoom.SelectedIndex < 2) SetFit(zoom.SelectedIndex); else { zoom.Text=zoom.GetItemText(zoom.SelectedItem); ApplyZoomText(); } } };
        // Enter applies a typed value only while the list is closed, so Enter inside an open list
        // just commits the selection.
        zoom.KeyDown += delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return && !zoom.DroppedDown){ApplyZoomText();e.SuppressKeyPress=true;} };
        // Leaving the box reapplies only when the text differs from displayedZoom, so a mere focus
        // change does not drop a fit mode.
        zoom.Validated += delegate { if(zoom.Text!=displayedZoom)ApplyZoomText(); };
        // Steps of ten percentage points; SetZoom clamps, so 300 plus 10 stays 300.
        IconButton(zoomTools, "minimize", T("Уменьшить", "Zoom out"), delegate { SetZoom(ratio*100-10); }, true);
        zoomSlider.Minimum = 10; zoomSlider.Maximum = 300; zoomSlider.TickStyle = TickStyle.None;
        zoomSlider.Value = 100;
        zoomSlider.Width = 72; zoomSlider.Height = 23; zoomSlider.Margin = new Padding(1, 2, 1, 0);
        zoomSlider.AutoSize = false; zoomSlider.AccessibleName = T("Ползунок масштаба", "Zoom slider");
        zoomSlider.Scroll += delegate { SetZoom(zoomSlider.Value); };
        zoomTools.Controls.Add(zoomSlider);
        IconButton(zoomTools, "plus", T("Увеличить", "Zoom in"), delegate { SetZoom(ratio*100+10); }, true);
        // Centers the 26-pixel button groups vertically, pins the zoom tools to the right edge and
        // gives the title the width left between the groups, never below zero.
        EventHandler layoutTopBar = delegate {
            int y = (topBar.Height - 26) / 2;
            actions.Location = new Point(RowGap, y);
            zoomTools.Location = new Point(topBar.Width - zoomTools.Width - RowGap, y);
            int start = actions.Right + 8;
            bookTitle.Bounds = new Rectangle(start,0,Math.Max(0,zoomTools.Left-start-8),topBar.Height);
        };
        // Also hooked to the groups because their AutoSize width changes as buttons are added;
        // called once here for the initial placement.
        topBar.Resize += layoutTopBar; actions.SizeChanged += layoutTopBar; zoomTools.SizeChanged += layoutTopBar; layoutTopBar(topBar,EventArgs.Empty);
        scroll.Dock=DockStyle.Fill; scroll.Margin=Padding.Empty; scroll.BackColor=ShelfStyle.Mix(palette.Background,palette.Text,.2);
        // The page surface calls back into this control for painting, scroll notifications and
        // Ctrl+wheel zoom.
        scroll.DrawPages=PaintPages; scroll.Resize+=delegate{LayoutPages();}; scroll.Scrolled=delegate{ViewChanged(true);}; scroll.ZoomWheel=ZoomWithWheel;
        root.Controls.Add(scroll,0,1);
        var bottomBar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=palette.Surface}; root.Controls.Add(bottomBar,0,2);
        var navigation=BottomGroup(); var layouts=BottomGroup();
        bottomBar.Controls.AddRange(new Control[]{navigation,layouts,footer});
        firstPage = IconButton(navigation, "pdf-first", T("Первая страница", "First page"), delegate { ChangePage(0); });
        previous  = IconButton(navigation, "pdf-previous", T("Предыдущая страница", "Previous page"), delegate { StepPage(-1); });
        pageInput.TextAlign=HorizontalAlignment.Center; pageInput.Text="1"; pageInput.Width=52;
        pageInput.Margin=new Padding(5,4,1,0); pageInput.AccessibleName=T("Номер страницы","Page number");
        pageInput.KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.Return){Jump();e.SuppressKeyPress=true;}};
        pageInput.Leave+=delegate{UpdatePageNumber();};
        navigation.Controls.Add(pageInput);
        total.AutoSize=true; total.Margin=new Padding(4,6,5,0); navigation.Controls.Add(total);
        next      = IconButton(navigation, "pdf-next", T("Следующая страница", "Next page"), delegate { StepPage(1); });
        // Reads reader.Count when clicked; UpdateButtons keeps this button disabled while reader
        // is null.
        lastPage  = IconButton(navigation, "pdf-last", T("Последняя страница", "Last page"), delegate { ChangePage(reader.Count - 1); });
        string[] layoutIcons = new string[]{ "pdf-single-flow", "pdf-pair-flow" };
        string[] labels = new string[]{ T("Одна страница · непрерывно","Single page · continuous"), T("Две страницы · непрерывно","Two pages · continuous") };
        // selected copies i because a for-loop variable is shared by all iterations, which would
        // leave every delegate seeing the final value.
        for (int i=0;i<modes.Length;i++) { int selected=i; modes[i]=IconButton(layouts,layoutIcons[i],labels[i],delegate{SetLayout(selected);},false); }
        UpdateLayoutButtons();
        footer.AutoEllipsis=true; footer.TextAlign=ContentAlignment.MiddleLeft;
        // Navigation is centered, layouts sit at the right, and the footer text runs from 12
        // pixels up to just before the navigation group.
        EventHandler layoutBottomBar = delegate {
            int y=(bottomBar.Height-navigation.Height)/2;
            navigation.Location=new Point((bottomBar.Width-navigation.Width)/2,y);
            layouts.Location=new Point(bottomBar.Width-layouts.Width-RowGap,y);
            footer.Bounds=new Rectangle(12,0,Math.Max(0,navigation.Left-20),bottomBar.Height);
        };
        bottomBar.Resize+=layoutBottomBar; navigation.SizeChanged+=layoutBottomBar; layouts.SizeChanged+=layoutBottomBar; layoutBottomBar(bottomBar,EventArgs.Empty);
        // Stopping first makes each tick one-shot; RenderVisiblePages rearms the timer when more
        // work may follow.
        refresh.Tick += delegate { refresh.Stop(); RenderVisiblePages(); };
        zoomAnimation.Tick += delegate { AdvanceZoom(); };
        closeViewer = close; UpdateButtons();
    }

    /// <summary>
    /// Timers and cached bitmaps are freed at once, but the reader closes here only when no load,
    /// render or print is running; otherwise that operation's finally block sees closing and closes
    /// it.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !closing) { closing=true; refresh.Dispose(); zoomAnimation.Dispose(); tips.Dispose(); ClearCache(); if(!busy&&!rendering&&!printing) CloseReader(); }
        base.Dispose(disposing);
    }

    static FlowLayoutPanel BottomGroup() { return new FlowLayoutPanel { AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=Padding.Empty }; }

    /// <summary>
    /// Compact buttons are 27×26 with 16-pixel icons, others 34×30 with 19-pixel icons; the caption
    /// is both tooltip and accessible name, and the button is returned so callers can enable or
    /// highlight it.
    /// </summary>
    ReferenceButton IconButton(FlowLayoutPanel target,string symbol,string caption,Action action,bool compact=false) {
        ReferenceButton button = new ReferenceButton {
            Symbol = symbol, IconSize = compact ? 16 : 19,
            Width = compact ? 27 : 34, Height = compact ? 26 : 30,
            Margin = new Padding(2, 0, 2, 0),
            BackColor = palette.Input, ForeColor = palette.Text,
            AccessibleName = caption
        };
        tips.SetToolTip(button, caption);
        button.Click += delegate { action(); }; target.Controls.Add(button); return button;
    }

    /// <summary>
    /// Changing columns changes every row, so LayoutPages re-measures row sizes (metricsColumns no
    /// longer matches) and keeps the current page's row at the top.
    /// </summary>
    void SetLayout(int value) {
        if(mode==value)return;
        zoomAnimation.Stop(); mode=value; UpdateLayoutButtons(); LayoutPages();
    }

    void UpdateLayoutButtons() { for(int i=0;i<modes.Length;i++)SetIconSelected(modes[i],mode==i); }
    void SetIconSelected(Button button,bool selected){
        button.BackColor=selected?palette.Accent:palette.Input;
        button.ForeColor=selected?Color.White:palette.Text;
        button.AccessibleDescription=selected?T("Выбран","Selected"):null;
    }

    /// <summary>
    /// LayoutPages derives the ratio from the viewport and updates the text itself; the extra
    /// UpdateZoomText refreshes the buttons even when LayoutPages returns early without a reader.
    /// </summary>
    void SetFit(int fit) { zoomAnimation.Stop(); fitMode=fit; LayoutPages(); UpdateZoomText(ratio); }
    /// <summary>
    /// Accepts text such as " 75 %", "33,3" or "150.5" under invariant culture; signs, letters or
    /// empty text fail the parse and restore the current zoom text.
    /// </summary>
    void ApplyZoomText() {
        double value;
        string number=zoom.Text.Trim().TrimEnd('%').Replace(',','.');
        if(double.TryParse(number,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value))SetZoom(value);
        else UpdateZoomText(ratio);
    }

    /// <summary>
    /// Zooms at once, anchored on the viewport center so the content there stays put; e.g. 450
    /// clamps to a ratio of 3.0 and 5 to 0.1.
    /// </summary>
    void SetZoom(double percent) {
        zoomAnimation.Stop();
        CaptureZoomAnchor(new Point(scroll.ClientSize.Width/2,scroll.ClientSize.Height/2));
        fitMode=-1; ratio=Math.Max(10,Math.Min(300,percent))/100.0; UpdateZoomText(ratio); LayoutPages(true);
    }

    /// <summary>
    /// Shows one decimal, e.g. 0.7937 becomes "79.4%"; clearing SelectedIndex lets the box show a
    /// value that is not in the list; actual size is highlighted only at 100% in fixed mode.
    /// </summary>
    void UpdateZoomText(double value) {
        displayedZoom=(value*100).ToString("0.#")+"%"; zoom.SelectedIndex=-1; zoom.Text=displayedZoom;
        SetIconSelected(actualSize,fitMode<0&&Math.Abs(value-1)<.0001);
        SetIconSelected(fitPage,fitMode==0); SetIconSelected(fitWidth,fitMode==1);
    }

    /// <summary>
    /// Handles wheel input forwarded by screen position; returns false when the point lies outside
    /// the page viewport or a plain wheel cannot scroll, so the caller can pass the event on.
    /// </summary>
    internal bool HandleDocumentWheel(int delta,Point screenPoint,bool control) {
        var point=scroll.PointToClient(screenPoint);
        if(!scroll.PageViewport.Contains(point))return false;
        if(control)ZoomWithWheel(delta,point);
        else if(scroll.CanScrollVertically)scroll.ScrollWheel(delta);
        else return false;
        return true;
    }

    /// <summary>
    /// Each 120-unit notch multiplies the target by 1.12, so two notches up from 1.0 give 1.2544
    /// and one down gives about 0.893; notches during an animation compound on zoomTarget, not on
    /// the midway ratio, and the result is clamped to 0.1–3.
    /// </summary>
    void ZoomWithWheel(int delta,Point anchor) {
        if(reader==null||delta==0)return;
        scroll.StopWheel();
        double baseline=zoomAnimation.Enabled?zoomTarget:ratio;
        zoomTarget=Math.Max(.1,Math.Min(3,baseline*Math.Pow(1.12,delta/120.0)));
        // When clamping leaves the target at the current ratio, such as further zoom-in at 300%,
        // nothing animates.
        if(Math.Abs(zoomTarget-ratio)<.0001)return;
        CaptureZoomAnchor(anchor); fitMode=-1; zoomStart=ratio; UpdateZoomText(zoomTarget);
        zoomClock.Restart(); zoomAnimation.Start();
    }

    /// <summary>
    /// Stores which page lies under the anchor and where inside it, so LayoutPages can put the same
    /// spot back under the same viewport point after resizing; zoomPage stays -1 when there are no
    /// rows.
    /// </summary>
    void CaptureZoomAnchor(Point anchor) {
        zoomPoint=anchor; zoomPage=-1;
        if(rowCount==0)return;
        Rectangle view=Viewport();
        Point document=new Point(view.Left+anchor.X,view.Top+anchor.Y);
        // RowAt returns rowCount past the last row, hence the clamp; a point in the gap after a
        // row counts as the row below.
        int row=Math.Min(rowCount-1,RowAt(document.Y));
        int page=PageAtRow(row);
        Rectangle current=bounds[page];
        // In pairs the right page is taken once X passes the middle of the gap, e.g. left page
        // ending at 600 and right starting at 610 switches at 605.
        if(Columns==2 && page+1<bounds.Length && !bounds[page+1].IsEmpty && document.X>=(current.Right+bounds[page+1].Left)/2)page++;
        Rectangle selected=bounds[page];
        zoomPage=page;
        // Fractions fall outside 0–1 when the anchor is in padding or a gap, and they still map
        // back consistently.
        zoomLocation=new PointF((float)(document.X-selected.Left)/selected.Width,(float)(document.Y-selected.Top)/selected.Height);
    }

    /// <summary>
    /// Cubic ease-out over 145 ms: at t = 0.5 the ratio has covered 1 - 0.5³ = 87.5% of the way to
    /// zoomTarget, and the last tick lands exactly on it and stops the timer.
    /// </summary>
    void AdvanceZoom() {
        double t=Math.Min(1,zoomClock.Elapsed.TotalMilliseconds/145.0);
        ratio=zoomStart+(zoomTarget-zoomStart)*(1-Math.Pow(1-t,3));
        if(t>=1)zoomAnimation.Stop();
        LayoutPages(true);
    }

    /// <summary>
    /// Escape closes the viewer unless the zoom list is open; arrow keys turn pages only when focus
    /// is outside the page-number and zoom boxes, where they move the caret instead.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message,Keys key) {
        if(key==Keys.Escape && !zoom.DroppedDown) { closeViewer(); return true; }
        if(key==(Keys.P|Keys.Control)) { Print(); return true; }
        if(!pageInput.ContainsFocus && !zoom.ContainsFocus && (key==Keys.Left || key==Keys.Right)) { StepPage(key==Keys.Left ? -1 : 1); return true; }
        return base.ProcessCmdKey(ref message,key);
    }

    /// <summary>
    /// busy keeps navigation and printing disabled while PdfReader is built on a worker thread; if
    /// the control is disposed meanwhile, closing is set and the finally block closes the new
    /// reader rather than laying it out.
    /// </summary>
    public async void Open(string path, string title)
    {
        busy = true; bookTitle.Text = title; filename = title; scroll.Select(); footer.Text = T("Открываю PDF…","Opening PDF…");
        try
        {
            Func<PdfReader> load = () => new PdfReader(path);
            reader = await Task.Run(load);
            if (closing) return; footer.Text = ""; LayoutPages();
        }
        catch (Exception error) { if (!closing) ShowError(error); }
        finally
        {
            busy = false;
            if (closing) CloseReader(); else UpdateButtons();
        }
    }

    /// <summary>
    /// First page of the row holding page, e.g. page 5 with two columns gives 4.
    /// </summary>
    int RowStart(int page) { return page / Columns * Columns; }
    /// <summary>
    /// Clamps to a valid page and scrolls its row to PagePadding below the viewport top;
    /// ViewChanged(false) keeps this first instead of deriving it from the scroll position, so a
    /// right-hand page can stay current.
    /// </summary>
    void ChangePage(int page) {
        if(reader==null||busy)return;
        first=Math.Max(0,Math.Min(reader.Count-1,page));
        zoomAnimation.Stop(); scroll.JumpTo(bounds[RowStart(first)].Top-PagePadding); ViewChanged(false); UpdatePageNumber();
    }
    void StepPage(int direction) { if(reader==null)return; ChangePage(first+direction); }
    /// <summary>
    /// Numbers are shown one-based; zero or less goes to the first page, too large is clamped by
    /// ChangePage, non-numbers restore the field, and focus returns to the pages so arrow keys work
    /// again.
    /// </summary>
    void Jump() { int page; if(int.TryParse(pageInput.Text,out page))ChangePage(Math.Max(1,page)-1);else UpdatePageNumber(); scroll.Select(); }
    void UpdatePageNumber() { pageInput.Text=(first+1).ToString(); }

    /// <summary>
    /// With keepAnchor the stored zoom anchor is restored; otherwise the current page's row stays
    /// at the top.
    /// </summary>
    void LayoutPages(bool keepAnchor=false) {
        if(reader==null||layingOut||closing)return;
        layingOut=true;
        try {
        scroll.StopWheel();
        int count=reader.Count;
        Size[] sizes=reader.Sizes;
        // The widest row (a pair's widths added) and tallest row in page units, starting at 1 so
        // fit divisions never divide by zero.
        if(metricsColumns!=Columns) {
            metricsColumns=Columns;
            maxRowWidth=maxRowHeight=1;
            // The loop variable first hides the field first here and in the placement loop below;
            // the field is read again once the loops end.
            for(int first=0;first<count;first+=Columns){
                int rowWidth=sizes[first].Width,rowHeight=sizes[first].Height;
                if(Columns==2&&first+1<count){Size next=sizes[first+1];rowWidth+=next.Width;rowHeight=Math.Max(rowHeight,next.Height);}
                maxRowWidth=Math.Max(maxRowWidth,rowWidth);maxRowHeight=Math.Max(maxRowHeight,rowHeight);
            }
        }
        if(fitMode>=0) {
            // Fit width example: scroll width 1000, scrollbar 17, two columns give 1000-28-10-17 =
            // 945 pixels; with a widest row of two 595-unit pages (1190) the ratio is about 0.794.
            // Fit page also limits by height.
            int available=scroll.Width-28-RowGap*(Columns-1)-SystemInformation.VerticalScrollBarWidth;
            ratio=(double)Math.Max(1,available)/maxRowWidth;
            if(fitMode==0)ratio=Math.Min(ratio,(double)Math.Max(1,scroll.Height-28-SystemInformation.HorizontalScrollBarHeight)/maxRowHeight);
            UpdateZoomText(ratio);
        }
        // Fit ratios can fall outside the slider's 10–300 range, so its value is clamped.
        zoomSlider.Value=Math.Max(10,Math.Min(300,(int)Math.Round(ratio*100)));
        if(bounds.Length!=reader.Count)bounds=new Rectangle[reader.Count];
        rowCount=(count+Columns-1)/Columns;
        if(rowBottoms.Length!=rowCount)rowBottoms=new int[rowCount];
        int usable=scroll.Width-SystemInformation.VerticalScrollBarWidth;
        // Content is at least the viewport width so narrow rows are centered; wider rows make the
        // document wider than the viewport.
        int contentWidth=Math.Max(usable,28+(int)Math.Ceiling(maxRowWidth*ratio)+RowGap*(Columns-1));
        int y=PagePadding;
        for(int first=0;first<count;first+=Columns) {
            bool pair=Columns==2&&first+1<count;
            int width0=Pixels(sizes[first].Width),height0=Pixels(sizes[first].Height);
            int width1=pair?Pixels(sizes[first+1].Width):0;
            // Centers the row, counting the 10-pixel gap only for a pair.
            int left=(contentWidth-width0-(pair?RowGap+width1:0))/2;
            bounds[first]=new Rectangle(left,y,width0,height0);
            if(pair)bounds[first+1]=new Rectangle(left+width0+RowGap,y,width1,Pixels(sizes[first+1].Height));
            // A row is as tall as its taller page; rowBottoms stores that bottom before the gap is
            // added.
            y+=Math.Max(height0,pair?bounds[first+1].Height:0);
            rowBottoms[first/Columns]=y;
            y+=RowGap;
        }
        // By default the horizontal offset stays and the current page's row goes to the top.
        int anchorX=scroll.Offset.X, anchorY=bounds[RowStart(first)].Top-PagePadding;
        if(keepAnchor && zoomPage>=0 && !bounds[zoomPage].IsEmpty) {
            var page=bounds[zoomPage];
            // Maps the fraction back, e.g. 0.5 of a page now at top 2000 and height 1200 gives
            // 2600, and an anchor Y of 300 sets the view top to 2300.
            anchorX=(int)Math.Round(page.Left+page.Width*zoomLocation.X)-zoomPoint.X;
            anchorY=(int)Math.Round(page.Top+page.Height*zoomLocation.Y)-zoomPoint.Y;
        }
        // The height drops the trailing gap and adds bottom padding; any Scrolled callback from
        // here is ignored by ViewChanged while layingOut is set, so exactly one ViewChanged
        // follows once the flag clears.
        scroll.SetDocumentView(new Size(contentWidth,y+PagePadding-RowGap),new Point(anchorX,anchorY));
        } finally { layingOut=false; }
        ViewChanged(keepAnchor);
    }

    /// <summary>
    /// At least one pixel, so tiny pages at low zoom still get a non-empty rectangle.
    /// </summary>
    int Pixels(int natural) { return Math.Max(1,(int)Math.Round(natural*ratio)); }
    /// <summary>
    /// The visible page area in document coordinates.
    /// </summary>
    Rectangle Viewport() { return new Rectangle(scroll.Offset,scroll.PageViewport.Size); }
    /// <summary>
    /// Binary search for the first row whose bottom exceeds y: with bottoms 500, 1010, 1520 and y
    /// 600 it returns 1; past the last bottom it returns rowCount.
    /// </summary>
    int RowAt(int y) {
        int low=0,high=rowCount;
        while(low<high){int middle=low+(high-low)/2;if(rowBottoms[middle]<=y)low=middle+1;else high=middle;}
        return low;
    }
    int PageAtRow(int row) { return row * Columns; }
    /// <summary>
    /// Lazily yields pages intersecting view in row order, stopping at the first row starting below
    /// the view; the inner bound covers a last row holding one page in two-column mode.
    /// </summary>
    IEnumerable<int> PagesInRegion(Rectangle view) {
        if(rowCount==0)yield break;
        for(int row=RowAt(view.Top);row<rowCount;row++) {
            int page=PageAtRow(row); if(bounds[page].Top>=view.Bottom)yield break;
            for(int index=page;index<Math.Min(page+Columns,bounds.Length);index++)
                if(bounds[index].IntersectsWith(view))yield return index;
        }
    }

    /// <summary>
    /// After user scrolling the current page is the row under a reading line min(height/3, 140)
    /// pixels below the top, e.g. 140 for a 900-pixel viewport; the refresh timer is armed unless a
    /// render is running, since its finally rearms it.
    /// </summary>
    void ViewChanged(bool userScrolled) {
        if(layingOut||closing||reader==null)return;
        Rectangle view=Viewport();
        if(userScrolled && rowCount>0) {
            int line=view.Top+Math.Min(view.Height/3,140);
            int page=PageAtRow(Math.Min(rowCount-1,RowAt(line)));
            if(page!=RowStart(first)){first=page;UpdateButtons();}
        } else UpdateButtons();
        if(view.Top!=lastViewportTop) { scrollDirection=view.Top>lastViewportTop?1:-1; lastViewportTop=view.Top; scrollClock.Restart(); }
        scroll.Invalidate();
        if(!rendering && !refresh.Enabled) { refresh.Interval=16; refresh.Start(); }
    }

    /// <summary>
    /// The clip moves to document coordinates and grows by 3 and 4 pixels so pages whose shadow,
    /// drawn 2 and 3 pixels offset, reaches the clip are repainted.
    /// </summary>
    void PaintPages(Graphics graphics,Rectangle clip) {
        Point offset=scroll.Offset;
        Rectangle documentClip=clip;documentClip.Offset(offset);documentClip.Inflate(3,4);
        graphics.PixelOffsetMode=PixelOffsetMode.Half;
        // Plain bilinear during zoom animation, high-quality bilinear once the view is still.
        graphics.InterpolationMode=zoomAnimation.Enabled?InterpolationMode.Bilinear:InterpolationMode.HighQualityBilinear;
        using(var wrap=new ImageAttributes())
        using(var shadow=new SolidBrush(Color.FromArgb(43,Color.Black))) {
            // With mirrored tiling, scaled drawing samples reflected edge pixels instead of
            // blending page borders with empty space.
            wrap.SetWrapMode(WrapMode.TileFlipXY);
            foreach(int index in PagesInRegion(documentClip)) {
                var area=bounds[index]; area.Offset(-offset.X,-offset.Y);
                graphics.FillRectangle(shadow,area.X+2,area.Y+3,area.Width,area.Height);
                CachedPage cached;
                if(cache.TryGetValue(index,out cached)) {
                    System.Drawing.Bitmap bitmap=cached.Image.Bitmap;
                    // Matching sizes draw 1:1; otherwise the bitmap is stretched, e.g. a capped
                    // preview shown larger until a full-quality render replaces it.
                    if(bitmap.Size==area.Size)graphics.DrawImageUnscaled(bitmap,area.Location);
                    else graphics.DrawImage(bitmap,area,0,0,bitmap.Width,bitmap.Height,GraphicsUnit.Pixel,wrap);
                } else {
                    // White placeholder until the page is rendered; failed pages also show a
                    // label.
                    graphics.FillRectangle(Brushes.White,area);
                    if(failedPages.Contains(index)) TextRenderer.DrawText(graphics,T("Страница недоступна","Page unavailable"),Font,area,Color.DimGray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                }
            }
        }
    }

    /// <summary>
    /// Bitmap side for a page: the longest side times the scale, rounded up to a multiple of 128
    /// and kept in 256–4608, e.g. 842 units at 1.5 give 1263 and then 1280. During zoom the larger
    /// of current and target scale is used.
    /// </summary>
    int PageQuality(int index) {
        var size=reader.Sizes[index];
        double pageScale=zoomAnimation.Enabled?Math.Max(ratio,zoomTarget):ratio;
        int side=(int)Math.Ceiling(Math.Max(size.Width,size.Height)*pageScale);
        return Math.Max(256,Math.Min(4608,((side+127)/128)*128));
    }

    /// <summary>
    /// Counts as scrolling while the wheel is moving or within 150 ms of the last viewport move.
    /// </summary>
    bool IsScrolling { get { return scroll.WheelMoving || scrollClock.IsRunning && scrollClock.ElapsedMilliseconds<150; } }

    /// <summary>
    /// Priority: a missing visible page, capped during motion; then an upgrade of a visible page
    /// below needed quality, only when still; then, outside zoom animation, a nearby page to
    /// prefetch if the cache has room. -1 means nothing to do.
    /// </summary>
    int PageToRender(Rectangle view,out int quality) {
        quality=0; bool preview=IsScrolling || zoomAnimation.Enabled; int center=view.Top+view.Height/2;
        foreach(int index in PagesInRegion(view)) if(!cache.ContainsKey(index)&&!failedPages.Contains(index)) { quality=preview?Math.Min(PageQuality(index),ScrollingPixels):PageQuality(index); return index; }
        if(!preview)foreach(int index in PagesInRegion(view)) if(!failedPages.Contains(index)) { CachedPage cached; if(cache.TryGetValue(index,out cached)) { int needed=PageQuality(index); if(cached.Quality<needed) { quality=needed; return index; } } }
        // E.g. a 600-pixel viewport gives a lead of 1200; scrolling down, the prefetch band runs
        // from 1200 above the view to 2400 below it, reversed when scrolling up.
        int lead=Math.Max(view.Height*2,700);
        Rectangle extended=Rectangle.FromLTRB(view.Left,Math.Max(0,view.Top-lead),view.Right,view.Bottom+lead*2);
        if(scrollDirection<0)extended=Rectangle.FromLTRB(view.Left,Math.Max(0,view.Top-lead*2),view.Right,view.Bottom+lead);
        if(zoomAnimation.Enabled)return -1;
        // Closest first, measured from a point half a lead ahead in the scroll direction, so pages
        // the user is heading toward come first.
        foreach(int index in PagesInRegion(extended).Where(index=>!cache.ContainsKey(index)&&!failedPages.Contains(index)).OrderBy(index=>Math.Abs(bounds[index].Top+bounds[index].Height/2-center-scrollDirection*lead/2))) {
            int optionalQuality=Math.Min(PageQuality(index),ScrollingPixels);
            if(HasPrefetchSpace(view,index,optionalQuality)) { quality=optionalQuality; return index; }
        }
        return -1;
    }

    /// <summary>
    /// Estimated size is quality² × 4 bytes, e.g. 1280 gives 6,553,600. Over budget, prefetch is
    /// allowed only if off-screen cached pages farther from center than this page could be evicted
    /// to fit it, so it never displaces something closer.
    /// </summary>
    bool HasPrefetchSpace(Rectangle view,int index,int quality) {
        long required=(long)quality*quality*4;
        if(cacheBytes+required<=CacheBudget)return true;
        int center=view.Top+view.Height/2;Rectangle page=bounds[index];
        int distance=Math.Abs(page.Top+page.Height/2-center);
        long unusedBytes=cache.Where(item=>!bounds[item.Key].IntersectsWith(view)&&Math.Abs(bounds[item.Key].Top+bounds[item.Key].Height/2-center)>distance).Sum(item=>item.Value.Bytes);
        return unusedBytes>=cacheBytes+required-CacheBudget;
    }

    /// <summary>
    /// Renders one page per call; the rendering flag keeps calls from overlapping, and printing
    /// pauses the loop.
    /// </summary>
    async void RenderVisiblePages() {
        if(closing||rendering||printing||reader==null)return;
        // Trimming first shrinks the cache toward budget after a scroll or zoom left pages far
        // away.
        Rectangle view=Viewport();TrimCache(view,0);
        int quality;
        int index=PageToRender(view,out quality);
        // With nothing to do during motion it polls every 45 ms, so full-quality renders follow
        // once motion stops; otherwise it just repaints.
        if(index<0){if(IsScrolling||zoomAnimation.Enabled){refresh.Interval=45;refresh.Start();}else scroll.Invalidate();return;}
        rendering=true;UpdatePrintButton();
        try
        {
            pendingRender=Task.Run(()=>reader.Page(index,quality));
            PdfPageImage image=await pendingRender;
            // Disposed while rendering: the new bitmap is dropped instead of cached.
            if(closing){image.Dispose();return;}
            AddToCache(index,new CachedPage(image,quality));
            InvalidatePage(index);
        }
        catch(Exception) { if(!closing){failedPages.Add(index);footer.Text=T("Ошибка загрузки страницы","Page rendering failed");InvalidatePage(index);} }
        finally
        {
            rendering=false;pendingRender=null;
            // When closing, the reader closes here unless Print still uses it; otherwise the timer
            // is rearmed at 1 ms so the next page follows at once, while Print's finally restarts
            // it after printing.
            if(closing && !printing)CloseReader();
            else if(!closing && !printing){UpdatePrintButton();refresh.Interval=1;refresh.Start();}
        }
    }

    /// <summary>
    /// Converts the page to client coordinates and clips it to the viewport; off-screen pages cause
    /// no repaint.
    /// </summary>
    void InvalidatePage(int index) {
        Rectangle area=bounds[index];
        if(area.IsEmpty)return;
        Point offset=scroll.Offset;
        area.Offset(-offset.X,-scroll.Offset.Y);area.Intersect(scroll.PageViewport);
        if(!area.IsEmpty)scroll.Invalidate(area);
    }

    /// <summary>
    /// Removing the page's old bitmap first lets an upgrade replace it without double-counting
    /// bytes; if the budget still can't fit it, an off-screen page is discarded while a visible one
    /// is kept regardless.
    /// </summary>
    void AddToCache(int index, CachedPage page) {
        RemoveCachedPage(index); TrimCache(Viewport(),page.Bytes);
        if(cacheBytes+page.Bytes>CacheBudget&&!bounds[index].IntersectsWith(Viewport())) { page.Image.Dispose(); return; }
        cache.Add(index,page); cacheBytes+=page.Bytes;
    }

    /// <summary>
    /// Evicts the non-visible page farthest from center until the new bytes fit, ranking pages with
    /// empty bounds first; visible pages are never evicted, so the cache can stay over budget.
    /// </summary>
    void TrimCache(Rectangle view,long requiredBytes) {
        int center=view.Top+view.Height/2;
        while(cacheBytes+requiredBytes>CacheBudget) {
            int remove=cache.Keys.Where(index=>!bounds[index].IntersectsWith(view))
                .OrderByDescending(index=>bounds[index].IsEmpty?int.MaxValue:Math.Abs(bounds[index].Top+bounds[index].Height/2-center))
                .DefaultIfEmpty(-1).First();
            if(remove<0)return;RemoveCachedPage(remove);
        }
    }

    void RemoveCachedPage(int index) {
        CachedPage page;if(!cache.TryGetValue(index,out page))return;
        cacheBytes-=page.Bytes;page.Image.Dispose();cache.Remove(index);
    }

    /// <summary>
    /// Also forgets failed pages, making them eligible for rendering again.
    /// </summary>
    void ClearCache() {
        foreach(var page in cache.Values)page.Image.Dispose();
        cache.Clear();cacheBytes=0;failedPages.Clear();
    }

    void CloseReader() {
        if(reader!=null){reader.Dispose();reader=null;}
    }

    /// <summary>
    /// hasPages short-circuits before reader.Count is read, so the Count checks are skipped when
    /// reader is null.
    /// </summary>
    void UpdateButtons() {
        bool hasPages=!busy&&reader!=null;
        UpdatePrintButton();
        pageInput.Enabled=hasPages;
        foreach(ReferenceButton button in modes)button.Enabled=hasPages;
        previous.Enabled=hasPages && first>0;
        firstPage.Enabled=hasPages && first>0;
        next.Enabled=hasPages && first+1<reader.Count;
        lastPage.Enabled=hasPages && first+1<reader.Count;
        total.Text=reader==null?"":T("из ","of ")+reader.Count;
        // Leaves the number alone while the user is typing in the field.
        if(!pageInput.Focused)UpdatePageNumber();
    }

    void UpdatePrintButton() { print.Enabled=!busy&&reader!=null&&!printing; }

    /// <summary>
    /// Shows the innermost exception's message, which usually names the real cause.
    /// </summary>
    void ShowError(Exception error) {
        footer.Text=T("Не удалось выполнить операцию.","Could not complete the operation.");
        MessageBox.Show(this,error.GetBaseException().Message,T("Просмотр PDF","PDF viewer"),MessageBoxButtons.OK,MessageBoxIcon.Hand);
    }

    async void Print() {
        // The refresh timer is stopped and RenderVisiblePages returns early while printing, so the
        // dialog gets the reader alone.
        if(busy||printing||reader==null)return;printing=true;scroll.StopWheel();UpdatePrintButton();refresh.Stop();
        try
        {
            // Waits for an in-flight render, whose errors its own handler already records; if
            // disposal happened meanwhile, the finally block closes the reader.
            if(pendingRender!=null){try{await pendingRender;}catch(Exception){} if(closing)return;}
            using(LibraryPdfPrintDialog dialog=new LibraryPdfPrintDialog(reader,first,filename,english))
            {
                dialog.ShowDialog(this);
                try
                {
                    // Runs after the modal dialog closes; errors while finishing the preview are
                    // ignored.
                    await dialog.FinishPreview();
                }
                catch(Exception){}
            }
        }
        catch(Exception error) { if(!closing)ShowError(error); }
        finally
        {
            printing=false;
            // When closing, the reader closes unless a render still runs; otherwise buttons are
            // refreshed and the render loop restarts.
            if(closing){if(!rendering)CloseReader();}else{UpdateButtons();refresh.Start();}
        }
    }

    /// <summary>
    /// Quality is the requested side length used to decide upgrades; Bytes comes from the real
    /// bitmap size at 4 bytes per pixel, not from the estimate.
    /// </summary>
    sealed class CachedPage {
        internal readonly PdfPageImage Image; internal readonly int Quality;
        internal long Bytes { get { return (long)Image.Bitmap.Width*Image.Bitmap.Height*4; } }
        internal CachedPage(PdfPageImage image,int quality) { Image=image; Quality=quality; }
    }
}
