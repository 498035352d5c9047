using System.Windows.Controls;
using System.Windows.Media;
using H.NotifyIcon;

namespace LorroNia.Tray;

/// <summary>
/// The icon by the clock and its menu. It wraps H.NotifyIcon's TaskbarIcon rather than deriving
/// from it, because TaskbarIcon is a FrameworkElement whose own ToolTip would take the tooltip
/// text without ever showing it in the tray. Each menu item only raises an event; App decides
/// what it does.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly TaskbarIcon _icon;
    private readonly MenuItem _licenseLine;
    private readonly MenuItem _activate;

    public TrayIcon()
    {
        _licenseLine = new MenuItem { IsEnabled = false };
        _activate = Item("Activate…", () => ActivateLicense?.Invoke());

        var delayed = new MenuItem { Header = "Delayed screenshot" };
        // The same delays the capture toolbar offers, so a delay chosen here counts down the same
        // way.
        foreach (var seconds in (int[])[3, 5, 10])
            delayed.Items.Add(Item($"In {seconds} seconds", () => Capture?.Invoke(seconds)));

        _icon = new TaskbarIcon
        {
            // A plain placeholder until LorroNia has real art: a white "L" on a blue square,
            // drawn by the library at run time so no icon file is needed.
            IconSource = new GeneratedIconSource
            {
                Text = "L",
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9)),
                BackgroundType = BackgroundType.Rectangle,
            },
            ToolTipText = "LorroNia",
            // A left click opens the menu too, with no wait for a possible double click, since
            // a double click means nothing here.
            MenuActivation = H.NotifyIcon.Core.PopupActivationMode.LeftOrRightClick,
            NoLeftClickDelay = true,
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    _licenseLine,
                    new Separator(),
                    Item("Take screenshot", () => Capture?.Invoke(0)),
                    delayed,
                    Item("History", () => OpenHistory?.Invoke()),
                    Item("Open save folder", () => OpenSaveFolder?.Invoke()),
                    new Separator(),
                    Item("Settings", () => OpenSettings?.Invoke()),
                    Item("File names…", () => ChooseFileNames?.Invoke()),
                    _activate,
                    Item("Check for updates", () => CheckForUpdates?.Invoke()),
                    new Separator(),
                    Item("User guide", () => OpenGuide?.Invoke()),
                    Item("Get help", () => GetHelp?.Invoke()),
                    new Separator(),
                    Item("Exit", () => Exit?.Invoke()),
                },
            },
        };
        // Built in code, not in XAML resources, so the icon has to be created by hand. False
        // keeps Windows' Efficiency Mode off: it would slow the hotkey and the overlay down.
        _icon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>Take a screenshot after the given delay in seconds (0 for now).</summary>
    public event Action<int>? Capture;
    public event Action? OpenHistory;
    public event Action? OpenSaveFolder;
    public event Action? OpenSettings;
    public event Action? ChooseFileNames;
    public event Action? ActivateLicense;
    public event Action? CheckForUpdates;
    public event Action? OpenGuide;
    public event Action? GetHelp;
    public event Action? Exit;

    /// <summary>The text shown when the pointer rests on the icon.</summary>
    public string ToolTip
    {
        set => _icon.ToolTipText = value;
    }

    /// <summary>
    /// Shows the licence state as the first, greyed line of the menu. A licensed copy still
    /// offers the key item, worded for replacing the key, so a renewed key can be entered
    /// before the old one runs out.
    /// </summary>
    public void SetLicense(string summary, bool isLicensed)
    {
        _licenseLine.Header = summary;
        _activate.Header = isLicensed ? "Change licence key…" : "Activate…";
    }

    /// <summary>A plain Windows notification from the icon, for news that needs no click.</summary>
    public void ShowToast(string title, string message) => _icon.ShowNotification(title, message);

    public void Dispose() => _icon.Dispose();

    private static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }
}
