/*
 * Build constants of the running shell: its version (from the assembly), the component id it
 * reports to the update service, the component protocol range it speaks and whether it is a formal
 * (release) build. Component integrity, the shell update check and the version policy client read
 * them.
 */
namespace TaltaTra.Services;

internal static class ShellBuildIdentity
{
    /// <summary>
    /// The shell's own id in the "zenberex." + slug form that components use.
    /// </summary>
    public const string ComponentId = "zenberex.shell";

    /// <summary>
    /// Protocol 1 is what a manifest without protocol fields declares; protocol 2 is the V2
    /// capability protocol. A component is compatible when its range overlaps this one.
    /// </summary>
    public const int ProtocolMin = 1;
    public const int ProtocolMax = 2;

    /// <summary>
    /// Three-part assembly version, for example "1.0.0", compared with the cloud "壳子" version.
    /// </summary>
    public static string Version { get; } =
        (typeof(ShellBuildIdentity).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// Release builds are formal; only a non-formal (debug) build accepts unsealed legacy
    /// components.
    /// </summary>
#if DEBUG
    public static bool IsFormalBuild => false;
#else
    public static bool IsFormalBuild => true;
#endif
}
