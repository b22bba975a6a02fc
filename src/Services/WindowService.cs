using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace FastShellNative.Services;

public class WindowService
{
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private readonly Window _window;
    private string? _lastLayout;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

    public event Action<string>? KeyboardLayoutChangedExternally;

    public WindowService(Window window)
    {
        _window = window;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            var code = KeyboardLayoutService.CurrentCode();
            if (code != _lastLayout) KeyboardLayoutChangedExternally?.Invoke(code);
            _lastLayout = code;
        };
        timer.Start();
    }

    public void Lock()
    {
        _window.Topmost = true;
        _window.WindowState = WindowState.Maximized;
        _window.Activate();
        ShowWindow(FindWindow("Shell_TrayWnd", null), SW_HIDE);
    }

    // Launched games must be able to come to the front.
    public void Unlock() => _window.Topmost = false;

    public static void ShowSystemTaskbar() => ShowWindow(FindWindow("Shell_TrayWnd", null), SW_SHOW);
}
