using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FastShellNative.Services;

namespace FastShellNative;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;

    public SplashScreen? Splash { get; private set; }

    // Returns the system taskbar to a usable state. Called on every exit path (unhandled exception,
    // or normal shutdown via ProcessExit) so the taskbar is never left hidden if the app process dies.
    private static void RestoreSystemTaskbar()
    {
        try { WindowService.ShowSystemTaskbar(); }
        catch (Exception ex) { Logger.Log($"RestoreSystemTaskbar: {ex.Message}"); }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Enforce a single running copy FIRST, before anything that has a visible effect.
        // A second instance must leave the already-running one untouched.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, "Global\\FastShellNative.SingleInstance",
            out bool isFirstInstance);
        // The mutex name has the Global\ prefix, so the check spans every session on the machine.
        // A second copy exits before it touches the taskbar, the protection or any handlers.
        if (!isFirstInstance)
        {
            Logger.Log("Second instance detected on startup — exiting immediately (single-instance guard).");
            Shutdown(0);
            return;
        }

        // Restore the system taskbar out of any hidden state left by a previous process that died
        // abruptly. Harmless on a healthy launch — the taskbar is simply already visible.
        RestoreSystemTaskbar();

        ProcessProtectionService.Protect();

        DispatcherUnhandledException += (_, args) =>
        {
            Logger.Log($"DispatcherUnhandledException: {args.Exception}");
            // Marking the exception handled suppresses WPF's default crash dialog. The taskbar is
            // then restored before Shutdown(1) reports failure through the exit code.
            args.Handled = true;
            RestoreSystemTaskbar();
            Shutdown(1);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Logger.Log($"AppDomain.UnhandledException (terminating={args.IsTerminating}): {args.ExceptionObject}");
            // Only a terminating exception ends the process, so only then is the taskbar put back.
            if (args.IsTerminating)
            {
                RestoreSystemTaskbar();
            }
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) => RestoreSystemTaskbar();

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Logger.Log($"TaskScheduler.UnobservedTaskException: {args.Exception}");
            args.SetObserved();
        };

        try
        {
            // A missing or unreadable splash image is not fatal. Splash then stays null, so
            // readers must null-check it.
            Splash = new SplashScreen("splash.png");
            Splash.Show(autoClose: false, topMost: true);
        }
        catch { Splash = null; }

        base.OnStartup(e);
    }
}
