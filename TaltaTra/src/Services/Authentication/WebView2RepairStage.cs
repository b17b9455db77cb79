/*
 * Stages a WebView2 runtime repair moves through, ending with Completed.
 */
namespace TaltaTra.Services.Authentication;

internal enum WebView2RepairStage
{
    Connecting,
    Downloading,
    VerifyingSignature,
    Installing,
    VerifyingRuntime,
    Completed
}
