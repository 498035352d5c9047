/*
 * Enumerates the attached monitors with their pixel bounds, effective DPI and primary flag. It
 * then answers geometric questions over that list: which monitor holds a point, falling back to
 * the nearest one, and the union of all monitor bounds.
 */
using System.Runtime.InteropServices;

namespace LorroNia.Capture;

/// <summary>A physical screen in its own raw-pixel coordinate space.</summary>
public sealed record MonitorInfo(string DeviceName, PixelRect Bounds, uint Dpi, bool IsPrimary)
{
    /// <summary>
    /// For example, 144 dpi gives 1.5.
    /// </summary>
    public double Scale => Dpi / 96.0;

    public override string ToString() =>
        $"{DeviceName} {Bounds} at {Dpi} dpi ({Scale:P0}){(IsPrimary ? " primary" : "")}";
}

internal static class Monitors
{
    public static IReadOnlyList<MonitorInfo> GetAll()
    {
        var result = new List<MonitorInfo>();
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr handle, IntPtr _, ref NativeMethods.RECT _, IntPtr _) =>
        {
            var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            if (NativeMethods.GetMonitorInfo(handle, ref info))
            {
                var r = info.rcMonitor;
                // A nonzero HRESULT from GetDpiForMonitor falls back to 96, which gives a scale of
                // 1.0.
                uint dpi = NativeMethods.GetDpiForMonitor(handle, NativeMethods.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0
                    ? dpiX : 96;
                result.Add(new MonitorInfo(info.szDevice,
                    PixelRect.FromEdges(r.Left, r.Top, r.Right, r.Bottom), dpi,
                    (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0));
            }
            // Returning true continues the enumeration; monitors whose info cannot be read are
            // skipped.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    public static MonitorInfo At(IReadOnlyList<MonitorInfo> monitors, PixelPoint p)
    {
        // The first monitor in list order that contains the point wins. If none does, the list
        // must be non-empty, because MinBy yields null for an empty list.
        foreach (var m in monitors)
            if (m.Bounds.Contains(p)) return m;
        // The point is off-screen: the closest monitor wins
        return monitors.MinBy(m => DistanceSquared(m.Bounds.Clamp(p), p))!;
    }

    public static PixelRect VirtualBounds(IReadOnlyList<MonitorInfo> monitors) =>
        monitors.Aggregate(default(PixelRect), (acc, m) => acc.Union(m.Bounds));

    private static long DistanceSquared(PixelPoint a, PixelPoint b)
    {
        // Widened to long before subtracting, so that squares of large offsets fit; for example,
        // 50000² exceeds int.MaxValue.
        long dx = (long)a.X - b.X, dy = (long)a.Y - b.Y;
        return dx * dx + dy * dy;
    }
}
