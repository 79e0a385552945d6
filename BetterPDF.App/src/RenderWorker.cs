/*
 * Renders pages on one background thread. Want replaces the whole wish list, in priority order;
 * the thread takes the first job left, paints it through PdfDocument.Render into a frozen bitmap
 * and raises Done on its own thread. Dispose stops the thread, and no Done follows it.
 */
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BetterPDF.Core;
using BetterPDF.Engine;

namespace BetterPDF.App;

public sealed class RenderWorker : IDisposable
{
    /// <summary>One render: Rect in page points, Scale in pixels per point.</summary>
    public record Job(TileKey Key, BetterPDF.Core.Rect Rect, double Scale);

    /// <summary>The key, the bitmap and the milliseconds the render took, on the worker's thread.</summary>
    public event Action<TileKey, BitmapSource, double>? Done;

    private readonly PdfDocument doc;
    private readonly object gate = new();
    private List<Job> wanted = new();
    private bool stopped;

    public RenderWorker(PdfDocument doc)
    {
        this.doc = doc;
        new Thread(Loop) { IsBackground = true, Name = "render" }.Start();
    }

    public void Want(List<Job> jobs)
    {
        lock (gate) { wanted = new(jobs); Monitor.Pulse(gate); }
    }

    public void Dispose()
    {
        lock (gate) { stopped = true; wanted.Clear(); Monitor.Pulse(gate); }
    }

    private void Loop()
    {
        while (true)
        {
            Job job;
            lock (gate)
            {
                while (!stopped && wanted.Count == 0) Monitor.Wait(gate);
                if (stopped) return;
                job = wanted[0];
                wanted.RemoveAt(0);
            }
            int w = Math.Max(1, (int)Math.Ceiling(job.Rect.Width * job.Scale));
            int h = Math.Max(1, (int)Math.Ceiling(job.Rect.Height * job.Scale));
            var clock = Stopwatch.StartNew();
            byte[] pixels;
            try { pixels = doc.Render(job.Key.Page, job.Rect.X, job.Rect.Y, job.Scale, w, h); }
            catch (ObjectDisposedException) { return; }   // the document was closed under the worker
            var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
            bitmap.Freeze();
            // Raised under the lock, so once Dispose returns no Done can follow it.
            lock (gate) { if (!stopped) Done?.Invoke(job.Key, bitmap, clock.Elapsed.TotalMilliseconds); }
        }
    }
}
