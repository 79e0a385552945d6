/*
 * Draws the open document's pages as one scrollable column of thumbnails in a fixed-width sidebar,
 * with a separate WPF ScrollBar kept in step with a custom-drawn inner element. The outer grid
 * holds the selection policy and raises PageClicked and Dropped. The private Cells element draws
 * the visible rows, asks a RenderWorker for missing previews and caches the results in a
 * size-bounded LRU, and routes mouse, wheel and focus input back to the grid. The scroll offset
 * lives in Cells and flows out through Scrolled, while scrollbar moves flow back through ScrollTo,
 * with the syncing flag stopping the echo.
 */
namespace BetterPDF.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BetterPDF.Core;
using BetterPDF.Engine;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

// The page strip at the edge of the window.
//
// One sidebar showing the open document as a single column of page cards.
// A second open document changes which pages draw, not where the thing
// lives. The scrollbar beside the column shows only while the column is
// taller than the pane.
public sealed class ThumbnailSidebar : Grid
{
    public const double SidebarWidth = 196;

    public ThumbnailSidebar()
    {
        Width = SidebarWidth;
        Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));

        ColumnDefinitions.Add(new ColumnDefinition());
        // The second column is Auto, so a collapsed scrollbar takes no width and the cells fill
        // the whole strip.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        cells = new Cells(this);
        Children.Add(cells);

        Grid.SetColumn(bar, 1);
        Children.Add(bar);
        // Scrolled assigns bar.Value, which raises ValueChanged; the syncing flag stops that
        // assignment from being fed back into ScrollTo.
        bar.ValueChanged += (_, e) => { if (!syncing) cells.ScrollTo(e.NewValue); };
    }

    public PdfDocument? Document => cells.Doc;
    public PageSelection Selection => cells.Selection;
    /// <summary>
    /// Clicks, mouse-down and keyboard focus set this to true, and nothing in this class sets it
    /// back to false; while it is true, Follow no longer moves the selection.
    /// </summary>
    public bool Engaged { get; set; }

    public event Action<int>? PageClicked;
    public event Action<List<int>, int>? Dropped;

    public void Show(PdfDocument doc, AnnotationStore? marks)
    {
        cells.Show(doc, marks);
    }

    public void Close()
    {
        cells.Close();
    }

    public void FocusThumbnails()
    {
        Engaged = true;
        cells.Focus();
    }

    public void Follow(int page)
    {
        // Current always tracks the reading position and draws the grey outline. Selection follows
        // only while unengaged, with no multi-selection, and with a different focus: for example,
        // reading onto page 7 while page 3 is selected makes the selection {7} and scrolls it into
        // view.
        cells.Current = page;
        if (!Engaged && !Selection.IsMultiple && Selection.Focus != page)
        {
            Selection.Set(new[] { page }, cells.Count);
            cells.Reveal(page);
        }
        cells.InvalidateVisual();
    }

    // Any click, plain or modified, engages the grid. Viewport following
    // still selects, but only while the reader has not asked for a selection
    // of their own, so an engaged pick is never overwritten by reading.
    public void Click(int page, PageSelection.Click kind)
    {
        // This also rejects every click while no document is shown, because Count is then 0.
        if (page < 0 || page >= cells.Count)
        {
            return;
        }
        Engaged = true;
        Selection.Clicked(page, kind);
        cells.Reveal(page);
        cells.InvalidateVisual();
        // Only a plain click navigates the viewer; Toggle and Extend clicks change the selection
        // alone.
        if (kind == PageSelection.Click.Plain)
        {
            PageClicked?.Invoke(page);
        }
    }

    public void Step(int by, bool extend)
    {
        Selection.Step(by, cells.Count, extend);
        cells.Reveal(Selection.Focus);
        cells.InvalidateVisual();
        // Arrow-style moves navigate the viewer, but extending moves only grow the selection.
        if (!extend)
        {
            PageClicked?.Invoke(Selection.Focus);
        }
    }

    public void SelectAll()
    {
        Selection.SelectAll(cells.Count);
        cells.InvalidateVisual();
    }

    // Programmatic selection, without requiring the user to click each
    // thumbnail.
    public void Pick(IEnumerable<int> pages)
    {
        Selection.Set(pages, cells.Count);
        // The anchor is revealed rather than the focus, so the start of the new set comes into
        // view.
        cells.Reveal(Selection.Anchor);
        cells.InvalidateVisual();
    }

    // The current selection moves to a drop position.
    public void DropAt(int to)
    {
        // This sends the live selection, sorted, whereas a mouse drag sends the list it captured
        // at mouse-down.
        Dropped?.Invoke(Selection.Sorted, to);
    }

    internal void Scrolled(double offset, double content, double viewport)
    {
        syncing = true;
        // Maximum is the largest top offset. For example, 10 pages give content 2016; with a
        // viewport of 600, Maximum is 1416 and LargeChange is 560, which keeps 40 px of overlap
        // per page step.
        bar.Maximum = Math.Max(0, content - viewport);
        bar.ViewportSize = viewport;
        bar.LargeChange = Math.Max(1, viewport - 40);
        bar.SmallChange = 100;
        bar.Value = offset;
        // The bar hides once everything fits, since Maximum is then 0.
        bar.Visibility = bar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        syncing = false;
    }

    internal void Clicked(int page, PageSelection.Click kind)
    {
        Click(page, kind);
    }

    internal void Dragged(List<int> pages, int to)
    {
        Dropped?.Invoke(pages, to);
    }

    // A pane coming down stops the gesture, so a drag cannot latch across a
    // switch back and move pages on its next mouse-up.
    public void CancelDrag()
    {
        cells.CancelDrag();
    }

    private sealed class Cells : FrameworkElement
    {
        // One thumbnail per row of this list: a portrait card with the page
        // number under it. A row is CellHeight tall, and the strip is one
        // column wide, so a thousand-page document is a thousand grid cells,
        // not a thousand page textures.
        public const double CellHeight = 200;
        /// <summary>
        /// A page is scaled to fit within Box by BoxHeight, and that box sits 6 px below the top of
        /// its row.
        /// </summary>
        public const double Box = 150;           // thumbnail width inside a cell
        public const double BoxHeight = 162;      // and the tallest it gets
        /// <summary>
        /// This padding appears above the first row and below the last, so ContentHeight adds it
        /// twice.
        /// </summary>
        public const double Top = 8;

        /// <summary>
        /// Frozen brushes and pens are immutable, which lets these static instances be shared
        /// across every render.
        /// </summary>
        private static Brush Frozen(Brush b) { b.Freeze(); return b; }
        private static Pen FrozenPen(Pen p) { p.Freeze(); return p; }

        public PdfDocument? Doc;
        public PageSelection Selection = new(0);
        public int Current = -1;

        private readonly ThumbnailSidebar owner;
        /// <summary>
        /// Each entry costs four units per pixel, so the capacity counts in the same units: a
        /// 125×162 preview costs 81000.
        /// </summary>
        private readonly Lru<int, BitmapSource> thumbs = new(160 * 1024 * 1024);
        private AnnotationStore? marks;
        private RenderWorker? worker;
        private double offY;

        private static readonly Brush Accent = Frozen(new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0)));
        private static readonly Brush PickedFill = Frozen(new SolidColorBrush(Color.FromArgb(56, 0x00, 0x67, 0xC0)));
        private static readonly Brush Shadow = Frozen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)));
        private static readonly Brush Star = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00)));
        private static readonly Brush LockPlate = Frozen(new SolidColorBrush(Color.FromArgb(192, 0x20, 0x20, 0x20)));
        private static readonly Pen PickedPen = FrozenPen(new Pen(Accent, 2.5));
        private static readonly Pen CurrentPen = FrozenPen(new Pen(new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)), 1.5));
        private static readonly Pen DropPen = FrozenPen(new Pen(Accent, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

        // Mouse-down arms a possible drag; mouse-up without one is a click.
        private readonly record struct Drag(Point Start, List<int> Sel, int? Deselect, bool Moving, int? Target);
        private Drag? drag;

        public Cells(ThumbnailSidebar owner)
        {
            this.owner = owner;
            Focusable = true;
            ClipToBounds = true;
            // Removes the dotted focus rectangle that WPF would otherwise draw around the whole
            // strip.
            FocusVisualStyle = null!;
            SizeChanged += (_, _) => Changed();

            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            GotKeyboardFocus += (_, _) => owner.Engaged = true;
        }

        public int Count => Doc?.PageCount ?? 0;
        private double ContentHeight => Count * CellHeight + Top * 2;
        private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

        public void Show(PdfDocument doc, AnnotationStore? store)
        {
            // Closing first drops the previous worker, the annotation subscription and every
            // cached bitmap before the new document is installed.
            Close();
            Doc = doc;
            marks = store;
            if (marks != null)
            {
                marks.Changed += MarksChanged;
            }
            Selection = new PageSelection(0);
            worker = new RenderWorker(doc);
            // Results are marshalled onto the dispatcher, and the ReferenceEquals check discards
            // bitmaps that arrive for a document that has since been replaced or closed.
            worker.Done += (key, bmp, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(Doc, doc))
                {
                    thumbs.Set(key.Page, bmp, bmp.PixelWidth * bmp.PixelHeight * 4);
                    InvalidateVisual();
                }
            }));
            Changed();
        }

        public void Close()
        {
            worker?.Dispose();
            worker = null;
            if (marks != null)
            {
                marks.Changed -= MarksChanged;
            }
            marks = null;
            Doc = null;
            thumbs.RemoveAll();
            offY = 0;
            Current = -1;
            drag = null;
            // With Doc cleared, Count is 0, so Changed collapses the scrollbar and the repaint
            // draws nothing.
            Changed();
        }

        public void CancelDrag()
        {
            if (drag != null)
            {
                // Releasing capture raises OnLostMouseCapture, and that handler is what clears the
                // drag state.
                ReleaseMouseCapture();
            }
        }

        private void MarksChanged(IReadOnlySet<int>? pages)
        {
            // The changed-page set is ignored; the whole strip repaints later through the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        public void ScrollTo(double y)
        {
            // The offset is clamped to run from 0 to the content height minus the view height. For
            // example, three pages (616) in a 700 px pane can only sit at 0.
            offY = Math.Clamp(y, 0, Math.Max(0, ContentHeight - ActualHeight));
            Changed();
        }

        public void Reveal(int page)
        {
            // For example, page 5 spans 1008 to 1208; with offY 0 and a 600 px pane it is below
            // the view, so ScrollTo(616) leaves an 8 px margin beneath it.
            var top = Top + page * CellHeight;
            var bottom = top + CellHeight;
            if (top < offY)
            {
                ScrollTo(top - Top);
            }
            else if (bottom > offY + ActualHeight)
            {
                ScrollTo(bottom - ActualHeight + Top);
            }
        }

        private void Changed()
        {
            // A resize or a new page count can leave the old offset past the end, so it is clamped
            // again before the scrollbar is told.
            offY = Math.Clamp(offY, 0, Math.Max(0, ContentHeight - ActualHeight));
            owner.Scrolled(offY, ContentHeight, ActualHeight);
            Request();
            InvalidateVisual();
        }

        private IntRange Visible(int extra = 0)
        {
            if (Count == 0)
            {
                return new IntRange(0, 0);
            }
            // For example, offY 450 in a 600 px pane gives first = floor(442/200) = 2 and last =
            // ceil(1042/200) = 6, so pages 2 to 5 are drawn; End is treated as exclusive.
            var first = (int)Math.Floor((offY - Top) / CellHeight) - extra;
            var last = (int)Math.Ceiling((offY + ActualHeight - Top) / CellHeight) + extra;
            return new IntRange(Math.Max(0, first), Math.Min(Count, last));
        }

        private Rect ThumbRect(int page)
        {
            var size = Doc!.PageSizes[page];
            // Fits the page inside 150×162 while keeping its aspect ratio. A 612×792 page gives
            // min(0.245, 0.2045) = 0.2045, which makes it about 125×162. Max(1, …) guards against
            // zero sizes.
            var scale = Math.Min(Box / Math.Max(1, size.Width), BoxHeight / Math.Max(1, size.Height));
            var w = size.Width * scale;
            var h = size.Height * scale;
            var y = Top + page * CellHeight - offY;
            // The card is centred horizontally, and vertically within the box that begins 6 px
            // into the row.
            return new Rect((ActualWidth - w) / 2, y + 6 + (BoxHeight - h) / 2, w, h);
        }

        private void Request()
        {
            if (Doc == null || worker == null)
            {
                return;
            }
            var jobs = new List<RenderWorker.Job>();
            var window = Visible();
            foreach (var p in window.All())
            {
                Need(p, jobs);
            }
            // Prefetches four rows on each side of the view; Need drops any index that falls off
            // either end.
            for (var step = 1; step <= 4; step++)
            {
                Need(window.Start - step, jobs);
                Need(window.End - 1 + step, jobs);
            }
            worker.Want(jobs);
        }

        private void Need(int p, List<RenderWorker.Job> jobs)
        {
            // Pages that are out of range or already cached produce no job.
            if (p < 0 || p >= Count || thumbs.TryPeek(p, out _))
            {
                return;
            }
            var size = Doc!.PageSizes[p];
            // This is the same fit scale as ThumbRect, multiplied by the DPI scale, so the
            // bitmap's pixels match device pixels.
            var scale = Math.Min(Box / Math.Max(1, size.Width), BoxHeight / Math.Max(1, size.Height)) * Dpi;
            jobs.Add(new RenderWorker.Job(TileKey.Preview(p), new Core.Rect(0, 0, size.Width, size.Height), scale));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill makes the whole area hit-testable, so clicks and wheel events in
            // the gaps between cards still reach this element.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Doc == null)
            {
                return;
            }
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // The annotation sets are copied once per render rather than queried for each page.
            var favorites = marks?.Favorites.ToHashSet() ?? new HashSet<int>();
            var locked = marks?.Locked.ToHashSet() ?? new HashSet<int>();
            var window = Visible();
            foreach (var page in window.All())
            {
                var rect = ThumbRect(page);
                var band = Top + page * CellHeight - offY;
                var picked = Selection.Contains(page);

                if (picked)
                {
                    // A whole row band, not a border around the thumbnail, so
                    // the selection reads even with the page's own margin
                    // against the strip.
                    dc.DrawRoundedRectangle(PickedFill, null,
                        new Rect(6, band, ActualWidth - 12, SidebarWidth), 8, 8);
                }
                dc.DrawRectangle(Shadow, null, new Rect(rect.X + 1, rect.Y + 2, rect.Width, rect.Height));
                dc.DrawRectangle(Brushes.White, null, rect);
                if (thumbs.TryPeek(page, out var picture))
                {
                    dc.DrawImage(picture, rect);
                }
                // A selected page shows the blue outline in place of the grey current-page
                // outline.
                if (picked)
                {
                    dc.DrawRectangle(null, PickedPen, Inflate(rect, 2));
                }
                else if (page == Current)
                {
                    dc.DrawRectangle(null, CurrentPen, Inflate(rect, 2));
                }

                var number = new FormattedText($"{page + 1}", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, picked ? Brushes.White : Brushes.DimGray, dpi);
                var chip = number.Width + 14;
                // The label sits under the box at band + 6 + 162 + 8, which is band + 176.
                var label = band + 6 + BoxHeight + 8;
                var pill = new Rect((ActualWidth - chip) / 2, label, chip, number.Height + 2);
                if (picked)
                {
                    dc.DrawRoundedRectangle(Accent, null, pill, 9, 9);
                }
                // The 7 px offset is half of the 14 px chip padding, which centres the number in
                // its pill.
                dc.DrawText(number, new Point(pill.X + 7, label + 1));

                if (favorites.Contains(page))
                {
                    Glyph(dc, "★", Star, null, new Point(rect.Right - 18, rect.Top + 2), 16, dpi);
                }
                if (locked.Contains(page))
                {
                    var plate = new Rect(rect.Left + 3, rect.Top + 3, 20, 20);
                    dc.DrawEllipse(LockPlate, null, new Point(plate.X + 10, plate.Y + 10), 10, 10);
                    Glyph(dc, "\uE72E", Brushes.White, "Segoe MDL2 Assets",
                        new Point(plate.X + 4, plate.Y + 4), 12, dpi);
                }
            }

            if (drag is { Moving: true, Target: { } t })
            {
                // The drop index t means "before page t", so the line is drawn just above row t; t
                // equal to Count draws it below the last row.
                var y = Top + t * CellHeight - offY - 2;
                dc.DrawLine(DropPen, new Point(16, y), new Point(ActualWidth - 16, y));
            }
        }

        private static Rect Inflate(Rect r, double d)
        {
            return new Rect(r.X - d, r.Y - d, r.Width + 2 * d, r.Height + 2 * d);
        }

        private static void Glyph(DrawingContext dc, string text, Brush brush, string? font, Point at, double size, double dpi)
        {
            dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(font ?? "Segoe UI Symbol"), size, brush, dpi), at);
        }

        private int PageAt(Point w)
        {
            // This returns -1 for the top padding and for anything past the last row, and callers
            // ignore those positions.
            var page = (int)Math.Floor((w.Y + offY - Top) / CellHeight);
            return page < 0 || page >= Count ? -1 : page;
        }

        private int DropIndex(Point w)
        {
            // Rounds to the nearest row boundary. For example, a point at 350 in content
            // coordinates gives 342/200 = 1.71, which becomes 2, so the drop goes before page 2.
            return Math.Clamp((int)Math.Round((w.Y + offY - Top) / CellHeight), 0, Count);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus and engagement happen even when the press lands outside any row.
            Focus();
            owner.Engaged = true;
            var p = e.GetPosition(this);
            var page = PageAt(p);
            if (page < 0)
            {
                return;
            }
            var keys = Keyboard.Modifiers;
            if (e.ChangedButton == MouseButton.Right)
            {
                // Right-click works on the page under the pointer, selecting
                // it first if it is not already part of the selection.
                if (!Selection.Contains(page))
                {
                    owner.Clicked(page, PageSelection.Click.Plain);
                }
                // If MenuFor is unset or returns null, a right-click only selects the page.
                var menu = owner.MenuFor?.Invoke();
                if (menu != null)
                {
                    menu.PlacementTarget = this;
                    menu.IsOpen = true;
                }
                e.Handled = true;
                return;
            }
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            int? deselect = null;
            if (keys.HasFlag(ModifierKeys.Control))
            {
                owner.Clicked(page, PageSelection.Click.Toggle);
            }
            else if (keys.HasFlag(ModifierKeys.Shift))
            {
                owner.Clicked(page, PageSelection.Click.Extend);
            }
            else if (Selection.IsMultiple && Selection.Contains(page))
            {
                // Keep the set together while the press might still become a
                // drag; a press that never moves deselects to just this page.
                deselect = page;
            }
            else
            {
                owner.Clicked(page, PageSelection.Click.Plain);
            }
            // The drag is armed only if the page ends up selected, so a modified click that leaves
            // it out arms nothing.
            if (Selection.Contains(page))
            {
                drag = new Drag(p, Selection.Sorted, deselect, false, null);
                CaptureMouse();
            }
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (drag is not { } current || Doc == null)
            {
                return;
            }
            var p = e.GetPosition(this);
            // A 6 px dead zone in each direction keeps a small tremor from becoming a drag; once
            // Moving is set, every move updates the target.
            if (!current.Moving && Math.Abs(p.Y - current.Start.Y) < 6 && Math.Abs(p.X - current.Start.X) < 6)
            {
                return;
            }
            // Auto-scroll runs only while the pointer keeps moving within 24 px of an edge,
            // advancing 12 px per move event under capture.
            if (p.Y < 24)
            {
                ScrollTo(offY - 12);
            }
            else if (p.Y > ActualHeight - 24)
            {
                ScrollTo(offY + 12);
            }
            var to = DropIndex(p);
            drag = current with
            {
                Moving = true,
                Target = PageEdits.Move(current.Sel, to, Count) != null ? to : null,
            };
            Cursor = Cursors.Hand;
            InvalidateVisual();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton != MouseButton.Left || drag is not { } current)
            {
                return;
            }
            // Clearing drag before releasing capture means OnLostMouseCapture finds nothing to
            // undo.
            drag = null;
            ReleaseMouseCapture();
            Cursor = null;
            InvalidateVisual();
            if (current.Moving)
            {
                if (current.Target is { } to)
                {
                    owner.Dragged(current.Sel, to);
                }
            }
            else if (current.Deselect is { } page)
            {
                owner.Clicked(page, PageSelection.Click.Plain);
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Losing capture, for example through CancelDrag or another window taking the mouse,
            // abandons the drag without raising Dropped.
            if (drag != null)
            {
                drag = null;
                Cursor = null;
                InvalidateVisual();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch, with a Delta of 120, scrolls 120 px; a positive delta scrolls up.
            ScrollTo(offY - e.Delta);
            e.Handled = true;
        }
    }

    private readonly Cells cells;
    private bool syncing;
    /// <summary>
    /// Called on each right-click over a page to supply the context menu; this element sets its
    /// placement target before opening it.
    /// </summary>
    public Func<ContextMenu?>? MenuFor;
    private readonly ScrollBar bar = new() { Orientation = Orientation.Vertical };
}
