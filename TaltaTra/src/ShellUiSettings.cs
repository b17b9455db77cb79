/*
 * Loads and saves one interface preference as indented JSON under the user's local application
 * data folder. Every read or write failure falls back to defaults or is ignored, so callers never
 * receive exceptions.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TaltaTra;

/// <summary>
/// Small UI-only preferences that are deliberately outside the session secret
/// store and never influence API configuration, routing, credentials, or
/// account state.
/// </summary>
internal sealed class ShellUiSettings
{
    /// <summary>
    /// Stays true when the file is missing or unreadable, or when the JSON omits this property.
    /// </summary>
    public bool IsSidebarAccountCollapsed { get; set; } = true;
}

internal static class ShellUiSettingsStore
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "shell-ui.json");

    public static ShellUiSettings Load()
    {
        try
        {
            // A missing file or a JSON null both yield a new default instance.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<ShellUiSettings>(File.ReadAllText(SettingsPath)) ?? new ShellUiSettings()
                : new ShellUiSettings();
        }
        catch
        {
            // Presentation state may be reset without affecting login state.
            return new ShellUiSettings();
        }
    }

    public static void Save(ShellUiSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file in place rather than a truncated one.
            var temporaryPath = SettingsPath + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        catch
        {
            // Ignore storage failures; the current UI state remains usable.
        }
    }
}
