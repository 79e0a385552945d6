/*
 * Keeps a set of selected rows plus an anchor, a focus and a base set that range extends start
 * from. Plain clicks collapse everything to one row and clear the base. Toggles refresh the base
 * from the result, and extends rebuild the selection as that base plus the anchor-to-focus range.
 * Step feeds keyboard moves through Clicked, so keys and clicks follow the same rules. Step,
 * SelectAll, Set and Clamp take the current page count to bound rows, while Clicked takes the row
 * as given.
 */
namespace BetterPDF.Core;

/// <summary>Which pages of the document are selected. A plain click selects one
/// page; ⌘-click toggles, ⇧-click extends a range from the anchor. The anchor and
/// focus are indices into the shown order.</summary>
public sealed class PageSelection {
    /// <summary>What a click on a page row does — the click's modifier decides,
    /// and a keystroke moves via <see cref="Step"/> or <see cref="SelectAll"/>.</summary>
    public enum Click { Plain, Toggle, Extend }

    /// <summary>The selected rows, shown-order indices.</summary>
    private HashSet<int> pages;

    /// <summary>The selection ⇧-clicks grow from — kept apart from
    /// <see cref="pages"/> because a click on the ends of an extended range must
    /// measure its new span from the same base, not from the last end it marked.</summary>
    private HashSet<int> @base;

    /// <summary>The page ⇧-clicks grow from.</summary>
    public int Anchor { get; private set; }

    /// <summary>The most recently clicked page; ⇧-clicks move it while the
    /// anchor stays.</summary>
    public int Focus { get; private set; }

    /// <summary>
    /// Starts with one row selected and an empty base, so a first ⇧-click selects only the range
    /// from this row.
    /// </summary>
    public PageSelection(int page = 0)
    {
        pages = [page];
        Anchor = page;
        Focus = page;
        @base = [];
    }

    /// <summary>The selected rows, to test membership.</summary>
    public IReadOnlySet<int> Pages => this.pages;

    /// <summary>The selected rows in shown order.</summary>
    public List<int> Sorted => [.. this.pages.Order()];

    public int Count => this.pages.Count;

    /// <summary>More than one page selected.</summary>
    public bool IsMultiple => this.pages.Count > 1;

    public bool Contains(int p) => this.pages.Contains(p);

    /// <summary>An independent copy of this selection.</summary>
    public PageSelection Clone() => new(0)
    {
        pages = [.. this.pages],
        @base = [.. this.@base],
        Anchor = Anchor,
        Focus = Focus,
    };

    /// <summary>Selects a single page; the anchor and focus move with it.</summary>
    private void Reset(int p)
    {
        pages = [p];
        Anchor = p;
        Focus = p;
        // An empty base means the next extend selects just the anchor-to-clicked range.
        @base = [];
    }

    /// <summary>A row's click. <see cref="Click.Plain"/> selects a single page;
    /// <see cref="Click.Toggle"/> adds the row, or drops it unless it is the only
    /// one, and makes the result the base for later extends; <see cref="Click.Extend"/>
    /// selects the base plus the range from the anchor to the clicked row.</summary>
    public void Clicked(int p, Click kind)
    {
        switch (kind)
        {
            case Click.Plain:
                Reset(p);
                break;
            case Click.Toggle:
                if (this.pages.Contains(p))
                {
                    // A toggle never empties the selection: ⌘-clicking the only selected row keeps
                    // it, though anchor, focus and base still move to it.
                    if (this.pages.Count > 1) this.pages.Remove(p);
                }
                else
                {
                    this.pages.Add(p);
                }
                Anchor = p;
                Focus = p;
                // The base is the post-toggle set, so later ⇧-clicks keep toggled rows. From {2},
                // toggling 5 gives {2,5} with anchor 5; extending to 7 gives {2,5,6,7}; then
                // extending to 3 gives {2,3,4,5}.
                this.@base = [.. this.pages];
                break;
            case Click.Extend:
                Focus = p;
                // Rebuilding from the base rather than adding to the current set lets a shrinking
                // range drop the rows it no longer covers; the anchor stays put.
                this.pages = [.. this.@base];
                for (int i = Math.Min(Anchor, p), to = Math.Max(Anchor, p); i <= to; i++) this.pages.Add(i);
                break;
        }
    }

    /// <summary>Moves the focus by the given number of rows within a window of
    /// this many pages — a plain click at the new row, or, when extending, a
    /// ⇧-click that grows the anchored range to the new end.</summary>
    public void Step(int by, int count, bool extend)
    {
        // The target row is clamped to 0..count-1: with focus 3, a step of -5 lands on 0; with
        // focus 8 and count 10, a step of +5 lands on 9.
        if (count <= 0) return;
        Clicked(Math.Min(count - 1, Math.Max(0, Focus + by)),
                extend ? Click.Extend : Click.Plain);
    }

    /// <summary>Selects every page of a window of this many pages.</summary>
    public void SelectAll(int count)
    {
        if (count <= 0) return;
        // The anchor at the top, the focus at the bottom and an empty base mean an extending step
        // of -1 afterwards selects rows 0..count-2.
        this.pages = [.. Enumerable.Range(0, count)];
        this.@base = [];
        Anchor = 0;
        Focus = count - 1;
    }

    /// <summary>Selects the given rows, ignoring ones a window of this many pages
    /// doesn't show, and falls back to the focus alone when none remain; a picked
    /// range grows from its first page as a ⇧-click's does.</summary>
    public void Set(IEnumerable<int> ps, int count)
    {
        // Rows outside the window are dropped, and duplicates collapse in the set.
        List<int> valid = [.. ps.Where(p => p >= 0 && p < count)];
        if (valid.Count == 0)
        {
            // With focus 8 and count 5 this selects row 4. A count of zero or less selects row 0.
            Reset(Math.Max(0, Math.Min(count - 1, Focus)));
            return;
        }
        this.pages = [.. valid];
        // With the base cleared, a later extend grows from the lowest picked row and drops any
        // gaps: after Set {2,6}, extending to 4 gives {2,3,4}.
        Anchor = valid.Min();
        Focus = valid.Max();
        this.@base = [];
    }

    /// <summary>Drops the rows a window of this many pages no longer shows and
    /// pulls the anchor and focus back inside it.</summary>
    public void Clamp(int count)
    {
        if (count <= 0) { Reset(0); return; }
        this.pages.RemoveWhere(p => p >= count);
        this.@base.RemoveWhere(p => p >= count);
        // Only the upper bound is checked. With {7,8} selected, focus 8 and count 5, both rows go,
        // the focus becomes 4, and row 4 alone is selected.
        Anchor = Math.Min(Anchor, count - 1);
        Focus = Math.Min(Focus, count - 1);
        if (this.pages.Count == 0) this.pages.Add(Focus);
    }
}
