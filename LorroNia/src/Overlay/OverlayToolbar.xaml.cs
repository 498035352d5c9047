/*
 * Relays the capture toolbar's clicks as events: a chosen mode, a delay in seconds, the cursor
 * option or a cancellation. Show only sets the toggle states, so another mode's button stays
 * checked after a click until Show is called again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorroNia.Capture;

namespace LorroNia.Overlay;

public partial class OverlayToolbar : UserControl
{
    public event Action<CaptureMode>? ModeChosen;
    public event Action<int>? DelayChosen;
    public event Action<bool>? CursorToggled;
    public event Action? Cancelled;

    public OverlayToolbar()
    {
        InitializeComponent();
    }

    public void Show(CaptureMode mode, bool includeCursor)
    {
        // A mode button is checked only when its Tag string equals the enum name exactly, such as
        // Tag "Window" for CaptureMode.Window; every other mode button is unchecked.
        foreach (ToggleButton button in new[] { RegionButton, WindowButton, TabButton, MonitorButton })
            button.IsChecked = (string)button.Tag == mode.ToString();
        CursorButton.IsChecked = includeCursor;
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        var button = (ToggleButton)sender;
        // Re-clicking the active mode falls back to the region default.
        CaptureMode mode = button.IsChecked == true ? Enum.Parse<CaptureMode>((string)button.Tag) : CaptureMode.Region;
        ModeChosen?.Invoke(mode);
    }

    /// <summary>
    /// The delay button only opens or closes the list of choices. Nothing is reported until one of
    /// those choices is clicked.
    /// </summary>
    private void Delay_Click(object sender, RoutedEventArgs e)
        => DelayChoices.Visibility = DelayButton.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each choice's Tag holds its delay as a whole-number string, parsed here into seconds.
    /// </summary>
    private void DelayChoice_Click(object sender, RoutedEventArgs e)
        => DelayChosen?.Invoke(int.Parse((string)((Button)sender).Tag));

    private void Cursor_Click(object sender, RoutedEventArgs e)
        => CursorToggled?.Invoke(CursorButton.IsChecked == true);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
