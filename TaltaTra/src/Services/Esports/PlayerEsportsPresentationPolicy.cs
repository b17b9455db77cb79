/*
 * Decides whether the esports page is offered at all. Content is published once it offers at
 * least one order action; the built-in defaults offer none, so until a package enables one the
 * shell keeps its classic home page. A developer preview, asked for with --player-esports-preview
 * on the command line, shows the page whatever the content says.
 */
namespace TaltaTra.Services.Esports;

internal static class PlayerEsportsPresentationPolicy
{
    internal const string DeveloperPreviewSwitch = "--player-esports-preview";

    /// <summary>
    /// Null reads the process's own command line.
    /// </summary>
    internal static bool IsDeveloperPreviewEnabled(string[]? args) =>
        (args ?? Environment.GetCommandLineArgs()).Contains(DeveloperPreviewSwitch, StringComparer.OrdinalIgnoreCase);

    internal static bool IsPublishedContent(PlayerEsportsContent content) =>
        content.Definition.ManualOrder.Enabled || content.Definition.OnlineOrder.Enabled;
}
