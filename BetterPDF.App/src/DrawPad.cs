/*
 * The pad a signature is drawn on with mouse, pen or touch. Down, Move and Up build strokes of dots
 * in pad coordinates; a run that leaves the pad is cut where it crosses the edge, and a new stroke
 * starts where it comes back in. The strokes are drawn as they are made, and Image crops the ink
 * onto a clear background.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Signatures = BetterPDF.Core.Signatures;

namespace BetterPDF.App;

public sealed class DrawPad : FrameworkElement
{
    /// <summary>One sampled point: where, when (ms) and how wide.</summary>
    public readonly record struct Dot(Point P, double Time, double Width);

    public List<List<Dot>> Strokes { get; } = new();
    public bool IsEmpty => Strokes.Count == 0;

    private bool drawing;
    private Point last;

    public DrawPad()
    {
        Focusable = true;
        Cursor = Cursors.Pen;
    }

    private BetterPDF.Core.Rect Area => new(0, 0, ActualWidth, ActualHeight);
    private static BetterPDF.Core.Point Core(Point p) => new(p.X, p.Y);
    private bool Inside(Point p) => Area.Contains(Core(p));

    public void Down(Point p, double time, double width)
    {
        drawing = true;
        last = p;
        if (Inside(p)) Strokes.Add([new Dot(p, time, width)]);
        InvalidateVisual();
    }

    public void Move(Point p, double time, double width)
    {
        if (!drawing) return;
        bool was = Inside(last), now = Inside(p);
        if (was && now) Strokes[^1].Add(new Dot(p, time, width));
        else if (was)
        {
            // Leaving: the stroke ends on the edge.
            var e = Signatures.Edge(Core(last), Core(p), Area);
            Strokes[^1].Add(new Dot(new Point(e.X, e.Y), time, width));
        }
        else if (now)
        {
            // Coming back in: a new stroke starts on the edge.
            var e = Signatures.Edge(Core(p), Core(last), Area);
            Strokes.Add([new Dot(new Point(e.X, e.Y), time, width), new Dot(p, time, width)]);
        }
        last = p;
        InvalidateVisual();
    }

    public void Up() => drawing = false;

    public void Clear()
    {
        Strokes.Clear();
        InvalidateVisual();
    }

    /// <summary>The ink cropped to its bounds on a clear background, at twice the pad's
    /// resolution; null when nothing is drawn.</summary>
    public BitmapSource? Image()
    {
        if (IsEmpty) return null;
        var dots = Strokes.SelectMany(s => s).ToList();
        double pad = dots.Max(d => d.Width), x = dots.Min(d => d.P.X) - pad, y = dots.Min(d => d.P.Y) - pad;
        double w = dots.Max(d => d.P.X) + pad - x, h = dots.Max(d => d.P.Y) + pad - y;
        var bitmap = SignatureImages.Render((int)Math.Ceiling(w * 2), (int)Math.Ceiling(h * 2), dc =>
        {
            dc.PushTransform(new MatrixTransform(2, 0, 0, 2, -x * 2, -y * 2));
            Ink(dc);
            dc.Pop();
        });
        bitmap.Freeze();
        return bitmap;
    }

    private void Ink(DrawingContext dc)
    {
        foreach (var s in Strokes)
        {
            if (s.Count == 1) dc.DrawEllipse(Brushes.Black, null, s[0].P, s[0].Width / 2, s[0].Width / 2);
            for (int i = 1; i < s.Count; i++)
                dc.DrawLine(new Pen(Brushes.Black, (s[i - 1].Width + s[i].Width) / 2)
                    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, s[i - 1].P, s[i].P);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The white ground also makes the whole pad take input.
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
        Ink(dc);
    }

    // Mouse input that a pen or touch promoted is left to the stylus handlers.
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null || e.ChangedButton != MouseButton.Left) return;
        Focus();
        CaptureMouse();
        Down(e.GetPosition(this), e.Timestamp, 2.4);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.StylusDevice == null) Move(e.GetPosition(this), e.Timestamp, 2.4);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null) return;
        ReleaseMouseCapture();
        Up();
    }

    // A pen's pressure sets the width; touch reports a middle pressure.
    private double PenWidth(StylusEventArgs e) =>
        1.2 + 2.4 * (e.GetStylusPoints(this).LastOrDefault().PressureFactor);

    protected override void OnStylusDown(StylusDownEventArgs e)
    {
        Focus();
        CaptureStylus();
        Down(e.GetPosition(this), e.Timestamp, PenWidth(e));
        e.Handled = true;
    }

    protected override void OnStylusMove(StylusEventArgs e)
    {
        Move(e.GetPosition(this), e.Timestamp, PenWidth(e));
        e.Handled = true;
    }

    protected override void OnStylusUp(StylusEventArgs e)
    {
        ReleaseStylusCapture();
        Up();
    }
}
