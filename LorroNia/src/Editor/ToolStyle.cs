namespace LorroNia.Editor;

/// <summary>
/// How a tool draws its next shape; one is kept for each tool in the settings. Every property has
/// a default, so a hand-edited settings file that leaves one out still gives a usable style.
/// </summary>
public sealed record ToolStyle
{
    public string Color { get; init; } = "#FF3B30";
    public double Thickness { get; init; } = 4;
    public double HeadSize { get; init; } = 16;
    public double FontSize { get; init; } = 20;
    public bool Bold { get; init; }

    /// <summary>A hex colour behind new text, or null for none.</summary>
    public string? TextBackground { get; init; }

    /// <summary>A step circle's diameter.</summary>
    public double StepSize { get; init; } = 32;

    public RedactMode RedactMode { get; init; }
    public int BlockSize { get; init; } = 10;

    /// <summary>A highlight's opacity, or for a spotlight how dark the dimming around it is.</summary>
    public double Opacity { get; init; } = 1;

    public bool Rounded { get; init; }
    public double CornerRadius { get; init; } = 8;
}
