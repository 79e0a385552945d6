/*
 * Drives a live reader window through a scripted session, timing the first sharp page and a zoom,
 * then checking find, tabs, renaming, signatures and page edits, and writing one report line per
 * check. Run performs the steps in a fixed order, and each step builds on the tabs and files the
 * steps before it left behind. Every outcome goes through Run's local Step, which Signatures and
 * PagesCheck also receive as their say callback, so one failed flag covers the whole session.
 * Settled waits out each action before the next reads the window, and Snap saves a screenshot and
 * measures how much of it is dark. Run returns 1 if any check failed and 0 otherwise, after
 * writing autopilot.txt into the output folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BetterPDF.Core;
using BetterPDF.Engine;
using Point = System.Windows.Point;

namespace BetterPDF.App;

/// <summary>
/// A hands-off pass over the BUILT app: once the window is up, it presses the keys and clicks
/// the buttons a person would, measures how long the first sharp page and a zoom actually took,
/// takes screenshots, and writes a report. No person and no test machine needed.
///
/// The timing is the whole point. Unit tests measure the code; this measures the ANSWER as the
/// user sees it.
/// </summary>
public static class Autopilot
{
    // The one budget any transform gets.
    private const double SharpBudgetMs    = 400;
    /// <summary>
    /// This figure only appears in the report text; the find step passes or fails on the hit count
    /// alone.
    /// </summary>
    private const double FindBudgetMs     = 50;
    private const double FirstPageBudgetMs = 1500; // Open to a sharp first page

    /// <summary>
    /// Expects the window to be shown already, because screen scale and layout sizes are read from
    /// it. Returns the process exit code that Finish computes.
    /// </summary>
    public static async Task<int> Run(MainWindow w, string folder, string? file)
    {
        // The folder has to exist before the home folder, the copied files and the screenshots are
        // put in it; creating a folder that already exists does nothing.
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var failed = false;
        // The flag only latches: once a step fails, later passes never clear it, so the overall
        // verdict is FAIL if any single step failed.
        void Step(bool ok, string what)
        {
            lines.Add((ok ? "PASS" : "FAIL") + " " + what);
            failed |= !ok;
            Log.Write("autopilot: " + lines[^1]);
        }

        // Start from a clean slate: remembered zoom, layout and file marks answer "instantly",
        // which is exactly the trap a cold-start test exists to catch.
        Storage.Home = Path.Combine(folder, "home");
        // Storage.Home is pointed inside the output folder first, so this recursive delete clears
        // only that run's own stored state and the open below starts cold.
        if (Directory.Exists(Storage.Home)) Directory.Delete(Storage.Home, true);
        w.Quiet = true; // the unattended tests own every timing gate below
        try
        {
            // A file passed in wins; only when none is given is the sample fixture searched for.
            file ??= FindFixture();
            // Early exits still go through Finish, so the report is written and ends in FAIL
            // overall.
            if (file is null) { Step(false, "no PDF to open: pass --file, or run from a copy with fixtures/two-pages.pdf"); return Finish(); }

            // A header line with no PASS or FAIL in front, so it never affects the verdict; a
            // scale of 1.5 prints as 150%.
            lines.Add($"file {Path.GetFileName(file)}, {Version.Line}, screen scale " +
                      $"{VisualTreeHelper.GetDpi(w).DpiScaleX * 100:0}%");
            // The clock starts before Open, so the first-page time includes the open itself.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            if (!w.Open(file)) { Step(false, "open"); return Finish(); }
            var doc = w.Document!;
            // Both conditions must hold: a page that settles at 1600 ms still fails, because it is
            // over the 1500 ms budget.
            Step(await Settled(w, 10000) && clock.ElapsedMilliseconds < FirstPageBudgetMs,
                 $"first page sharp {clock.ElapsedMilliseconds} ms after open (budget {FirstPageBudgetMs} ms), {doc.PageCount} pages");
            // The threshold is 0.1% of the window: on a 1920x1080 capture, more than about 2074
            // dark pixels.
            var ink = Snap(w, Path.Combine(folder, "1-open.png"));
            Step(ink > 0.001, $"the page shows ink ({ink:P2} of the window is dark)");

            clock.Restart();
            // Triples whatever zoom the open left, so 100% becomes 300%.
            w.Pages.ZoomTo(w.Pages.Zoom * 3);
            var zoomSettled = await Settled(w, 10000);
            // The settle delay is part of the user's wait, so it counts: 400 ms elapsed fails, since
            // the test is strictly below 400.
            var sharpMs = clock.ElapsedMilliseconds;
            Step(zoomSettled && sharpMs < SharpBudgetMs,
                 $"sharp {sharpMs} ms after a 3x zoom (budget {SharpBudgetMs} ms), " +
                 $"zoom {w.Pages.Zoom * 100:0}%");
            Snap(w, Path.Combine(folder, "2-zoom.png"));
            // Going back to fit-width puts the view back into a plain layout before the find and
            // the later screenshots.
            w.Pages.FitWidth(false);
            await Settled(w, 10000);

            // The whole-document text read.
            Step(await w.WaitForTextAsync(TimeSpan.FromSeconds(30)), "every page's text read");

            // The target is the first word of at least five letters in page 1's text, such as
            // "Quarterly" from "Quarterly report of the year". It falls back to "the" when there
            // are no pages or no such word.
            var target = doc.PageCount > 0
                ? doc.PageText(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(s => s.Length >= 5) ?? "the"
                : "the";
            clock.Restart();
            // The query is upper-cased, so a hit only counts if the search matches across letter
            // case.
            w.Find(target.ToUpperInvariant());
            // Read as soon as Find returns and before the settle wait, so it covers only the
            // synchronous part of the search.
            var findMs = clock.Elapsed.TotalMilliseconds;
            await Settled(w, 10000);
            Step(w.HitCount > 0,
                 $"find \"{target.ToUpperInvariant()}\": {w.FindStatus} in {findMs:F0} ms, boxes included " +
                 $"(the scan alone: {FindBudgetMs} ms budget, CoreTests.FindIsFast)");
            Snap(w, Path.Combine(folder, "3-find.png"));

            // The last-page and two-up checks need at least two pages.
            if (doc.PageCount > 1)
            {
                // GoTo takes a zero-based index, but the status line counts from 1, with N0
                // grouping: page 1,234 of a 1,234-page file.
                w.Pages.GoTo(doc.PageCount - 1);
                await Settled(w, 10000);
                Step(w.StatusLine.StartsWith($"Page {doc.PageCount:N0} of", StringComparison.Ordinal), $"last page: \"{w.StatusLine}\"");
                w.Pages.SetColumns(2);
                await Settled(w, 10000);
                Step(w.Pages.Columns == 2, "two pages side by side");
                Snap(w, Path.Combine(folder, "4-two-up.png"));
            }

            // A second file opens in a second tab; the first keeps its place (and returns to it).
            var first = w.ActiveTab;
            // Kept so the return to this tab can be checked against the exact same status text.
            var firstStatus = w.StatusLine;
            // The copy's "second " prefix is what the title check below looks for. The overwrite
            // flag lets a rerun replace the copy from an earlier run.
            var second = Path.Combine(folder, "second " + Path.GetFileName(file));
            File.Copy(file, second, true);
            var opened = w.Open(second);
            await Settled(w, 10000);
            // Passes only if the open succeeded, a second tab exists, it is the one in front, and
            // its title comes from the copied file's name.
            Step(opened && w.Tabs.Count == 2 && w.ActiveTab != first && w.Title.StartsWith("second ", StringComparison.Ordinal),
                 $"a second file opens in a second tab ({w.Tabs.Count} tabs, \"{w.Title}\", \"{w.StatusLine}\")");
            Snap(w, Path.Combine(folder, "5-tabs.png"));

            // Opening a path that is already open is expected to bring its tab forward, not add a
            // third.
            w.Open(file);
            await Settled(w, 10000);
            Step(w.Tabs.Count == 2 && w.ActiveTab == first,
                 "opening the first file again brings its tab to the front");
            // A hit count above zero shows the find results stayed with the first tab while the
            // second was in front.
            Step(w.StatusLine == firstStatus && w.HitCount > 0,
                 $"it kept its place, zoom and find: \"{w.StatusLine}\", {w.FindStatus}");

            // With two tabs, two steps forward go round back to the start, which the next check
            // relies on.
            w.StepTab(1);
            Step(w.ActiveTab != first, "Show Next Tab");
            w.StepTab(1);
            Step(w.ActiveTab == first, "Show Next Tab goes round to the first");
            // This starts on the first tab, so one step right must land on Tabs[1].
            w.HandleKey(Key.Right, ModifierKeys.Control | ModifierKeys.Alt);
            Step(w.ActiveTab == w.Tabs[1], "Ctrl+Alt+Right shows the next tab");
            w.HandleKey(Key.Left, ModifierKeys.Control | ModifierKeys.Alt);
            Step(w.ActiveTab == first, "Ctrl+Alt+Left shows the previous tab");

            // RENAMING: renaming a tab renames its file on disk; a double-click opens the name
            // for editing, and Escape leaves it as it was.
            var tab2 = w.Tabs[1];
            // The new name keeps the original file's extension, so a .pdf file becomes "renamed in
            // place.pdf" next to the copy.
            var renamed = w.Rename(tab2, "renamed in place");
            await Settled(w, 10000);
            var after = Path.Combine(folder, "renamed in place" + Path.GetExtension(file));
            // A single rename must move the path, create the new file, remove the old one, retitle
            // the tab, keep the document loaded and keep the tab in front.
            Step(renamed && tab2.Path == after && File.Exists(after) && !File.Exists(second)
                 && tab2.Title == Path.GetFileName(after) && tab2.Document is not null && w.ActiveTab == tab2,
                 $"renaming a tab renames its file (\"{tab2.Title}\", on disk {File.Exists(after)}, old name gone {!File.Exists(second)})");
            Snap(w, Path.Combine(folder, "5-renamed.png"));

            w.BeginRename(tab2); // the double-click path: measured to its settle like every other verb
            // The shorter two-second wait is enough here, since only the name editor changes.
            await Settled(w, 2000);
            Step(w.Renaming, "a double-click opens the tab's name for editing");
            Snap(w, Path.Combine(folder, "5-renaming.png"));
            // Stands in for pressing Escape in the name editor.
            w.CancelRename();
            Step(!w.Renaming && tab2.Title == Path.GetFileName(after), "Escape leaves the name as it was");

            // The first tab is put in front before closing the other, so the check shows that
            // closing a tab behind does not disturb the one in front.
            w.Select(first);
            w.CloseTab(w.Tabs[1]);
            Step(w.Tabs.Count == 1 && w.ActiveTab == first && w.Document is not null, "closing the other tab leaves the first in front");
            // The renamed copy is removed from the output folder; its old name is already gone.
            if (File.Exists(after)) File.Delete(after);

            // SIGNATURES: a saved one goes onto a page, into the file, and off again.
            await Signatures(w, folder, Step);

            // PAGES: the destructive things, done and undone, with their marks.
            await PagesCheck(w, folder, Step);

            // Closing the last tab leaves one empty tab, not a blank window.
            w.Select(first);
            // PagesCheck closed its own tab, so this is the last one open.
            w.CloseTab(first);
            // An empty tab has no document, and the title goes back to the bare app name.
            Step(w.Tabs.Count == 1 && w.Document is null && w.Title == "BetterPDF", "closing the last tab leaves one empty tab");
            Snap(w, Path.Combine(folder, "6-empty.png"));
        }
        catch (Exception ex)
        {
            // Any exception ends the remaining steps and is recorded with its type, message and
            // the first line of its stack trace. Finish still runs after it.
            Step(false, $"threw {ex.GetType().Name}: {ex.Message} at {ex.StackTrace?.Split('\n', StringSplitOptions.None).FirstOrDefault()?.Trim()}");
        }
        // Finish is a local function declared after this return, which is why the early exits
        // above can call it.
        return Finish();

        int Finish()
        {
            // The verdict line goes last, after every step line.
            lines.Add(failed ? "FAIL overall" : "PASS overall");
            File.WriteAllLines(Path.Combine(folder, "autopilot.txt"), lines);
            return failed ? 1 : 0;
        }
    }

    /// <summary>The signature path end to end: the draw pad with a pen run past its edge, the
    /// typed fonts, the AI pictures without the network, and a saved signature placed on the
    /// page, written to the file and deleted again.</summary>
    private static async Task Signatures(MainWindow w, string folder, Action<bool, string> say)
    {
        // The real fetch is kept here so it can be put back once the dialog's AI pictures are
        // checked.
        var originalSource = SignatureAiPictures.Source;
        // Every fetch now returns the fake grid for the given name and round, so the dialog's AI
        // mode works with no network.
        SignatureAiPictures.Source = (name, round) => Task.FromResult(SignatureAiPictures.FakeGrid(name, round));
        // Without the network: a grid of six comes out as six signatures cut at the ruling
        // (no ruled line left in either), and without a key the fetch says so rather than asking.
        var cells = SignatureAiPictures.Cut(SignatureAiPictures.FakeGrid("Alex Pilot", 0));
        // Each of the six cells must be 151 to 420 pixels wide and 31 to 423 tall.
        say(cells.Count == 6 && cells.All(c => c is not null && c.PixelWidth > 150 && c.PixelHeight > 30 && c.PixelWidth < 421 && c.PixelHeight < 424),
            $"AI: a grid of six cut into {cells.Count} signatures, its ruled lines left out " +
            $"({string.Join(", ", cells.Select(c => c is null ? "none" : $"{c.PixelWidth}x{c.PixelHeight}"))})");
        // The refusal can only be checked on a build with no key; with a key set, this check is
        // skipped.
        if (SignatureAiPictures.Key is null)
        {
            string? refusal = null;
            try { _ = await SignatureAiPictures.Fetch("Alex Pilot", 0); }
            catch (SignatureAiPictures.Failure f) { refusal = f.Message; }
            // A null refusal, which means no exception was thrown, yields false through the ?? and
            // fails the step.
            say(refusal?.Contains("not set up") ?? false, $"AI: a build with no key says so rather than ask ({refusal})");
        }
        var dialog = new SignatureDialog { Owner = w };
        dialog.Show();
        // An empty call queued at ContextIdle returns only after the layout and render work queued
        // above it, so the pad's ActualWidth and ActualHeight are real by then.
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        say(dialog.Current == SignatureDialog.Mode.Draw, $"the signature window opens on {dialog.Current} with nothing saved");
        var pad = dialog.Pad;
        var pw = pad.ActualWidth;
        var ph = pad.ActualHeight;
        // One pen run from the middle, off to the right and out past the bottom edge, then back
        // the other way: pad-local points, some of them past the rectangle.
        pad.Down(new Point(pw * 0.5, ph * 0.5), 0, 3.2);
        // x reaches 1.7 times the width at k = 40, so it leaves the right edge from k = 17 on, and
        // y drops below zero from k = 26 on. Timestamps rise 16 per point.
        for (var k = 1; k <= 40; k++) pad.Move(new Point(pw * (0.5 + k * 0.03), ph * (0.5 - k * 0.02)), k * 16, 3.2);
        // The return run starts at 1.67 times the width and ends at k = 40 on the pad's middle.
        // Its times continue from 640, which is 40 times 16.
        for (var k = 1; k <= 40; k++) pad.Move(new Point(pw * (1.7 - k * 0.03), ph * (-0.3 + k * 0.02)), 640 + k * 16, 3.2);
        pad.Up();
        // Every point of every stroke is flattened into one list, so a single point left outside
        // the pad fails the check.
        var dots = pad.Strokes.SelectMany(s => s).ToList();
        say(pw > 100 && pad.Strokes.Count == 2 && dots.All(p => p.P.X >= 0 && p.P.Y >= 0 && p.P.X <= pw && p.P.Y <= ph),
            $"Draw: a pen run off the pad stops at its edge ({pad.Strokes.Count} strokes, {dots.Count} points, pad {pw:0}x{ph:0})");
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        Snap(dialog, Path.Combine(folder, "7-sign-draw.png"));

        dialog.SetMode(SignatureDialog.Mode.Type);
        // One sample per handwriting font, and at least one font.
        say(dialog.Shown.Count == SignatureImages.Fonts.Length && dialog.Shown.Count > 0,
            $"Type: {dialog.Shown.Count} handwriting fonts ({string.Join(", ", SignatureImages.Fonts)})");

        // AI: six pictures in a grid, and More Ideas six others. The fetch is swapped for a
        // fake, so no network is needed.
        dialog.SetMode(SignatureDialog.Mode.Ai);
        // AiReady is awaited before Shown is read, so the pictures are in place.
        await dialog.AiReady;
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        // Kept to show that More Ideas replaced the first picture, not just the count.
        var first = dialog.Shown.FirstOrDefault();
        var firstShown = dialog.Shown.Count;
        Snap(dialog, Path.Combine(folder, "8-sign-ai.png"));
        dialog.MoreIdeas();
        await dialog.AiReady;
        say(firstShown == 6 && dialog.Shown.Count == 6 && dialog.Shown[0] != first && dialog.Result is not null,
            $"AI: six signatures in a 3 by 2 grid, More Ideas six others ({firstShown}, then {dialog.Shown.Count})");
        // Put back before the signature is saved and placed, which do not use the fetch.
        SignatureAiPictures.Source = originalSource; // only the fetch was swapped

        // The picked AI picture becomes the PNG that is both saved and placed.
        var png = SignatureImages.Png(dialog.Result!);
        dialog.Close();

        SignatureImages.Save(png);
        var sig = w.Pages.PlaceSignature(png);
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        var store = w.ActiveTab.Marks;
        // A fresh store read from the same path shows what reached the file, not the copy held in
        // memory.
        var onDisk = new AnnotationStore(store.Path).All.ToList();
        // Passes with exactly one mark on disk, of kind Signature, whose image is longer than 100
        // bytes.
        say(sig is not null && onDisk.Count == 1 && onDisk[0].Kind == MarkKind.Signature
            && onDisk[0].Image is { Length: > 100 },
            $"a signature placed on page {sig?.Page + 1} at {sig?.Rects[0]}, written to {Path.GetFileName(store.Path)}");
        Snap(w, Path.Combine(folder, "9-signed.png"));

        // The next Sign opens on the signature itself, not on an empty canvas.
        var again = new SignatureDialog { Owner = w };
        // The dialog is checked straight after construction, without being shown.
        say(again.Current == SignatureDialog.Mode.Saved && again.Shown.Count == 1,
            $"the next time, the window opens on the saved signature");
        again.Close();

        // And it goes the way it came: Delete takes the picked signature off the page and out
        // of the file, straight away, with no confirm behind it.
        say(w.Pages.DeletePicked() && new AnnotationStore(store.Path).Count == 0,
            "Delete takes the picked signature off the page and out of the file");
    }

    /// <summary>
    /// The pages surface end to end on a real window: the thumbnails show the copy's pages, the
    /// three picking gestures, the destructive verbs and their undo, an export and a move.
    /// </summary>
    private static async Task PagesCheck(MainWindow w, string folder, Action<bool, string> say)
    {
        // The edits work on a copy named pages.pdf, so the fixture itself is never changed.
        var fixture = FindFixture();
        if (fixture is null) { say(false, "pages: no fixtures/two-pages.pdf"); return; }
        var file = Path.Combine(folder, "pages.pdf");
        File.Copy(fixture, file, true);
        if (!w.Open(file)) { say(false, "pages: open a copy of two-pages.pdf"); return; }
        await Settled(w, 10000);
        var tab = w.ActiveTab;
        // Orientation() reads page sizes: L when wider than tall, otherwise P. The fixture reads
        // "PL".
        say(tab.Thumbs.Document?.PageCount == 2 && Orientation() == "PL", $"pages: the thumbnails show the copy's 2 pages, {Reading()}");

        // SELECT ALL picks every page, and the fine accelerators see the pick.
        tab.Thumbs.FocusThumbnails();
        // The thumbnails take focus first, so the keys below act on pages.
        Press(Key.A, ModifierKeys.Control);
        say(Picked() == "1,2", $"pages: Ctrl+A picks every page ({Picked()})");

        // DUPLICATE places a copy of each picked page straight after it, in one document change
        // and one undo step; the undo and the redo come off the keyboard.
        Press(Key.D, ModifierKeys.Control);
        // The expected "PLPL" with pages 3 and 4 picked means both copies land together after page
        // 2, in their original order.
        say(Orientation() == "PLPL" && Picked() == "3,4" && w.UndoName == "Duplicate Pages",
            $"pages: Ctrl+D duplicates both, the copies picked: {Reading()}");
        Press(Key.Z, ModifierKeys.Control);
        say(Orientation() == "PL", $"pages: undo takes both copies away in one step: {Reading()}");
        Press(Key.Y, ModifierKeys.Control);
        say(Orientation() == "PLPL", $"pages: redo puts them back: {Reading()}");

        // STAR a page, then pick two more ways: a plain click, and a Ctrl-click that takes one
        // page away. Page 2 keeps its star through all of it.
        tab.Thumbs.Click(1, PageSelection.Click.Plain);
        // The star goes on the picked page, index 1, which reads as page 2 because all readings
        // count from 1.
        w.PageAction(PageAction.Favorite);
        say(Stars() == "2" && StarsOnDisk() == "2", $"pages: page 2 starred ({Stars()}, on disk {StarsOnDisk()})");
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        tab.Thumbs.Click(1, PageSelection.Click.Extend);
        // Click takes zero-based indexes: 3 is page 4.
        tab.Thumbs.Click(3, PageSelection.Click.Toggle);
        say(Picked() == "1,2,4", $"pages: click 1, Shift-click 2, Ctrl-click 4 picks {Picked()}");
        // Toggling page 4 twice takes it away and puts it back, leaving the same pick.
        tab.Thumbs.Click(3, PageSelection.Click.Toggle);
        tab.Thumbs.Click(3, PageSelection.Click.Toggle);
        say(Picked() == "1,2,4", $"pages: Ctrl-click takes one away and adds it again ({Picked()})");

        // SHIFT+ARROW extends the pick from where the cursor is.
        tab.Thumbs.Click(1, PageSelection.Click.Plain);
        // Starting from page 2, two Shift+Down steps take in pages 3 and 4.
        Press(Key.Down, ModifierKeys.Shift);
        Press(Key.Down, ModifierKeys.Shift);
        say(Picked() == "2,3,4", $"pages: Shift+Down twice from page 2 picks {Picked()}");
        // The 1, 2, 4 pick is set up again so Delete has three pages to take.
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        tab.Thumbs.Click(1, PageSelection.Click.Extend);
        tab.Thumbs.Click(3, PageSelection.Click.Toggle);
        await Settled(w, 10000);
        Snap(w, Path.Combine(folder, "10-pages-picked.png"));

        // DELETE takes the pages out: the picks only, the stars with their pages, one step to
        // undo; undo brings page and star back and puts the pick back where it was.
        Press(Key.Delete, ModifierKeys.None);
        // Of "PLPL", deleting pages 1, 2 and 4 leaves only page 3, "P", and the star on page 2
        // goes with it.
        say(Orientation() == "P" && Stars() == "", $"pages: Delete takes all three away, the star with its page: {Reading()}");
        Press(Key.Z, ModifierKeys.Control);
        say(Orientation() == "PLPL" && Stars() == "2" && StarsOnDisk() == "2" && Picked() == "1,2,4",
            $"pages: one undo puts all three back, picked, with the star: {Reading()}");
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        tab.Thumbs.Click(1, PageSelection.Click.Extend); // pages 1-2 carry the star again
        // Pages 1 and 2, "PL" with the star on 2, go to the clipboard.
        Press(Key.C, ModifierKeys.Control);
        tab.Thumbs.Click(3, PageSelection.Click.Plain); // paste after page 4
        Press(Key.V, ModifierKeys.Control);
        // Pasted after page 4, the copies become pages 5 and 6, and the copy of page 2 carries its
        // star to page 6.
        say(Orientation() == "PLPLPL" && Picked() == "5,6" && Stars() == "2,6",
            $"pages: Ctrl+C on pages 1-2, Ctrl+V after page 4: the pasted pages keep their star: {Reading()}");
        await Settled(w, 10000);
        Snap(w, Path.Combine(folder, "11-pages-pasted.png"));
        Press(Key.Z, ModifierKeys.Control);
        say(Orientation() == "PLPL" && Stars() == "2", $"pages: undo takes both pasted pages away: {Reading()}");
        tab.Thumbs.Click(1, PageSelection.Click.Plain);
        tab.Thumbs.Click(2, PageSelection.Click.Extend);
        // DropAt takes a zero-based slot: 4 is after the last page. Moving pages 2 and 3 ("LP")
        // there leaves P, L, L, P, so the starred page 2 becomes page 3.
        tab.Thumbs.DropAt(4); // the drag: pages 2-3, dragged together to the end
        say(Orientation() == "PLLP" && Picked() == "3,4" && Stars() == "3",
            $"pages: pages 2-3 dragged together to the end, the star with its page: {Reading()}");
        Press(Key.Z, ModifierKeys.Control);
        // Undo also puts the pick back on pages 2 and 3.
        say(Orientation() == "PLPL" && Stars() == "2" && Picked() == "2,3", $"pages: undo moves them back: {Reading()}");

        // ROTATE pages 1 and 3 to landscape.
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        tab.Thumbs.Click(2, PageSelection.Click.Toggle);
        // Pages 1 and 3 are the portrait ones, so turning both makes all four landscape.
        Press(Key.R, ModifierKeys.Control);
        say(Orientation() == "LLLL", $"pages: Ctrl+R turns pages 1 and 3: {Reading()}");
        Press(Key.Z, ModifierKeys.Control);
        say(Orientation() == "PLPL", $"pages: undo turns both back: {Reading()}");

        // LOCK both: locked pages refuse the destructive verbs until they are unlocked.
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        tab.Thumbs.Click(1, PageSelection.Click.Extend);
        // The lock acts on the two picked pages.
        w.PageAction(PageAction.Lock);
        say(tab.Marks.Locked.Count == 2, $"pages: pages 1-2 locked ({tab.Marks.Locked.Count})");
        Press(Key.Delete, ModifierKeys.None);
        // Pages are unchanged, and the refusal text must mention "locked"; a null message counts
        // as empty.
        say(Orientation() == "PLPL" && (w.LastMessage ?? "").Contains("locked"), $"pages: Delete on locked pages is refused (\"{w.LastMessage}\")");
        // Locking is an undo step of its own.
        Press(Key.Z, ModifierKeys.Control);
        say(tab.Marks.Locked.Count == 0, "pages: undo takes both locks off");

        // CUT and PASTE move the picked pages, marks and all.
        tab.Thumbs.Click(2, PageSelection.Click.Plain);
        tab.Thumbs.Click(3, PageSelection.Click.Extend);
        // Cutting pages 3 and 4 ("PL") from "PLPL" leaves "PL".
        Press(Key.X, ModifierKeys.Control);
        say(Orientation() == "PL", $"pages: Ctrl+X cuts pages 3-4: {Reading()}");
        tab.Thumbs.Click(0, PageSelection.Click.Plain);
        Press(Key.V, ModifierKeys.Control);
        // Pasted after page 1: P, then the cut P and L, then L, with the pasted pages now 2 and 3.
        say(Orientation() == "PPLL" && Picked() == "2,3", $"pages: and Ctrl+V puts them after page 1: {Reading()}");
        Press(Key.Z, ModifierKeys.Control);
        Press(Key.Z, ModifierKeys.Control);
        say(Orientation() == "PLPL" && Stars() == "2", $"pages: two undos, the paste then the cut: {Reading()}");

        // EXPORT picked pages to a PDF of their own, source order preserved.
        var exported = Path.Combine(folder, "pages-export.pdf");
        // The export target is given up front, so the export writes to a known path.
        w.QuietExportPath = exported;
        tab.Thumbs.Click(1, PageSelection.Click.Plain);
        tab.Thumbs.Click(2, PageSelection.Click.Extend);
        var done = w.PageAction(PageAction.Export);
        string? export = null;
        if (done && File.Exists(exported))
        {
            using var doc = PdfDocument.Open(exported);
            // The exported file's own page sizes are read back; pages 2 and 3 of "PLPL" should
            // read "LP".
            export = new string(doc.PageSizes.Select(s => s.Width > s.Height ? 'L' : 'P').ToArray());
        }
        say(export == "LP", $"pages: pages 2-3 exported as a PDF of their own (\"{export}\")");

        // MOVE the picked pages to the start, and close.
        tab.Thumbs.Click(1, PageSelection.Click.Plain);
        tab.Thumbs.Click(2, PageSelection.Click.Extend);
        // Moving pages 2 and 3 ("LP") to index 0 gives "LPPL".
        w.Move(tab, w.PickedPages, 0);
        say(Orientation() == "LPPL", $"pages: Move to Start: {Reading()}");
        // Closing this tab leaves the first tab for Run's final check.
        w.CloseTab(tab);

        // The helpers read live state on each call; Orientation follows whichever document is
        // active.
        string Orientation() => new string(w.Document!.PageSizes.Select(s => s.Width > s.Height ? 'L' : 'P').ToArray());
        string Reading() => $"\"{Orientation()}\", picked {Picked()}, stars on {Stars()}";
        string Picked() => string.Join(",", w.PickedPages.Select(p => p + 1));
        string Stars() => string.Join(",", tab.Marks.Favorites.Select(p => p + 1));
        // A fresh store read from the marks file shows whether the star reached the disk.
        string StarsOnDisk() => string.Join(",", new AnnotationStore(tab.Marks.Path).Favorites.Select(p => p + 1));
        void Press(Key k, ModifierKeys m = ModifierKeys.None) => w.HandleKey(k, m);
    }

    /// <summary>Waits until the pages have settled, then for the window to draw; false when
    /// they have not settled within the given time.</summary>
    private static async Task<bool> Settled(MainWindow w, int ms)
    {
        // The deadline is fixed once, so the total wait never runs past ms, however many polls
        // happen.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            // Polling every 10 ms gives the timings a step of at least 10 ms, and no call returns
            // in under 10 ms.
            await Task.Delay(10);
            if (w.Pages.IsSettled)
            {
                // Once the pages report settled, the ContextIdle wait lets the pending render work
                // run, so the next screenshot or reading sees the drawn result.
                await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                return true;
            }
        }
        // Callers that ignore this result simply go on after the full wait.
        return false;
    }

    /// <summary>Saves a screenshot of the window's content as a PNG and returns the share of
    /// its pixels that are dark.</summary>
    private static double Snap(Window w, string path)
    {
        // The window's content must be a FrameworkElement, or this cast throws.
        var content = (FrameworkElement)w.Content;
        var dpi = VisualTreeHelper.GetDpi(w);
        // Sizes are turned into device pixels and truncated: 1000 units at 150% scale become 1500
        // pixels.
        var width = (int)(content.ActualWidth * dpi.DpiScaleX);
        var height = (int)(content.ActualHeight * dpi.DpiScaleY);
        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var area = new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight);
            // The window background is painted first, so areas the content leaves transparent come
            // out in the window's colour.
            dc.DrawRectangle(w.Background, null, area);
            // No stretching and top-left alignment draw the content at its own size from the
            // corner, pixel for pixel.
            var brush = new VisualBrush(content)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            };
            dc.DrawRectangle(brush, null, area);
        }
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
        // Pbgra32 has four bytes per pixel, so each row is width times four bytes.
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        long dark = 0;
        for (var n = 0; n < pixels.Length; n += 4)
        {
            // The bytes run blue, green, red, alpha; a pixel is dark when all three colours are
            // below 60, whatever its alpha.
            if (pixels[n] < 60 && pixels[n + 1] < 60 && pixels[n + 2] < 60) dark++;
        }
        // For example, 2000 dark pixels out of 1,000,000 give 0.002.
        return (double)dark / (width * height);
    }

    /// <summary>Looks for fixtures/two-pages.pdf in the app's folder and each folder above it.</summary>
    private static string? FindFixture()
    {
        // The walk climbs from the app's folder to the root, so the nearest fixtures folder wins,
        // and null means none was found on the way up.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "fixtures", "two-pages.pdf");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
