/*
 * Draws a scrollable, zoomable canvas of PDF pages placed by a PageLayout, converting between
 * screen pixels and layout points through zoom, the scroll offsets and a centring origin. Every
 * scroll, resize or zoom goes through Changed, which repaints and hands the render worker a fresh
 * wish list of whole-page previews and missing tiles. Zoom changes restart the settle timer, and
 * while it is pending only previews are requested; Settle then records the new quality and asks
 * for sharp tiles. Worker results are posted back to the dispatcher by Arrived, which stores them
 * and repaints. Mouse handlers pick signature marks, drag them through the store's Preview and
 * commit on release, and pan with the middle button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BetterPDF.Core;
using BetterPDF.Engine;
using Rect = BetterPDF.Core.Rect;
using Point = BetterPDF.Core.Point;
using Size = BetterPDF.Core.Size;

namespace BetterPDF.App;

/// <summary>
/// Keeps pages on screen while they move, and turns them from blurred to sharp about 140 ms after
/// the last change. A missing tile shows the page's whole-page preview at once, and the worker
/// renders only the visible tiles and the previews of the pages just beyond them. Zoom scales
/// bitmaps; sharp tiles are rendered at Dpi*Zoom, quantized, so text scaling for accessibility
/// never changes the size of what PDFium renders.
/// </summary>
public sealed class PageView : FrameworkElement
{
    /// <summary>
    /// Replaced and disposed by Show and disposed by Close; its Done results are posted to the
    /// dispatcher before any cache is touched.
    /// </summary>
    private RenderWorker? worker;
    /// <summary>
    /// While this timer is enabled, Request skips sharp tiles and IsSettled reports false; ZoomTo,
    /// FitWidth and FitPage restart it, and Settle stops it.
    /// </summary>
    private readonly DispatcherTimer settle;

    public const int TilePx = 1024;
    private const double Gap = 12, PageMargin = 12;
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(140);
    private const double MinZoom = 0.1, MaxZoom = 32;

    /// <summary>
    /// Scroll offsets in screen units of zoomed content, kept by Clamp within 0 to content size
    /// minus view size.
    /// </summary>
    private double offX, offY;

    public PdfDocument? Document { get; private set; }
    /// <summary>
    /// Starts with no pages and one column; Show keeps whatever column count the current layout
    /// has.
    /// </summary>
    public PageLayout Layout { get; private set; } = new([], 1, Gap, PageMargin);

    /// <summary>
    /// Cost is charged per tile in Arrived at 4 bytes a pixel, so a full 1024 by 1024 tile costs 4
    /// MiB and about 128 fit in the 512 MiB budget.
    /// </summary>
    private readonly Lru<TileKey, BitmapSource> tiles = new(512 * 1024 * 1024);
    /// <summary>
    /// One low-resolution bitmap per page index, kept until Show or Close clears the dictionary.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> previews = new();
    /// <summary>
    /// Quality of the last settle, or -1 for none; OnRender draws tiles at this quality under the
    /// current ones to cover gaps while sharpening.
    /// </summary>
    private int settledQ = -1;

    /// <summary>
    /// Freezing makes the shared static brushes read-only, so all instances can draw with them and
    /// WPF skips change tracking.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
    private readonly static Brush Backdrop = Frozen(new SolidColorBrush(Color.FromRgb(90, 93, 99)));
    private readonly static Brush Shadow = Frozen(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)));
    private readonly static Brush HitFill = Frozen(new SolidColorBrush(Color.FromArgb(112, 255, 225, 0)));
    private readonly static Brush CurrentHitFill = Frozen(new SolidColorBrush(Color.FromArgb(160, 255, 150, 0)));
    /// <summary>
    /// Compared by value against each rect in hitRects to choose the stronger fill for the active
    /// search hit.
    /// </summary>
    private (int page, Rect rect)? currentHit;

    private AnnotationStore? marks;
    /// <summary>
    /// Unsubscribes the old store before subscribing the new one, so only the current store
    /// triggers repaints; Picked is cleared because its id belongs to the old store.
    /// </summary>
    public AnnotationStore? Marks
    {
        get => marks;
        set
        {
            if (marks != null) marks.Changed -= MarksChanged;
            marks = value;
            Picked = null;
            if (marks != null) marks.Changed += MarksChanged;
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Posts the repaint through the dispatcher so it runs on the view's thread; the changed page
    /// set is ignored and the whole view redraws.
    /// </summary>
    private void MarksChanged(IReadOnlySet<int> pages)
        => Dispatcher.BeginInvoke(InvalidateVisual);

    public Guid? Picked { get; set; }
    public event Action<Annotation>? SignatureDoubleClicked;
    /// <summary>
    /// WPF dash lengths scale with pen thickness, so the 4 and 3 pattern draws 6 px dashes with 4.5
    /// px gaps at 1.5 thickness.
    /// </summary>
    private readonly static Pen PickedPen = FrozenPen(new Pen(
        new SolidColorBrush(Color.FromRgb(0, 103, 192)), 1.5)
        { DashStyle = new DashStyle([4.0, 3.0], 0) });
    private static Pen FrozenPen(Pen p) { p.Freeze(); return p; }

    private double zoom = 1.0;
    private Dictionary<int, List<Rect>> hitRects = new();

    public double Zoom => zoom;
    public int Columns => Layout.Columns;
    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;
    /// <summary>
    /// Quality key for tiles; wherever a render scale is needed it is divided by 100, as in
    /// TilesFor and Request.
    /// </summary>
    private int CurrentQ => TileGrid.Quantize(zoom * Dpi);
    public double ContentWidth => Layout.ContentSize.Width * zoom;
    public double ContentHeight => Layout.ContentSize.Height * zoom;
    public double OffsetX => offX;
    public double OffsetY => offY;
    /// <summary>
    /// Centres content narrower than the view: a 1000 px view with 600 px of content gives an
    /// origin of 200; wider content gives 0 and scrolling uses offX.
    /// </summary>
    private double OriginX => Math.Max(0, (ActualWidth - ContentWidth) / 2);
    private double OriginY => Math.Max(0, (ActualHeight - ContentHeight) / 2);

    public PageView()
    {
        Focusable = true;
        ClipToBounds = true;
        // Created disabled at Background priority, so the settle pass waits behind input and
        // rendering work.
        settle = new DispatcherTimer(SettleDelay, DispatcherPriority.Background, (_, _) => Settle(), Dispatcher)
        { IsEnabled = false };
        SizeChanged += (_, _) => { Clamp(); Changed(); };
        // High-quality scaling smooths stretched previews and tiles; aliased edges keep page
        // rectangles on whole pixels.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    public event Action? ViewChanged;
    public event Action<TileKey, double>? TileArrived;

    /// <summary>
    /// Caches are keyed by page index, so they are cleared along with search hits before the new
    /// document's layout and worker replace the old ones.
    /// </summary>
    public void Show(PdfDocument doc)
    {
        worker?.Dispose();
        Document = doc;
        tiles.RemoveAll();
        previews.Clear();
        hitRects = new();
        currentHit = null;
        Layout = new PageLayout(doc.PageSizes, Layout.Columns, Gap, PageMargin);
        worker = new RenderWorker(doc);
        // Results still queued for a document that has since been replaced or closed are dropped,
        // so they never land under the new document's page indexes.
        worker.Done += (key, bmp, ms) => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(Document, doc)) Arrived(key, bmp, ms); });
        offX = offY = 0;
        settledQ = -1;
        // Fits now if the view already has a width; otherwise the fit is deferred to Loaded.
        FitWidth(firstShow: true);
    }

    private void Arrived(TileKey key, BitmapSource bmp, double ms)
    {
        // A newer preview for a page replaces the older one; tiles go into the byte-bounded cache.
        if (key.IsPreview) previews[key.Page] = bmp;
        else tiles.Set(key, bmp, bmp.PixelWidth * bmp.PixelHeight * 4);
        InvalidateVisual();
        TileArrived?.Invoke(key, ms);
    }

    /// <summary>
    /// Viewport in layout points: with offY 500, OriginY 0 and zoom 2, the top of the view is at
    /// point 250.
    /// </summary>
    private Rect VisiblePoints => new((offX - OriginX) / zoom, (offY - OriginY) / zoom,
        ActualWidth / zoom, ActualHeight / zoom);
    /// <summary>
    /// Inverse of VisiblePoints: a layout frame scaled by zoom, shifted by origin and scroll, in
    /// screen pixels.
    /// </summary>
    private System.Windows.Rect PageRect(int page)
    {
        Rect r = Layout.Frames[page];
        return new(OriginX + r.X * zoom - offX, OriginY + r.Y * zoom - offY,
            r.Width * zoom, r.Height * zoom);
    }

    public int CurrentPage
    {
        get
        {
            // With no pages, 0 is returned.
            if (Layout.Frames.Count == 0) return 0;
            Rect vis = VisiblePoints;
            // A 1-point band a third of the way down picks the page the reader is looking at, not
            // one barely showing at the top.
            Rect band = new(vis.X, vis.Y + vis.Height / 3, vis.Width, 1);
            IntRange hit = Layout.Pages(band);
            if (hit.IsEmpty) hit = Layout.Pages(vis);
            // Last resort scales the viewport top by the page count: top 5000 of 10000 points with
            // 20 pages gives page 10, clamped into range.
            return hit.IsEmpty
                ? Math.Min(Layout.Frames.Count - 1,
                    Math.Max(0, (int)(vis.Y / Math.Max(1, Layout.ContentSize.Height) * Layout.Frames.Count)))
                : hit.Start;
        }
    }
    /// <summary>
    /// Scroll position from 0 to 1, reported as 1 when all content fits vertically.
    /// </summary>
    public double Fraction => ContentHeight <= ActualHeight ? 1 : offY / (ContentHeight - ActualHeight);

    public bool IsSettled
    {
        get
        {
            // A pending settle means sharp tiles have not even been requested yet.
            if (Document == null || settle.IsEnabled) return false;
            Rect vis = VisiblePoints;
            int q = CurrentQ;
            foreach (int p in Layout.Pages(vis).All())
            {
                if (!previews.ContainsKey(p)) return false;
                foreach (TileGrid.Tile t in TilesFor(p, vis, q))
                    if (!tiles.TryPeek(t.Key, out _)) return false;
            }
            return true;
        }
    }

    private List<TileGrid.Tile> TilesFor(int page, Rect visible, int q)
    {
        Rect frame = Layout.Frames[page];
        // Moves the visible rect into page-local points so TileGrid gets coordinates relative to
        // the page's own origin.
        Rect local = new(visible.X - frame.X, visible.Y - frame.Y, visible.Width, visible.Height);
        return TileGrid.Tiles(page, Document!.PageSizes[page], local, q / 100.0, TilePx);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Painting order is backdrop, shadow, white page, preview, older-quality tiles, current
        // tiles, signatures, then search hits, so each layer covers the one before it.
        dc.DrawRectangle(Backdrop, null, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));
        if (Document == null) return;

        Rect vis = VisiblePoints;
        int q = CurrentQ;
        foreach (int p in Layout.Pages(vis).All())
        {
            System.Windows.Rect r = PageRect(p);
            dc.DrawRectangle(Shadow, null, new System.Windows.Rect(r.X + 1, r.Y + 2, r.Width, r.Height));
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, r);
            // The preview is stretched over the whole page as a blurry fallback until tiles cover
            // it.
            if (previews.TryGetValue(p, out var pv)) dc.DrawImage(pv, r);
            // While sharpening, tiles at the last settled quality fill the gaps beneath the current ones.
            if (settledQ > 0 && settledQ != q) DrawTiles(dc, p, r, vis, settledQ);
            DrawTiles(dc, p, r, vis, q);
            DrawMarks(dc, p, r);
            if (hitRects.TryGetValue(p, out var hits))
                foreach (Rect h in hits)
                    dc.DrawRectangle(currentHit is { } cur && cur.page == p && cur.rect == h ? CurrentHitFill : HitFill, null,
                        new System.Windows.Rect(r.X + h.X * zoom - 1, r.Y + h.Y * zoom - 1, h.Width * zoom + 2, h.Height * zoom + 2));
        }
    }

    private void DrawMarks(DrawingContext dc, int page, System.Windows.Rect r)
    {
        if (marks == null) return;
        foreach (var a in marks.On(page))
        {
            // Only signature marks with image bytes and at least one rect are drawn, and only
            // their first rect is used.
            if (a.Kind != MarkKind.Signature || a.Image == null || a.Rects.Count == 0) continue;
            BitmapSource? img = SignatureImages.Decode(a.Image);
            if (img == null) continue;
            Rect pr = a.Rects[0];
            System.Windows.Rect screen = new(r.X + pr.X * zoom, r.Y + pr.Y * zoom, pr.Width * zoom, pr.Height * zoom);
            dc.DrawImage(img, screen);
            // The pick outline sits 3 px outside the image on every side.
            if (Picked == a.Id) dc.DrawRectangle(null, PickedPen,
                new System.Windows.Rect(screen.X - 3, screen.Y - 3, screen.Width + 6, screen.Height + 6));
        }
    }

    public (int page, Point point)? PagePoint(System.Windows.Point window)
    {
        if (Document == null) return null;
        // Only visible pages are tested, and the result is in page-local points.
        foreach (int p in Layout.Pages(VisiblePoints).All())
        {
            System.Windows.Rect r = PageRect(p);
            if (r.Contains(window)) return (p, new Point((window.X - r.X) / zoom, (window.Y - r.Y) / zoom));
        }
        return null;
    }

    /// <summary>The point at the viewport centre - inserts the signature where the reader is
    /// looking, not off to the side on wide screens.</summary>
    public (int page, Point point) VisibleCentre()
    {
        int page = CurrentPage;
        System.Windows.Rect r = PageRect(page);
        // If the current page is off screen the intersection is empty and the page centre is used
        // instead.
        System.Windows.Rect vis = System.Windows.Rect.Intersect(r, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));
        Size s = Document!.PageSizes[page];
        return (page, vis.IsEmpty
            ? new Point(s.Width / 2, s.Height / 2)
            : new Point((vis.X + vis.Width / 2 - r.X) / zoom,
                        (vis.Y + vis.Height / 2 - r.Y) / zoom));
    }

    public Annotation? PlaceSignature(byte[] png)
    {
        // Returns null when no document or store is set or the PNG cannot be decoded.
        if (Document == null || marks == null) return null;
        BitmapSource? image = SignatureImages.Decode(png);
        if (image == null) return null;
        var (page, at) = VisibleCentre();
        // Signatures.Place sizes the rect from the image's pixel dimensions and the centre point
        // on the page.
        Annotation mark = new() { Page = page, Kind = MarkKind.Signature, Color = "#000000",
            Rects = [Signatures.Place(Document.PageSizes[page], at, image.PixelWidth, image.PixelHeight)],
            Image = png };
        // The new mark becomes the pick so it can be dragged or deleted straight away.
        marks.Add(mark);
        Picked = mark.Id;
        InvalidateVisual();
        return mark;
    }

    public void SwapSignature(Annotation target, byte[] png)
    {
        if (Document == null) return;
        // The stored copy is looked up by id, and a swap needs it to have at least one rect.
        var a = marks?.Find(target.Id);
        BitmapSource? image = a is { Rects.Count: > 0 } ? SignatureImages.Decode(png) : null;
        if (a == null || image == null) return;
        // A clone is edited and passed to Update, so the stored annotation is replaced, not
        // changed in place.
        var changed = a.Clone();
        changed.Image = png;
        changed.Rects = [Signatures.Swap(a.Rects[0], image.PixelWidth, image.PixelHeight,
            Document.PageSizes[a.Page])];
        marks!.Update(changed);
        Picked = changed.Id;
        InvalidateVisual();
    }

    public bool DeletePicked()
    {
        // Returns false when nothing is picked or the picked id is no longer in the store.
        if (Picked is not { } id || marks?.Find(id) is null) return false;
        marks.Remove(id);
        Picked = null;
        InvalidateVisual();
        return true;
    }

    private void DrawTiles(DrawingContext dc, int page, System.Windows.Rect r, Rect visible, int q)
    {
        double dpi = Dpi;
        // Snaps screen edges to device pixels: at a DPI scale of 1.5, 10.3 becomes round(15.45) /
        // 1.5 = 10.0.
        double Snap(double v) => Math.Round(v * dpi) / dpi;
        foreach (TileGrid.Tile t in TilesFor(page, visible, q))
        {
            if (!tiles.TryPeek(t.Key, out BitmapSource? bmp)) continue;
            double x = Snap(r.X + t.Rect.X * zoom), y = Snap(r.Y + t.Rect.Y * zoom);
            // Width and height come from snapped far edges minus snapped near edges, so
            // neighbouring tiles share an exact edge with no seam.
            double w = Snap(r.X + t.Rect.MaxX * zoom) - x, h = Snap(r.Y + t.Rect.MaxY * zoom) - y;
            dc.DrawImage(bmp, new System.Windows.Rect(x, y, w, h));
        }
    }

    private void Request()
    {
        if (Document == null || worker == null) return;
        Rect visible = VisiblePoints;
        int q = CurrentQ;
        // The whole wish list is rebuilt on each call and handed to the worker in priority order.
        var jobs = new List<RenderWorker.Job>();
        IntRange vis = Layout.Pages(visible);
        // Whole-page previews for the visible pages come first; sharp tiles follow, nearest the centre first.
        foreach (int p in vis.All()) Preview(p, jobs);

        // Sharp tiles wait until the zoom has settled; cached tiles are skipped.
        if (!settle.IsEnabled)
        {
            Point centre = new(visible.MidX, visible.MidY);
            var sharp = new List<(double, RenderWorker.Job)>();
            foreach (int p in vis.All())
            {
                Rect frame = Layout.Frames[p];
                foreach (TileGrid.Tile t in TilesFor(p, visible, q))
                {
                    if (tiles.TryPeek(t.Key, out _)) continue;
                    double dx = frame.X + t.Rect.MidX - centre.X, dy = frame.Y + t.Rect.MidY - centre.Y;
                    // Distance is squared from the viewport centre in layout points, which is
                    // enough for ordering.
                    sharp.Add((dx * dx + dy * dy, new RenderWorker.Job(t.Key, t.Rect, q / 100.0)));
                }
            }
            jobs.AddRange(sharp.OrderBy(w => w.Item1).Select(w => w.Item2));
        }

        // Then previews for up to three pages before and after the visible range, alternating
        // sides nearest first; Preview drops indexes out of range.
        for (int s = 1; s <= 3; s++)
        {
            Preview(vis.Start - s, jobs);
            Preview(vis.End - 1 + s, jobs);
        }
        worker.Want(jobs);
    }

    private void Settle()
    {
        // Stopping first lets Request see the timer disabled and include sharp tiles.
        settle.Stop();
        settledQ = CurrentQ;
        Request();
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    private void Changed()
    {
        InvalidateVisual();
        Request();
        ViewChanged?.Invoke();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Tile quality depends on the DPI scale, so the view re-settles at once.
        Settle();
    }

    private void Clamp()
    {
        // The Math.Max(0, ...) keeps the upper bound at least 0, since Math.Clamp throws when min
        // exceeds max.
        offX = Math.Clamp(offX, 0, Math.Max(0, ContentWidth - ActualWidth));
        offY = Math.Clamp(offY, 0, Math.Max(0, ContentHeight - ActualHeight));
    }

    public void ScrollTo(double x, double y)
    { offX = x; offY = y; Clamp(); Changed(); }

    public void ScrollBy(double dx, double dy) => ScrollTo(offX + dx, offY + dy);

    public void ZoomTo(double newZoom, System.Windows.Point? anchor = null)
    {
        if (Document == null) return;
        // Zoom is kept between 0.1 and 32.
        newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);
        System.Windows.Point a = anchor ?? new System.Windows.Point(ActualWidth / 2, ActualHeight / 2);
        // Layout point under the anchor before the change: anchor x 400 with offX 0, origin 0 and
        // zoom 1 gives 400.
        double px = (a.X + offX - OriginX) / zoom, py = (a.Y + offY - OriginY) / zoom;
        if (settledQ < 0) settledQ = CurrentQ;
        zoom = newZoom;
        // Puts that point back under the anchor; at zoom 2, offX becomes 800 minus 400 = 400, with
        // OriginX recomputed for the new content size.
        offX = px * zoom + OriginX - a.X;
        offY = py * zoom + OriginY - a.Y;
        Clamp();
        settle.Stop();
        settle.Start();
        Changed();
    }

    /// <summary>Before the first layout there is no width to fit against, so a first show
    /// waits for Loaded and fits then.</summary>
    public void FitWidth(bool firstShow = false)
    {
        if (Document == null || ActualWidth <= 0)
        {
            // Subscribes at most once per deferred call; FitOnLoad removes itself.
            if (firstShow) Loaded += FitOnLoad;
            return;
        }
        int anchorPage = firstShow ? 0 : CurrentPage;
        // Fit across the row containing the anchor - crossing that row would jump views.
        var frames = Layout.Row(anchorPage).All().Select(p => Layout.Frames[p]).ToList();
        double layoutWidth = frames.Max(f => f.MaxX) - frames.Min(f => f.MinX);
        // Layout y at the top of the view, reapplied at the new zoom so the same content stays at
        // the top.
        double anchorYFraction = (offY - OriginY) / zoom;
        if (settledQ < 0) settledQ = CurrentQ;
        // A 1000 px view over a 600-point row plus 24 points of margin gives zoom 1000 / 624,
        // about 1.60.
        zoom = Math.Clamp(ActualWidth / (layoutWidth + 2 * PageMargin), MinZoom, MaxZoom);
        offY = anchorYFraction * zoom + OriginY;
        // Centres the anchor row horizontally in the view.
        offX = (frames.Min(f => f.MinX) + layoutWidth / 2) * zoom + OriginX - ActualWidth / 2;
        Clamp();
        // The first fit sharpens at once instead of waiting for the settle delay.
        if (firstShow) Settle();
        else
        {
            settle.Stop();
            settle.Start();
        }
        Changed();
    }

    private void FitOnLoad(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the deferred fit run once.
        Loaded -= FitOnLoad;
        FitWidth(firstShow: true);
    }

    public void FitPage()
    {
        if (Document == null) return;
        int anchor = CurrentPage;
        IntRange row = Layout.Row(anchor);
        var frames = row.All().Select(p => Layout.Frames[p]).ToList();
        // The row's width and its tallest page, each padded by PageMargin on both sides, must both
        // fit the view.
        double w = frames.Max(f => f.MaxX) - frames.Min(f => f.MinX) + 2 * PageMargin;
        double h = frames.Max(f => f.Height) + 2 * PageMargin;
        zoom = Math.Clamp(Math.Min(ActualWidth / w, ActualHeight / h), MinZoom, MaxZoom);
        settle.Stop();
        settle.Start();
        // GoTo applies the new zoom to the scroll position and calls Changed.
        GoTo(anchor);
    }

    public void ActualSize() => ZoomTo(1.0);

    public void SetColumns(int columns)
    {
        if (Document == null || columns == Layout.Columns) return;
        int anchor = CurrentPage;
        // The page seen before the change is kept as the anchor across the rebuilt layout.
        Layout = new PageLayout(Document.PageSizes, columns, Gap, PageMargin);
        GoTo(anchor);
        // The first GoTo puts the anchor row in view so FitWidth measures that row; the second
        // realigns its top after the zoom changes.
        FitWidth();
        GoTo(anchor);
    }

    public void GoTo(int page)
    {
        if (Document == null || Layout.Frames.Count == 0) return;
        page = Math.Clamp(page, 0, Layout.Frames.Count - 1);
        Rect r = Layout.Frames[page];
        // Puts the page's top PageMargin * zoom pixels below the top of the view.
        offY = OriginY + r.Y * zoom - PageMargin * zoom;
        Clamp();
        Changed();
    }

    /// <summary>Scroll the minimum amount that puts the rect in view, keeping it a little clear
    /// of the top and bottom edges so the highlight doesn't sit hidden under the search strip.</summary>
    public void Reveal(int page, Rect rect)
    {
        System.Windows.Rect screen = PageRect(page);
        System.Windows.Rect target = new(screen.X + rect.X * zoom, screen.Y + rect.Y * zoom,
            rect.Width * zoom, rect.Height * zoom);
        // The edge clearance is 120 px, or a quarter of the height on short views: a 400 px view
        // uses 100.
        double topSlop = Math.Min(120, ActualHeight / 4);
        double dy = target.Top < topSlop ? target.Top - topSlop
            : target.Bottom > ActualHeight - topSlop ? target.Bottom - (ActualHeight - topSlop) : 0;
        // Horizontally a fixed 20 px clearance is kept.
        double dx = target.Left < 20 ? target.Left - 20
            : target.Right > ActualWidth - 20 ? target.Right - (ActualWidth - 20) : 0;
        if (dx != 0 || dy != 0) ScrollBy(dx, dy);
    }

    public void ShowHits(Dictionary<int, List<Rect>> byPage, (int page, Rect rect)? current)
    {
        // The caller's dictionary is kept as is, and the next render reads it.
        hitRects = byPage;
        currentHit = current;
        InvalidateVisual();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            ZoomTo(zoom * Math.Pow(1.0015, e.Delta), e.GetPosition(this));
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            ScrollBy(-e.Delta, 0);
        else
            ScrollBy(0, -e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// The mark as pressed, the grab point and starting rect in page points, and whether the
    /// pointer has moved.
    /// </summary>
    private (Annotation mark, Point at, Rect start, bool moved)? dragging;
    /// <summary>
    /// Last pointer position of a middle-button pan, or null when not panning.
    /// </summary>
    private System.Windows.Point? dragFrom;

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.ChangedButton == MouseButton.Left && marks != null)
        {
            // Topmost = last drawn; the last hit annotation wins the pick.
            (int page, Point at)? p = PagePoint(e.GetPosition(this));
            Annotation? mark = p is { } hit
                ? marks.On(hit.page).LastOrDefault(a => a.Kind == MarkKind.Signature
                    && a.Hit(hit.at, 2 / zoom))
                : null;
            if (Picked != mark?.Id) { Picked = mark?.Id; InvalidateVisual(); }
            if (mark is { } m && p is { } pos)
            {
                // A double click raises the event and starts no drag.
                if (e.ClickCount == 2) { SignatureDoubleClicked?.Invoke(m); e.Handled = true; return; }
                dragging = (m, pos.at, m.Rects[0], false);
                CaptureMouse();
                Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }
        }
        if (e.ChangedButton == MouseButton.Middle)
        {
            dragFrom = e.GetPosition(this);
            CaptureMouse();
            Cursor = Cursors.SizeAll;
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragging is { } drag && marks != null && Document != null)
        {
            System.Windows.Rect pr = PageRect(drag.mark.Page);
            System.Windows.Point now = e.GetPosition(this);
            // Offset is measured from the original grab point each move, so the rect follows the
            // pointer without accumulating error.
            Point delta = new((now.X - pr.X) / zoom - drag.at.X, (now.Y - pr.Y) / zoom - drag.at.Y);
            var preview = drag.mark.Clone();
            preview.Rects = [Signatures.Move(drag.start, delta.X, delta.Y, Document.PageSizes[drag.mark.Page])];
            // The moved copy goes to the store's Preview, not Update, while the drag lasts.
            marks.Preview(preview);
            dragging = (drag.mark, drag.at, drag.start, true);
            InvalidateVisual();
            return;
        }
        if (dragFrom is { } from)
        {
            System.Windows.Point now = e.GetPosition(this);
            ScrollBy(from.X - now.X, from.Y - now.Y);
            // Pan deltas are incremental, so the last position is updated after each scroll.
            dragFrom = now;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (dragging is { } d && e.ChangedButton == MouseButton.Left)
        {
            dragging = null;
            ReleaseMouseCapture();
            Cursor = null;
            // Only a drag that moved writes to the store, by looking the mark up again by id and
            // passing that copy to Update.
            if (d.moved && marks?.Find(d.mark.Id) is { } done) marks.Update(done);
            return;
        }
        if (dragFrom != null && e.ChangedButton == MouseButton.Middle)
        {
            dragFrom = null;
            ReleaseMouseCapture();
            Cursor = null;
        }
    }

    public void Close()
    {
        // The worker is dropped and the caches cleared along with the document.
        worker?.Dispose();
        worker = null;
        Document = null;
        tiles.RemoveAll();
        previews.Clear();
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    private void Preview(int p, List<RenderWorker.Job> jobs)
    {
        if (p < 0 || p >= Layout.Frames.Count || previews.ContainsKey(p))
            return;
        Size s = Document!.PageSizes[p];
        // Scales the longest side to about 240 units: a 612 by 792 page renders at 240 / 792,
        // about 0.303, never above 1.
        double t = Math.Min(1, 240.0 / Math.Max(1, Math.Max(s.Width, s.Height)));
        jobs.Add(new RenderWorker.Job(TileKey.Preview(p), new Rect(0, 0, s.Width, s.Height), t));
    }
}
