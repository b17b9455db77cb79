/*
 * Allows release only when the bridge exists and nothing needs the scanner: no pending start, no
 * normal or highlight-buffer recording, and auto-record off.
 */
namespace TaltaTra.Services;

/// <summary>
/// Decides when the WebView2 bridge may release its bounded recording scanner.
/// </summary>
internal static class RecordingBridgeIdleReleasePolicy
{
    public static bool ShouldRelease(
        bool bridgeAvailable,
        bool startPending,
        bool normalRecordingRunning,
        bool highlightBufferRunning,
        bool autoRecordEnabled)
        => bridgeAvailable &&
           !startPending &&
           !normalRecordingRunning &&
           !highlightBufferRunning &&
           !autoRecordEnabled;
}
