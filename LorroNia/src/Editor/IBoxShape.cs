namespace LorroNia.Editor;

/// <summary>A shape whose single rectangle can be read and replaced.</summary>
public interface IBoxShape
{
    Box Box { get; }

    /// <summary>
    /// Returns a new shape rather than changing this one.
    /// </summary>
    Shape WithBox(Box box);
}
