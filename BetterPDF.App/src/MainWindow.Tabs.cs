/*
 * Renames the shown document's file from the tab strip, and closes tabs. BeginRename turns a title
 * into a text box by setting renaming and redrawing the strip. EndRename reads the box and calls
 * Rename, which cleans up the name, closes the document, moves the file and its markup file, and
 * reopens the tab at its old zoom and place. CloseTab removes a tab but always leaves one.
 */
using BetterPDF.Engine;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BetterPDF.App;

// The tab strip: renaming a tab's file and closing tabs.
public sealed partial class MainWindow
{
    /// <summary>Inline title editing: double-click a tab title, type the name, return.</summary>
    public void BeginRename(DocumentTab t)
    {
        if (t.Path == null) return;                 // a tab with no file has nothing to rename
        if (active != t) Select(t);
        renaming = t; DrawTabs();
    }

    public bool Renaming => renaming != null;

    /// <summary>Escape: put the name back the way it was.</summary>
    public void CancelRename() => EndRename(commit: false);

    void EndRename(bool commit)
    {
        // Both fields are cleared before the strip is redrawn. A second call, such as the one
        // raised when the box loses focus as it goes, returns here.
        if (renaming is not { } t || renameBox is not { } box) return;
        renaming = null; renameBox = null;
        var typed = box.Text;
        DrawTabs();
        if (commit && typed != t.Title) Rename(t, typed);
        t.Pages.Focus();
    }

    /// <summary>Renames the tab's file in its folder: the tab shows the file again under its new name.</summary>
    public bool Rename(DocumentTab t, string typed)
    {
        bool Refuse(string why)
        {
            MessageBox.Show(this, why, "“" + t.Title + "” could not be renamed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        string? path = t.Path;
        if (path == null || t.Document == null) return false;
        string folder = Path.GetDirectoryName(path)!;
        // Characters not allowed in file names become hyphens: "a/b" gives "a-b".
        string name = string.Join("-", typed.Trim().Split(Path.GetInvalidFileNameChars()));
        string ext = Path.GetExtension(path);
        // The extension stays: a name typed without it gets it back.
        if (ext.Length > 0 && !string.Equals(Path.GetExtension(name), ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        // A name of only dots and spaces is refused. An unchanged name counts as success.
        if (name.Trim('.', ' ').Length == 0 || name == Path.GetFileName(path)) return name == Path.GetFileName(path);
        string landing = Path.Combine(folder, name);
        if (File.Exists(landing) && !string.Equals(landing, path, StringComparison.OrdinalIgnoreCase))  // a change of case only is the same file
            return Refuse("There is already a file named “" + name + "” in that folder.");
        // The document is closed while its file moves, then shown again as it was.
        double zoom = t.Pages.Zoom, x = t.Pages.OffsetX, y = t.Pages.OffsetY;
        string? password = t.Password, notes = t.Marks?.Path;
        string later = t == active ? findBox.Text : t.FindText;
        // Unlike an edit through Land, a rename does not keep the tab's undo and redo.
        t.Close(keepHistory: false);
        string? error = null;
        try
        {
            File.Move(path, landing);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { error = e.Message; landing = path; }   // the document is on screen again as it was, and says why

        PdfDocument doc;
        try { doc = PdfDocument.Open(landing, password); }
        catch (Exception e) when (e is PdfOpenException or PdfPasswordException or IOException)
        {
            Select(t);
            return Refuse(e.Message);
        }
        // The markup file follows its document, unless one is already there under the new name.
        var notesAt = DocumentTab.MarksPath(doc, landing);
        if (notes != null && notesAt != notes && File.Exists(notes) && !File.Exists(notesAt)) File.Move(notes, notesAt);
        t.Show(doc, landing, password);
        t.FindText = later;
        t.Pages.ZoomTo(zoom);
        t.Pages.ScrollTo(x, y);
        Select(t);
        StartIndexing(t);
        Log.Write("renamed " + Path.GetFileName(path) + " to " + Path.GetFileName(landing));
        // A failed move still reopens the original file before the reason is shown.
        return error == null ? true : Refuse(error);
    }

    public void CloseTab(DocumentTab t)
    {
        int at = tabs.IndexOf(t);
        if (at < 0) return;
        t.Close(keepHistory: false);
        if (tabs.Count == 1) { Select(t); return; }   // the last tab stays, emptied
        tabs.RemoveAt(at);
        view.Children.Remove(t.Pages);
        // Closing the shown tab selects the tab that took its place, or the new last one: closing
        // the third of three shows the second.
        Select(t == active ? tabs[Math.Min(at, tabs.Count - 1)] : active);
    }
}
