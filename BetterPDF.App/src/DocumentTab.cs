/*
 * Holds the state of one document tab: the page view, thumbnails, undo and redo lists, search
 * results and an annotation store. Show always calls Close first, then records path and password
 * and builds a store whose file is keyed by the document. It hands the document and store to the
 * pages and thumbnails. Close cancels indexing, detaches both views, disposes the document and
 * resets search.
 */
using System.IO;
using BetterPDF.Core;
using BetterPDF.Engine;

namespace BetterPDF.App;

public sealed class DocumentTab
{
    public PageView Pages { get; } = new();
    public ThumbnailSidebar Thumbs { get; } = new();
    public List<PageStep> Undo { get; } = new();
    public List<PageStep> Redo { get; } = new();
    public TextIndex? Index;
    public CancellationTokenSource? Indexing;
    public List<TextMatch> Hits = new();
    public int HitAt = -1;
    public string FindText = "";

    public string? Path { get; private set; }
    public PdfDocument? Document => Pages.Document;
    public string Title => Path is null ? "New Tab" : System.IO.Path.GetFileName(Path);
    public AnnotationStore? Marks { get; private set; }
    public string? Password { get; private set; }

    /// <summary>
    /// The JSON name comes from the file identifier, page count and path, so the marks stay tied to
    /// that document.
    /// </summary>
    public static string MarksPath(PdfDocument doc, string path) =>
        System.IO.Path.Combine(Storage.Annotations, $"{Signatures.MarksName(doc.FileIdentifier(), doc.PageCount, path)}.json");

    public void Show(PdfDocument doc, string path, string? password = null, bool keepHistory = false)
    {
        // Closing first disposes any previous document; keepHistory lets undo and redo survive a
        // reopen.
        Close(keepHistory);
        Path = path;
        Password = password;
        Marks = new AnnotationStore(MarksPath(doc, path));
        Pages.Show(doc);
        Pages.Marks = Marks;
        Thumbs.Show(doc, Marks);
    }

    public void Close(bool keepHistory = false)
    {
        Indexing?.Cancel();
        // Read before Pages.Close, because Document reads through Pages; it is disposed only after
        // both views let go.
        var doc = Pages.Document;
        Thumbs.Close();
        Pages.Close();
        if (!keepHistory) { Undo.Clear(); Redo.Clear(); }
        Pages.Marks = null;
        Marks = null;
        doc?.Dispose();
        Index = null;
        Hits = new List<TextMatch>();
        HitAt = -1;
        FindText = "";
        Path = null;
        Password = null;
    }

    /// <summary>
    /// Both paths are made full and compared ignoring case, so a relative path or another casing
    /// still matches; an empty tab returns false.
    /// </summary>
    public bool Shows(string path) => Path is not null
        && string.Equals(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
}

public sealed record PageStep(string Name, byte[] Pdf, List<Annotation> Marks, List<int> Picked);
