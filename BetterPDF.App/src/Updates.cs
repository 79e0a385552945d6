/*
 * Keeps an installed copy of the app current through Velopack. Start sets up a one-shot first
 * check, a one-minute ticker, a wake-from-sleep hook and focus hooks, and all of them go through
 * Look. Look throttles on the shared lastLook timestamp and then calls CheckAsync, which downloads
 * a newer release, records its version in Available and schedules Wait on the UI thread. Wait
 * polls InstallIfIdle every 15 seconds until input has been quiet long enough and nothing open
 * would be lost, and then Install hands over to the installer and closes the window. The menu path
 * (RestartToApply) and the close path (ApplyOnExit) reach the same installer, and every path
 * shares one lock-guarded UpdateManager built on first use.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Velopack;
using Velopack.Sources;

namespace BetterPDF.App;

public static class Updates
{
    /// <summary>
    /// FeedUrl joins this with Channel and Rid, so an x64 process reads root/stable/win-x64.
    /// </summary>
    public const string FeedRoot = "https://downloads.example/windows";
    public const string Channel = "stable";

    /// <summary>
    /// Built by Manager under gate and then reused; if construction threw it stays null, and the
    /// next call tries again.
    /// </summary>
    static Velopack.UpdateManager? manager;
    /// <summary>
    /// One-shot first check; Start also treats it as its already-started flag, and the resume
    /// handler re-arms it.
    /// </summary>
    static Timer? timer;
    static Timer? ticker;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so only one CheckAsync runs at a time.
    /// </summary>
    static int checking;
    /// <summary>
    /// Ticks of the last started check, accessed through Interlocked because timer callbacks run on
    /// pool threads and Activated runs on the UI thread.
    /// </summary>
    static long lastLook;

    /// <summary>
    /// Version of a downloaded release waiting for its restart; null until one is downloaded or
    /// found pending at Start.
    /// </summary>
    public static string? Available { get; private set; }

    /// <summary>
    /// The process architecture, not the machine's, picks the feed, and anything other than Arm64
    /// falls back to x64.
    /// </summary>
    static string Rid =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "win-arm64"
            : "win-x64";

    public static string FeedUrl => $"{FeedRoot}/{Channel}/{Rid}";

    // Check, download, and install. Nothing asks first.
    static readonly TimeSpan LookEvery = TimeSpan.FromMinutes(10);
    static readonly TimeSpan FirstCheckAfter = TimeSpan.FromSeconds(20);

    public static bool Installed => Manager()?.IsInstalled == true;

    // An update that has been downloaded stays not-applied until
    // restart. If BetterPDF is being used at the time, the restart
    // waits: the page the person is reading closes otherwise. So the
    // downloaded version is put in the moment BetterPDF is not busy.
    // A minute of no input is the clear case; so is a few minutes
    // after the person gets on with something else.
    static readonly Lock gate = new();
    /// <summary>
    /// Time the app lost focus, null while it is in front; Start seeds it with the current time so
    /// an app started behind other windows counts as away.
    /// </summary>
    static DateTime? inactiveSince;
    /// <summary>
    /// Non-null while Wait's timer runs, which stops Wait from starting a second one.
    /// </summary>
    static System.Windows.Threading.DispatcherTimer? waiting;
    /// <summary>
    /// Last reason logged for holding back, so the log gets one line per change instead of one per
    /// tick.
    /// </summary>
    static string? blockedBy;
    /// <summary>
    /// Set once an installer has started; after that Wait, every install path and ApplyOnExit
    /// return early, so nothing is installed twice.
    /// </summary>
    static bool applying;

    /// <summary>
    /// The command-line flag wins over the environment variable; a trailing flag with no value is
    /// ignored, and an empty variable counts as unset.
    /// </summary>
    static string? FeedOverride
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "--update-feed");
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            var env = Environment.GetEnvironmentVariable("BETTERPDF_UPDATE_FEED");
            return env is { Length: > 0 } ? env : null;
        }
    }

    /// <summary>
    /// Only an absolute http or https URI is read as a web feed; anything else, including a
    /// relative path, is taken as a local release folder.
    /// </summary>
    static IUpdateSource Source()
    {
        var over = FeedOverride;
        if (over is null) return new SimpleWebSource(FeedUrl);
        Log.Write("update: reading releases from " + over + " (test)");
        return Uri.TryCreate(over, UriKind.Absolute, out var u)
            && u.Scheme is "http" or "https"
            ? new SimpleWebSource(over)
            : new SimpleFileSource(new DirectoryInfo(over));
    }

    internal static Velopack.UpdateManager? Manager()
    {
        // The lock keeps timer threads and the UI thread from building two managers at once.
        using (gate.EnterScope())
        {
            if (manager != null) return manager;
            try
            {
                manager = new Velopack.UpdateManager(Source(), new UpdateOptions
                {
                    ExplicitChannel = Channel,

                    // Only ever a newer version.
                    AllowVersionDowngrade = false,
                });
            }
            catch (Exception e)
            {
                Log.Write("update: no update manager: " + e.GetType().Name + ": " + e.Message);
            }
            return manager;
        }
    }

    /// <summary>
    /// A copy not installed by Setup never sets timer, so each call logs and returns; once timer is
    /// set, later calls do nothing.
    /// </summary>
    public static void Start()
    {
        if (timer != null) return;

        var mgr = Manager();
        if (mgr is not { IsInstalled: true })
        {
            Log.Write("update: not installed by Setup, no update checks");
            return;
        }
        Log.Write($"update: {mgr.CurrentVersion}, feed {FeedOverride ?? FeedUrl}");

        // A downloaded version left over from the last run waits for
        // its restart: keep saying so until the app restarts.
        var pending = mgr.UpdatePendingRestart;
        // Restores Available and the idle watch for a release downloaded in an earlier run, so it
        // goes in without a new check.
        if (pending != null)
        {
            Available = pending.Version.ToString();
            Wait();
        }

        // The ticker measures from this, e.g. start at 0:00, the forced check at 0:20, the 10:00
        // tick skips (9:40 old), the 11:00 tick checks.
        lastLook = DateTime.UtcNow.Ticks;
        timer = new Timer(_ => Look(TimeSpan.Zero),
            null, FirstCheckAfter, Timeout.InfiniteTimeSpan);

        // Timers do not run while a machine sleeps: a tick every minute
        // looks whether the last check is old enough, and waking up
        // brings the next check forward.
        ticker = new Timer(_ => Look(LookEvery),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // Re-arming the one-shot timer leads to Look(TimeSpan.Zero), so a check runs 30 s after
        // waking however recent the last one was.
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                timer?.Change(TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
        };

        // Whether the app is in front counts for when a downloaded
        // version goes in; coming back to it also looks for updates.
        var app = Application.Current;
        inactiveSince = DateTime.UtcNow;
        app.Deactivated += (_, _) => inactiveSince = DateTime.UtcNow;
        // Coming to the front checks only if the last check is at least ten minutes old.
        app.Activated += (_, _) =>
        {
            inactiveSince = null;
            Look(LookEvery);
        };
    }

    /// <summary>
    /// A zero age forces a check; otherwise it returns while lastLook is younger than age, e.g. 4
    /// minutes old against 10. lastLook moves even when CheckAsync then finds a check already
    /// running.
    /// </summary>
    static void Look(TimeSpan age)
    {
        var now = DateTime.UtcNow.Ticks;
        if (age > TimeSpan.Zero && now - Interlocked.Read(ref lastLook) < age.Ticks) return;
        Interlocked.Exchange(ref lastLook, now);
        // The task is discarded; CheckAsync catches and logs its own exceptions.
        _ = CheckAsync();
    }

    // Finds an update, downloads it, and says so.
    public static async Task<string?> CheckAsync(Action<string>? error = null)
    {
        // A background caller arriving during a running check gets the last downloaded version,
        // or null, without waiting. The menu, which asks for errors, waits its turn, so a fetch in
        // progress is not reported as up to date.
        while (Interlocked.Exchange(ref checking, 1) == 1)
        {
            if (error is null) return Available;
            await Task.Delay(250).ConfigureAwait(false);
        }
        try
        {
            var mgr = Manager();
            if (mgr is not { IsInstalled: true })
            {
                return null;
            }
            var found = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means there is no newer release.
            if (found is null) return Available; // up to date

            var version = found.TargetFullRelease.Version.ToString();
            // Stops a version already downloaded this run, or pending since Start, from being
            // fetched again.
            if (version == Available) return version; // already finished
            Log.Write("update: " + version + " found, downloading");

            await mgr.DownloadUpdatesAsync(found).ConfigureAwait(false);
            Log.Write("update: " + version + " downloaded, goes in as soon as BetterPDF is not in use");
            // Set only after the download completes, so the menu prompt never offers a partial
            // download.
            Available = version;

            // Waiting for an idle moment runs on the UI thread.
            Application.Current?.Dispatcher.BeginInvoke(Wait);
            return version;
        }
        catch (Exception e)
        {
            Log.Write("update: check failed: " + e.GetType().Name + ": " + e.Message);
            error?.Invoke(e.Message);
            // The callback lets CheckAndAsk tell a failure from being up to date, while an earlier
            // download is still returned.
            return Available;
        }
        finally
        {
            // Runs on every exit, the early returns included, so a failed check does not block
            // later ones.
            Interlocked.Exchange(ref checking, 0);
        }
    }

    // The menu item: says what it did, rather than saying nothing at
    // all when there is nothing to do.
    public static async Task CheckAndAsk(Window owner)
    {
        if (!Installed)
        {
            MessageBox.Show(owner,
                "This copy of BetterPDF was not installed by its Setup, so it cannot update itself.\n\n" +
                "Download the latest from downloads.example.",
                "Check for Updates");
            return;
        }

        string? failed = null;
        // Without ConfigureAwait this resumes on the UI thread, where the message boxes must run.
        var found = await CheckAsync(e => failed = e);
        // A version already downloaded is offered even if this check failed, so it outranks the
        // failure message.
        if (found != null)
        {
            // Otherwise it goes in once the app is idle.
            if (MessageBox.Show(owner,
                    "BetterPDF " + found + " is ready.\n\n" +
                    "Restart BetterPDF now to use it?",
                    "Check for Updates", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                RestartToApply();
        }
        else if (failed != null)
        {
            MessageBox.Show(owner,
                "BetterPDF could not check for updates. Check your internet connection and try again.",
                "Check for Updates");
        }
        else
        {
            MessageBox.Show(owner,
                "BetterPDF is up to date (" + Version.Line + ").",
                "Check for Updates");
        }
    }

    // From the moment a version is downloaded, keep an eye on the app until it can go in without a word: a minute of
    // the person doing nothing, or a few minutes after they have
    // gone back to something else.
    static void Wait()
    {
        // Returns if a timer is already running or an install has begun.
        if (waiting != null || applying) return;
        // Cleared so the first reason for holding back is logged again.
        blockedBy = null;
        // Background priority lets input and rendering run first; a tick comes every 15 seconds.
        waiting = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(15), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => InstallIfIdle(), Application.Current.Dispatcher);
        waiting.Start();
    }

    // Idle is the whole of the session: the mouse and the keyboard
    // both count.

    [StructLayout(LayoutKind.Sequential)] struct LASTINPUTINFO { public uint cbSize, dwTime; }

    /// <summary>
    /// The last-input tick covers the whole session, not only this app's windows.
    /// </summary>
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    static TimeSpan Idle
    {
        get
        {
            var info = new LASTINPUTINFO
            {
                cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>()
            };
            // Failure reads as zero idle, so nothing installs. After a wrap, e.g. TickCount 5 and
            // dwTime 4294967291, (int)dwTime is -5 and the result is 10 ms.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero; // worst case
            // Tick counts wrap at 49.7 days; the difference in unsigned arithmetic does the right
            // thing.
            return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.dwTime));
        }
    }

    // Anything open that a launch would throw away.

    static string? Busy(MainWindow w)
    {
        // Returns null when nothing would be lost, or else a short reason for the log; the handle
        // is 0 until the window exists.
        var mine = new WindowInteropHelper(w).Handle;
        if (mine == 0 || !w.IsVisible) return "no window";
        // A disabled main window or a modal dispatcher frame both mean a dialog is up.
        if (!IsWindowEnabled(mine) || ComponentDispatcher.IsThreadModal) return "a dialog";
        if (w.Renaming) return "a rename";
        // Some element holding mouse capture means a drag is in progress.
        if (Mouse.Captured != null) return "a drag";
        // Any other visible window of this thread: a popup, a menu,
        // or a window of the app's own.
        string? other = null;
        // Stops at the first visible window other than the main one and names it by class,
        // truncated to 127 characters.
        EnumThreadWindows(GetCurrentThreadId(), (h, _) =>
        {
            if (h == mine || !IsWindowVisible(h)) return true;
            var cls = new StringBuilder(128);
            GetClassName(h, cls, cls.Capacity);
            other = $"a window ({cls})";
            return false;
        }, IntPtr.Zero);
        return other;
    }

    static void InstallIfIdle()
    {
        // Runs on each tick of Wait's timer; once an install has begun it does nothing.
        if (applying || Application.Current?.MainWindow is not MainWindow w) return;
        var idle = Idle;
        var quiet = idle >= TimeSpan.FromSeconds(60);
        // Either condition is enough: 45 s idle with the app in front waits, but 20 s idle after
        // three minutes behind another window counts as away.
        var away = inactiveSince is { } t
                   && DateTime.UtcNow - t >= TimeSpan.FromMinutes(2)
                   && idle >= TimeSpan.FromSeconds(15);
        if (!quiet && !away) return;
        var busy = Busy(w);
        if (busy != null)
        {
            if (busy != blockedBy) Log.Write("update: waiting, " + busy + " open");
            blockedBy = busy;
            return;
        }
        // The reason only goes to the log.
        Install(w, quiet ? $"no input for {(int)idle.TotalSeconds} s" : "in the background");
    }

    // Puts the downloaded version in and opens BetterPDF again.
    static void Install(MainWindow w, string why)
    {
        // Returns without closing anything when no release is pending, e.g. when RestartToApply
        // runs before a download.
        if (applying || Manager() is not { } mgr || mgr.UpdatePendingRestart is not { } asset) return;

        var self = new WindowInteropHelper(w).Handle;
        var fore = GetForegroundWindow();

        // The window that was in front, if it is not this one, is
        // remembered so it can be put back in front.
        var back = !w.IsActive && fore != 0 && fore != self ? fore : IntPtr.Zero;

        Log.Write($"update: putting {asset.Version} in ({why})");
        // The restart note is written before the installer is
        // started.
        Relaunch.Save(w, back);
        try
        {
            // The installer waits for this process to close, puts the
            // new version in, and opens BetterPDF again. WaitExit, so
            // the file is in place before anything reopens.
            mgr.WaitExitThenApplyUpdates(asset, silent: true, restart: true,
                restartArgs: new[] { "--relaunch" });
        }
        catch (Exception e)
        {
            // Nothing is closed: the app stays as it was.
            Log.Write("update: could not start the install: " + e.GetType().Name + ": " + e.Message);
            return;
        }

        // Set only after the installer has started, so a failure above leaves Wait's timer to try
        // again on its next tick; set before Close so ApplyOnExit during this shutdown starts no
        // second installer.
        applying = true;
        waiting?.Stop();
        waiting = null;

        // Lets any process bring its window to the front, so the
        // reopened app can.
        AllowSetForegroundWindow(-1);
        w.Close();
    }

    // Straight away, for when there is a downloaded version and the
    // person is in the mood to use it now.
    public static void RestartToApply()
    {
        // Nothing happens unless the main window is a MainWindow, and Install itself returns when
        // nothing is pending.
        if (Application.Current?.MainWindow is MainWindow w) Install(w, "asked for");
    }

    // Starts the installer for a downloaded version when BetterPDF
    // closes without the restart this app asked for, so the
    // downloaded version does not sit there unused.
    public static void ApplyOnExit()
    {
        // With restart false the installer applies the release after exit without reopening the
        // app; errors are only logged because the app is closing.
        if (applying) return;
        try
        {
            if (Manager() is { } mgr && mgr.UpdatePendingRestart is { } asset)
                mgr.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
        }
        catch (Exception e)
        {
            Log.Write("update: install on close failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Callback for EnumThreadWindows; returning false stops the enumeration.
    /// </summary>
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool EnumThreadWindows(uint threadId,
        EnumWindowsProc proc, IntPtr lParam);
    /// <summary>
    /// Unicode matches the StringBuilder that receives the class name.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
}
