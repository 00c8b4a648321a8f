using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalneVio.Core.Testing;

/// <summary>
/// Single source of truth for serializing a snapshot schema type, so the JSON
/// shape is identical between fixture, baseline, and actual files.
///
/// Indented output; property names are written as declared (PascalCase).
/// </summary>
internal static class SnapshotJson
{
    /// <summary>
    /// Shared options instance, so every snapshot is written with the same settings; changing one
    /// here changes every fixture, baseline and actual file together.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Null-valued properties are left out of the output.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Render <paramref name="snapshot"/> as the canonical fixture/reference
    /// JSON. Generic so <see cref="UnrollSnapshot"/> and other snapshot types
    /// go through the same writer.
    /// </summary>
    public static string Serialize<T>(T snapshot)
        => JsonSerializer.Serialize(snapshot, Options);
}
