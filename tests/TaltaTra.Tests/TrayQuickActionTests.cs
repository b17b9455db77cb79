/*
 * Tests that the tray quick-action settings store reloads an edited and saved copy with the same
 * flags, and falls back to defaults, with every action enabled, when the file is unreadable.
 */
using Xunit;

namespace TaltaTra.Tests;

public sealed class TrayQuickActionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("tray-quick-actions-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void Save_ThenLoad_ReturnsTheEditedCopy()
    {
        // The settings subfolder does not exist, so Load starts from defaults and Save has to
        // create the folder.
        string path = Path.Combine(root, "settings", "tray-quick-actions.json");
        // Edits go to a copy, so the instance returned by Load is not changed.
        var edited = TrayQuickActionSettingsStore.Load(path).Copy();
        edited.Recording = false;
        edited.Douyin = false;

        TrayQuickActionSettingsStore.Save(edited, path);
        var loaded = TrayQuickActionSettingsStore.Load(path);

        Assert.False(loaded.IsEnabled(TrayQuickActionKind.Recording));
        Assert.False(loaded.IsEnabled(TrayQuickActionKind.Douyin));
        // A flag that was not edited keeps its default of true through the save and reload.
        Assert.True(loaded.IsEnabled(TrayQuickActionKind.GameFourByThree));
    }

    [Fact]
    public void Load_BrokenFile_FallsBackToDefaults()
    {
        string path = Path.Combine(root, "tray-quick-actions.json");
        // Truncated JSON makes the file unparsable.
        File.WriteAllText(path, "{ \"Recording\": fal");

        var loaded = TrayQuickActionSettingsStore.Load(path);

        Assert.All(Enum.GetValues<TrayQuickActionKind>(), kind => Assert.True(loaded.IsEnabled(kind)));
    }
}
