/*
 * Holds the status line text, the last message, and the quiet settings that system tests use,
 * along with Tell, which page edits use to report failures.
 */
using BetterPDF.Core;
using BetterPDF.Engine;
using System.Windows;

namespace BetterPDF.App;

// The status line and the messages the window shows.
public sealed partial class MainWindow
{

    /// <summary>The document's place and share and zoom, as the window's labels show them: strings a system test reads.</summary>
    public string StatusLine => $"{pageLabel.Text} · {shareLabel.Text} · {zoomLabel.Text}";

    /// <summary>In system tests: a message goes to <see cref="LastMessage"/> and the log, and does not open a box on the screen.</summary>
    public bool Quiet { get; set; }

    /// <summary>The last message the program would have shown, with no box to read it from.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>Where the pages that Export takes go, when being asked of a test rather than at a dialog.</summary>
    public string? QuietExportPath { get; set; }

    /// <summary>
    /// Quiet stops only the message box; LastMessage and the log are written either way.
    /// </summary>
    void Tell(string title, string detail)
    {
        LastMessage = title;
        Log.Write("said: " + title + " " + detail);
        if (!Quiet) MessageBox.Show(this, detail, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
