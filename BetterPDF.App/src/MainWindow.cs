/*
 * Builds the window in code and keeps one DocumentTab per open document, with the active one on
 * screen. Select swaps the active tab's PageView and thumbnails into place and restores its find
 * text; ViewChanged then brings the scroll bars and status labels in line with the pages. Opening
 * a file fills the empty active tab or adds a tab after it. StartIndexing then reads every page's
 * text on a worker thread into a TextIndex, and RunFind searches that index again as pages arrive.
 * Keys pass from OnKey to HandleKey, which turns them into tab, find, page-edit, zoom and scroll
 * actions.
 */
using BetterPDF.Core;
using BetterPDF.Engine;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Rect = BetterPDF.Core.Rect;

namespace BetterPDF.App;

/// <summary>The window: menu, tab strip, find bar, thumbnails and pages, and the status line.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tabs in strip order. AddTab inserts at a given place, and CloseTab never removes the last
    /// tab.
    /// </summary>
    readonly List<DocumentTab> tabs = new();   // the first is always here
    /// <summary>
    /// The tab whose pages, thumbnails and find results are shown. It is assigned only in the
    /// constructor and in Select, and most members below read through it.
    /// </summary>
    DocumentTab active;
    /// <summary>
    /// Holds the active PageView in row 0, column 0, with the vertical bar beside it and the
    /// horizontal bar below it.
    /// </summary>
    readonly Grid view = new();
    /// <summary>
    /// Select sets its child to the active tab's thumbnails.
    /// </summary>
    readonly Border thumbHost = new() { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 1, 0) };
    readonly StackPanel tabRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// The window draws the scroll bars itself rather than the PageView. Their ValueChanged
    /// handlers scroll the pages, and ViewChanged writes the pages' offsets back into them.
    /// </summary>
    readonly ScrollBar vbar = new() { Orientation = Orientation.Vertical };
    readonly ScrollBar hbar = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock pageLabel = new(), shareLabel = new() { TextAlignment = TextAlignment.Center },
        zoomLabel = new() { TextAlignment = TextAlignment.Right };
    readonly Border findBar;
    readonly TextBox findBox = new() { Width = 260, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock findCount = new() { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        Foreground = Brushes.DimGray };
    /// <summary>
    /// Set while the code itself writes to the scroll bars or the find box. The change handlers
    /// then do not turn that write into a scroll or a new search.
    /// </summary>
    bool syncingBars, syncingFind;
    /// <summary>
    /// The tab whose title is being edited in the strip, and the text box for it. Both are null
    /// otherwise, and EndRename clears them together.
    /// </summary>
    DocumentTab? renaming;
    TextBox? renameBox;

    /// <summary>
    /// The most undo steps one tab keeps. Past this, Remember drops the oldest.
    /// </summary>
    const int UndoSteps = 30;

    public PageView Pages => active.Pages;
    TextIndex? index => active.Index;
    /// <summary>
    /// Hits and the current hit index are stored on the tab, so each tab keeps its own results
    /// while another is shown. -1 means there is no current hit.
    /// </summary>
    List<TextMatch> hits { get => active.Hits; set => active.Hits = value; }
    int hitAt { get => active.HitAt; set => active.HitAt = value; }

    public IReadOnlyList<DocumentTab> Tabs => tabs;
    public DocumentTab ActiveTab => active;
    public PdfDocument? Document => Pages.Document;
    public string FindStatus => findCount.Text;

    public MainWindow()
    {
        Title = "BetterPDF"; Width = 1000; Height = 900; AllowDrop = true;
        Background = new SolidColorBrush(Color.FromRgb(243, 243, 243));

        view.ColumnDefinitions.Add(new ColumnDefinition());
        view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        view.RowDefinitions.Add(new RowDefinition());
        view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(vbar, 1); view.Children.Add(vbar);
        Grid.SetRow(hbar, 1); view.Children.Add(hbar);
        // While ViewChanged is setting the bar, the guard stops its value from going back to the
        // pages as a scroll.
        vbar.ValueChanged += (_, e) => { if (!syncingBars) Pages.ScrollTo(Pages.OffsetX, e.NewValue); };
        hbar.ValueChanged += (_, e) => { if (!syncingBars) Pages.ScrollTo(e.NewValue, Pages.OffsetY); };

        var status = new Grid { Height = 24, Background = new SolidColorBrush(Color.FromRgb(236, 236, 236)) };
        // Three equal columns: the page number, the share of the document, and the zoom.
        for (int c = 0; c < 3; c++) status.ColumnDefinitions.Add(new ColumnDefinition());
        foreach ((TextBlock label, int c) in new[] { (pageLabel, 0), (shareLabel, 1), (zoomLabel, 2) })
        {
            label.Margin = new Thickness(12, 4, 12, 4);
            label.FontSize = 12;
            label.Foreground = Brushes.DimGray;
            Grid.SetColumn(label, c);
            status.Children.Add(label);
        }
        findBar = new Border
        {
            Visibility = Visibility.Collapsed, Padding = new Thickness(8, 6, 8, 6),
            BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Row(Label("Find"), findBox, findCount, Button("Previous", () => Step(-1)), Button("Next", () => Step(1)), Button("Done", HideFind)),
        };
        // Typing runs a search at once. The guard stops Select from running one when it puts a
        // tab's saved text back.
        findBox.TextChanged += (_, _) => { if (!syncingFind) RunFind(); };
        findBox.PreviewKeyDown += (_, e) =>
        {
            // Enter goes to the next match and Shift+Enter to the previous one. Both keys are
            // marked handled so the box does nothing more with them.
            if (e.Key == Key.Enter) { Step(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { HideFind(); e.Handled = true; }
        };

        // the tab strip, with the + on its right
        var tabBar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(230, 230, 230)) };
        var plus = new Button
        {
            Content = "+", ToolTip = "New Tab (Ctrl+T)", Width = 28,
            Margin = new Thickness(2, 3, 4, 3), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), FontSize = 15,
        };
        // The new tab goes right after the active one.
        plus.Click += (_, _) => NewTab();
        DockPanel.SetDock(plus, Dock.Right);
        tabBar.Children.Add(plus);
        tabBar.Children.Add(new ScrollViewer
        {
            Content = tabRow, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        var menu = BuildMenu();
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(tabBar, Dock.Top);
        DockPanel.SetDock(findBar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(thumbHost, Dock.Left);
        // Children docked Top stack downward in the order they are added. The last child, the
        // inner panel of thumbnails and pages, fills the space that is left.
        Content = new DockPanel
        {
            Children =
            {
                menu,
                tabBar,
                findBar,
                status,
                new DockPanel { Children = { thumbHost, view } },
            },
        };
        // Each dropped file goes through Open, so a file that is already open only brings its tab
        // forward.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) foreach (var p in paths) Open(p); };
        PreviewKeyDown += OnKey;
        // Every tab's document is closed when the window closes.
        Closed += (_, _) => { foreach (var t in tabs) t.Close(false); };

        active = AddTab();  // the first tab, here before anything opens
        // Selecting it builds the strip, the view and the status line for the empty window.
        Select(active);
    }

    /// <summary>A new tab, after 'at' in the row (last when negative).</summary>
    DocumentTab AddTab(int at = -1)
    {
        var tab = new DocumentTab();
        // These handlers act only when their tab is the active one. The window's bars, labels,
        // menus and find state all belong to the active tab.
        tab.Pages.ViewChanged += () => { if (tab == active) ViewChanged(); };
        tab.Pages.SignatureDoubleClicked += a => { if (tab == active) ChangeSignature(a); };
        // a press on the page lets go of the thumbnails' selection
        tab.Pages.PreviewMouseDown += (_, _) => tab.Thumbs.Engaged = false;
        tab.Thumbs.PageClicked += p => { if (tab == active) tab.Pages.GoTo(p); };
        tab.Thumbs.Dropped += (ps, to) => { if (tab == active) Move(tab, ps, to); };
        // Returning null gives a tab that is not shown no menu.
        tab.Thumbs.MenuFor = () => tab == active ? PageMenu() : null;
        // With tabs A, B, C and at = 1, the new tab goes between A and B. A negative value appends
        // it.
        tabs.Insert(at < 0 ? tabs.Count : at, tab);
        return tab;
    }

    /// <summary>Makes a tab the one shown: its strip, its pages, its thumbnails, its zoom.</summary>
    public void Select(DocumentTab t)
    {
        // A tab that has already been removed is ignored.
        if (!tabs.Contains(t)) return;
        // The tab being left keeps what was in the find box, so it can be put back when that tab
        // is shown again.
        if (active != t) active.FindText = findBox.Text;
        active = t;
        // only the active tab's pages stay in the view
        foreach (var p in view.Children.OfType<PageView>().Where(p => p != t.Pages).ToList()) view.Children.Remove(p);
        // Inserted at index 0, so the scroll bars, which come later among the grid's children,
        // draw over it.
        if (!view.Children.Contains(t.Pages)) view.Children.Insert(0, t.Pages);
        thumbHost.Child = t.Thumbs;
        // Setting Text raises TextChanged. The guard keeps that from starting a search here; the
        // count is cleared and set below instead.
        syncingFind = true; findBox.Text = t.FindText; syncingFind = false;
        findCount.Text = "";
        // While the bar is open, a tab that still has a current hit shows it without scrolling.
        // Otherwise the search runs again and keeps its place.
        if (findBar.Visibility == Visibility.Visible)
        {
            if (t.Hits.Count > 0 && t.HitAt >= 0) ShowHit(false);
            else RunFind(true);
        }
        Title = t.Path == null ? "BetterPDF" : t.Title + " – BetterPDF";
        DrawTabs();
        ViewChanged();
        // Focus goes to the pages unless the user is typing in the find box.
        if (!findBox.IsKeyboardFocusWithin) t.Pages.Focus();
    }

    public void NewTab() => Select(AddTab(tabs.IndexOf(active) + 1));

    public void StepTab(int by)
    {
        // Wraps both ways. With three tabs and the first active, by = -1 gives (0 - 1 + 3) % 3 =
        // 2, the last tab. Nothing happens with a single tab.
        if (tabs.Count > 1) Select(tabs[(tabs.IndexOf(active) + by + tabs.Count) % tabs.Count]);
    }

    /// <summary>Rebuilds the strip: a title and a close box per tab, the one showing in blue.</summary>
    void DrawTabs()
    {
        // Every call rebuilds all the tab borders and their handlers from scratch. This runs on
        // each select, rename start and rename end.
        tabRow.Children.Clear();
        var blue = new SolidColorBrush(Color.FromRgb(0, 103, 192));   // the one being looked at
        foreach (var t in tabs)
        {
            bool shown = t == active;
            UIElement name = new TextBlock
            {
                Text = t.Title, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = shown ? Brushes.White : Brushes.DimGray,
                FontWeight = shown ? FontWeights.SemiBold : FontWeights.Normal,
            };
            if (t == renaming)  // the title is a text box: name it and press return
            {
                var box = new TextBox
                {
                    Text = t.Title, MinWidth = 140, MaxWidth = 320, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(1, 0, 1, 0),
                };
                // Escape drops the typed name, and Return keeps it.
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape) { EndRename(false); e.Handled = true; }
                    else if (e.Key == Key.Return) { EndRename(true); e.Handled = true; }
                };
                // Clicking away also keeps the typed name.
                box.LostKeyboardFocus += (_, _) => EndRename(true);
                box.Loaded += (_, _) =>   // the name, without the extension, selected
                {
                    box.Focus();
                    // For "report.pdf" this selects the first 6 characters, so typing replaces the
                    // name and leaves ".pdf".
                    box.Select(0, Path.GetFileNameWithoutExtension(t.Title).Length);
                };
                // Kept so that OnKey leaves keys to the box and EndRename can read its text.
                renameBox = box; name = box;
            }

            var close = new Button
            {
                Content = "✕", ToolTip = "Close Tab (Ctrl+W)", FontSize = 10, Width = 18, Height = 18,
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = shown ? Brushes.White : Brushes.DimGray,
            };
            close.Click += (_, e) => { CloseTab(t); e.Handled = true; };

            var tab = new Border
            {
                Background = shown ? blue : Brushes.Transparent, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 4, 6, 4), Margin = new Thickness(4, 3, 0, 3),
                Child = Row(name, close), ToolTip = t.Path ?? "New Tab", Cursor = Cursors.Hand,
            };
            tab.MouseLeftButtonUp += (_, _) => { if (t != renaming) Select(t); };   // while a title is being typed, the click only leaves it
            tab.MouseLeftButtonDown += (_, e) =>   // double-click the title, type, return
            { if (e.ClickCount == 2 && t != renaming) { BeginRename(t); e.Handled = true; } };
            // A middle click closes the tab.
            tab.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) CloseTab(t); };
            // Only tabs that are not shown get hover shading; the shown tab keeps its blue.
            if (!shown)
            {
                tab.MouseEnter += (_, _) => tab.Background = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0));
                tab.MouseLeave += (_, _) => tab.Background = Brushes.Transparent;
            }
            tabRow.Children.Add(tab);
        }
    }

    static MenuItem Submenu(string header, params Control[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var i in items) menu.Items.Add(i);
        return menu;
    }

    /// <summary>
    /// InputGestureText only shows the key in the menu. The keys themselves work through HandleKey.
    /// </summary>
    static MenuItem Item(string header, string gesture, Action act)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture };
        item.Click += (_, _) => act();
        return item;
    }

    static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };

    static Button Button(string text, Action act)
    {
        var b = new Button { Content = text, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
        b.Click += (_, _) => act();
        return b;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // while a title is being typed, its keys belong to the box
        if (renameBox is { } r && r.IsKeyboardFocusWithin) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
        // Ctrl+Alt+Left arrives here as Left.
        if (HandleKey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers)) e.Handled = true;
    }

    /// <summary>The keys: Ctrl with the command keys, F3 for the next match, the thumbnails' keys, scrolling, Escape.</summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        bool ctrl = mods.HasFlag(ModifierKeys.Control), shift = mods.HasFlag(ModifierKeys.Shift), alt = mods.HasFlag(ModifierKeys.Alt);
        bool box = findBox.IsKeyboardFocusWithin;    // page edits must not cut the words being typed
        // Thumbnail keys apply only when the thumbnails hold the selection, the find box does not
        // have focus and a document is open.
        bool engaged = active.Thumbs.Engaged && !box && active.Document != null;
        // Ctrl combinations are tried first, then F3 alone. The first table that gives an action
        // wins, which matters because Left, Right, Delete and Escape also appear in the tables
        // below. Z and Y are left alone while the find box has focus, so the box keeps its own
        // undo.
        Action? edit = ctrl ? key switch
        {
            Key.Tab => () => StepTab(shift ? -1 : 1),
            Key.PageUp => () => StepTab(-1),
            Key.PageDown => () => StepTab(1),
            Key.Left when alt => () => StepTab(-1),
            Key.Right when alt => () => StepTab(1),
            Key.O => OpenDialog,
            Key.T => NewTab,
            Key.W or Key.F4 => () => CloseTab(active),
            Key.F => ShowFind,
            Key.D6 or Key.NumPad6 => Sign,
            Key.Z when !box => () => { if (shift) RedoPages(); else UndoPages(); },
            Key.Y when !box => () => RedoPages(),
            Key.A when engaged => () => active.Thumbs.SelectAll(),
            Key.C when engaged => () => PageAction(BetterPDF.App.PageAction.Copy),
            Key.X when engaged => () => PageAction(BetterPDF.App.PageAction.Cut),
            Key.V when engaged => () => PageAction(BetterPDF.App.PageAction.Paste),
            Key.D when engaged => () => PageAction(BetterPDF.App.PageAction.Duplicate),
            Key.L when engaged => () => PageAction(BetterPDF.App.PageAction.RotateLeft),
            Key.R when engaged => () => PageAction(BetterPDF.App.PageAction.RotateRight),
            Key.OemPlus or Key.Add => () => Pages.ZoomTo(Pages.Zoom * 1.25),
            Key.OemMinus or Key.Subtract => () => Pages.ZoomTo(Pages.Zoom / 1.25),
            Key.D0 or Key.NumPad0 => () => Pages.ActualSize(),
            Key.D1 => () => Pages.FitWidth(),
            Key.D2 => () => Pages.FitPage(),
            _ => null,
        } : key == Key.F3 ? () => Step(shift ? -1 : 1) : null;

        if (edit == null && engaged && !ctrl)   // the marked thumbnails are what these keys are about, wherever the focus is
            edit = key switch
            {
                Key.Left or Key.Up => () => active.Thumbs.Step(-1, shift),
                Key.Right or Key.Down => () => active.Thumbs.Step(1, shift),
                Key.Delete or Key.Back => () => PageAction(BetterPDF.App.PageAction.Delete),
                Key.Escape => active.Thumbs.CancelDrag,
                _ => null,
            };

        // Otherwise plain keys scroll the pages, except while the find box has focus, where they
        // edit the text.
        if (edit == null && !findBox.IsKeyboardFocusWithin && !ctrl)
        {
            // A page scroll moves one screen less 40 pixels of overlap, and at least 40. With
            // pages 700 high that is 660.
            double screen = Math.Max(40, Pages.ActualHeight - 40);
            // The first arm takes Space only without Shift, so Shift+Space falls to the second arm
            // and scrolls up. End asks for the largest offset. Delete and Escape act on
            // Pages.Picked only when it is set.
            edit = key switch
            {
                Key.Down => () => Pages.ScrollBy(0, 48),
                Key.Up => () => Pages.ScrollBy(0, -48),
                Key.Right => () => Pages.ScrollBy(48, 0),
                Key.Left => () => Pages.ScrollBy(-48, 0),
                Key.PageDown or Key.Space when !shift => () => Pages.ScrollBy(0, screen),
                Key.Space or Key.PageUp => () => Pages.ScrollBy(0, -screen),
                Key.Home => () => Pages.ScrollTo(Pages.OffsetX, 0),
                Key.End => () => Pages.ScrollTo(Pages.OffsetX, double.MaxValue),
                Key.Delete or Key.Back when Pages.Picked != null => () => Pages.DeletePicked(),
                Key.Escape when Pages.Picked != null => () => { Pages.Picked = null; Pages.InvalidateVisual(); },
                _ => null,
            };
        }
        // False makes OnKey leave the key unhandled for the control that has focus.
        if (edit == null) return false;
        edit();
        return true;
    }

    public void Sign()
    {
        if (Document == null) return;
        var dialog = new SignatureDialog { Owner = this };
        // A cancelled dialog, or one that returns no Png, stops here.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        if (dialog.Png is not { } png) return;
        SignatureImages.Save(png);   // kept for later use
        // the signature is dropped onto the page, where it can be dragged about
        Pages.PlaceSignature(png);
        Pages.Focus();
    }

    /// <summary>A double-click on one already placed: change the signature in it, in its place and size.</summary>
    void ChangeSignature(Annotation a)
    {
        // Replacing gives the dialog the image already in the annotation.
        var dialog = new SignatureDialog { Owner = this, Replacing = a.Image };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        if (dialog.Png is not { } png) return;
        SignatureImages.Save(png);
        Pages.SwapSignature(a, png);
        Pages.Focus();
    }

    void OpenDialog()
    {
        // Each Open selects its tab. Several files chosen together therefore land in the order
        // chosen, each after the one before.
        var dialog = new OpenFileDialog { Filter = "PDF documents (*.pdf)|*.pdf|All files (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            foreach (var path in dialog.FileNames) Open(path);
    }

    /// <summary>
    /// Opens a file: a window with no file yet takes the file, and one showing a file gets a new tab
    /// after the one being looked at. The one already open is shown instead.
    /// Returns true if the file is open.
    /// </summary>
    public bool Open(string path, string? password = null)
    {
        // A tab for which Shows(path) is true is brought forward instead of opening the file
        // twice.
        var already = tabs.FirstOrDefault(t => t.Shows(path));
        if (already != null) { Select(already); return true; }
        PdfDocument doc;
        try { doc = PdfDocument.Open(path, password); }
        catch (PdfPasswordException)
        {
            // The prompt is told whether a password has already been tried. The call then repeats
            // with the typed password until the file opens or the prompt returns null.
            var typed = PasswordPrompt.Ask(this, Path.GetFileName(path), password != null);
            return typed != null && Open(path, typed);
        }
        catch (Exception e) when (e is PdfOpenException or IOException)
        {
            MessageBox.Show(this, e.Message, "BetterPDF can't open this file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // An active tab with no document is reused. Otherwise a new tab goes right after the
        // active one.
        var t = active.Document == null ? active : AddTab(tabs.IndexOf(active) + 1);
        Select(t);   // so the find bar and the page showing at its place belong to it
        t.Show(doc, path, password);
        Select(t);   // and the zoom, whatever the one it opened in was showing
        Log.Write($"opened {Path.GetFileName(path)}: {doc.PageCount} pages, tab {tabs.IndexOf(t) + 1} of {tabs.Count}");
        // Find over the new document works as StartIndexing fills its index.
        StartIndexing(t);
        return true;
    }

    // Finding text in a PDF means decoding every page: so it is done once, on a thread of its own,
    // and Find works over the text held afterwards.
    void StartIndexing(DocumentTab tab)
    {
        var doc = tab.Document!;
        // The token source stays on the tab. Cancelling it ends the loop between pages.
        var cts = new CancellationTokenSource();
        tab.Indexing = cts;
        // The index is put on the tab before any text is read, so a search can run over the pages
        // read so far.
        var idx = new TextIndex(doc.PageCount); tab.Index = idx;
        _ = Task.Run(() =>
        {
            var time = System.Diagnostics.Stopwatch.StartNew();
            int page = 0;
            try
            {
                for (; page < doc.PageCount && !cts.IsCancellationRequested; page++)
                {
                    idx.Set(page, doc.PageText(page));
                    // After every 50th page (pages 49, 99, …), an open search runs again on the UI
                    // thread, so matches grow while reading goes on. This happens only while the
                    // tab is still the one shown.
                    if (page % 50 == 49) Dispatcher.BeginInvoke(() => { if (tab == active) RefreshFindIfOpen(); });
                }
                // A last refresh runs once the loop ends, whether it finished or was cancelled.
                Dispatcher.BeginInvoke(() => { if (tab == active) RefreshFindIfOpen(); });
                Log.Write($"text of {page} pages read in {time.ElapsedMilliseconds} ms");
            }
            catch (ObjectDisposedException) { }   // the document was closed while it was being read
            catch (Exception e) { Log.Write($"reading text stopped at page {page + 1} after {time.ElapsedMilliseconds} ms: {e}"); }
        });
    }

    /// <summary>Waits, on the dispatcher, until the text of the open document has been read: it is what
    /// Find works over. Returns at once when it is already, and gives up at the end of the time given.</summary>
    public async Task<bool> WaitForTextAsync(TimeSpan limit)
    {
        var until = DateTime.UtcNow + limit;
        // Polls every 20 ms. The result is false if there is no index or if the limit passes
        // before every page has been read.
        while (index is { } i && i.Loaded < i.PageCount && DateTime.UtcNow < until)
            await Task.Delay(20);
        return index is { } j && j.Loaded == j.PageCount;
    }

    // Find: incremental, so the first match appears while the rest of the file is still being read.

    public void ShowFind()
    {
        findBar.Visibility = Visibility.Visible;
        // The old text is selected, so typing replaces the last search.
        findBox.Focus(); findBox.SelectAll();
    }

    void HideFind()
    {
        findBar.Visibility = Visibility.Collapsed;
        // Every tab's hits are cleared, not only the active tab's, so no tab shows highlights once
        // the bar is closed.
        foreach (var t in tabs)
        {
            t.Hits = new List<TextMatch>(); t.HitAt = -1;
            t.Pages.ShowHits(new(), null);
        }
        findCount.Text = "";
        Pages.Focus();
    }

    /// <summary>Run the search again as the text read catches up with the file.</summary>
    void RefreshFindIfOpen()
    {
        // Reached from the dispatcher posts of the reading thread. keepPlace stops the view from
        // jumping to the match each time.
        if (findBar.Visibility == Visibility.Visible && findBox.Text.Length > 0) RunFind(true);
    }

    /// <summary>What Ctrl+F followed by typing the text does.</summary>
    public void Find(string text)
    {
        // Setting Text runs a search through TextChanged only when the text changes. The explicit
        // call makes sure a search runs either way.
        ShowFind();
        findBox.Text = text;
        RunFind();
    }

    /// <summary>How many matches are showing.</summary>
    public int HitCount => hits.Count;

    void RunFind(bool keepPlace = false)
    {
        // Nothing happens until both a document and its index exist.
        if (index == null || Pages.Document == null) return;
        // The current hit is remembered so that a rerun can stay on it.
        var before = hitAt >= 0 && hitAt < hits.Count ? (TextMatch?)hits[hitAt] : null;
        // Results are capped at 50000 matches.
        hits = index.Search(findBox.Text, 50000);
        if (hits.Count == 0)
        {
            hitAt = -1;
            // Empty text clears the count. No match while pages are still being read shows
            // "Reading…", because later pages may still match.
            findCount.Text = findBox.Text.Trim().Length == 0 ? "" : index.Loaded < index.PageCount ? "Reading…" : "Not found";
            Pages.ShowHits(new(), null);
            return;
        }
        // keep the place of the match showing, or else start at the page showing
        int page = Pages.CurrentPage;
        // With keepPlace, the first match at or after the old one, by page and then by position,
        // is chosen. Otherwise it is the first match at or after the page in view. FindIndex gives
        // -1 when none follows, and Max turns that into 0. Example: viewing page 7 with matches on
        // pages 2 and 9 picks the one on 9; viewing page 10 picks the one on 2.
        hitAt = keepPlace && before is { } b
            ? Math.Max(0, hits.FindIndex(h => h.Page > b.Page || (h.Page == b.Page && h.Location >= b.Location)))
            : Math.Max(0, hits.FindIndex(h => h.Page >= page));
        // A new search scrolls to the match; a refresh leaves the view where it is.
        ShowHit(!keepPlace);
    }

    void Step(int by)
    {
        // With no matches, Next and Previous only open the find bar.
        if (hits.Count == 0) { if (findBar.Visibility != Visibility.Visible) ShowFind(); return; }
        // Wraps around: at match 0 of 5, Previous gives (0 - 1 + 5) % 5 = 4.
        hitAt = (hitAt + by + hits.Count) % hits.Count;
        ShowHit(true);
    }

    void ShowHit(bool reveal)
    {
        var doc = Pages.Document!;
        // Shown one-based with thousands separators, for example "3 of 1,204".
        findCount.Text = $"{hitAt + 1:N0} of {hits.Count:N0}";
        var current = hits[hitAt];

        // Only the matches on nearby pages are worked out: the count above is already right.
        var all = new Dictionary<int, List<Rect>>();
        // Rectangles are worked out only for matches within three pages of the current one, and
        // for at most 2000 of them. Each one costs a TextRects call on the document.
        foreach (var m in hits.Where(h => Math.Abs(h.Page - current.Page) <= 3).Take(2000))
        {
            if (!all.TryGetValue(m.Page, out var list)) all[m.Page] = list = new List<Rect>();
            list.AddRange(doc.TextRects(m.Page, m.Location, m.Length));
        }
        var here = doc.TextRects(current.Page, current.Location, current.Length);
        // If the match has no rectangles, no current highlight is drawn, and Reveal gets a 1-by-1
        // rectangle at the page origin.
        var hit = here.Count > 0 ? here[0] : new(0, 0, 1, 1);
        Pages.ShowHits(all, here.Count > 0 ? (current.Page, hit) : null);
        if (reveal) Pages.Reveal(current.Page, hit);
    }

    /// <summary>Brings the scroll bars, the thumbnails and the status line in line with the pages.</summary>
    void ViewChanged()
    {
        // The guard stops the bars' ValueChanged handlers from scrolling the pages while the bars
        // are set.
        syncingBars = true;
        // Maximum is the content size less the viewport. Content 5000 high in a 900 view gives a
        // range of 0 to 4100. A bar whose maximum is 0 is hidden.
        vbar.Maximum = Math.Max(0, Pages.ContentHeight - Pages.ActualHeight);
        vbar.ViewportSize = Pages.ActualHeight;
        vbar.LargeChange = Math.Max(1, Pages.ActualHeight - 40);
        vbar.SmallChange = 48;
        vbar.Value = Pages.OffsetY;
        vbar.Visibility = vbar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        hbar.Maximum = Math.Max(0, Pages.ContentWidth - Pages.ActualWidth);
        hbar.ViewportSize = Pages.ActualWidth;
        hbar.LargeChange = Math.Max(1, Pages.ActualWidth - 40);
        hbar.SmallChange = 48;
        hbar.Value = Pages.OffsetX;
        hbar.Visibility = hbar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        syncingBars = false;

        // The thumbnails scroll to keep the current page in sight.
        if (Pages.Document != null) active.Thumbs.Follow(Pages.CurrentPage);
        if (Pages.Document is { } doc)
        {
            pageLabel.Text = $"Page {Pages.CurrentPage + 1:N0} of {doc.PageCount:N0}";
            shareLabel.Text = $"{Math.Round(Pages.Fraction * 100):0}% of the document";
            zoomLabel.Text = $"Zoom {Math.Round(Pages.Zoom * 100):0}%";
        }
        else
        {
            pageLabel.Text = "Open a PDF, or drop one here";
            shareLabel.Text = zoomLabel.Text = "";
        }
    }
}
