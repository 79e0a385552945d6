/*
 * The start. Main runs Velopack's install hooks, makes the one MainWindow and starts the update
 * checks before it shows. Once it is shown, it puts back what an update's restart saved
 * (--relaunch), opens every PDF path given, and with --autopilot runs the self-check and exits with
 * its code. Leaving the app lets a downloaded update go in.
 */
using System.Windows;
using Velopack;

namespace BetterPDF.App;

public sealed class App : Application
{
    /// <summary>Flags followed by a value; anything else that starts with -- stands alone.</summary>
    static readonly string[] Valued = ["--autopilot", "--file", "--update-feed"];

    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.Exit += (_, _) => Updates.ApplyOnExit();
        var w = new MainWindow();
        string? Flag(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        w.ContentRendered += async (_, _) =>
        {
            if (args.Contains("--relaunch")) Relaunch.Restore(w);
            for (int i = 0; i < args.Length; i++)
            {
                if (Valued.Contains(args[i])) i++;
                else if (!args[i].StartsWith("--")) w.Open(args[i]);
            }
            if (Flag("--autopilot") is { } folder) app.Shutdown(await Autopilot.Run(w, folder, Flag("--file")));
        };
        // Started before the window shows, so its first Activated clears the away seed.
        Updates.Start();
        return app.Run(w);
    }
}
