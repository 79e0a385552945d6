/*
 * Splits pages into rows of Columns pages, centres each row horizontally within the widest row,
 * and stacks rows top to bottom with gap between them and margin around them. The per-row top and
 * bottom edges stay sorted, so Pages can binary-search the rows that a vertical span touches and
 * turn them into a page index range. Row maps a page to its row's range by the same column
 * arithmetic.
 */
namespace BetterPDF.Core;

/// <summary>
/// Packs page sizes into a centred grid with a fixed number of columns.
/// </summary>
public sealed class PageLayout {
    private readonly double[] rowTops, rowBottoms;
    public IReadOnlyList<Rect> Frames { get; }
    public Size ContentSize { get; }
    public int Columns { get; }

    public PageLayout(IReadOnlyList<Size> sizes, int columns = 1, double gap = 12, double margin = 12) {
        Columns = Math.Max(1, columns);
        var rows = new List<Size[]>();
        for (int i = 0; i < sizes.Count; i += Columns) rows.Add(sizes.Skip(i).Take(Math.Min(sizes.Count, i + Columns) - i).ToArray());
        // Row width is the sum of the page widths plus one gap between each pair of neighbours, so
        // two 300-wide pages with gap 12 give 612.
        var widths = rows.Select(r => r.Sum(s => s.Width) + (r.Length - 1) * gap).ToArray();
        var maxW = widths.Length == 0 ? 0 : widths.Max();

        double y = margin;
        var frames = new List<Rect>(sizes.Count);
        var tops = new List<double>();
        var bottoms = new List<double>();
        for (int row = 0; row < rows.Count; row++) {
            var height = rows[row].Length == 0 ? 0 : rows[row].Max(s => s.Height);
            // Half-pixel x-alignment would let the rasteriser resample this row twice:
            // once into the tile, once into the device.
            double x = margin + Math.Round((maxW - widths[row]) / 2, MidpointRounding.AwayFromZero);
            foreach (var s in rows[row]) { frames.Add(new(x, y, s.Width, s.Height)); x += s.Width + gap; }
            tops.Add(y);
            bottoms.Add(y + height);
            y += height + gap;
        }
        Frames = frames;
        rowTops = [.. tops];
        rowBottoms = [.. bottoms];
        // Subtracting gap drops the spacing added after the last row; with no pages the content is
        // just the two margins.
        ContentSize = new(maxW + 2 * margin, sizes.Count == 0 ? 2 * margin : y - gap + margin);
    }

    /// <summary> Pages whose rect intersects the given rect of content coordinates. </summary>
    public IntRange Pages(Rect rect) {
        if (Frames.Count == 0 || rect.Height <= 0) return new(0, 0);
        int first = 0, last = rowTops.Length;
        // Finds the first row whose bottom lies below rect.MinY; rows ending exactly at MinY are
        // skipped.
        while (first < last) { int m = (first + last) / 2; if (rowBottoms[m] <= rect.MinY) first = m + 1; else last = m; }
        int begin = first;
        last = rowTops.Length;
        // Continues from begin to find the first row starting at or after rect.MaxY, so rows
        // begin..<last overlap the span. With 2 columns, tops [12,224], bottoms [212,424] and a
        // span of 300..350, this gives begin 1, last 2, pages 2..<4.
        while (first < last) { int m = (first + last) / 2; if (rowTops[m] < rect.MaxY) first = m + 1; else last = m; }
        // Whole rows are returned, clamped to the page count for a short last row; horizontal
        // position is not tested.
        return new(Math.Min(Frames.Count, begin * Columns), Math.Min(Frames.Count, Math.Max(begin, last) * Columns));
    }

    public IntRange Row(int page) {
        // Example: page 5 with 2 columns gives 4..<6.
        int begin = (page / Columns) * Columns;
        return new(begin, Math.Min(Frames.Count, begin + Columns));
    }
}
