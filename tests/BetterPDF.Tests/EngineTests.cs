/*
 * Tests of the PDFium engine on fixtures/two-pages.pdf and on PDFs the engine makes from it: open,
 * sizes, render, text, page edits saved and reopened, and the file identifier that keys marks.
 */
using BetterPDF.Core;
using BetterPDF.Engine;

namespace BetterPDF.Tests;

public class EngineTests
{
    /// <summary>The sample, found by climbing from the test's folder as the App's autopilot does.</summary>
    static readonly string Fixture = FindFixture();

    /// <summary>
    /// Climbs from the test binaries' folder through each parent until one holds
    /// fixtures/two-pages.pdf, and throws once the root is passed with none found.
    /// </summary>
    static string FindFixture()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var f = Path.Combine(dir.FullName, "fixtures", "two-pages.pdf");
            if (File.Exists(f)) return f;
        }
        throw new FileNotFoundException("fixtures/two-pages.pdf");
    }

    /// <summary>
    /// One letter per page, L when wider than tall, so page order and rotation read as a short
    /// string such as "PL".
    /// </summary>
    static string Shape(PdfDocument d) =>
        string.Concat(d.PageSizes.Select(s => s.Width > s.Height ? 'L' : 'P'));

    /// <summary>
    /// Saving and opening the bytes makes each check read the saved output rather than the
    /// in-memory document.
    /// </summary>
    static PdfDocument Reopen(PdfDocument d) => PdfDocument.Open(d.Save());

    [Fact]
    public void OpensFromPathAndBytes()
    {
        using var byPath = PdfDocument.Open(Fixture);
        using var byBytes = PdfDocument.Open(File.ReadAllBytes(Fixture));
        Assert.Equal(Fixture, byPath.FilePath);
        Assert.Equal((2, "PL"), (byPath.PageCount, Shape(byPath)));
        // Page 0 is 612 by 792 points, portrait.
        Assert.Equal(new Size(612, 792), byBytes.PageSizes[0]);
        Assert.Throws<PdfOpenException>(() => PdfDocument.Open("not a pdf"u8.ToArray()));
        Assert.Throws<PdfOpenException>(() => PdfDocument.Open(Path.Combine(Path.GetTempPath(), "missing.pdf")));
    }

    [Fact]
    public void RendersInk()
    {
        using var d = PdfDocument.Open(Fixture);
        // The 306 by 396 output is half of 612 by 792, matching scale 0.5, and each pixel is four
        // bytes, so Chunk(4) yields pixels whose fourth byte is checked as 255.
        var px = d.Render(0, 0, 0, 0.5, 306, 396);
        // White paper everywhere but the text.
        Assert.Contains(px.Chunk(4), p => p[0] < 128 && p[3] == 255);
        Assert.Contains(px.Chunk(4), p => p[0] == 255);
    }

    [Fact]
    public void FindsTextAndItsBoxes()
    {
        using var d = PdfDocument.Open(Fixture);
        var index = new TextIndex(d.PageCount);
        for (int p = 0; p < d.PageCount; p++) index.Set(p, d.PageText(p));
        Assert.StartsWith("Quarterly report", d.PageText(0));
        var hit = Assert.Single(index.Search("LANDSCAPE", 10));
        Assert.Equal(1, hit.Page);
        var boxes = d.TextRects(hit.Page, hit.Location, hit.Length);
        Assert.NotEmpty(boxes);
        // Boxes must fit within 792 by 612, the size of the landscape page.
        Assert.All(boxes, r => Assert.True(r.Width > 0 && r.Height > 0 && r.MaxX <= 792 && r.MaxY <= 612));
    }

    [Fact]
    public void EditsSurviveSaveAndReopen()
    {
        using var d = PdfDocument.Open(Fixture);
        Assert.True(d.Reorder([1, 0]));
        using (var saved = Reopen(d)) Assert.Equal("LP", Shape(saved));
        // Page 1 is the portrait page after the swap, and one rotation step turns it landscape.
        d.Rotate([1], 1);
        using (var saved = Reopen(d)) Assert.Equal("LL", Shape(saved));
        // The document imports its own page 0 at index 2, appending a third landscape page.
        Assert.True(d.ImportPages(d, [0], 2));
        using (var saved = Reopen(d)) Assert.Equal("LLL", Shape(saved));
        // Deleting the first two leaves the copied page, which holds the landscape text.
        d.DeletePages([0, 1]);
        using (var saved = Reopen(d))
        {
            Assert.Equal(1, saved.PageCount);
            Assert.Contains("landscape", saved.PageText(0));
        }
        using var empty = PdfDocument.CreateEmpty();
        // A null page list imports every page of d, which by now has one landscape page.
        Assert.True(empty.ImportPages(d, null, 0));
        using (var saved = Reopen(empty)) Assert.Equal("L", Shape(saved));
    }

    [Fact]
    public void FileIdentifierKeysTheMarks()
    {
        using var a = PdfDocument.Open(Fixture);
        using var b = PdfDocument.Open(File.ReadAllBytes(Fixture));
        var id = a.FileIdentifier();
        Assert.NotNull(id);
        Assert.Equal(id, b.FileIdentifier());
        // The marks name is the lowercase hex identifier, a dash, then the page count of 2.
        Assert.Equal(Convert.ToHexStringLower(id!) + "-2", Signatures.MarksName(id, a.PageCount, Fixture));
        using var empty = PdfDocument.CreateEmpty();
        Assert.Null(empty.FileIdentifier());
        // With no identifier, the name falls back to a form starting with "path-" built from the
        // file path.
        Assert.StartsWith("path-", Signatures.MarksName(empty.FileIdentifier(), 0, "/tmp/x.pdf"));
    }
}
