using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorroNia.Capture;

namespace LorroNia.Overlay;

/// <summary>
/// The seconds before a delayed capture, counted down in a small badge in the middle of the
/// cursor's monitor.
/// </summary>
internal static class Countdown
{
    /// <summary>
    /// Shows 5, 4, 3, 2, 1 for a five-second delay. The badge lets every click through and never takes the
    /// focus, so the user can open a menu meanwhile, and it is off the screen before the task
    /// completes, since the screen is grabbed right after.
    /// </summary>
    public static async Task RunAsync(int seconds)
    {
        NativeMethods.GetCursorPos(out NativeMethods.POINT cursor);
        MonitorInfo monitor = Monitors.At(Monitors.GetAll(), new PixelPoint(cursor.X, cursor.Y));
        var number = new TextBlock
        {
            FontSize = 48,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var window = new Window
        {
            Content = new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new CornerRadius(48),
                Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x20, 0x20)),
                Child = number,
            },
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
        };
        // Transparent to the mouse: clicks fall through to whatever is beneath. Centred on the
        // monitor: a 96-pixel badge on a 1080-pixel monitor has its top 492 pixels down.
        ToolbarWindow.FloatOver(window, monitor, NativeMethods.WS_EX_TRANSPARENT, height => (monitor.Bounds.Height - height) / 2);

        try
        {
            window.Show();
            for (int left = seconds; left > 0; left--)
            {
                number.Text = left.ToString();
                await Task.Delay(1000);
            }
        }
        finally
        {
            window.Close();
            // Closing only asks the compositor to drop the window; this waits for a frame
            // composed without it.
            NativeMethods.DwmFlush();
        }
    }
}
