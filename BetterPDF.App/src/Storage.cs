/*
 * Where the app keeps what it keeps: settings, saved signatures, marks files and the log, all under
 * Home, which Autopilot points at a folder of its own.
 */
using System.IO;

namespace BetterPDF.App;

public static class Storage
{
    public static string Home { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BetterPDF");

    /// <summary>The folder of marks files, one per document.</summary>
    public static string Annotations => Path.Combine(Home, "annotations");
}
