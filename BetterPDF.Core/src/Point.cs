/*
 * Holds double-precision geometry values, a half-open integer range, and a cost-bounded cache.
 * Rect marks emptiness with an infinite-origin sentinel, which Intersection, Union, Inset and
 * Contains each check first. Lru stamps every insert and every TryGet read with a rising counter.
 * On each Set it evicts the entry with the smallest stamp until the total cost fits, and hands the
 * evicted values back to the caller.
 */
namespace BetterPDF.Core;

public readonly record struct Point(double X, double Y);

public readonly record struct Size(double Width, double Height);

public readonly record struct Rect(double X, double Y, double Width, double Height) {
    /// <summary> Sentinel value for an empty rectangle. </summary>
    public static readonly Rect Null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

    /// <summary>
    /// Only the origin is tested, so a zero-size rect at a finite origin is not null.
    /// </summary>
    public bool IsNull => double.IsPositiveInfinity(X) || double.IsPositiveInfinity(Y);
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    public static Rect FromSize(Size s) => new(0, 0, s.Width, s.Height);

    public Rect Intersection(Rect o) {
        if (IsNull || o.IsNull) return Null;
        var x = Math.Max(MinX, o.MinX);
        var y = Math.Max(MinY, o.MinY);
        var w = Math.Min(MaxX, o.MaxX) - x;
        var h = Math.Min(MaxY, o.MaxY) - y;
        // Touching edges give zero width or height, which still yields a real rect; only a
        // negative overlap yields Null. For example, (0,0,10,10) with (10,0,5,5) gives (10,0,0,5).
        return w < 0 || h < 0 ? Null : new(x, y, w, h);
    }
    public Rect Union(Rect o) {
        // Null acts as the identity, so a union can be folded starting from Null.
        if (IsNull) return o;
        if (o.IsNull) return this;
        var x = Math.Min(MinX, o.MinX);
        var y = Math.Min(MinY, o.MinY);
        return new(x, y, Math.Max(MaxX, o.MaxX) - x, Math.Max(MaxY, o.MaxY) - y);
    }
    public Rect Inset(double dx, double dy) => IsNull ? Null : new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);
    /// <summary>
    /// Half-open: points lying exactly on MaxX or MaxY are outside.
    /// </summary>
    public bool Contains(Point p) => !IsNull && p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY;
    public bool Contains(Rect r) => !IsNull && !r.IsNull && r.MinX >= MinX && r.MinY >= MinY && r.MaxX <= MaxX && r.MaxY <= MaxY;
}

public readonly record struct IntRange(int Start, int End) {
    /// <summary>
    /// Clamped so that a reversed range counts as zero rather than negative.
    /// </summary>
    public int Count => Math.Max(0, End - Start);
    public bool IsEmpty => End <= Start;
    public bool Contains(int i) => i >= Start && i < End;
    public override string ToString() => $"{Start}..<{End}";
    public IEnumerable<int> All() { for (int i = Start; i < End; i++) yield return i; }
}

public sealed class Lru<TKey, TValue> where TKey : notnull {
    private record struct Entry(TValue Value, int Cost, ulong Tick);
    private readonly Dictionary<TKey, Entry> entries = [];
    private ulong tick;

    public int TotalCost { get; private set; }
    public int Capacity { get; }
    public int Count => entries.Count;

    public Lru(int capacity) { Capacity = capacity; }

    public bool TryGet(TKey key, out TValue value) {
        // Reading refreshes recency, while TryPeek reads without moving the entry.
        if (entries.TryGetValue(key, out var e)) { entries[key] = e with { Tick = ++tick }; value = e.Value; return true; }
        value = default!;
        return false;
    }

    public bool TryPeek(TKey key, out TValue value) {
        if (entries.TryGetValue(key, out var e)) { value = e.Value; return true; }
        value = default!;
        return false;
    }

    /// <summary> Insert and evict until within capacity. Returns evicted values (caller disposes). </summary>
    public List<TValue> Set(TKey key, TValue value, int cost) {
        var evicted = new List<TValue>();
        // Setting an existing key removes its old cost before the new cost is added.
        if (entries.TryGetValue(key, out var old)) TotalCost -= old.Cost;
        entries[key] = new(value, cost, ++tick);
        TotalCost += cost;
        // The loop stops at one entry, so a single item costing more than Capacity is kept and
        // TotalCost stays above Capacity. Each pass scans every entry for the smallest tick.
        while (TotalCost > Capacity && entries.Count > 1) {
            // Evict least recently used, never the one just inserted.
            var victim = entries.MinBy(kv => kv.Value.Tick);
            if (EqualityComparer<TKey>.Default.Equals(victim.Key, key)) break;
            TotalCost -= victim.Value.Cost;
            entries.Remove(victim.Key);
            evicted.Add(victim.Value.Value);
        }
        return evicted;
    }

    public IEnumerable<TValue> Values => entries.Values.Select(e => e.Value);

    public void RemoveAll() {
        // The values are dropped here, not returned.
        entries.Clear();
        TotalCost = 0;
    }
}
