/*
 * Remembers which offered version of each package the user chose to skip, one version per slug, in
 * a small JSON file under local application data. Clearing a slug makes its versions offered
 * again. An unreadable file counts as no skips.
 */
using System.Text;
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

internal sealed class ComponentUpdatePreferenceStore
{
    private readonly object sync = new();
    private readonly string statePath;

    public ComponentUpdatePreferenceStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "component-update-preferences.json"))
    {
    }

    internal ComponentUpdatePreferenceStore(string statePath)
    {
        this.statePath = statePath;
    }

    public void SkipVersion(string slug, string version)
    {
        lock (sync)
        {
            var skipped = Read();
            skipped[slug] = version.Trim();
            Write(skipped);
        }
    }

    /// <summary>
    /// Versions compare ignoring case and surrounding spaces.
    /// </summary>
    public bool IsVersionSkipped(string slug, string version)
    {
        lock (sync)
        {
            return Read().TryGetValue(slug, out var skipped)
                && string.Equals(skipped, version.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public void ClearSkippedVersion(string slug)
    {
        lock (sync)
        {
            var skipped = Read();
            if (skipped.Remove(slug))
            {
                Write(skipped);
            }
        }
    }

    private Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(statePath) &&
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath)) is { } stored)
            {
                return new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Written to a unique temporary file and moved over the state file, like the other stores.
    /// </summary>
    private void Write(Dictionary<string, string> skipped)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        var temporary = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(skipped), new UTF8Encoding(false));
        File.Move(temporary, statePath, overwrite: true);
    }
}
