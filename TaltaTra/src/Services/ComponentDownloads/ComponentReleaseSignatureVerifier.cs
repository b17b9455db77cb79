/*
 * Checks a component folder for a release signed by the maker and returns the identity it vouches
 * for. The program holds no release-signing public key, so no release can be verified: TryVerify
 * always reports that there is no signed release, and ComponentIntegrityStore goes on with the
 * manifest and the embedded identity.
 */
namespace TaltaTra.Services.ComponentDownloads;

internal sealed record VerifiedComponentRelease(
    string ComponentId,
    string BuildId,
    string ComponentVersion,
    int ProtocolMin,
    int ProtocolMax);

internal sealed class ComponentReleaseSignatureVerifier
{
    public bool TryVerify(
        string componentRoot,
        string expectedComponentId,
        out VerifiedComponentRelease? release,
        out string error)
    {
        release = null;
        error = "No trusted component release signing key is available.";
        return false;
    }
}
