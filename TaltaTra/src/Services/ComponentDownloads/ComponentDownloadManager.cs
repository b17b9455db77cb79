/*
 * Enumerations for component downloads: the final outcome, the mirror route, and the integrity
 * check result for an installed component.
 */
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.ComponentDownloads;

public enum ComponentDownloadOutcome
{
    Downloaded,
    Installed,
    RestartRequired,
    Cancelled,
    Failed
}

public enum ComponentDownloadRoute
{
    /// <summary>
    /// This is the first member, so a default-initialized route is Automatic.
    /// </summary>
    Automatic,
    Line1,
    Line2,
    Line3
}

internal enum ComponentIntegrityState
{
    LegacyUnsealed,
    Verified,
    MissingReceipt,
    InvalidReceipt,
    ProtocolMismatch,
    MissingFile,
    HashMismatch
}
