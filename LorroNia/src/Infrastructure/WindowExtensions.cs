using System.Windows;

namespace LorroNia.Infrastructure;

public static class WindowExtensions
{
    /// <summary>Shows, restores and activates a window that History or the editor opens from the tray.</summary>
    public static void BringToFront(this Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // A tray window does not reliably win the foreground otherwise.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
