/*
 * Reasons broker provisioning can fail; None, value zero, is the default.
 */
namespace TaltaTra;

internal enum SystemCompanionBrokerProvisionFailureReason
{
    None = 0,
    UnsupportedInstallRoot = 1,
    IncompleteInstallation = 2,
    Unavailable = 3
}
