namespace LorroNia.Editor;

/// <summary>The mouse cursor the editor canvas shows.</summary>
public enum EditorCursor
{
    Arrow,
    Cross,
    Move,
    /// <summary>
    /// Diagonal cursor for the top-left and bottom-right corners; SizeNESW serves the other two
    /// corners.
    /// </summary>
    SizeNWSE,
    SizeNESW,
    SizeWE,
    SizeNS,
    IBeam,
}

/// <summary>The tool in hand in the editor.</summary>
public enum EditorTool
{
    Select,
    Outline,
    Highlight,
    Spotlight,
    Arrow,
    Text,
    Step,
    Redact,
    Crop,
}

/// <summary>How a rectangle annotation is drawn.</summary>
public enum RectStyle
{
    Outline,
    Highlight,
    Spotlight,
}

/// <summary>How a redaction hides what is under it.</summary>
public enum RedactMode
{
    Pixelate,
    Solid,
}

/// <summary>Which handle of a shape the pointer is over.</summary>
public enum ShapeHandle
{
    /// <summary>
    /// Handles run clockwise from TopLeft; ArrowStart and ArrowEnd apply only to arrows.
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
    ArrowStart,
    ArrowEnd,
}
