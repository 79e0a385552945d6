/*
 * Models one page mark and does everything that applies to a single mark: hit-testing a pointer
 * against it by kind, folding a new highlight into the highlights it lands on, and reading and
 * writing its JSON form. MergingHighlight uses SameRow, OverlapX, CoveredArea and RowsMerged to
 * find which existing highlights a new one covers, how deep the resulting shade becomes, and which
 * rects it ends with. Write emits keys in a fixed order. Read takes them back, returning null
 * instead of throwing for the parse failures it filters. Encode wraps the marks and any kept raw
 * entries into one JSON array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BetterPDF.Core;

/// <summary>
/// One mark on a PDF page, in the page's coordinates. Write and Read define the
/// JSON shape, keys and colour strings of the stored annotation file.
/// </summary>
public sealed class Annotation
{
    /// <summary>The side, in points, of a note's icon.</summary>
    public const double NoteSize = 18;

    /// <summary>How many layers of highlighting the same place can hold before it stays full-strength.</summary>
    public const int MaxDepth = 4;

    /// <summary>Unique in its own store.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Zero-based page index.</summary>
    public int Page { get; set; }

    /// <summary>
    /// Decides how Hit tests the mark: Rects for highlight, signature, field and favorite; Point
    /// for notes; Strokes for ink. Locks never hit.
    /// </summary>
    public MarkKind Kind { get; set; }

    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; } = "#000000";

    /// <summary>Highlight: one per line of text covered.</summary>
    public List<Rect> Rects { get; set; } = [];

    /// <summary>Ink: each stroke is an array of points.</summary>
    public List<List<Point>> Strokes { get; set; } = [];

    /// <summary>Note text.</summary>
    public string Text { get; set; } = "";

    /// <summary>Ink stroke width, in points.</summary>
    public double LineWidth { get; set; } = 2;

    /// <summary>Signature: the placed picture's bytes.</summary>
    public byte[]? Image { get; set; }

    /// <summary>Note: where its icon sits.</summary>
    public Point? Point { get; set; }

    /// <summary>Optional field number.</summary>
    public int? Field { get; set; }

    /// <summary>Highlight: which rank of highlight shade this is, 1-4. Missing reads as 1.</summary>
    public int? Depth { get; set; }

    /// <summary>Seconds from ReferenceDate to the current time.</summary>
    public static double NowSinceReferenceDate() => (DateTime.UtcNow - ReferenceDate).TotalSeconds;

    /// <summary>The fill opacity a depth of highlight shade reads at.</summary>
    public double HighlightAlpha => Alphas[Math.Max(1, Math.Min(MaxDepth, Depth ?? 1)) - 1];

    /// <summary>
    /// Defaults to the moment of construction. Read overwrites it with the stored value, and Clone
    /// copies it unchanged.
    /// </summary>
    public double Created { get; set; } = NowSinceReferenceDate();

    /// <summary>A copy whose lists and image are its own.</summary>
    public Annotation Clone()
    {
        // MemberwiseClone shares the list and array references, so the next lines give the copy
        // its own. The Guid Id is copied as is, so the clone keeps the original's identity, which
        // MergingHighlight relies on to keep the base mark's Id.
        Annotation clone = (Annotation)MemberwiseClone();
        clone.Rects = [.. Rects];
        // Copies one level down, so adding or removing points in a clone's stroke leaves the
        // original's strokes alone.
        clone.Strokes = [.. Strokes.Select(s => s.ToList())];
        clone.Image = Image?.ToArray();
        return clone;
    }

    /// <summary>The star's box, set in from the page's top-right corner.</summary>
    public static Rect StarRect(Size pageSize)
    {
        // The side is 6% of the shorter page edge, clamped to 10..22. For a 612 by 792 page, 36.72
        // clamps to 22, the inset is 9.9, and the box sits at x 580.1, y 9.9. A 100-point page
        // gives 6, which is raised to 10.
        double side = Math.Min(22, Math.Max(10, Math.Min(pageSize.Width, pageSize.Height) * 0.06));
        double inset = side * 0.45;
        return new Rect(pageSize.Width - side - inset, inset, side, side);
    }

    /// <summary>Whether p lands on this mark, allowing slop page points of tolerance.</summary>
    public bool Hit(Point p, double slop)
    {
        switch (Kind)
        {
            case MarkKind.Lock:
                return false;
            case MarkKind.Highlight:
            case MarkKind.Signature:
            case MarkKind.Field:
            case MarkKind.Favorite:
                // Any one rect in the list is enough for a hit. An empty Rects list never hits.
                return Rects.Any(r => r.Inset(-slop, -slop).Contains(p));
            case MarkKind.Note:
            {
                // A note without a position cannot be hit.
                if (this.Point is not Point pt) return false;
                const double half = NoteSize / 2;
                double h = half + slop;
                // The test area is a square, not a circle. With slop 4 the reach is 9 + 4 = 13 on
                // each axis, so a point 13 right and 13 down from the icon centre still hits.
                return Math.Abs(p.X - pt.X) <= h && Math.Abs(p.Y - pt.Y) <= h;
            }
            case MarkKind.Ink:
            {
                // Half the stroke width is added so a touch on the drawn edge of a thick line
                // counts. With LineWidth 2 and slop 4, the reach is 5 points from the centre line.
                double pad = slop + LineWidth / 2;
                foreach (List<Point> s in Strokes)
                {
                    // A one-point stroke has no segment, so it is tested by plain distance to that
                    // point. An empty stroke passes neither branch and never hits.
                    if (s.Count == 1)
                    {
                        if (Math.Sqrt(Sq(s[0].X - p.X) + Sq(s[0].Y - p.Y)) <= pad)
                            return true;
                        continue;
                    }
                    for (int i = 1; i < s.Count; i++)
                    {
                        if (Distance(p, s[i - 1], s[i]) <= pad)
                            return true;
                    }
                }
                return false;
            }
            default:
                return false;
        }
    }

    static double Sq(double x) => x * x;

    /// <summary>How far p is from the segment a-b, in its own units.</summary>
    internal static double Distance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // t is p's projection onto the line through a and b, as a fraction of the segment, clamped
        // to 0..1 so points past either end measure to that endpoint. A zero-length segment
        // measures to a. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1, and a
        // distance of √(25+9) ≈ 5.83.
        double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
        return Math.Sqrt(Sq(p.X - (a.X + t * dx)) + Sq(p.Y - (a.Y + t * dy)));
    }

    /// <summary>
    /// Highlighting text, with a layer that already covers it, is stacked over that
    /// layer rather than put beside it, so the text ends up shaded more than once.
    /// Returns the merged mark and the existing marks it replaces, or null.
    /// </summary>
    public static (Annotation annotation, List<Annotation> removing)? MergingHighlight(
        Annotation added,
        IEnumerable<Annotation> existing)
    {
        // Only a highlight with at least one rect can merge.
        if (added.Kind != MarkKind.Highlight || added.Rects.Count == 0) return null;

        // An existing highlight covers the new one when some pair of rects shares a row and
        // overlaps horizontally by more than the smaller of 2 points and 30% of the narrower
        // width. Widths 4 and 50 need more than 1.2 points of overlap. Widths 20 and 50 need more
        // than 2. Excluding the same Id stops the added mark from matching itself if it is already
        // in existing.
        var covering = existing.Where(e =>
            e.Kind == MarkKind.Highlight
            && e.Page == added.Page
            && e.Id != added.Id
            && e.Rects.Any(a => added.Rects.Any(b =>
                SameRow(a, b) && OverlapX(a, b) > Math.Min(2, Math.Min(a.Width, b.Width) * 0.3))))
            .ToList();
        if (covering.Count == 0) return null;

        // The covering mark that overlaps the new rects most becomes the base, so its Id and other
        // fields survive the merge. Because the comparison is strict, a tie keeps the earlier
        // mark.
        Annotation largest = covering[0];
        foreach (Annotation o in covering.Skip(1))
        {
            if (CoveredArea(added.Rects, o.Rects) > CoveredArea(added.Rects, largest.Rects))
                largest = o;
        }

        double area = added.Rects.Sum(r => r.Width * r.Height);
        // This is the fraction of the new highlight already shaded by all covering marks together.
        // A new area of 100 with 70 covered gives 0.7. A zero-area highlight counts as 0.
        double overlap = area > 0
            ? CoveredArea(added.Rects, [.. covering.SelectMany(t => t.Rects)]) / area
            : 0;

        Annotation result = largest.Clone();
        // The merged rects are every covering mark's rects plus the new ones, joined per row.
        result.Rects = RowsMerged([.. covering.SelectMany(t => t.Rects), .. added.Rects]);
        int deepest = covering.Max(t => t.Depth ?? 1);
        // A colour match, ignoring case, deepens the shade one step only when at least 60% of the
        // new area was already covered, capped at MaxDepth. Deepest 2 with overlap 0.7 gives 3;
        // with overlap 0.5 it stays 2. A different colour recolours the whole merged mark and
        // keeps the deepest existing depth.
        if (string.Equals(added.Color, largest.Color, StringComparison.OrdinalIgnoreCase))
        {
            result.Depth = overlap >= 0.6 ? Math.Min(MaxDepth, deepest + 1) : deepest;
        }
        else
        {
            result.Color = added.Color;
            result.Depth = deepest;
        }
        // Depth 1 is stored as null, matching the rule that a missing depth reads as 1, so Write
        // leaves the key out.
        if (result.Depth == 1) result.Depth = null;
        // When the merged rects differ from the kept mark's, its note text is cleared.
        if (result.Rects.Count != largest.Rects.Count
            || result.Rects.Zip(largest.Rects).Any(z => z.First != z.Second))
            result.Text = "";

        // removing holds every covering mark, including the one whose Id the result reuses.
        return (result, covering);
    }

    /// <summary>
    /// Two rects share a row when their vertical overlap is at least half the shorter height.
    /// Heights 10 and 12 need 5 points of shared span. Rects that are vertically apart give a
    /// negative overlap and fail.
    /// </summary>
    internal static bool SameRow(Rect a, Rect b) =>
        Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY)
        >= 0.5 * Math.Min(a.Height, b.Height);

    /// <summary>
    /// Negative when the rects are apart horizontally, and then its size is the gap between them.
    /// </summary>
    internal static double OverlapX(Rect a, Rect b) =>
        Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);

    /// <summary>
    /// How much of these rects (measured as line height times horizontal overlap) falls
    /// inside the given rects: the measure of how a new highlight relates to one already there.
    /// </summary>
    internal static double CoveredArea(List<Rect> rects, List<Rect> cover) =>
        rects.Sum(r =>
        {
            // For each rect r, these are the pieces of the cover rects that intersect r with
            // positive size, kept as horizontal spans with their heights and sorted by left edge.
            List<(double lo, double hi, double h)> spans =
            [
                .. cover.Select(r.Intersection)
                    .Where(i => !i.IsNull && i.Width > 0 && i.Height > 0)
                    .Select(i => (i.MinX, i.MaxX, i.Height))
                    .OrderBy(s => s.Item1)
            ];
            // The sweep counts only the part of each span past the furthest right edge already
            // reached, so overlapping cover rects are not counted twice. Spans [0,10] and [5,15],
            // both of height 8, give 10×8 + 5×8 = 120, not 160. A span lying wholly inside earlier
            // ones adds nothing.
            double covered = 0, reached = double.MinValue;
            foreach ((double lo, double hi, double h) in spans)
            {
                if (hi <= reached) continue;
                covered += (hi - Math.Max(lo, reached)) * h;
                reached = hi;
            }
            return covered;
        });

    /// <summary>
    /// Joins rects that share a row and touch or overlap into one, ordered top to
    /// bottom, then left to right.
    /// </summary>
    internal static List<Rect> RowsMerged(List<Rect> rects)
    {
        List<Rect> result = [];
        // Rects are fed in by vertical centre, then left edge.
        foreach (Rect r0 in rects.OrderBy(r => r.MidY).ThenBy(r => r.MinX))
        {
            Rect cur = r0;
            bool merged = true;
            // After joining one result rect, the grown rect may now reach another, so the search
            // repeats until nothing more joins.
            while (merged)
            {
                merged = false;
                // One point of slack so two segments that only just fail to touch still count as joined.
                int i = result.FindIndex(o => SameRow(o, cur) && OverlapX(o, cur) >= -1);
                if (i >= 0)
                {
                    cur = result[i].Union(cur);
                    result.RemoveAt(i);
                    merged = true;
                }
            }
            result.Add(cur);
        }
        // The final order is by top edge, then left edge.
        return [.. result.OrderBy(r => r.MinY).ThenBy(r => r.MinX)];
    }

    /// <summary>The date Created counts seconds from.</summary>
    public static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Fill opacities for depths 1 through 4, indexed by depth minus one.
    /// </summary>
    static readonly double[] Alphas = [0.42, 0.6, 0.76, 0.9];

    /// <summary>The kind's name as stored in the file.</summary>
    static string KindName(MarkKind k) => k.ToString().ToLowerInvariant();

    /// <summary>
    /// Keys are written in alphabetical order. Depth, field, image and point are left out when
    /// null. Rects are written as [[x,y],[width,height]] and points as [x,y], the shapes ReadRect
    /// and ReadPoint expect. The Id is written in upper case.
    /// </summary>
    public void Write(SwiftJsonWriter w)
    {
        w.Raw("{\"color\":").String(Color);
        w.Raw(",\"created\":").Number(Created);
        if (Depth is int d) { w.Raw(",\"depth\":").Number(d); }
        if (Field is int f) { w.Raw(",\"field\":").Number(f); }
        w.Raw(",\"id\":").String(Id.ToString().ToUpperInvariant());
        // Image bytes are stored as Base64 text.
        if (Image is byte[] img) { w.Raw(",\"image\":").String(Convert.ToBase64String(img)); }
        w.Raw(",\"kind\":").String(KindName(Kind));
        w.Raw(",\"lineWidth\":").Number(LineWidth);
        w.Raw(",\"page\":").Number(Page);
        if (this.Point is Point pt)
        {
            w.Raw(",\"point\":");
            WritePoint(w, pt);
        }
        w.Raw(",\"rects\":[");
        for (int i = 0; i < Rects.Count; i++)
        {
            if (i > 0) w.Raw(",");
            Rect r = Rects[i];
            w.Raw("[[").Number(r.X).Raw(",").Number(r.Y).Raw("],[")
                .Number(r.Width).Raw(",").Number(r.Height).Raw("]]");
        }
        w.Raw("],\"strokes\":[");
        for (int i = 0; i < Strokes.Count; i++)
        {
            if (i > 0) w.Raw(",");
            w.Raw("[");
            for (int j = 0; j < Strokes[i].Count; j++)
            {
                if (j > 0) w.Raw(",");
                WritePoint(w, Strokes[i][j]);
            }
            w.Raw("]");
        }
        w.Raw("],\"text\":").String(Text).Raw("}");
    }

    static void WritePoint(SwiftJsonWriter w, Point p) =>
        w.Raw("[").Number(p.X).Raw(",").Number(p.Y).Raw("]");

    /// <summary>Null for anything that is not a complete mark of a known kind.</summary>
    public static Annotation? Read(JsonElement e)
    {
        // A required key that is missing or has the wrong type, or a point, rect or size array
        // that is too short, throws, and the filter below turns those exceptions into null. The
        // store then keeps that entry as raw JSON.
        try
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            JsonElement kindEl = e.GetProperty("kind");
            // An unrecognised kind returns null before any other key is read.
            if (!TryKind(kindEl.GetString(), out MarkKind kind)) return null;

            Annotation a = new Annotation();
            a.Id = Guid.Parse(e.GetProperty("id").GetString()!);
            // Numbers are read as double and cast under checked, so a value outside int range
            // fails with OverflowException. A fractional value is truncated, so 2.7 reads as page
            // 2.
            a.Page = checked((int)e.GetProperty("page").GetDouble());
            a.Kind = kind;
            a.Color = e.GetProperty("color").GetString()!;
            a.Rects = e.GetProperty("rects").EnumerateArray().Select(ReadRect).ToList();
            a.Strokes = e.GetProperty("strokes").EnumerateArray()
                .Select(s => s.EnumerateArray().Select(ReadPoint).ToList()).ToList();
            a.Text = e.GetProperty("text").GetString()!;
            a.LineWidth = e.GetProperty("lineWidth").GetDouble();
            a.Created = e.GetProperty("created").GetDouble();
            // An optional key may be absent or explicitly null. Either way the property stays
            // unset.
            if (e.TryGetProperty("point", out JsonElement pointEl) && pointEl.ValueKind != JsonValueKind.Null)
                a.Point = ReadPoint(pointEl);
            if (e.TryGetProperty("image", out JsonElement imageEl) && imageEl.ValueKind != JsonValueKind.Null)
                a.Image = Convert.FromBase64String(imageEl.GetString()!);
            if (e.TryGetProperty("field", out JsonElement fieldEl) && fieldEl.ValueKind != JsonValueKind.Null)
                a.Field = checked((int)fieldEl.GetDouble());
            if (e.TryGetProperty("depth", out JsonElement depthEl) && depthEl.ValueKind != JsonValueKind.Null)
                a.Depth = checked((int)depthEl.GetDouble());
            return a;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException
                                       or FormatException or OverflowException or ArgumentException
                                       or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the lowercased enum name exactly, so a capitalised kind in the file is not
    /// recognised. On failure, kind is set only to satisfy the out parameter.
    /// </summary>
    static bool TryKind(string? name, out MarkKind kind)
    {
        foreach (MarkKind k in Enum.GetValues<MarkKind>())
        {
            if (KindName(k) == name) { kind = k; return true; }
        }
        kind = MarkKind.Highlight;
        return false;
    }

    static Point ReadPoint(JsonElement p) => new Point(p[0].GetDouble(), p[1].GetDouble());

    static Rect ReadRect(JsonElement r)
    {
        JsonElement pt = r[0], size = r[1];
        return new Rect(pt[0].GetDouble(), pt[1].GetDouble(), size[0].GetDouble(), size[1].GetDouble());
    }

    /// <summary>The file's bytes: the marks in the given order, then the unread entries as kept.</summary>
    public static byte[] Encode(IEnumerable<Annotation> marks, IEnumerable<JsonNode>? unknown = null)
    {
        // Known marks come first, in the given order, then the kept raw entries, all in one array.
        // The shared first flag puts commas only between items, across both loops.
        SwiftJsonWriter w = new SwiftJsonWriter().Raw("[");
        bool first = true;
        foreach (Annotation m in marks)
        {
            if (!first) w.Raw(",");
            first = false;
            m.Write(w);
        }
        foreach (JsonNode node in unknown ?? [])
        {
            if (!first) w.Raw(",");
            first = false;
            w.Node(node);
        }
        return w.Raw("]").ToUtf8();
    }
}
