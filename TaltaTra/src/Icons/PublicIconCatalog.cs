/*
 * Maps icon names, given directly or through an alias, to frozen WPF geometries read from a JSON
 * resource embedded next to PublicVectorIcon. The resource is parsed once, on first use, into
 * alias and icon tables with case-sensitive keys. Each icon path gets its fill rule and is scaled
 * to the common source size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace TaltaTra.Icons;

internal static class PublicIconCatalog
{
    /// <summary>
    /// Lazy runs ReadCatalog once, on the first IsKnown or Resolve call; in its default mode a
    /// failed read is cached and rethrown on later calls.
    /// </summary>
    private static readonly Lazy<Catalog> Data = new(ReadCatalog);

    internal static bool IsKnown(string text)
        => text is not null && (Data.Value.Aliases.ContainsKey(text) || Data.Value.Icons.ContainsKey(text));

    internal static IReadOnlyList<Geometry> Resolve(string text)
    {
        Catalog catalog = Data.Value;
        // Aliases resolve in one step only. An unknown name falls back to the question_circle
        // icon, which must exist in the catalog or the indexer throws.
        string canonical = catalog.Aliases.TryGetValue(text, out string? alias) ? alias : text;
        return catalog.Icons.TryGetValue(canonical, out IReadOnlyList<Geometry>? geometries)
            ? geometries
            : catalog.Icons["question_circle"];
    }

    private static Catalog ReadCatalog()
    {
        using Stream stream = typeof(PublicVectorIcon).Assembly.GetManifestResourceStream(PublicVectorIcon.ResourceName)
            ?? throw new InvalidOperationException("Bundled public vector icons are missing.");
        using JsonDocument document = JsonDocument.Parse(stream);

        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty alias in document.RootElement.GetProperty("aliases").EnumerateObject())
            aliases.Add(alias.Name, alias.Value.GetString()!);

        var icons = new Dictionary<string, IReadOnlyList<Geometry>>(StringComparer.Ordinal);
        foreach (JsonProperty icon in document.RootElement.GetProperty("icons").EnumerateObject())
        {
            double size = icon.Value.GetProperty("size").GetDouble();
            var geometries = new List<Geometry>();
            foreach (JsonElement path in icon.Value.GetProperty("paths").EnumerateArray())
            {
                // Path markup prefix: F0 selects even-odd fill and F1 selects nonzero fill.
                string fillRule = path.GetProperty("evenOdd").GetBoolean() ? "F0 " : "F1 ";
                var geometry = Geometry.Parse(fillRule + path.GetProperty("data").GetString());
                // Icons drawn at another size are scaled by SourceSize / size, so a 48-unit icon
                // with a SourceSize of 24 gets a factor of 0.5.
                if (size != PublicVectorIcon.SourceSize)
                {
                    geometry = geometry.Clone();
                    geometry.Transform = new ScaleTransform(
                        PublicVectorIcon.SourceSize / size,
                        PublicVectorIcon.SourceSize / size);
                }

                // Frozen geometries are read-only and can be shared by every element that draws
                // them.
                geometry.Freeze();
                geometries.Add(geometry);
            }

            icons.Add(icon.Name, geometries.ToArray());
        }

        return new Catalog(aliases, icons);
    }

    private sealed record Catalog(
        IReadOnlyDictionary<string, string> Aliases,
        IReadOnlyDictionary<string, IReadOnlyList<Geometry>> Icons);
}
