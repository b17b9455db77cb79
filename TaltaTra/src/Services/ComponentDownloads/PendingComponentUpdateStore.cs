/*
 * Holds a downloaded and hash-checked package that could not be installed because the component
 * was in use. It waits in the app folder, under 玩家伴侣组件更新\<slug>, as package.zip beside the
 * manifest.json it was checked against, until App applies it before the UI starts.
 */
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

internal static class PendingComponentUpdateStore
{
    private const string PackageFileName = "package.zip";
    private const string ManifestFileName = "manifest.json";

    public static bool Exists(string baseDirectory, string slug)
    {
        var root = GetRoot(baseDirectory, slug);
        return File.Exists(Path.Combine(root, PackageFileName)) && File.Exists(Path.Combine(root, ManifestFileName));
    }

    /// <summary>
    /// Moves the package in; the manifest is written last, so Exists holds only for a complete
    /// entry.
    /// </summary>
    public static void Stage(string baseDirectory, string slug, string packagePath, RecordingComponentManifest manifest)
    {
        Clear(baseDirectory, slug);
        var root = GetRoot(baseDirectory, slug);
        Directory.CreateDirectory(root);
        File.Move(packagePath, Path.Combine(root, PackageFileName), overwrite: true);
        var temporary = Path.Combine(root, ManifestFileName + ".tmp");
        File.WriteAllText(temporary, JsonSerializer.Serialize(manifest));
        File.Move(temporary, Path.Combine(root, ManifestFileName), overwrite: true);
    }

    /// <summary>
    /// False when nothing complete is staged or the staged manifest cannot be read.
    /// </summary>
    public static bool TryRead(string baseDirectory, string slug, out string packagePath, out RecordingComponentManifest? manifest)
    {
        var root = GetRoot(baseDirectory, slug);
        packagePath = Path.Combine(root, PackageFileName);
        manifest = null;
        if (!Exists(baseDirectory, slug))
        {
            return false;
        }

        try
        {
            manifest = JsonSerializer.Deserialize<RecordingComponentManifest>(File.ReadAllText(Path.Combine(root, ManifestFileName)));
        }
        catch (JsonException)
        {
        }

        return manifest is not null;
    }

    public static void Clear(string baseDirectory, string slug)
    {
        var root = GetRoot(baseDirectory, slug);
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private static string GetRoot(string baseDirectory, string slug)
    {
        return Path.Combine(baseDirectory, "玩家伴侣组件更新", slug);
    }
}
