/*
 * Which quick actions the tray menu offers, one flag per TrayQuickActionKind, saved as indented
 * JSON under the user's local application data folder beside the other shell settings. A missing
 * or unreadable file loads the defaults (every action offered); a failed save throws, so the
 * settings dialog's caller can report it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TaltaTra;

public sealed class TrayQuickActionSettings
{
    public bool DesktopBeauty { get; set; } = true;
    public bool GameMode { get; set; } = true;
    public bool Recording { get; set; } = true;
    public bool IccFilter { get; set; } = true;
    public bool EqEnhancement { get; set; } = true;
    public bool GameFourByThree { get; set; } = true;
    public bool Douyin { get; set; } = true;

    public TrayQuickActionSettings Copy() => (TrayQuickActionSettings)MemberwiseClone();

    public bool IsEnabled(TrayQuickActionKind kind) => kind switch
    {
        TrayQuickActionKind.DesktopBeauty => DesktopBeauty,
        TrayQuickActionKind.GameMode => GameMode,
        TrayQuickActionKind.Recording => Recording,
        TrayQuickActionKind.IccFilter => IccFilter,
        TrayQuickActionKind.EqEnhancement => EqEnhancement,
        TrayQuickActionKind.GameFourByThree => GameFourByThree,
        TrayQuickActionKind.Douyin => Douyin,
        _ => false
    };
}

internal static class TrayQuickActionSettingsStore
{
    private static readonly string DefaultSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "tray-quick-actions.json");

    public static TrayQuickActionSettings Load(string? settingsPath = null)
    {
        var path = settingsPath ?? DefaultSettingsPath;
        try
        {
            // A missing file or a JSON null both yield a new default instance.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TrayQuickActionSettings>(File.ReadAllText(path)) ?? new TrayQuickActionSettings()
                : new TrayQuickActionSettings();
        }
        catch
        {
            return new TrayQuickActionSettings();
        }
    }

    public static void Save(TrayQuickActionSettings settings, string? settingsPath = null)
    {
        var path = settingsPath ?? DefaultSettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file in place rather than a truncated one.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
