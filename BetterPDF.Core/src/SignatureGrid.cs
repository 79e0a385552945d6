/*
 * Chooses where to cut a greyscale signature sheet into a grid of cells, and where ruled lines lie
 * in it. The sheet is one luminance byte per pixel, row by row, as ReadPgm returns it. Find
 * estimates the paper tone and marks rows and columns that are mostly ink as lines. It then places
 * each row divider, and within each row band each column divider, at a low-ink spot near its even
 * position. Runs turns flag arrays into strips, and Json writes the result.
 */
namespace BetterPDF.Core;

// Works out, from the ink in a signature sheet, where to cut. A naive 3x2 grid can pass a
// neighbour's strokes into the crop, so each divider is moved to where the least ink is, and
// ruled lines across the sheet or inside a cell are reported separately.
public static class SignatureGrid
{
    public readonly record struct Cell(int X, int Y, int Width, int Height);

    /// <summary>
    /// Cells are listed row by row, left to right; Lines holds the sheet-wide strips first, then
    /// the strips found inside each cell.
    /// </summary>
    public sealed record Cut(List<Cell> Cells, List<Cell> Lines);

    public static Cut Find(byte[] lum, int w, int h, int columns = 3, int rows = 2)
    {
        // The position within `reach` of the centre whose window of `radius` holds the least ink;
        // on a tie the one nearest the centre.
        int Split(int[] profile, int centre, int reach, int radius)
        {
            int n = profile.Length, pick = centre, best = int.MaxValue;
            // Candidates stay between 1 and n-2, so a divider never lands on the outer edge; when
            // that range is empty the centre is returned unchanged.
            for (int i = Math.Max(1, centre - reach); i <= Math.Min(n - 2, centre + reach); i++)
            {
                int sum = 0;
                for (int j = Math.Max(0, i - radius); j <= Math.Min(n - 1, i + radius); j++) sum += profile[j];
                if (sum < best || (sum == best && Math.Abs(i - centre) < Math.Abs(pick - centre))) { pick = i; best = sum; }
            }
            return pick;
        }

        // An image too small for four pixels per cell, or a buffer shorter than w*h, gives one
        // cell over the whole image and no lines.
        if (w < columns * 4 || h < rows * 4 || lum.Length < w * h) return new Cut([new Cell(0, 0, Math.Max(0, w), Math.Max(0, h))], []);

        var tone = new int[256];
        for (int i = 0; i < w * h; i++) tone[lum[i]]++;
        var seen = 0;
        var page = 255;
        // The paper tone is the level at which the brightest quarter of pixels is reached; for a
        // mostly white sheet with page 250, dark is 180 and faint is 225.
        for (var v = 255; v >= 0; v--)
        {
            seen += tone[v];
            if (seen * 4 >= w * h) { page = v; break; }
        }
        // The one threshold, used by both profiles.
        var dark = page * 72 / 100;

        bool Ink(int px, int py) => lum[py * w + px] < dark;

        // faint is a looser ink test used only to find lines; reach widens each line by w/400
        // pixels on each side, for example 3 at w=1200.
        int faint = page * 90 / 100, reach = Math.Max(1, w / 400);
        var rowInk = new int[h]; var colInk = new int[w];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            if (lum[y * w + x] >= faint) continue;
            rowInk[y]++; colInk[x]++;
        }
        bool[] rowBusy = new bool[h], colBusy = new bool[w];
        // A row or column more than half covered by faint ink counts as a ruled line, and its
        // reach neighbours are marked with it.
        for (int y = 0; y < h; y++) if (rowInk[y] * 2 > w) for (int k = -reach; k <= reach; k++) if (y + k >= 0 && y + k < h) rowBusy[y + k] = true;
        for (int x = 0; x < w; x++) if (colInk[x] * 2 > h) for (int k = -reach; k <= reach; k++) if (x + k >= 0 && x + k < w) colBusy[x + k] = true;

        // Busy rows and columns are left out of the profiles, so a ruled line cannot pull a
        // divider towards itself.
        var rowProfile = new int[h];
        for (int y = 0; y < h; y++)
        {
            if (rowBusy[y]) continue;
            for (int x = 0; x < w; x++) if (!colBusy[x] && Ink(x, y)) rowProfile[y]++;
        }
        var rowEdges = new List<int> { 0 };
        // For 2 rows and h=1000 the divider is sought within 150 of row 500, scoring windows that
        // reach 12 rows on each side.
        for (int r = 1; r < rows; r++) rowEdges.Add(Split(rowProfile, h * r / rows, (h * 3) / (10 * rows), Math.Max(2, h / 80)));
        rowEdges.Add(h);
        var cells = new List<Cell>();
        for (int r = 0; r < rows; r++)
        {
            int y0 = rowEdges[r], y1 = rowEdges[r + 1];
            var profile = new int[w];
            // Each row band gets its own column profile, so the column dividers of the top and
            // bottom rows may differ.
            for (int x = 0; x < w; x++)
            {
                if (colBusy[x]) continue;
                for (int y = y0; y < y1; y++) if (!rowBusy[y] && Ink(x, y)) profile[x]++;
            }
            var edges = new List<int> { 0 };
            // For 3 columns and w=1200 the dividers start at 400 and 800 and are searched within
            // 120, with a window radius of 10.
            for (int c = 1; c < columns; c++) edges.Add(Split(profile, w * c / columns, (w * 3) / (10 * columns), Math.Max(2, w / 120)));
            edges.Add(w);
            for (int c = 0; c < columns; c++) cells.Add(new Cell(edges[c], y0, edges[c + 1] - edges[c], y1 - y0));
        }

        var lines = new List<Cell>();
        foreach (var (y, end) in Runs(rowBusy)) lines.Add(new Cell(0, y, w, end - y));
        foreach (var (x, end) in Runs(colBusy)) lines.Add(new Cell(x, 0, end - x, h));

        foreach (var c in cells)
        {
            var across = new bool[c.Width]; var along = new bool[c.Height];
            for (int x = c.X; x < c.X + c.Width; x++)
            {
                if (colBusy[x]) continue;
                int ink = 0;
                for (int y = c.Y; y < c.Y + c.Height; y++) if (lum[y * w + x] < faint) ink++;
                // A column inside a cell counts as a line when more than two thirds of its height
                // is faint ink; columns already busy across the sheet are skipped, so they are not
                // reported a second time.
                if (ink * 3 > c.Height * 2) for (int k = -reach; k <= reach; k++) if (x + k >= c.X && x + k < c.X + c.Width) across[x + k - c.X] = true;
            }
            for (int y = c.Y; y < c.Y + c.Height; y++)
            {
                if (rowBusy[y]) continue;
                int ink = 0;
                for (int x = c.X; x < c.X + c.Width; x++) if (lum[y * w + x] < faint) ink++;
                if (ink * 3 > c.Width * 2) for (int k = -reach; k <= reach; k++) if (y + k >= c.Y && y + k < c.Y + c.Height) along[y + k - c.Y] = true;
            }
            foreach (var (s, end) in Runs(across)) lines.Add(new Cell(c.X + s, c.Y, end - s, c.Height));
            foreach (var (s, end) in Runs(along)) lines.Add(new Cell(c.X, c.Y + s, c.Width, end - s));
        }
        return new Cut(cells, lines);
    }

    // Each stretch of set flags, as its first index and the index just past it.
    internal static List<(int Start, int End)> Runs(bool[] flags)
    {
        var runs = new List<(int, int)>();
        var start = -1;
        // Running to flags.Length inclusive treats the end as unset, which closes a run that
        // reaches the last flag.
        for (var i = 0; i <= flags.Length; i++)
        {
            var on = i < flags.Length && flags[i];
            if (on && start < 0) start = i;
            else if (!on && start >= 0) { runs.Add((start, i)); start = -1; }
        }
        return runs;
    }

    public static string Json(Cut cut)
    {
        // Only integers are written, so nothing needs escaping; the keys always come in the same
        // order.
        static string List(IEnumerable<Cell> cs) => "[" + string.Join(",", cs.Select(c => $"{{\"height\":{c.Height},\"width\":{c.Width},\"x\":{c.X},\"y\":{c.Y}}}")) + "]";
        return "{\"cells\":" + List(cut.Cells) + ",\"lines\":" + List(cut.Lines) + "}";
    }

    /// P5 only, 8-bit, no comments inside the raster.
    public static (byte[] Luminance, int Width, int Height)? ReadPgm(byte[] b)
    {
        if (b.Length < 3 || b[0] != 'P' || b[1] != '5') return null;
        var i = 2;
        var dims = new List<int>();
        // Reads three decimal numbers, width, height and maximum value, skipping whitespace and
        // '#' comments that run to the end of a line.
        while (dims.Count < 3)
        {
            if (i < b.Length && b[i] == '#') { while (i < b.Length && b[i] != '\n') i++; continue; }
            if (i < b.Length && b[i] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') { i++; continue; }
            var v = 0;
            var d = 0;
            while (i < b.Length && b[i] is >= (byte)'0' and <= (byte)'9') { v = v * 10 + b[i] - '0'; i++; d++; }
            // A missing number, including one cut off by the end of the data, returns null, which
            // also ends the loop.
            if (d == 0) return null;
            dims.Add(v);
        }
        i++; // single whitespace before the raster
        var (w, h) = (dims[0], dims[1]);
        // Only a maximum of 255 is accepted, and the raster must hold at least w*h bytes, with
        // extra bytes ignored; "P5 4 2 255\n" followed by 8 bytes gives those 8 bytes as a 4 by 2
        // image.
        return dims[2] != 255 || b.Length - i < w * h ? null : (b[i..(i + w * h)], w, h);
    }
}
