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
            if (Updates.Manager() is { IsInstalled: true, CurrentVersion: { } v }) return "version " + v;
            var asm = typeof(Version).Assembly;
            return "version " + (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                 ?? asm.GetName().Version?.ToString()) + " (not installed)";
        }
    }
}
