/*
 * Holds one document's marks grouped by page, loads them from a JSON file on construction, and
 * writes the whole set back after each change. Entries that Annotation.Read rejects are kept as
 * raw JSON nodes and written after the known marks on every save. Add, Remove, Update and
 * ReplaceAll save first, then raise Changed with the affected pages. Preview swaps a mark and
 * raises Changed without saving. A save writes a temporary sibling, moves it over the target, and
 * records failure in LastSaveFailed instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BetterPDF.Core;

/// <summary>
/// Marks for one PDF document, kept in their own file rather than inside the PDF.
/// Grouped by page because nearly every query is about one page.
/// </summary>
public sealed class AnnotationStore
{
    /// <summary>Raised once per mutation, naming the pages that changed.</summary>
    public event Action<IReadOnlySet<int>>? Changed;

    /// <summary>Raised after every successful save, with the file's path.</summary>
    public static event Action<string>? Saved;

    /// <summary>
    /// The SortedDictionary keeps page keys ascending, which gives All, Favorites and Locked their
    /// page order. Each list keeps insertion order, and Hit treats later entries as topmost.
    /// </summary>
    readonly SortedDictionary<int, List<Annotation>> byPage = [];
    /// <summary>
    /// Raw entries from the loaded file that did not read as marks.
    /// </summary>
    readonly List<JsonNode> unknown = [];

    /// <summary>Null for a store that is never saved.</summary>
    public string? Path { get; }

    /// <summary>True when the last save failed.</summary>
    public bool LastSaveFailed { get; private set; }

    public AnnotationStore(string? path)
    {
        Path = path;
        // A null path or a missing file starts an empty store.
        if (path is null || !File.Exists(path)) return;
        try
        {
            // Entries that are not understood are kept so a save writes them back.
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path));
            // A root that is not an array is ignored and its contents are not kept, so a later
            // save replaces them.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                Annotation? a = Annotation.Read(el);
                if (a is not null) { Bucket(a.Page).Add(a); continue; }
                // GetRawText is reparsed into a JsonNode because the element belongs to doc, which
                // is disposed when this block ends.
                unknown.Add(JsonNode.Parse(el.GetRawText())!);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the store empty; the next save replaces it.
        }
    }

    List<Annotation> Bucket(int page)
    {
        // A page's list is created on first use. Removals leave empty lists in place.
        if (!byPage.TryGetValue(page, out List<Annotation>? l))
            byPage[page] = l = [];
        return l;
    }

    /// <summary>Every mark, grouped by page in order. Empty when nothing is stored.</summary>
    public IEnumerable<Annotation> All { get => byPage.Values.SelectMany(l => l); }

    public int Count { get => byPage.Values.Sum(l => l.Count); }

    /// <summary>The marks on one page, oldest first.</summary>
    public IReadOnlyList<Annotation> On(int page) =>
        byPage.TryGetValue(page, out List<Annotation>? list) ? list : [];

    /// <summary>The mark with this id.</summary>
    public Annotation? Find(Guid id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>The topmost mark on a page that the point lands on.</summary>
    public Annotation? Hit(int page, Point p, double slop) =>
        On(page).LastOrDefault(a => a.Hit(p, slop));

    /// <summary>Pages carrying a star, in page order.</summary>
    public List<int> Favorites
    {
        get => byPage.Where(kv => kv.Value.Any(a => a.Kind == MarkKind.Favorite))
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>The star on page, or null.</summary>
    public Annotation? Favorite(int page) => On(page).FirstOrDefault(a => a.Kind == MarkKind.Favorite);

    /// <summary>Pages holding a lock, in page order.</summary>
    public List<int> Locked
    {
        get => byPage.Where(kv => kv.Value.Any(a => a.Kind == MarkKind.Lock))
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>The lock on page, or null.</summary>
    public Annotation? Lock(int page) => On(page).FirstOrDefault(a => a.Kind == MarkKind.Lock);

    /// <summary>
    /// No Id check is made, so adding the same mark twice stores it twice.
    /// </summary>
    public void Add(Annotation a)
    {
        Bucket(a.Page).Add(a);
        OnChanged([a.Page]);
    }

    /// <summary>Silent on an unknown id.</summary>
    public void Remove(Guid id)
    {
        // Stops at the first page holding the id, so only that page is reported and the file is
        // saved once.
        foreach ((int page, List<Annotation> list) in byPage)
        {
            if (list.RemoveAll(a => a.Id == id) > 0)
            {
                OnChanged([page]);
                return;
            }
        }
    }

    /// <summary>Replaces the same-id mark in place. Silent on an unknown id.</summary>
    public void Update(Annotation a)
    {
        // Only the page the given mark names is searched. If the mark's Page has changed, it is
        // not found and nothing happens.
        List<Annotation>? l = On(a.Page) as List<Annotation>;
        int idx = l?.FindIndex(x => x.Id == a.Id) ?? -1;
        if (idx < 0) return;
        l![idx] = a;
        OnChanged([a.Page]);
    }

    /// <summary>Replaces the same-id mark and repaints without saving. Silent on an unknown id.</summary>
    public void Preview(Annotation a)
    {
        // Same lookup as Update but skips OnChanged, so the file and LastSaveFailed stay as they
        // were until a later change saves.
        List<Annotation>? l = On(a.Page) as List<Annotation>;
        int idx = l?.FindIndex(x => x.Id == a.Id) ?? -1;
        if (idx < 0) return;
        l![idx] = a;
        Changed?.Invoke(new HashSet<int> { a.Page });
    }

    /// <summary>Replaces the whole set and saves once.</summary>
    public void ReplaceAll(IEnumerable<Annotation> items)
    {
        // items is copied first because it may enumerate this store's own marks, such as All,
        // which byPage.Clear would otherwise empty midway.
        List<Annotation> all = [.. items];
        // Pages that lose their marks change too, so both old and new pages count.
        HashSet<int> touched = new HashSet<int>(byPage.Keys);
        touched.UnionWith(all.Select(a => a.Page));
        byPage.Clear();
        foreach (Annotation a in all) Bucket(a.Page).Add(a);
        OnChanged(touched);
    }

    /// <summary>
    /// The same bytes Save writes: known marks in page order, then the kept raw entries.
    /// </summary>
    public byte[] Encode() => Annotation.Encode(All, unknown);

    void OnChanged(HashSet<int> pages)
    {
        // Saving before notifying lets Changed handlers see LastSaveFailed for this change.
        Save();
        Changed?.Invoke(pages);
    }

    void Save()
    {
        if (Path is null) return;
        // Write to a sibling, then move over: a crash mid-write must not truncate
        // the whole annotation set.
        try
        {
            // Creates the folder if needed, so a first save into a new location succeeds. The full
            // path gives a bare file name the working folder.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            string temp = Path + ".tmp";
            File.WriteAllBytes(temp, Encode());
            File.Move(temp, Path, overwrite: true);
            LastSaveFailed = false;
            // Saved is static, so its handlers hear about saves from every store.
            Saved?.Invoke(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failure is only recorded. Changed still fires afterwards.
            LastSaveFailed = true;
        }
    }
}
