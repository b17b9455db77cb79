/*
 * Enumerations naming the tray quick actions and the runtime state each action can report.
 */
namespace TaltaTra;

public enum TrayQuickActionKind
{
    DesktopBeauty,
    GameMode,
    Recording,
    IccFilter,
    EqEnhancement,
    GameFourByThree,
    Douyin
}

public enum TrayQuickActionRuntimeStatus
{
    Checking,
    Enabled,
    PartiallyEnabled,
    Disabled,
    Unavailable
}
