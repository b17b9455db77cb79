/*
 * Reads an installed component's identity from version.json and then module.json in its folder,
 * accepting several spellings of each key. Read returns the first file with a complete identity.
 * Failing that, it returns the first file that at least names a version. A file that is missing,
 * unparsable or not an object counts as absent. The rest describes mirror sources and download
 * progress.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

internal sealed record ComponentIdentityMetadata(
    string Version,
    string ComponentId,
    string BuildId,
    int ProtocolMin,
    int ProtocolMax,
    bool IntegrityRequired,
    string SourceFile)
{
    /// <summary>
    /// The identity is complete only when both IDs are non-blank and the range is valid: min 2 with
    /// max 3 passes, while a missing min (read as 0) or a max of 1 under a min of 2 fails.
    /// </summary>
    public bool HasHardenedIdentity =>
        !string.IsNullOrWhiteSpace(ComponentId) &&
        !string.IsNullOrWhiteSpace(BuildId) &&
        ProtocolMin > 0 &&
        ProtocolMax >= ProtocolMin;

    /// <summary>
    /// Missing protocol values arrive as 0 and are repaired here: a min of 0 becomes 1, and a max
    /// of 0 becomes the larger of 1 and the raw min, so min 3 with max 0 yields 3..3.
    /// </summary>
    public LocalComponentVersion ToLocalVersion() =>
        new()
        {
            Version = Version,
            ComponentId = ComponentId,
            BuildId = BuildId,
            ProtocolMin = ProtocolMin <= 0 ? 1 : ProtocolMin,
            ProtocolMax = ProtocolMax <= 0 ? Math.Max(1, ProtocolMin) : ProtocolMax,
            IntegrityRequired = IntegrityRequired
        };
}

internal static class ComponentIdentityReader
{
    /// <summary>
    /// The names are tried in this order, and the first one holding a string wins.
    /// </summary>
    private static readonly string[] VersionNames =
    {
        "\u7248\u672c",
        "鐗堟湰",
        "version",
        "Version",
        "component_version",
        "ComponentVersion"
    };

    public static ComponentIdentityMetadata? Read(string componentRoot)
    {
        ComponentIdentityMetadata? versionOnly = null;
        foreach (var fileName in new[] { "version.json", "module.json" })
        {
            var metadata = ReadFile(Path.Combine(componentRoot, fileName));
            if (metadata?.HasHardenedIdentity == true)
                return metadata;
            // Only the earliest file with a non-blank version is kept as the fallback, and a later
            // file with a complete identity still returns first.
            versionOnly ??= string.IsNullOrWhiteSpace(metadata?.Version) ? null : metadata;
        }

        return versionOnly;
    }

    private static ComponentIdentityMetadata? ReadFile(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var protocolMin = ReadInt(root, "protocol_min", "ProtocolMin");
            var protocolMax = ReadInt(root, "protocol_max", "ProtocolMax");
            return new ComponentIdentityMetadata(
                ReadString(root, VersionNames),
                ReadString(root, "component_id", "ComponentId"),
                ReadString(root, "build_id", "BuildId"),
                protocolMin,
                protocolMax,
                ReadBoolean(root, "integrity_required", "IntegrityRequired"),
                Path.GetFileName(path));
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString()?.Trim() ?? string.Empty;
        }

        return string.Empty;
    }

    private static int ReadInt(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            // A fractional or out-of-range number such as 3.5 falls through to the next name, and
            // the result is 0 when no name matches.
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var result))
                return result;
        }

        return 0;
    }

    private static bool ReadBoolean(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return value.GetBoolean();
        }

        return false;
    }
}

public sealed record ComponentSource(ComponentSourceKind Kind, int Index, string Address)
{
    public string DisplayName => Kind switch
    {
        ComponentSourceKind.Feijipan => $"小飞机网盘 {Index}",
        ComponentSourceKind.Lanzou => $"蓝奏云网盘 {Index}",
        ComponentSourceKind.Pan123 => $"123网盘 {Index}",
        _ => "直链兜底"
    };

    /// <summary>
    /// Builds text such as Lanzou:2 from the enum name and index, giving each mirror slot its own
    /// key.
    /// </summary>
    public string ResumeKey => $"{Kind}:{Index}";
}

public sealed record ResolvedDownload(ComponentSource Source, Uri TemporaryDownloadUri, long? ReportedSize);

public sealed record ComponentDownloadProgress(
    string Phase,
    string SourceName,
    long DownloadedBytes,
    long? TotalBytes,
    double BytesPerSecond)
{
    /// <summary>
    /// The result is null when the total is unknown or zero. For example, 25 of 200 bytes gives
    /// 12.5, and 150 of 100 is capped at 100.
    /// </summary>
    public double? Percentage => TotalBytes is > 0
        ? Math.Min(100, DownloadedBytes * 100d / TotalBytes.Value)
        : null;
}
