/*
 * Builds the menu bar in code from the Submenu and Item helpers. Each entry calls the same methods
 * that HandleKey reaches for its keys. The gesture text only labels entries, since WPF's
 * InputGestureText binds no key. An underscore in a header marks the letter used with Alt.
 */
using BetterPDF.Core;
using BetterPDF.Engine;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BetterPDF.App;

// The menu bar, built in code.
public sealed partial class MainWindow
{
    /// <summary>The menu bar: File, Edit, Page, View, Help.</summary>
    Menu BuildMenu()
    {
        var bar = new Menu { Background = Brushes.Transparent, Padding = new Thickness(4, 2, 4, 2) };
        bar.Items.Add(Submenu("_File",
            Item("_New Tab", "Ctrl+T", NewTab),
            Item("_Open…", "Ctrl+O", OpenDialog),
            Item("_Close Tab", "Ctrl+W", () => CloseTab(active)),
            new Separator(),
            Item("E_xit", "Alt+F4", Close)));
        // Undo and Redo are wrapped in lambdas because they return bool and Item takes an Action.
        bar.Items.Add(Submenu("_Edit",
            Item("_Find…", "Ctrl+F", ShowFind),
            Item("Find _Next", "F3", () => Step(1)),
            Item("Find _Previous", "Shift+F3", () => Step(-1)),
            new Separator(),
            Item("_Undo", "Ctrl+Z", () => UndoPages()),
            Item("_Redo", "Ctrl+Y", () => RedoPages()),
            new Separator(),
            Item("_Sign…", "Ctrl+6", Sign)));
        // Page commands go through PageAction, which does nothing without a document on disk and
        // at least one valid page.
        bar.Items.Add(Submenu("_Page",
            Item("Add to / Remove from _Favorites", "", () => PageAction(BetterPDF.App.PageAction.Favorite)),
            Item("_Lock / Unlock", "", () => PageAction(BetterPDF.App.PageAction.Lock)),
            new Separator(),
            Item("Rotate _Left", "Ctrl+L", () => PageAction(BetterPDF.App.PageAction.RotateLeft)),
            Item("Rotate _Right", "Ctrl+R", () => PageAction(BetterPDF.App.PageAction.RotateRight)),
            Item("_Duplicate", "Ctrl+D", () => PageAction(BetterPDF.App.PageAction.Duplicate)),
            Item("Move to _Start", "", () => PageAction(BetterPDF.App.PageAction.MoveToStart)),
            Item("Move to _End", "", () => PageAction(BetterPDF.App.PageAction.MoveToEnd)),
            new Separator(),
            Item("_Copy Pages", "", () => PageAction(BetterPDF.App.PageAction.Copy)),
            Item("Cu_t Pages", "", () => PageAction(BetterPDF.App.PageAction.Cut)),
            Item("_Paste Pages", "", () => PageAction(BetterPDF.App.PageAction.Paste)),
            Item("E_xport Pages…", "", () => PageAction(BetterPDF.App.PageAction.Export)),
            new Separator(),
            Item("Delete Pages", "", () => PageAction(BetterPDF.App.PageAction.Delete)),
            new Separator(),
            Item("Select _All Pages", "", () => { active.Thumbs.SelectAll(); active.Thumbs.FocusThumbnails(); })));
        // View commands act on the active tab's pages. Each zoom step multiplies or divides by
        // 1.25.
        bar.Items.Add(Submenu("_View",
            Item("Zoom _In", "Ctrl+=", () => Pages.ZoomTo(Pages.Zoom * 1.25)),
            Item("Zoom _Out", "Ctrl+-", () => Pages.ZoomTo(Pages.Zoom / 1.25)),
            Item("_Actual Size", "Ctrl+0", () => Pages.ActualSize()),
            Item("Fit _Width", "Ctrl+1", () => Pages.FitWidth()),
            Item("Fit to _Window", "Ctrl+2", () => Pages.FitPage()),
            new Separator(),
            Item("One Page After Another", "", () => Pages.SetColumns(1)),
            Item("Two Pages Side by Side", "", () => Pages.SetColumns(2)),
            Item("Three Pages Side by Side", "", () => Pages.SetColumns(3)),
            new Separator(),
            Item("Show Ne_xt Tab", "Ctrl+Alt+Right", () => StepTab(1)),
            Item("Show Pre_vious Tab", "Ctrl+Alt+Left", () => StepTab(-1))));
        // Help comes last, with the updater in it.
        bar.Items.Add(Submenu("_Help",
            Item("Check for _Updates…", "", () => Updates.CheckAndAsk(this)),
            new Separator(),
            Item("Visit docviewer.example", "", () => Process.Start(new ProcessStartInfo("https://docviewer.example") { UseShellExecute = true })),
            Item("About BetterPDF", "", () => MessageBox.Show(this, "BetterPDF for Windows\n" + Version.Line, "About BetterPDF"))));
        // Help is added last, after View.
        return bar;
    }
}
