/*
 * Lists the components installed under the shell's folder for device-licence requests. Read walks
 * the folders up to three levels below the application root, reads each one's version.json or
 * module.json through ComponentIdentityReader, and keeps those with a complete identity whose ids
 * are licence identifiers. The manifest digest is the SHA-256 of the identity file, in uppercase
 * hex as the licence carries it. The first folder found for a component id wins, and the list is
 * ordered by component id.
 */
using System.Security.Cryptography;
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Services.Security;

namespace TaltaTra.Services.Authentication;

internal sealed class LocalComponentRegistry
{
    private const int MaximumDepth = 3;
    private readonly string applicationRoot;

    public LocalComponentRegistry(string? applicationRoot = null)
    {
        this.applicationRoot = Path.GetFullPath(applicationRoot ?? AppContext.BaseDirectory);
    }

    public LocalComponentRegistrySnapshot Read()
    {
        var found = new Dictionary<string, InstalledComponentState>(StringComparer.Ordinal);
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((applicationRoot, 0));
        while (pending.Count > 0)
        {
            var (directory, depth) = pending.Dequeue();
            if (depth > 0 && TryReadComponent(directory) is { } component)
            {
                found.TryAdd(component.Identity.ComponentId, component);
            }
            if (depth == MaximumDepth)
            {
                continue;
            }
            try
            {
                foreach (var child in Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal))
                {
                    pending.Enqueue((child, depth + 1));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder holds no component as far as the licence is concerned.
            }
        }

        return new LocalComponentRegistrySnapshot(
            found.Values.OrderBy(static item => item.Identity.ComponentId, StringComparer.Ordinal).ToArray());
    }

    private static InstalledComponentState? TryReadComponent(string directory)
    {
        var metadata = ComponentIdentityReader.Read(directory);
        if (metadata is null ||
            !metadata.HasHardenedIdentity ||
            !IsIdentifier(metadata.ComponentId) ||
            !IsIdentifier(metadata.BuildId))
        {
            return null;
        }
        try
        {
            var manifestSha256 = Convert.ToHexString(
                SHA256.HashData(File.ReadAllBytes(Path.Combine(directory, metadata.SourceFile))));
            return new InstalledComponentState(
                new DeviceLicenseComponentV1(metadata.ComponentId, metadata.BuildId, manifestSha256));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The same rule DeviceLicenseV1 applies to ids: up to 128 printable ASCII characters without
    /// spaces or '|'.
    /// </summary>
    private static bool IsIdentifier(string value) =>
        value.Length is > 0 and <= 128 && value.All(static character => character is >= '!' and <= '~' and not '|');
}

internal sealed record LocalComponentRegistrySnapshot(IReadOnlyList<InstalledComponentState> Components);
