/*
 * Holds a finished process's exit code and its captured output and error text.
 */
namespace TaltaTra.Services;

internal sealed record ContainedProcessResult(int ExitCode, string Output, string Error);
