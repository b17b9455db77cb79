/*
 * Sealed positional records hold maintenance step outcomes and compare by value, field by field.
 */
namespace TaltaTra
{
    public sealed record SystemAutomaticCleanupResult(
        bool Enabled,
        bool Executed,
        bool Success,
        long CleanedBytes,
        string Message);

    /// <summary>
    /// Unlike the cleanup result, this one carries no byte count.
    /// </summary>
    public sealed record SystemLoadOptimizationResult(
        bool Enabled,
        bool Executed,
        bool Success,
        string Message);
}
