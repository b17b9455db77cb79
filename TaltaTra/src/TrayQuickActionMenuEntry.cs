/*
 * One row of the tray quick-action menu. Text is the action the row offers, IsEnable the state a
 * click requests (the inverse of IsActive), Status the live state shown beside it; an entry whose
 * ShowsStatus is false (the Douyin link) shows no state.
 */
namespace TaltaTra;

public sealed record TrayQuickActionMenuEntry(
    TrayQuickActionKind Kind,
    string Text,
    string Glyph,
    bool IsEnable,
    bool IsActive,
    TrayQuickActionRuntimeStatus Status,
    bool ShowsStatus);
