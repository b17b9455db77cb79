/*
 * The four add-on packages the app installs beside itself, and the result of a download or
 * install. A package's DisplayName is its key in the component catalog (录制伴侣, 系统伴侣,
 * 桌面伴侣, 游戏伴侣), its Slug names its component id ("zenberex." + slug) and its state files,
 * and it installs into the folder "玩家伴侣" + DisplayName + "组件" under the app.
 */
namespace TaltaTra.Services.ComponentDownloads;

internal sealed record ComponentPackageDefinition(string Slug, string DisplayName)
{
    public static ComponentPackageDefinition Recording { get; } = new("recording-companion", "录制伴侣");
    public static ComponentPackageDefinition System { get; } = new("system-companion", "系统伴侣");
    public static ComponentPackageDefinition Desktop { get; } = new("desktop-companion", "桌面伴侣");
    public static ComponentPackageDefinition Game { get; } = new("game-companion", "游戏伴侣");

    public string DirectoryName => "玩家伴侣" + DisplayName + "组件";
}

/// <summary>
/// SourceName is the mirror the file came from, when one was reached.
/// </summary>
public sealed record ComponentDownloadResult(
    ComponentDownloadOutcome Outcome,
    string Message,
    string? SourceName,
    Exception? Error = null)
{
    public bool Success => Outcome is ComponentDownloadOutcome.Downloaded
        or ComponentDownloadOutcome.Installed
        or ComponentDownloadOutcome.RestartRequired;
}
