/*
 * Holds the text of each page as a worker thread reads it, and finds a query in it while more
 * pages arrive. Matches come in page order, then position order, regardless of letter case.
 */
namespace BetterPDF.Core;

/// <summary>One find hit: the character index and length in that page's text.</summary>
public readonly record struct TextMatch(int Page, int Location, int Length);

public sealed class TextIndex
{
    private readonly string?[] pages;
    private int loaded;

    public TextIndex(int pageCount) { pages = new string?[pageCount]; }

    public int PageCount => pages.Length;

    /// <summary>How many pages have been set.</summary>
    public int Loaded => Volatile.Read(ref loaded);

    public void Set(int page, string text)
    {
        lock (pages)
        {
            if (pages[page] == null) loaded++;
            pages[page] = text;
        }
    }

    /// <summary>Up to <paramref name="max"/> matches over the pages set so far; none for a blank query.</summary>
    public List<TextMatch> Search(string query, int max)
    {
        var found = new List<TextMatch>();
        if (string.IsNullOrWhiteSpace(query)) return found;
        string?[] copy;
        lock (pages) copy = (string?[])pages.Clone();
        for (int p = 0; p < copy.Length && found.Count < max; p++)
        {
            if (copy[p] is not string text) continue;
            for (int at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                 at >= 0 && found.Count < max;
                 at = text.IndexOf(query, at + query.Length, StringComparison.OrdinalIgnoreCase))
                found.Add(new TextMatch(p, at, query.Length));
        }
        return found;
    }
}
