using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorroNia.Infrastructure;

namespace LorroNia.Editor;

/// <summary>
/// Reads and writes annotation sets: the shapes travel as their own serialisation,
/// so a new shape type reaches the format without its code changing here.
/// </summary>
public static class AnnotationJson
{
    /// <summary>
    /// Enum values are read and written as names, and property names match regardless of case, so
    /// hand-edited or older sidecars with different casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>This set's annotations as the elements written into a sidecar.</summary>
    public static List<JsonElement> ToElements(IEnumerable<Shape> shapes)
        => shapes.Select(s => JsonSerializer.SerializeToElement(s, Options)).ToList();

    /// <summary>
    /// The annotations in these elements, skipping any this version does not
    /// recognise rather than losing the rest - a sidecar may outlive the app
    /// that reads it.
    /// </summary>
    public static ImmutableList<Shape> FromElements(IEnumerable<JsonElement> elements)
    {
        var builder = ImmutableList.CreateBuilder<Shape>();
        foreach (var element in elements)
        {
            try
            {
                // A JSON null element deserialises to null rather than throwing; it is dropped by
                // the check below.
                var shape = JsonSerializer.Deserialize<Shape>(element, Options);
                if (shape != null)
                {
                    builder.Add(shape);
                }
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // Only this element is lost; the loop carries on with the rest.
                Log.Warn($"Skipping an annotation that can't be read: {ex.Message}");
            }
        }
        return builder.ToImmutable();
    }
}
