/*
 * TryRun always reports no command handled with exit code zero; startup maintenance does nothing.
 */
using System.Collections.Generic;

namespace TaltaTra;

public static class SystemCompanionCommandRouter
{
    public static bool TryRun(IReadOnlyList<string> arguments, out int exitCode)
    {
        exitCode = 0;
        return false;
    }

    public static void RunStartupMaintenanceIfInstalled()
    {
    }
}
