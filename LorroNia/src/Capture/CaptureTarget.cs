namespace LorroNia.Capture;

/// <summary>
/// What a click would capture: the bounds on the virtual desktop, and a label for the size pill,
/// such as the window title or "Display 2".
/// </summary>
internal sealed record CaptureTarget(CaptureTargetKind Kind, PixelRect Bounds, string Label);
