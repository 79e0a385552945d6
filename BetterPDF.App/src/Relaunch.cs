/*
 * Carries what is open across an update's restart. Save writes a note under Storage.Home: the
 * window to put in front again, the tab in front, then each tab's file. Restore, on --relaunch,
 * reopens those files in order, selects the same tab, brings that window forward and deletes the
 * note.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BetterPDF.App;

public static class Relaunch
{
    static string Note => Path.Combine(Storage.Home, "relaunch.txt");

    public static void Save(MainWindow w, IntPtr back)
    {
        var files = w.Tabs.Where(t => t.Path != null).ToList();
        try
        {
            Directory.CreateDirectory(Storage.Home);
            File.WriteAllLines(Note, [back.ToInt64().ToString(), files.IndexOf(w.ActiveTab).ToString(), .. files.Select(t => t.Path!)]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("relaunch: " + e.Message); }
    }

    public static void Restore(MainWindow w)
    {
        if (!File.Exists(Note)) return;
        string[] lines;
        try { lines = File.ReadAllLines(Note); File.Delete(Note); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("relaunch: " + e.Message); return; }
        if (lines.Length < 2) return;
        var opened = lines.Skip(2).Select(path => w.Open(path) ? w.ActiveTab : null).ToList();
        if (int.TryParse(lines[1], out var front) && front >= 0 && front < opened.Count && opened[front] is { } t) w.Select(t);
        if (long.TryParse(lines[0], out var back) && back != 0) SetForegroundWindow(new IntPtr(back));
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
}
