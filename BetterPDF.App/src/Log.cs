/*
 * Appends timestamped lines to log.txt under Storage.Home, from any thread. A log that can't be
 * written is skipped, so it never stops the app.
 */
using System.IO;

namespace BetterPDF.App;

public static class Log
{
    private static readonly object gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Storage.Home);
                File.AppendAllText(Path.Combine(Storage.Home, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
