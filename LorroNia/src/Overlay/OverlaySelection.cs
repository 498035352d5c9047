using LorroNia.Capture;

namespace LorroNia.Overlay;

/// <summary>Which part of the selection the pointer is over.</summary>
public enum SelectionHandle
{
    /// <summary>
    /// Corner and edge members match ShapeHandle by name, but Inside marks a move rather than a
    /// resize.
    /// </summary>
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    /// <summary>
    /// The pointer is within the selection, and a drag moves it.
    /// </summary>
    Inside,
}

/// <summary>What the selection overlay is currently doing with a drag.</summary>
public enum SelectionPhase
{
    /// <summary>No selection yet; the next drag draws one.</summary>
    Idle,

    /// <summary>Dragging out a new selection.</summary>
    Drawing,

    /// <summary>Selection drawn; waiting for a click or drag.</summary>
    Adjusting,

    /// <summary>Dragging the whole selection around.</summary>
    Moving,

    /// <summary>Dragging one handle.</summary>
    Resizing,
}
