/*
 * Edits the pages of the active tab. PageAction cleans up the list of pages and hands it to one
 * method per command. Edits that change the file go through Rewrite, which applies the change to a
 * separate copy opened from the file's bytes. It gets back a map from old page numbers to new
 * ones, carries the markup across with it, and hands the result to Land. Land writes the file,
 * reopens the tab at its old zoom and place, and starts reading text again. Favourite and lock
 * changes replace only markup. Remember pushes each successful edit as a PageStep, and Back moves
 * steps between the undo and redo lists.
 */
using BetterPDF.Core;
using BetterPDF.Engine;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace BetterPDF.App;

// Working on pages: copying, cutting, pasting, dragging, deleting, rotating, duplicating, exporting, marking.
// Each edit of the file is one undoable step, so Ctrl+Z puts the document back as it was.

public sealed partial class MainWindow
{
    /// <summary>The pages worked on now: the thumbnails' selection.</summary>
    public List<int> PickedPages => active.Thumbs.Selection.Sorted;

    /// <summary>
    /// Page edits need both an open document and a file on disk, because Rewrite reads and
    /// overwrites that file.
    /// </summary>
    bool HasPages => active.Document != null && active.Path != null;

    /// <summary>
    /// Gives "Page" for 1 and "Pages" for any other count, for step names such as "Delete 3 Pages".
    /// </summary>
    static string PageOrPages(int count) => count != 1 ? "Pages" : "Page";

    /// <summary>A command of the Page menu, the thumbnails' menu and the keys: on the given pages
    /// (or the ones picked), as one undoable step.</summary>
    public bool PageAction(PageAction a, IReadOnlyList<int>? pages = null)
    {
        if (!HasPages) return false;
        var t = active;
        int total = t.Document!.PageCount;
        // Duplicates and numbers out of range are dropped, and the rest are sorted: [5, 2, 2, 40]
        // in a 10-page file becomes [2, 5].
        var ps = (pages ?? PickedPages).Distinct().Where(p => p >= 0 && p < total).Order().ToList();
        if (ps.Count == 0) return false;
        // Cut deletes only after Copy succeeds. Paste goes after the last picked page. MoveToEnd
        // passes the page count as the target.
        return a switch
        {
            BetterPDF.App.PageAction.RotateLeft => Rotate(t, ps, -1),
            BetterPDF.App.PageAction.RotateRight => Rotate(t, ps, 1),
            BetterPDF.App.PageAction.Duplicate => Duplicate(t, ps),
            BetterPDF.App.PageAction.MoveToStart => Move(t, ps, 0),
            BetterPDF.App.PageAction.MoveToEnd => Move(t, ps, total),
            BetterPDF.App.PageAction.Copy => Copy(t, ps),
            BetterPDF.App.PageAction.Cut => Copy(t, ps) && Delete(t, ps, "Cut"),
            BetterPDF.App.PageAction.Paste => Paste(t, ps[^1] + 1),
            BetterPDF.App.PageAction.Export => Export(t, ps),
            BetterPDF.App.PageAction.Favorite => Toggle(t, ps, MarkKind.Favorite),
            BetterPDF.App.PageAction.Lock => Toggle(t, ps, MarkKind.Lock),
            BetterPDF.App.PageAction.Delete => Delete(t, ps),
            _ => false,
        };
    }

    /// <summary>Takes the pages away, unless that would leave none or one of them is locked.</summary>
    bool Delete(DocumentTab t, List<int> ps, string verb = "Delete")
    {
        int total = t.Document!.PageCount;
        // Deleting every page is refused before locks are checked.
        if (ps.Count >= total)
        {
            Tell(total == 1 ? "Page 1 can’t be deleted." : "Every page can’t be deleted.",
                "A PDF needs at least one page.");
            return false;
        }
        // A page counts as locked when the markup store holds a lock mark for it. With no store,
        // no page is locked.
        var locked = ps.Where(p => t.Marks?.Lock(p) != null).ToList();
        if (locked.Count > 0)
        {
            Tell(locked.Count == 1 ? $"Page {locked[0] + 1} is locked." : $"{locked.Count} of these pages are locked.",
                 locked.Count == 1 ? "Unlock it first: right-click its thumbnail and choose Unlock Page." : "Unlock them first: right-click their thumbnails and choose Unlock.");
            return false;
        }
        var gone = ps.ToHashSet();
        // The page picked afterwards is the one now at the first deleted place, or the new last
        // page if that place no longer exists. Deleting [8, 9] of 10 picks 7; deleting [2, 5]
        // picks 2.
        return Rewrite(t, $"{verb} {PageOrPages(ps.Count)}",
            (PdfDocument w) => { w.DeletePages(ps); return PageEdits.Delete(gone, total); },
            null, [Math.Min(ps[0], total - ps.Count - 1)]);
    }

    bool Rotate(DocumentTab t, List<int> ps, int quarters)
    {
        int total = t.Document!.PageCount;
        // Sizes are taken before the edit, so markup is turned against each page's old size.
        var sizes = t.Document.PageSizes.ToList();
        var turned = ps.ToHashSet();
        // Rotation leaves every page where it is, so the map is the identity. Only markup on the
        // turned pages goes through PageEdits.Turn, clockwise when quarters is positive.
        return Rewrite(t, quarters > 0 ? "Rotate Right" : "Rotate Left",
            (PdfDocument w) => { w.Rotate(ps, quarters); return Enumerable.Range(0, total).ToArray(); },
            marks => marks.Select(m => turned.Contains(m.Page) ? PageEdits.Turn(m, sizes[m.Page], quarters > 0) : m).ToList(),
            ps);
    }

    /// <summary>Copies of the pages, together right after the last of them, with the markup on them.</summary>
    bool Duplicate(DocumentTab t, List<int> ps)
    {
        int total = t.Document!.PageCount;
        // PageEdits.Duplicate gives the map and the new numbers of the copies. The file imports
        // the pages from itself, starting at the first copy's number.
        var (map, copies) = PageEdits.Duplicate(ps, total);
        // The markup on each source page is copied to its copy's number and added after the markup
        // carried by the map. The copies end up picked.
        var added = ps.Zip(copies).SelectMany(x => PageEdits.Copies(t.Marks?.On(x.First) ?? [], x.Second, fields: true)).ToList();
        return Rewrite(t, $"Duplicate {PageOrPages(ps.Count)}",
            (PdfDocument w) => w.ImportPages(w, ps, copies[0]) ? map : null,
            m => [.. m, .. added],
            copies);
    }

    /// <summary>The pages at their new place, order and file agreeing, with the markup on them (0 = the start, count = the end).</summary>
    public bool Move(DocumentTab t, List<int> ps, int to)
    {
        int total = t.Document!.PageCount;
        var order = PageEdits.Move(ps, to, total);
        // A null order, as for pages already at the target, leaves the file alone.
        if (order == null) return false;
        var now = PageEdits.Places(order);                   // where every page is, once the file is rewritten
        // The moved pages stay picked at their new numbers.
        return Rewrite(t, $"Move {PageOrPages(ps.Count)}",
            (PdfDocument w) => w.Reorder(order) ? now : null,
            null, ps.Select(p => now[p]));
    }

    // The pages go on the clipboard as a PDF of their own, with their markup.

    static byte[] PagesPdf(DocumentTab t, List<int> ps)
    {
        // A new empty document takes the pages, and its saved bytes are returned. A failed import
        // becomes an IOException, so callers handle it along with file errors.
        using var w = PdfDocument.CreateEmpty();
        if (!w.ImportPages(t.Document!, ps, 0)) throw new IOException("The pages could not be copied.");
        return w.Save();
    }

    bool Copy(DocumentTab t, List<int> ps)
    {
        byte[] pdf;
        List<Annotation> marks;
        try
        {
            pdf = PagesPdf(t, ps);
        }
        catch (IOException e) { Tell("The pages could not be copied.", e.Message); return false; }
        // Markup is numbered by its place in the copy: copying pages 4 and 9 numbers their markup
        // 0 and 1. Paste later adds its insert point to these numbers.
        marks = ps.SelectMany((p, i) => PageEdits.Copies(t.Marks?.On(p) ?? [], i, fields: false)).ToList();
        var data = new DataObject();
        data.SetData(ClipPages.Format, new MemoryStream(ClipPages.Encode(pdf, marks)));   // what it was copied as, markup and all
        return OnClipboard(() => Clipboard.SetDataObject(data, copy: true));   // stays after the end of the program
    }

    /// <summary>Retries while another program holds the clipboard.</summary>
    static bool OnClipboard(Action act)
    {
        // A COMException on the eleventh try is logged and returns false. Other exceptions pass
        // through.
        for (int tries = 0; ; tries++)   // ten retries, 30 ms apart
        {
            try { act(); return true; }
            catch (COMException) when (tries < 10) { System.Threading.Thread.Sleep(30); }
            catch (COMException e) { Log.Write("clipboard: " + e.Message); return false; }
        }
    }

    /// <summary>The copied (or cut) pages are dropped behind the ones picked, with their markup.</summary>
    bool Paste(DocumentTab t, int at)
    {
        int total = t.Document!.PageCount;
        // Clamped so that the insert point cannot fall outside the document.
        at = Math.Clamp(at, 0, total);
        var parts = new List<byte[]>();
        var marks = new List<Annotation>();
        IDataObject? data = null;
        // If the clipboard stays busy, data stays null and the paste beeps below.
        OnClipboard(() => data = Clipboard.GetDataObject());
        // Pages copied by this program come first, with their markup. Failing that, PDF files
        // copied as files are used, each read whole.
        if (data?.GetData(ClipPages.Format) is MemoryStream s && ClipPages.Decode(s.ToArray()) is var (pdf, copied))
        { parts.Add(pdf); marks = copied; }
        else if (data?.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
                try { parts.Add(File.ReadAllBytes(f)); }   // PDF files copied in another program
                catch (IOException) { }
        if (parts.Count == 0) { System.Media.SystemSounds.Beep.Play(); return false; }
        // Each part is opened once just to count its pages. This also rejects unreadable or
        // protected data before the file is touched.
        int arriving = 0;
        try { foreach (var p in parts) using (var w = PdfDocument.Open(p, null)) arriving += w.PageCount; }
        catch (Exception e) when (e is PdfOpenException or PdfPasswordException) { Tell("These pages can’t be pasted.", e.Message); return false; }
        // the markup copied with the pages comes too, and lands where the pages do
        var moved = marks.Select(a => { var c = a.Clone(); c.Id = Guid.NewGuid(); c.Page = at + a.Page; return c; }).ToList();
        return Rewrite(t, $"Paste {PageOrPages(arriving)}",
            (PdfDocument w) =>
            {
                int from = at;
                foreach (var p in parts) { using var n = PdfDocument.Open(p, null); if (!w.ImportPages(n, null, from)) return null; from += n.PageCount; }
                // Pages before the insert point keep their numbers, and the rest move up by the
                // count. Pasting 3 pages at 4 into a 10-page file sends page 4 to 7 and page 9 to
                // 12.
                return Enumerable.Range(0, total).Select(p => p < at ? p : p + arriving).ToArray();
            },
            m => [.. m, .. moved],
            Enumerable.Range(at, arriving));
    }

    /// <summary>Asks where, and writes the pages taken as a PDF of their own: the document itself is left untouched.</summary>
    bool Export(DocumentTab t, List<int> ps)
    {
        string? path = QuietExportPath;
        // tests give the path instead of answering a dialog
        if (!Quiet)
        {
            int first = ps[0], last = ps[^1];
            // The suggested name depends on the pages. One page gives "page 3", a run such as [2,
            // 3, 4] gives "pages 3–5", and anything else gives a count such as "3 pages".
            string which = ps.Count == 1 ? $"page {first + 1}" : ps.Count == last - first + 1 ? $"pages {first + 1}–{last + 1}" : $"{ps.Count} pages";
            var dialog = new SaveFileDialog
            {
                Filter = "PDF documents (*.pdf)|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(t.Path) + " " + which + ".pdf",
                InitialDirectory = Path.GetDirectoryName(t.Path),
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        if (path == null) return false;
        // No undo step is recorded, because the open document does not change.
        try { File.WriteAllBytes(path, PagesPdf(t, ps)); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Tell(ps.Count == 1 ? $"Page {ps[0] + 1} could not be saved." : "The pages could not be saved.", e.Message); return false; }
    }

    /// <summary>Favorite or Lock: taken off when all of the pages have it, otherwise put on the ones without it.</summary>
    bool Toggle(DocumentTab t, List<int> ps, MarkKind kind)
    {
        var store = t.Marks;
        if (store == null) return false;
        // on is false only when every page already has the mark; the mark is then taken off all of
        // them. Otherwise each page without the mark gets one and the others keep theirs.
        bool on = !ps.All(p => kind == MarkKind.Favorite ? store.Favorite(p) != null : store.Lock(p) != null);
        var before = store.All.Select(a => a.Clone()).ToList();
        // Every mark is kept, except marks of this kind on these pages when they are being taken
        // off.
        var after = store.All.Select(a => a.Clone()).Where(a => a.Kind != kind || !ps.Contains(a.Page) || on).ToList();
        if (on) foreach (var p in ps.Where(p => (kind == MarkKind.Favorite ? store.Favorite(p) : store.Lock(p)) == null))   // a favourite is a star; a lock is the padlock
                after.Add(kind == MarkKind.Favorite
                    ? new Annotation { Page = p, Kind = kind, Color = "#FFC400", Rects = [Annotation.StarRect(t.Document!.PageSizes[p])] }
                    : new Annotation { Page = p, Kind = kind, Color = "#000000" });
        string label = kind == MarkKind.Favorite ? (on ? "Favorite" : "Unfavorite") : (on ? "Lock" : "Unlock");
        // The step holds no PDF bytes, so undoing it puts back only the markup. It is recorded
        // before the store changes, so before is the state the step restores.
        Remember(t, new PageStep($"{label} {PageOrPages(ps.Count)}", null, before, PickedPages));
        store.ReplaceAll(after);
        return true;
    }

    /// <summary>One edit of the file: apply it to a copy of the document, save that over, and keep Ctrl+Z working.</summary>
    bool Rewrite(DocumentTab t, string name, Func<PdfDocument, int[]?> edit,
        Func<List<Annotation>, List<Annotation>>? adjust, IEnumerable<int> pick)
    {
        // before is the file as it was, kept for undo. The edit runs on a separate document opened
        // from those bytes, not on the one on screen.
        string? path = t.Path;
        if (path == null || t.Document == null) return false;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        byte[] before, after;
        int[]? map;
        try
        {
            before = File.ReadAllBytes(path);
            using var w = PdfDocument.Open(before, t.Password);
            map = edit(w);
            // A null map means the edit failed, and nothing is written.
            if (map == null) { Tell(name + " didn’t work.", "PDFium could not make the change."); return false; }
            after = w.Save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PdfOpenException or PdfPasswordException)
        { Tell(name + " didn’t work.", e.Message); return false; }
        // Cloned so the undo step keeps markup of its own.
        var marks = t.Marks?.All.Select(a => a.Clone()).ToList() ?? new List<Annotation>();
        // The markup is carried to the new page numbers through the map, then changed further by
        // the edit's own adjust.
        var left = PageEdits.Moved(marks, map);
        if (adjust != null) left = adjust(left);
        var step = new PageStep(name, before, marks, PickedPages);
        // The step is recorded only if the new file landed, so a failed write leaves the undo
        // history as it was.
        if (!Land(t, after, left, pick)) return false;
        Remember(t, step);
        Log.Write($"{name}: {t.Document?.PageCount} pages, {clock.ElapsedMilliseconds} ms");
        return true;
    }

    static void Remember(DocumentTab t, PageStep step)
    {
        t.Undo.Add(step);
        // Past 30 steps, the oldest is dropped.
        if (t.Undo.Count > UndoSteps) t.Undo.RemoveAt(0);
        t.Redo.Clear();   // a new edit after an undo always throws the redo away
    }

    /// <summary>Puts the new bytes and markup in place and shows the document again, at the same zoom and place.
    /// With no bytes, only the markup is put back.</summary>
    bool Land(DocumentTab t, byte[]? pdf, List<Annotation> marks, IEnumerable<int>? pick)
    {
        string? path = t.Path;
        if (path == null) return false;
        // Read now so that focus can go back to the thumbnails once the tab is shown again.
        bool engaged = t.Thumbs.Engaged;
        if (pdf == null)   // markup only: the pages are still there as they are
        { t.Marks?.ReplaceAll(marks); t.Thumbs.Pick(pick); return true; }
        // The zoom, scroll place, columns, markup path, password and find text are saved here,
        // because the tab is closed and shown again.
        double zoom = t.Pages.Zoom, x = t.Pages.OffsetX, y = t.Pages.OffsetY;
        int columns = t.Pages.Columns;
        string? sidecar = t.Marks?.Path;
        string? password = t.Password;
        string later = t == active ? findBox.Text : t.FindText;   // the search it had
        // The document is closed so its file can be replaced. keepHistory keeps the undo and redo
        // lists.
        t.Close(keepHistory: true);
        string? error = null;
        try
        {
            // The new bytes go to a hidden temporary name in the same folder, which then replaces
            // the file in one move. If the move fails, the temporary file is deleted and the error
            // rethrown.
            string next = Path.Combine(Path.GetDirectoryName(path)!, $".{Guid.NewGuid():N}.pdf");
            File.WriteAllBytes(next, pdf);
            try { File.Move(next, path, overwrite: true); }
            catch { File.Delete(next); throw; }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { error = e.Message; }
        // the tab always opens again: on whatever was on disk if the new bytes could not be put there
        PdfDocument kept;
        try { kept = PdfDocument.Open(path, password); }
        catch (Exception e) when (e is PdfOpenException or PdfPasswordException or IOException)
        {
            Tell("“" + Path.GetFileName(path) + "” could not be opened again.", e.Message);
            // When even the file on disk will not open, undo and redo are cleared and the closed
            // tab is shown.
            t.Undo.Clear(); t.Redo.Clear();
            Select(t);
            return false;
        }
        // The markup file's name comes from the reopened document, so an edit can change it. After
        // a successful write, the old markup file is emptied and the markup is saved under the new
        // name.
        string hereafter = DocumentTab.MarksPath(kept, path);
        if (error == null)
        {
            if (sidecar != null && sidecar != hereafter) new AnnotationStore(sidecar).ReplaceAll([]);
            new AnnotationStore(hereafter).ReplaceAll(marks);
        }
        // Columns and zoom are restored before the scroll offset.
        t.Show(kept, path, password, true);
        t.FindText = later;
        t.Pages.SetColumns(columns);
        t.Pages.ZoomTo(zoom);
        t.Pages.ScrollTo(x, y);
        // Pages are picked only when the new file was saved.
        if (error == null) t.Thumbs.Pick(pick);
        if (engaged) t.Thumbs.FocusThumbnails();
        Select(t);
        if (engaged) t.Thumbs.FocusThumbnails();
        StartIndexing(t);
        // A failed save is reported only now, after the tab is back on the file as it is on disk.
        if (error != null) { Tell("“" + Path.GetFileName(path) + "” could not be saved.", error); return false; }
        return true;
    }

    // Ctrl+Z and Ctrl+Y

    /// <summary>Puts back the last thing done to the pages. False when there is nothing to undo.</summary>
    public bool UndoPages() => Back(active, active.Undo, active.Redo);

    /// <summary>And Ctrl+Y puts that straight again.</summary>
    public bool RedoPages() => Back(active, active.Redo, active.Undo);

    /// <summary>What Ctrl+Z would undo: none when there is nothing left, the last step otherwise.</summary>
    public string? UndoName => active.Undo.Count > 0 ? active.Undo[^1].Name : null;

    /// <summary>And what Ctrl+Y would put back in its place.</summary>
    public string? RedoName => active.Redo.Count > 0 ? active.Redo[^1].Name : null;

    bool Back(DocumentTab t, List<PageStep> from, List<PageStep> to)
    {
        // Undo and redo share this method: from is the list popped, and to is the list that
        // receives the reverse step.
        if (from.Count == 0 || t.Path is not { } path) return false;
        var step = from[^1];
        byte[]? now = null;
        if (step.Pdf != null)   // a step with no file behind it only puts the markup back
            try { now = File.ReadAllBytes(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Tell(step.Name + " can’t be undone.", e.Message); return false; }
        // The reverse step records the current bytes and markup, so undoing and then redoing
        // returns here. For markup-only steps the bytes stay null.
        var before = new PageStep(step.Name, now, t.Marks?.All.Select(a => a.Clone()).ToList() ?? new List<Annotation>(), PickedPages);
        // The step is popped only after Land succeeds, so a failed undo can be tried again.
        if (!Land(t, step.Pdf, step.Marks, step.Picked)) return false;
        from.RemoveAt(from.Count - 1);
        to.Add(before);
        Log.Write((from == t.Undo ? "undo" : "redo") + " " + step.Name);
        return true;
    }

    /// <summary>The thumbnails' menu: Favorite, Lock, Rotate, Duplicate, Move, Copy, Cut, Paste, Export, Delete.</summary>
    ContextMenu? PageMenu()
    {
        if (!HasPages) return null;
        var ps = PickedPages;
        int n = ps.Count;
        string these = n == 1 ? "Page" : $"{n} Pages";
        var store = active.Marks;
        // The labels follow the selection: "Remove" when all pages are favourites, and "Unlock"
        // when all are locked. Cut and Delete are disabled if any page is locked, and Delete also
        // when every page is picked.
        bool allFavorite = ps.All(p => store?.Favorite(p) != null);
        bool allLocked = ps.All(p => store?.Lock(p) != null);
        bool anyLocked = ps.Any(p => store?.Lock(p) != null);
        var m = new ContextMenu();
        Item(allFavorite ? "Remove from Favorites" : "Add to Favorites", "", BetterPDF.App.PageAction.Favorite);
        Item(allLocked ? "Unlock " + these : "Lock " + these, "", BetterPDF.App.PageAction.Lock);
        m.Items.Add(new Separator());
        Item("Rotate Left", "Ctrl+L", BetterPDF.App.PageAction.RotateLeft);
        Item("Rotate Right", "Ctrl+R", BetterPDF.App.PageAction.RotateRight);
        Item("Duplicate " + these, "Ctrl+D", BetterPDF.App.PageAction.Duplicate);
        int total = active.Document!.PageCount;
        // disabled where the pages already are there
        Item("Move to Start", "", BetterPDF.App.PageAction.MoveToStart, enabled: PageEdits.Move(ps, 0, total) != null);
        Item("Move to End", "", BetterPDF.App.PageAction.MoveToEnd, enabled: PageEdits.Move(ps, total, total) != null);
        m.Items.Add(new Separator());
        Item("Copy " + these, "Ctrl+C", BetterPDF.App.PageAction.Copy);
        Item("Cut " + these, "Ctrl+X", BetterPDF.App.PageAction.Cut, enabled: !anyLocked);
        Item("Paste Pages", "Ctrl+V", BetterPDF.App.PageAction.Paste);
        Item("Export " + these + "…", "", BetterPDF.App.PageAction.Export);
        m.Items.Add(new Separator());
        Item("Delete " + these, "Delete", BetterPDF.App.PageAction.Delete, enabled: !anyLocked && n < total);
        return m;

        // This local Item hides the static Item and adds its entry to m.
        void Item(string header, string gesture, PageAction a, bool enabled = true)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
            item.Click += (_, _) => PageAction(a);
            m.Items.Add(item);
        }
    }
}
