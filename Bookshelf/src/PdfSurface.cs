/*
 * Provides a scrollable drawing surface that keeps a scroll position over a document of a given
 * size and leaves page painting to the DrawPages callback. SetDocumentView and resizing rebuild
 * the viewport and scroll bars, then clamp the position through MoveTo. Bar drags, wheel input and
 * JumpTo all end in MoveTo, while the settingBars flag keeps the bars' own ValueChanged events
 * from feeding back. Wheel scrolling is animated by a timer that eases toward a target, raising
 * Scrolled on each step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

sealed class PdfSurface : System.Windows.Forms.Control {
  internal Action<Graphics, Rectangle> DrawPages;
  internal Action Scrolled;
  internal Action<int, Point> ZoomWheel;
  readonly System.Windows.Forms.VScrollBar vertical = new System.Windows.Forms.VScrollBar() { Visible = false, TabStop = false };
  readonly System.Windows.Forms.HScrollBar horizontal = new System.Windows.Forms.HScrollBar() { Visible = false, TabStop = false };
  Size documentSize;
  Point position;
  Rectangle viewport;
  /// <summary>
  /// True while this code writes bar values, so ScrollFromBar ignores the ValueChanged events that
  /// result instead of stopping the wheel and raising Scrolled.
  /// </summary>
  bool settingBars;
  readonly System.Windows.Forms.Timer wheel = new System.Windows.Forms.Timer() { Interval = 15 };
  readonly System.Diagnostics.Stopwatch wheelClock = new System.Diagnostics.Stopwatch();
  double wheelStart, wheelTarget;
  internal bool WheelMoving { get { return wheel.Enabled; } }
  internal bool CanScrollVertically { get { return documentSize.Height > viewport.Height; } }
  internal Rectangle PageViewport { get { return viewport; } }
  internal Point Offset { get { return position; } }
  internal PdfSurface() {
    SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.Opaque
      | System.Windows.Forms.ControlStyles.ResizeRedraw | System.Windows.Forms.ControlStyles.Selectable
      | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
    Controls.AddRange(new System.Windows.Forms.Control[] { vertical, horizontal });
    vertical.ValueChanged += delegate { ScrollFromBar(); };
    horizontal.ValueChanged += delegate { ScrollFromBar(); };
    MouseDown += delegate { Focus(); };
    wheel.Tick += delegate { AdvanceWheel(); };
  }
  internal void SetDocumentView(Size size, Point topLeft) {
    documentSize = size;
    UpdateScrollBars(topLeft);
  }
  protected override void OnSizeChanged(EventArgs e) {
    UpdateScrollBars(position);
    base.OnSizeChanged(e);
  }
  void UpdateScrollBars(Point wanted) {
    int width = ClientSize.Width, height = ClientSize.Height;
    int verticalWidth = System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
    int horizontalHeight = System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight;
    // The bars depend on each other: a vertical bar narrows the width, which can force a
    // horizontal bar, which shortens the height, so the vertical test runs again. Example: client
    // 500x400, document 510x390, bars 17 px: useV starts false, useH is true, then 390 > 383 turns
    // useV on.
    bool useV = documentSize.Height > height;
    bool useH = documentSize.Width > width - (useV ? verticalWidth : 0);
    useV = useV || documentSize.Height > height - (useH ? horizontalHeight : 0);
    viewport = new Rectangle(0, 0, Math.Max(0, width - (useV ? verticalWidth : 0)), Math.Max(0, height - (useH ? horizontalHeight : 0)));
    settingBars = true;
    try {
      vertical.SetBounds(viewport.Right, 0, verticalWidth, viewport.Height);
      horizontal.SetBounds(0, viewport.Bottom, viewport.Width, horizontalHeight);
      vertical.Visible = useV;
      horizontal.Visible = useH;
      SetBar(vertical, documentSize.Height, viewport.Height);
      SetBar(horizontal, documentSize.Width, viewport.Width);
    } finally { settingBars = false; }
    MoveTo(wanted, false);
  }
  static void SetBar(System.Windows.Forms.ScrollBar bar, int extent, int visible) {
    // With Maximum at extent-1 and LargeChange at the visible size, the highest Value a user can
    // reach is extent minus visible, the same limit MoveTo clamps to.
    bar.Maximum = Math.Max(0, extent - 1);
    bar.LargeChange = Math.Max(1, visible);
    bar.SmallChange = 44;
  }
  internal void MoveTo(Point wanted, bool notify) {
    // Clamps to the range 0 to document minus viewport; the outer Max pins to 0 when the document
    // is smaller than the viewport.
    Point bounded = new Point(Math.Max(0, Math.Min(documentSize.Width - viewport.Width, wanted.X)),
      Math.Max(0, Math.Min(documentSize.Height - viewport.Height, wanted.Y)));
    // Compared before storing, so Scrolled fires only when the position really changes.
    bool moved = bounded != position;
    position = bounded;
    settingBars = true;
    try {
      if (horizontal.Value != bounded.X) horizontal.Value = bounded.X;
      if (vertical.Value != bounded.Y) vertical.Value = bounded.Y;
    } finally { settingBars = false; }
    if (moved && notify && Scrolled != null) Scrolled();
  }
  protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
    using (SolidBrush bg = new SolidBrush(BackColor))
      e.Graphics.FillRectangle(bg, e.ClipRectangle);
    // The background fill covers the whole clip, including the area outside the viewport, but
    // pages are drawn only inside the viewport.
    Rectangle clip = Rectangle.Intersect(e.ClipRectangle, viewport);
    if (DrawPages != null && !clip.IsEmpty) {
      e.Graphics.SetClip(clip, CombineMode.Intersect);
      DrawPages(e.Graphics, clip);
    }
  }
  void ScrollFromBar() {
    if (settingBars) return;
    StopWheel();
    MoveTo(new Point(horizontal.Value, vertical.Value), true);
  }
  protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e) {
    // Ctrl+wheel goes to zoom; with nothing to scroll vertically, the base handling runs.
    if ((ModifierKeys & System.Windows.Forms.Keys.Control) != 0 && ZoomWheel != null) ZoomWheel(e.Delta, e.Location);
    else if (!CanScrollVertically) base.OnMouseWheel(e);
    else ScrollWheel(e.Delta);
  }
  internal void ScrollWheel(int delta) {
    int lines = System.Windows.Forms.SystemInformation.MouseWheelScrollLines;
    if (delta == 0 || lines == 0) return;
    int current = position.Y;
    // While an animation runs, new notches add to the pending target, so fast spins add up instead
    // of restarting from the current position.
    double baseline = wheel.Enabled ? wheelTarget : current;
    // A negative line count means one viewport per notch; otherwise 44 px per line, capped at the
    // viewport. Example: 3 lines and delta 120 move up 132 px.
    double wheelStep = lines < 0 ? viewport.Height : Math.Min(viewport.Height, lines * 44);
    int maximum = Math.Max(0, documentSize.Height - viewport.Height);
    wheelTarget = Math.Max(0, Math.Min(maximum, baseline - delta / 120.0 * wheelStep));
    if (Math.Abs(wheelTarget - current) < 0.5) { StopWheel(); return; }
    wheelStart = current; wheelClock.Restart(); wheel.Start();
  }
  void AdvanceWheel() {
    double progress = Math.Min(1.0, wheelClock.Elapsed.TotalMilliseconds / 135.0);
    // Cubic ease-out: at progress 0.5 the factor is 0.875, so most of the distance is covered
    // early.
    int value = (int)Math.Round(wheelStart + (wheelTarget - wheelStart) * (1.0 - Math.Pow(1.0 - progress, 3)));
    // The timer stops before the last MoveTo, so that step lands exactly on the target and
    // Scrolled handlers already see WheelMoving as false.
    if (progress >= 1.0) StopWheel();
    MoveTo(new Point(position.X, value), true);
  }
  internal void StopWheel() { wheel.Stop(); }
  /// <summary>
  /// Unlike scroll bar and wheel moves, a jump does not raise Scrolled.
  /// </summary>
  internal void JumpTo(int offset) { StopWheel(); MoveTo(new Point(position.X, offset), false); }
  protected override void Dispose(bool disposing) { if (disposing) wheel.Dispose(); base.Dispose(disposing); }
}
