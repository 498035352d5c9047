/*
 * Parses hotkey text such as "Ctrl+Shift+S" into a modifier set plus a virtual-key code, formats
 * it back, and installs it system-wide so that a Pressed event fires. Register clears any earlier
 * registration and then tries RegisterHotKey against a hidden message window, whose WndProc raises
 * Pressed on WM_HOTKEY. If that fails, it installs a low-level keyboard hook whose callback
 * matches the key and the live modifier state itself. Mode records which path is active, and
 * Unregister tears down that path. Pressed is raised on the constructing thread's dispatcher:
 * directly from WndProc, and through BeginInvoke from the hook.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using LorroNia.Infrastructure;

namespace LorroNia.Capture;

public readonly record struct HotkeyGesture(HotkeyModifiers Modifiers, uint VirtualKey)
{
    public const uint VkSnapshot = 0x2C;

    public static HotkeyGesture PrintScreen { get; } = new(HotkeyModifiers.None, VkSnapshot);

    public bool IsPlainPrintScreen => this == PrintScreen;

    /// <summary>
    /// The last '+'-separated part is the key, and every earlier part must be a distinct modifier.
    /// "Ctrl + Shift + S" gives Ctrl|Shift with the virtual key for S. "Ctrl+Ctrl+S", "Foo+S" and
    /// "Ctrl+Shift" fail, the last because its final part is not accepted as a key.
    /// </summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // RemoveEmptyEntries makes "Ctrl++S" parse like "Ctrl+S". A lone part such as "F9" yields
        // no modifiers, because parts[..^1] is then empty.
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        var modifiers = HotkeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            if (ParseModifier(part) is not { } m || modifiers.HasFlag(m)) return false;
            modifiers |= m;
        }
        uint vk = ParseKey(parts[^1]);
        if (vk == 0) return false;
        gesture = new HotkeyGesture(modifiers, vk);
        return true;
    }

    /// <summary>
    /// Null, blank or unparseable text falls back to plain PrintScreen.
    /// </summary>
    public static HotkeyGesture ParseOrDefault(string? text)
        => TryParse(text, out var g) ? g : PrintScreen;

    /// <summary>
    /// Modifiers are written in the fixed order Ctrl, Alt, Shift, Win, followed by the key name, in
    /// a form TryParse reads back. For example, Alt|Ctrl with the 5 key prints "Ctrl+Alt+5".
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(KeyName(VirtualKey));
        return string.Join('+', parts);
    }

    private static HotkeyModifiers? ParseModifier(string text) => text.ToLowerInvariant() switch
    {
        "ctrl" or "control" => HotkeyModifiers.Ctrl,
        "alt" => HotkeyModifiers.Alt,
        "shift" => HotkeyModifiers.Shift,
        "win" or "windows" => HotkeyModifiers.Win,
        _ => null,
    };

    /// <summary>
    /// Returns 0 for anything that is not usable as the main key, and TryParse treats 0 as failure.
    /// </summary>
    private static uint ParseKey(string text)
    {
        if (text.Equals("PrtSc", StringComparison.OrdinalIgnoreCase)
            || text.Equals("PrintScreen", StringComparison.OrdinalIgnoreCase))
            return VkSnapshot;
        // Digits map to D0-D9; Enum.TryParse would read them as raw enum values.
        if (text.Length == 1 && char.IsAsciiDigit(text[0]))
            return (uint)KeyInterop.VirtualKeyFromKey(Key.D0 + (text[0] - '0'));
        // A multi-digit string such as "12" would otherwise reach Enum.TryParse as a numeric enum
        // value, so it is rejected here.
        if (text.All(char.IsAsciiDigit)) return 0;
        // Modifier keys and Key.None are refused as the main key.
        if (!Enum.TryParse(text, ignoreCase: true, out Key key)
            || IsModifierKey(key) || key == Key.None) return 0;
        return (uint)KeyInterop.VirtualKeyFromKey(key);
    }

    private static string KeyName(uint vk)
    {
        // PrintScreen gets a fixed name that ParseKey accepts.
        if (vk == VkSnapshot) return "PrintScreen";
        var key = KeyInterop.KeyFromVirtualKey((int)vk);
        // Digit keys print as "0"-"9" instead of "D0"-"D9", matching the single-digit branch of
        // ParseKey.
        return key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() : key.ToString();
    }

    private static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl
        or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
        or Key.System;
}

/// <summary>
/// Global snapshot hotkey. RegisterHotKey is tried first; when the
/// registration fails we fall back to our own low-level keyboard hook.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Passed to RegisterHotKey and compared with WM_HOTKEY's wParam, so only this registration is
    /// handled.
    /// </summary>
    private const int HotkeyId = 50601;
    private readonly Dispatcher _dispatcher;
    private readonly HwndSource _messageWindow;
    /// <summary>
    /// Kept in a field so the delegate stays referenced for as long as native code holds the hook;
    /// an unreferenced delegate could be garbage collected.
    /// </summary>
    private readonly NativeMethods.LowLevelKeyboardProc _hookProc;
    private IntPtr _hook;
    private HotkeyGesture _gesture;
    /// <summary>
    /// True from the consumed key-down of a hook press until its key-up. It stops auto-repeat
    /// key-downs from raising Pressed again, and it limits swallowing to the key-up of a press that
    /// was consumed.
    /// </summary>
    private bool _hookKeyDown;

    public HotkeyService()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hookProc = HookCallback;
        _messageWindow = new HwndSource(new HwndSourceParameters("LorroNia.Hotkey")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0,
        });
        _messageWindow.AddHook(WndProc);
    }

    public event EventHandler? Pressed;

    public HotkeyMode Mode { get; private set; }

    public HotkeyGesture Gesture => _gesture;

    /// <summary>
    /// MOD_NOREPEAT stops a held key from producing repeated WM_HOTKEY messages. The returned Mode
    /// lets the caller report which path took effect.
    /// </summary>
    public HotkeyMode Register(HotkeyGesture gesture)
    {
        Unregister();
        _gesture = gesture;

        if (NativeMethods.RegisterHotKey(_messageWindow.Handle, HotkeyId,
                (uint)gesture.Modifiers | NativeMethods.MOD_NOREPEAT, gesture.VirtualKey))
        {
            Mode = HotkeyMode.Registered;
            Log.Info($"Hotkey {gesture} registered with RegisterHotKey");
            return Mode;
        }

        // Read right after the failed call, before logging can overwrite the thread's last error.
        int err = Marshal.GetLastWin32Error();
        Log.Info($"RegisterHotKey failed for {gesture} (error {err}: {new Win32Exception(err).Message}); using keyboard hook");
        // Thread id 0 makes the hook global. Low-level hooks are called on the installing thread,
        // which therefore needs a running message loop.
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _hookProc,
            NativeMethods.GetModuleHandle(null), 0);
        if (_hook != IntPtr.Zero)
        {
            Mode = HotkeyMode.KeyboardHook;
            Log.Info($"Hotkey {gesture} installed as low-level keyboard hook");
        }
        else
        {
            Mode = HotkeyMode.None;
            Log.Error($"Keyboard hook failed too (error {Marshal.GetLastWin32Error()}); hotkey {gesture} is not active", null);
        }
        return Mode;
    }

    public void Unregister()
    {
        if (Mode == HotkeyMode.Registered)
            NativeMethods.UnregisterHotKey(_messageWindow.Handle, HotkeyId);
        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
        // Reset so that a new gesture does not start with a stale held state.
        _hookKeyDown = false;
        Mode = HotkeyMode.None;
    }

    public void Dispose()
    {
        Unregister();
        _messageWindow.RemoveHook(WndProc);
        _messageWindow.Dispose();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            Pressed?.Invoke(this, EventArgs.Empty);
        }
        return 0;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // By hook convention, negative codes go straight to CallNextHookEx without being
        // processed.
        if (nCode >= 0)
        {
            var kb = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            if (kb.vkCode == _gesture.VirtualKey)
            {
                int msg = wParam.ToInt32();
                bool isDown = msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
                bool isUp = msg is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;

                // Swallow the repeats too, so holding the key doesn't leak to the foreground app.
                if (isDown && (_hookKeyDown || ModifiersMatch()))
                {
                    if (!_hookKeyDown)
                    {
                        _hookKeyDown = true;
                        _dispatcher.BeginInvoke(() => Pressed?.Invoke(this, EventArgs.Empty));
                    }
                    // Returning nonzero keeps the keystroke from reaching later hooks and the
                    // foreground application.
                    return 1;
                }
                // A key-up without a consumed press, for example after pressing the key with the
                // wrong modifiers, passes through.
                if (isUp && _hookKeyDown)
                {
                    _hookKeyDown = false;
                    return 1;
                }
            }
        }
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Requires an exact match. With gesture Ctrl+S, holding Ctrl+Shift gives have = Ctrl|Shift ≠
    /// Ctrl, so the press is ignored. Either Win key counts as Win.
    /// </summary>
    private bool ModifiersMatch()
    {
        // The high bit (0x8000) of GetAsyncKeyState means the key is currently down.
        static bool Down(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
        var want = _gesture.Modifiers;
        var have = HotkeyModifiers.None;
        if (Down(NativeMethods.VK_CONTROL)) have |= HotkeyModifiers.Ctrl;
        if (Down(NativeMethods.VK_MENU)) have |= HotkeyModifiers.Alt;
        if (Down(NativeMethods.VK_SHIFT)) have |= HotkeyModifiers.Shift;
        if (Down(NativeMethods.VK_LWIN) || Down(NativeMethods.VK_RWIN)) have |= HotkeyModifiers.Win;
        return have == want;
    }
}
