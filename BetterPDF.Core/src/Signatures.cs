/*
 * Geometry and pixel work for putting a signature on a page. MarksName gives the key a document's
 * marks are stored under. Place sizes and centres a new mark on a drop point, Swap refits an
 * existing box to a different image, and Move shifts a box while keeping it on the page; Edge
 * finds where a segment leaves a rectangle. Extract turns a BGRA image, such as one cell of a
 * generated sheet, into a transparent signature cropped to its strokes. In the ink-on-paper case
 * it overwrites the array it is given before copying the crop out.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BetterPDF.Core;

/// <summary>
/// Pure calculation for the signature marks: the name a document's marks are kept under, where a
/// drop lands, how a mark's box follows a new image or a drag, and the cut-out of a generated
/// sheet, `Extract`.
/// </summary>
public static class Signatures
{
    public static string MarksName(byte[]? fileId, int pageCount, string path)
    {
        // A file identifier of 8 bytes or more, together with the page count, forms the key, so a
        // change in page count gives a new key; otherwise the path is used.
        if (fileId is { Length: >= 8 }) return Convert.ToHexStringLower(fileId) + "-" + pageCount;
        // Base64 of the UTF-8 path, with '/' replaced so the key holds no path separator, and only
        // its last 120 characters kept.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(path)).Replace('/', '_');
        return "path-" + (b64.Length > 120 ? b64[^120..] : b64);
    }

    public static Rect Place(Size page, Point centre, int imageWidth, int imageHeight)
    {
        // At most 150 wide and 90 tall, keeping the image's aspect, centred on the drop and
        // kept on the page.
        var w = Math.Min(150, page.Width * 0.4);
        var h = w * imageHeight / Math.Max(1, imageWidth);
        // A zero image width counts as 1. Example: on a 600-wide page w is 150, and a 300 by 300
        // image gives h 150, so both scale by 0.6 to 90 by 90.
        if (h > 90)
        {
            w *= 90 / h;
            h = 90;
        }
        return new Rect(Math.Min(page.Width - w, Math.Max(0, centre.X - w / 2)), Math.Min(page.Height - h, Math.Max(0, centre.Y - h / 2)), w, h);
    }

    /// <summary>
    /// A different image keeps the mark's width and centre: taller than the page shrinks by the
    /// ratio, and the box is kept on the page the same way `Place` does.
    /// </summary>
    public static Rect Swap(Rect old, int imageWidth, int imageHeight, Size page)
    {
        var w = old.Width;
        var h = w * imageHeight / Math.Max(1, imageWidth);
        if (h > page.Height)
        {
            // Example: a 200-wide box for a 100 by 500 image would be 1000 tall, so on an 800-tall
            // page both shrink by 0.8, to 160 by 800.
            w *= page.Height / h;
            h = page.Height;
        }
        return new Rect(Math.Min(page.Width - w, Math.Max(0, old.MidX - w / 2)), Math.Min(page.Height - h, Math.Max(0, old.MidY - h / 2)), w, h);
    }

    /// <summary>
    /// Both corners on the page, the same size. The width and height already fit, so the clamp
    /// always has room and cannot make the min exceed the max.
    /// </summary>
    public static Rect Move(Rect r, double dx, double dy, Size page) => r with
    {
        X = Math.Clamp(r.X + dx, 0, Math.Max(0, page.Width - r.Width)),
        Y = Math.Clamp(r.Y + dy, 0, Math.Max(0, page.Height - r.Height)),
    };

    /// <summary>
    /// Where the segment from a, inside the rectangle, to b, outside it, crosses the edge, found
    /// by bisection. Otherwise a clamped onto the rectangle.
    /// </summary>
    public static Point Edge(Point a, Point b, Rect r)
    {
        if (!r.Contains(a) || r.Contains(b)) return new Point(Math.Clamp(a.X, r.MinX, r.MaxX), Math.Clamp(a.Y, r.MinY, r.MaxY));
        var (lo, hi) = (0d, 1d);
        // Each step halves the interval, so after 16 steps the result lies within 1/65536 of the
        // segment's length from the crossing; lo always names a point inside.
        for (var i = 0; i < 16; i++)
        {
            var t = (lo + hi) / 2;
            if (r.Contains(new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t))) lo = t;
            else hi = t;
        }
        return new Point(a.X + (b.X - a.X) * lo, a.Y + (b.Y - a.Y) * lo);
    }

    /// <summary>
    /// Cuts a signature out of a BGRA image. A mostly opaque image is taken as ink on paper: each
    /// pixel's alpha comes from how much darker it is than the paper around it, and its colour is
    /// un-mixed from that paper. The result is then cropped to the visible strokes with a small
    /// margin; null when nothing visible is left.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height)? Extract(byte[] px, int w, int h)
    {
        // Luminance takes B, G and R from offsets 0, 1 and 2, with weights that sum to 256, so the
        // shift keeps it within 0 to 255.
        static int Lum(byte[] q, int iy) => (q[iy + 2] * 54 + q[iy + 1] * 183 + q[iy] * 19) >> 8;
        if (w <= 2 || h <= 2 || px.Length < w * h * 4) return null;
        var dark = 0;
        // Samples the alpha of every seventh pixel; if that estimate puts at most a fifth of the
        // image below half opacity, the image is treated as opaque ink on paper.
        for (var i = 3; i < w * h * 4; i += 28) if (px[i] < 128) dark++;
        if (dark * 7 <= w * h / 5)
        {
            var seen = new int[256];
            for (var i = 0; i < w * h * 4; i += 4) seen[Lum(px, i)]++;
            var above = 0;
            // page is the level at which the brightest quarter of pixels is reached; floor keeps
            // it at least 60.
            var page = 255;
            for (var v = 255; v >= 0; v--)
            {
                above += seen[v];
                if (above * 4 >= w * h) { page = v; break; }
            }
            var floor = Math.Max(60f, page);
            // Tiles are at least 16 pixels square and grow with the shorter side; the counts round
            // up, so the edge tiles cover the remainder.
            var cells = Math.Max(16, Math.Min(w, h) / 24);
            var (cx, cy) = ((w + cells - 1) / cells, (h + cells - 1) / cells);
            var ground = new float[cx * cy];
            Array.Fill(ground, floor);
            var hist = new int[256];
            for (var gy = 0; gy < cy; gy++) for (var gx = 0; gx < cx; gx++)
            {
                Array.Clear(hist);
                var n = 0;
                // Every other row and column of a tile is sampled, and the level at which the
                // brightest fifth is reached becomes that tile's paper estimate.
                for (var i = gy * cells; i < Math.Min(h, (gy + 1) * cells); i += 2)
                for (var j = gx * cells; j < Math.Min(w, (gx + 1) * cells); j += 2)
                {
                    hist[Lum(px, (i * w + j) * 4)]++;
                    n++;
                }
                var tileAbove = 0;
                for (var v = 255; v >= 0; v--)
                {
                    tileAbove += hist[v];
                    if (tileAbove * 5 >= n) { ground[gy * cx + gx] = v; break; }
                }
            }
            // Each tile's paper level is the brightest of it and its neighbours, and never below
            // a little over half the page's.
            var lit = new float[cx * cy];
            for (var gy = 0; gy < cy; gy++) for (var gx = 0; gx < cx; gx++)
            {
                var b = ground[gy * cx + gx];
                for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
                    if (gx + dx >= 0 && gx + dx < cx && gy + dy >= 0 && gy + dy < cy) b = Math.Max(b, ground[(gy + dy) * cx + gx + dx]);
                lit[gy * cx + gx] = Math.Max(b, floor * 0.55f);
            }
            for (var i = 0; i < h; i++)
            for (var j = 0; j < w; j++)
            {
                var o = (i * w + j) * 4;
                var b = lit[(i / cells) * cx + j / cells];
                // Alpha rises linearly from 0, where a pixel is 12% darker than its paper, to 1 at
                // 45%; for paper 240 and luminance 180, t is 0.25 and a is about 0.39.
                var t = (b - Lum(px, o)) / b;
                var a = Math.Min(1f, Math.Max(0, (t - 0.12f) / 0.33f));
                // Pixels lighter than the threshold become fully transparent black.
                if (a <= 0) px[o] = px[o + 1] = px[o + 2] = px[o + 3] = 0;
                else
                {
                    for (var c = 0; c < 3; c++)
                    {
                        // Removes the paper's share, (1-a) times b, from each channel to estimate
                        // the ink colour, then stores that colour multiplied by alpha.
                        var s = Math.Min(255f, Math.Max(0, (px[o + c] - (1 - a) * b) / a));
                        px[o + c] = (byte)(s * a);
                    }
                    px[o + 3] = (byte)(a * 255);
                }
            }
        }
        var x0 = w;
        var y0 = h;
        var x1 = -1;
        var y1 = -1;
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
        {
            // Pixels with alpha of 40 or less are left out of the stroke bounds.
            if (px[(y * w + x) * 4 + 3] <= 40) continue;
            x0 = Math.Min(x0, x);
            x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y);
            y1 = Math.Max(y1, y);
        }
        // No visible pixel, or bounds only one pixel wide or tall, gives null.
        if (x1 <= x0 || y1 <= y0) return null;
        // The margin is a sixtieth of the stroke width, at least 2, and is clipped at the image
        // edges; strokes from x 100 to 700 get 10.
        var pad = Math.Max(2, (x1 - x0) / 60);
        var ex = Math.Max(0, x0 - pad);
        var ey = Math.Max(0, y0 - pad);
        var ew = Math.Min(w, x1 + pad + 1) - ex;
        var eh = Math.Min(h, y1 + pad + 1) - ey;
        var outPx = new byte[ew * eh * 4];
        // Each output row is copied straight from the matching row of the processed image.
        for (var r = 0; r < eh; r++) Buffer.BlockCopy(px, ((ey + r) * w + ex) * 4, outPx, r * ew * 4, ew * 4);
        return (outPx, ew, eh);
    }
}
