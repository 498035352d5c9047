using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorroNia.Tray;

/// <summary>
/// A small popup in the bottom-right corner, by the clock, that closes by itself. Unlike
/// <see cref="TrayIcon.ShowToast"/> it can show a thumbnail and run an action when clicked.
/// </summary>
public static class Toast
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(6);
    private static Window? _current;

    /// <summary>
    /// Shows the popup, replacing any that is still up, so two quick captures never stack two
    /// popups on top of each other. A click closes it and then runs <paramref name="onClick"/>.
    /// Call on the UI thread.
    /// </summary>
    public static void Show(string title, string message, ImageSource? image = null, Action? onClick = null)
    {
        _current?.Close();

        var content = new StackPanel { Margin = new(14, 10, 14, 12) };
        content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = message, Opacity = 0.8, Margin = new(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        // The thumbnail is at most 192 × 128 already; DownOnly keeps a smaller one at its size.
        if (image != null)
            content.Children.Add(new Image
            {
                Source = image,
                MaxWidth = 192,
                MaxHeight = 128,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new(0, 8, 0, 0),
            });

        var window = new Window
        {
            Content = content,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)),
            Topmost = true,
            ShowInTaskbar = false,
            // Not activated, so the popup never takes the keyboard from what the user is doing.
            ShowActivated = false,
            Cursor = onClick != null ? Cursors.Hand : null,
        };
        // The height is known only once the content is measured, so the corner position is set
        // whenever the size is. Example: a work area ending at 1040 and a 90 high popup gives
        // Top = 1040 - 90 - 12 = 938.
        window.SizeChanged += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - 12;
            window.Top = area.Bottom - window.ActualHeight - 12;
        };

        var timer = new DispatcherTimer { Interval = ShowFor };
        timer.Tick += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            timer.Stop();
            if (_current == window) _current = null;
        };
        window.MouseLeftButtonUp += (_, _) =>
        {
            window.Close();
            onClick?.Invoke();
        };

        _current = window;
        window.Show();
        timer.Start();
    }
}
