/*
 * Turns page edits into index maps and applies them to annotations. Delete and Duplicate return
 * maps indexed by old row that give each page's new row, or -1. Moved consumes such a map to
 * renumber marks. Move instead lists the old row held by each new slot, and Places inverts that
 * list into the old-to-new form Moved needs. Copies and Turn make their changes on Clone results.
 */
namespace BetterPDF.Core;

/// <summary>How each page edit maps the shown pages and the marks on them —
/// pure functions over row indices.</summary>
public static class PageEdits
{
    /// <summary>Deletes rows — maps each shown page to its new index, -1 for
    /// the gone.</summary>
    public static int[] Delete(IReadOnlySet<int> gone, int count)
    {
        int at = 0;
        // The counter advances only for kept rows: count 5 with rows {1,3} gone gives
        // [0,-1,1,-1,2].
        return [.. Enumerable.Range(0, count).Select(p => gone.Contains(p) ? -1 : at++)];
    }

    /// <summary>The plan of a duplicate: where each shown page moves, and the
    /// rows the copies take — right after the last selected row.</summary>
    public static (int[] order, int[] copies) Duplicate(IReadOnlyList<int> pages, int count)
    {
        // An empty selection leaves the order unchanged and makes no copies.
        if (pages.Count == 0) return ([.. Enumerable.Range(0, count)], []);
        int last = pages.Max();
        // Rows after the last selected one shift down by the number of copies. With pages {1,3}
        // and count 5, the order is [0,1,2,3,6] and the copies take rows 4 and 5.
        int k = pages.Count;
        return (
            [.. Enumerable.Range(0, count).Select(p => p <= last ? p : p + k)],
            [.. Enumerable.Range(last + 1, k)]
        );
    }

    /// <summary>Where a moved selection lands: the remaining rows in shown order,
    /// with the moved ones inserted before the first row at or after the target.
    /// Null when nothing moves or the order wouldn't change.</summary>
    public static int[]? Move(IEnumerable<int> moving, int to, int count)
    {
        HashSet<int> set = [.. moving];
        List<int> rows = [.. set.Where(p => p >= 0 && p < count).Order()];
        // A target equal to count means the end of the list.
        if (rows.Count == 0 || to < 0 || to > count) return null;
        List<int> kept = [.. Enumerable.Range(0, count).Where(p => !set.Contains(p))];
        // Moving {1,2} to 4 in 5 rows keeps [0,3,4], inserts at index 2 and gives [0,3,1,2,4]. A
        // target of 5 finds nothing, so the rows go at the end: [0,3,4,1,2].
        int at = kept.FindIndex(p => p >= to);
        if (at < 0) at = kept.Count;
        kept.InsertRange(at, rows);
        // A target inside the moved block, such as moving {1,2} to 2, rebuilds the identity order
        // and so yields null.
        return kept.SequenceEqual(Enumerable.Range(0, count)) ? null : [.. kept];
    }

    /// <summary>Inverts an order map — the row each page landed on.</summary>
    public static int[] Places(IReadOnlyList<int> order)
    {
        int[] at = new int[order.Count];
        // [0,3,1,2,4] inverts to [0,2,3,1,4]: old row 3 now sits at row 1.
        for (int row = 0; row < order.Count; row++) at[order[row]] = row;
        return at;
    }

    /// <summary>The marks moved with their pages: every page number remapped,
    /// and marks on deleted or unknown pages dropped.</summary>
    public static List<Annotation> Moved(IEnumerable<Annotation> marks, IReadOnlyList<int> now) =>
        [.. marks.Where(a => a.Page >= 0 && a.Page < now.Count && now[a.Page] >= 0)
                 .Select(a => { var b = a.Clone(); b.Page = now[a.Page]; return b; })];

    /// <summary>Fresh copies of the marks — new ids, every page number moved to
    /// the given page — for a duplicated page. Locks stay behind, and so do form
    /// fields unless <paramref name="fields"/> is set.</summary>
    public static IEnumerable<Annotation> Copies(IEnumerable<Annotation> marks, int to,
                                                 bool fields = true) =>
        marks.Where(a => a.Kind != MarkKind.Lock && (fields || a.Kind != MarkKind.Field))
             .Select(a => { var b = a.Clone(); b.Id = Guid.NewGuid(); b.Page = to; return b; });

    /// <summary>A mark turned with its page by 90°: clockwise maps (x, y) to
    /// (height − y, x), counterclockwise to (y, width − x).</summary>
    public static Annotation Turn(Annotation a, Size size, bool clockwise)
    {
        // On a page 600 wide and 800 tall, (100, 50) turns clockwise to (750, 100) and
        // counterclockwise to (50, 500).
        Point Map(Point q) => clockwise
            ? new Point(size.Height - q.Y, q.X)
            : new Point(q.Y, size.Width - q.X);
        // A favorite star takes its place on the turned page's size; notes,
        // signatures and fields keep their box size and move with their center;
        // other rects are mapped corner to corner.
        Size swapped = new(size.Height, size.Width);
        Annotation b = a.Clone();
        b.Rects = a.Kind switch
        {
            MarkKind.Favorite => [Annotation.StarRect(swapped)],
            MarkKind.Note or MarkKind.Signature or MarkKind.Field =>
                [.. a.Rects.Select(r =>
                {
                    // Only the center moves, and the box keeps its unswapped width and height, so
                    // it stays upright.
                    Point c = Map(new Point(r.MidX, r.MidY));
                    return new Rect(c.X - r.Width / 2, c.Y - r.Height / 2,
                                    r.Width, r.Height);
                })],
            _ => [.. a.Rects.Select(r =>
                {
                    // Turning swaps which corner is top-left, hence min and abs. Clockwise on
                    // height 800, (10,20,30,40) becomes (740,10,40,30), so width and height trade
                    // places.
                    Point q = Map(new Point(r.X, r.Y)), e = Map(new Point(r.MaxX, r.MaxY));
                    return new Rect(Math.Min(q.X, e.X), Math.Min(q.Y, e.Y),
                                    Math.Abs(q.X - e.X), Math.Abs(q.Y - e.Y));
                })],
        };
        // Ink strokes and the single point move point by point; an absent point stays absent.
        b.Strokes = [.. a.Strokes.Select(s => s.Select(Map).ToList())];
        b.Point = a.Point is { } q ? Map(q) : null;
        return b;
    }
}
