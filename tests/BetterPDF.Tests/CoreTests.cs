/*
 * Tests of the pure logic in Core: marks written and read back, tile keys, find over a page index
 * filled page by page, page selection clicks and the marks that follow duplicated or copied pages.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BetterPDF.Core;

namespace BetterPDF.Tests;

public class CoreTests
{
    [Fact]
    public void MarksReadBackAsWritten()
    {
        var path = Path.GetTempFileName();
        // The ink mark sets every field the checks below compare, with text that needs escaping (a
        // quote, newline, tab and a non-ASCII letter) and coordinates with fractions, a negative
        // sign and a very small value.
        var ink = new Annotation
        {
            Page = 1, Kind = MarkKind.Ink, Color = "#FF0000", Text = "say \"hi\"\nand go\t\u00e9",
            LineWidth = 1.5, Created = 12345.678, Image = [1, 2, 250], Point = new Point(3, 4.25),
            Field = 2, Depth = 3,
            Rects = [new Rect(1, 2, 3.5, 4)], Strokes = [[new Point(0, 0), new Point(-1.1, 1e-7)]],
        };
        var plain = new Annotation { Page = 0, Kind = MarkKind.Highlight, Created = 7 };
        // An entry with a kind the reader does not know; it goes into Encode's second list beside
        // the short point, not among the marks.
        var raw = JsonNode.Parse("{\"kind\":\"future\",\"x\":[1,2.5,\"a\"]}")!;
        // A point holding one number is kept as a raw entry rather than failing the load.
        var shortPoint = JsonNode.Parse(Annotation.Encode([new Annotation { Point = new Point(1, 2) }]))![0]!;
        // Dropping index 1 leaves the point array holding only its first number.
        shortPoint["point"]!.AsArray().RemoveAt(1);
        File.WriteAllBytes(path, Annotation.Encode([plain, ink], [raw, shortPoint]));

        var store = new AnnotationStore(path);
        // Only the two real marks are counted; the raw and short-point entries do not add to
        // Count.
        Assert.Equal(2, store.Count);
        var back = store.Find(ink.Id)!;
        // Tuples let one assert cover six fields, so the fractional Created and LineWidth must
        // come back exactly.
        Assert.Equal((ink.Page, ink.Kind, ink.Color, ink.Text, ink.LineWidth, ink.Created),
                     (back.Page, back.Kind, back.Color, back.Text, back.LineWidth, back.Created));
        Assert.Equal((ink.Point, ink.Field, ink.Depth), (back.Point, back.Field, back.Depth));
        Assert.Equal(ink.Image, back.Image);
        Assert.Equal(ink.Rects, back.Rects);
        Assert.Equal(ink.Strokes[0], back.Strokes[0]);
        var none = store.Find(plain.Id)!;
        Assert.Equal((null, null, null, (int?)null), (none.Image, none.Point, none.Field, none.Depth));
        // The unknown entries are written back as they were read.
        Assert.Equal(File.ReadAllBytes(path), store.Encode());
        File.Delete(path);
        // A bare file name saves in the working folder.
        var bare = $"marks-{Guid.NewGuid()}.json";
        // The file exists straight after Add, with no separate save call in between.
        new AnnotationStore(bare).Add(plain);
        Assert.True(File.Exists(bare));
        File.Delete(bare);
    }

    [Fact]
    public void TilesAndPreviewHaveTheirOwnKeys()
    {
        // The arguments are page 3, page size 300 by 200, the visible rect, scale 2 and tile size
        // 256; the expected keys carry Q 200 for scale 2, with three columns in one row.
        var tiles = TileGrid.Tiles(3, new Size(300, 200), new Rect(100, 0, 300, 100), 2, 256);
        Assert.Equal([new TileKey(3, 200, 0, 0), new TileKey(3, 200, 1, 0), new TileKey(3, 200, 2, 0)],
                     tiles.Select(t => t.Key));
        // The 44 fits a 300-wide page at scale 2: that is 600 pixels, and two 256-pixel columns
        // leave 88 pixels, or 44 page units.
        Assert.Equal(44, tiles[2].Rect.Width, 6);
        Assert.All(tiles, t => Assert.False(t.Key.IsPreview));
        var preview = TileKey.Preview(3);
        Assert.True(preview.IsPreview);
        Assert.Equal(3, preview.Page);
        Assert.Equal(preview, TileKey.Preview(3));
        // Even a tiny scale yields tile keys, and none of them equals the preview key, whose Q of
        // -1 no tile uses.
        Assert.DoesNotContain(preview, TileGrid.Tiles(3, new Size(300, 200), new Rect(0, 0, 300, 200), 0.01, 256)
                                                .Select(t => t.Key));
    }

    [Fact]
    public void FindOverPagesSetOneByOne()
    {
        var index = new TextIndex(3);
        index.Set(2, "the year ends");
        // Loaded counts the pages that have been set, not the highest index, so setting only page
        // 2 gives 1.
        Assert.Equal(1, index.Loaded);
        Assert.Equal([new TextMatch(2, 4, 4)], index.Search("YEAR", 10));
        index.Set(0, "Quarterly report of the Year, year");
        Assert.Equal(2, index.Loaded);
        Assert.Equal(3, index.PageCount);
        // Page 0 matches at 24 for "Year" and at 30 for "year", and it comes before page 2 even
        // though it was set later, because Search walks pages in index order.
        Assert.Equal([new TextMatch(0, 24, 4), new TextMatch(0, 30, 4), new TextMatch(2, 4, 4)],
                     index.Search("year", 10));
        // With max 1 the scan stops after the first hit on page 0.
        Assert.Equal([new TextMatch(0, 24, 4)], index.Search("year", 1));
        Assert.Empty(index.Search("  ", 10));
        Assert.Empty(index.Search("", 10));
        // Page 1 was never set, so its null slot is skipped.
        Assert.Empty(index.Search("missing", 10));
    }

    [Fact]
    public void FindIsFast()
    {
        var index = new TextIndex(500);
        // Each repeat is 30 characters, so a page holds 2100, and "zebra" starts at exactly
        // page.Length on page 499.
        var page = string.Concat(Enumerable.Repeat("Quarterly report of the year. ", 70));
        for (int p = 0; p < 500; p++) index.Set(p, p == 499 ? page + "zebra" : page);
        // An untimed search runs first so one-time start-up costs fall outside the timed call.
        index.Search("warm", 100);
        // The one hit is at the end of the last page, so the whole text is scanned.
        var clock = Stopwatch.StartNew();
        Assert.Equal([new TextMatch(499, page.Length, 5)], index.Search("ZEBRA", 1000));
        Assert.True(clock.ElapsedMilliseconds < 50, $"{clock.ElapsedMilliseconds} ms");
    }

    [Fact]
    public void ClicksPlainToggleAndExtend()
    {
        var s = new PageSelection(2);
        s.Clicked(5, PageSelection.Click.Toggle);
        Assert.Equal([2, 5], s.Sorted);
        s.Clicked(7, PageSelection.Click.Extend);
        Assert.Equal([2, 5, 6, 7], s.Sorted);
        // Extending again from anchor 5 replaces the earlier 6 and 7 with 3 and 4 rather than
        // adding to them, while page 2, chosen before the anchor, stays.
        s.Clicked(3, PageSelection.Click.Extend);
        Assert.Equal([2, 3, 4, 5], s.Sorted);
        s.Clicked(3, PageSelection.Click.Toggle);
        Assert.Equal([2, 4, 5], s.Sorted);
        s.Clicked(4, PageSelection.Click.Plain);
        Assert.Equal([4], s.Sorted);
        s.Clicked(4, PageSelection.Click.Toggle);
        // Toggling the only selected page leaves it selected, so the set does not become empty
        // here.
        Assert.Equal([4], s.Sorted);
        s.Clicked(1, PageSelection.Click.Plain);
        // The plain click on 1 moves the anchor there, so Extend to 3 yields 1 through 3.
        s.Clicked(3, PageSelection.Click.Extend);
        Assert.Equal([1, 2, 3], s.Sorted);
    }

    [Fact]
    public void CopiedMarksLeaveLocksAndFieldsUnlessAsked()
    {
        Annotation[] marks = [new() { Page = 1, Kind = MarkKind.Ink }, new() { Page = 1, Kind = MarkKind.Lock },
                              new() { Page = 1, Kind = MarkKind.Field, Field = 0 }];
        var duplicate = PageEdits.Copies(marks, 4, fields: true).ToList();
        // Copying to page 4 with fields: true drops the lock mark and keeps ink and field marks in
        // order.
        Assert.Equal([MarkKind.Ink, MarkKind.Field], duplicate.Select(a => a.Kind));
        Assert.All(duplicate, a => Assert.Equal(4, a.Page));
        // Each copy has a new Id, so it can sit beside its source.
        Assert.DoesNotContain(duplicate, a => marks.Any(m => m.Id == a.Id));
        Assert.Equal([MarkKind.Ink], PageEdits.Copies(marks, 4, fields: false).Select(a => a.Kind));
        // The source marks keep their page; Copies does not move them.
        Assert.Equal(1, marks[0].Page);
    }
}
