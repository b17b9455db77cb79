/*
 * Contract for launching an aim-trainer mode and signalling when its game exits.
 */
using System;

namespace TaltaTra.Services;

public interface IAimTrainerLauncher
{
    event EventHandler? GameExited;

    bool TryLaunch(string modeId, out string message);
}
