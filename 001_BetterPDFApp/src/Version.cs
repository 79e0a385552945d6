/*
 * The running version in one line: Velopack's current version when Setup installed the app, else
 * the version the build stamped on the assembly.
 */
using System.Reflection;

namespace BetterPDF.App;

public static class Version
{
    public static string Line
    {
        get
        {
            try
            {
                var mgr = new Velopack.UpdateManager(Updates.FeedUrl);
                if (mgr.IsInstalled && mgr.CurrentVersion is { } v) return "version " + v;
            }
            catch (Exception e) { Log.Write("version: " + e.GetType().Name + ": " + e.Message); }
            var asm = typeof(Version).Assembly;
            return "version " + (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                 ?? asm.GetName().Version?.ToString()) + " (not installed)";
        }
    }
}
