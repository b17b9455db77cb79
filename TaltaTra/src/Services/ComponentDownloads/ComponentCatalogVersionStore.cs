// 玩家伴侣已验证组件目录版本缓存。
// 文件位置：TaltaTra/src/Services/ComponentDownloads/ComponentCatalogVersionStore.cs
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

// 缓存每次成功完成的安全目录查询结果。
internal sealed class ComponentCatalogVersionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string statePath;

    /// <summary>
    /// Scopes the cache per install root. The full path is trimmed, upper-cased and hashed, and the
    /// first 16 hex digits name a subfolder. So C:\Apps\X\ and c:\apps\x share one cache, while
    /// other roots get their own.
    /// </summary>
    internal ComponentCatalogVersionStore(string applicationRoot, string componentSlug, string? stateRoot = null)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot)).ToUpperInvariant();
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..16];
        var effectiveRoot = stateRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTra", "component-catalog");
        statePath = Path.Combine(effectiveRoot, scope, componentSlug + ".json");
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a blank version, yields null; a stored version
    /// is returned trimmed.
    /// </summary>
    internal string? ReadVersion()
    {
        try
        {
            if (!File.Exists(statePath))
                return null;
            var state = JsonSerializer.Deserialize<CatalogVersionState>(File.ReadAllText(statePath));
            return string.IsNullOrWhiteSpace(state?.Version) ? null : state.Version.Trim();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Write(string version, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // 下面的清洗只是缓存写入前防止非十六进制字符造成格式错位。
        var normalizedHash = new string(sha256.Where(Uri.IsHexDigit).ToArray());
        // Once non-hex characters such as colons or spaces are stripped, exactly 64 hex digits
        // must remain.
        if (normalizedHash.Length != 64)
            throw new InvalidDataException("The component catalog SHA256 is invalid.");
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // Writing to a uniquely named temp file and then moving it over the state file means the
        // state file is only replaced by a completely written one. It also keeps concurrent
        // writers from sharing a temp file.
        var temporary = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var state = new CatalogVersionState(version.Trim(), normalizedHash.ToUpperInvariant());
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonOptions), new UTF8Encoding(false));
        File.Move(temporary, statePath, overwrite: true);
    }

    /// <summary>
    /// The property names become the JSON keys that ReadVersion reads back.
    /// </summary>
    private sealed record CatalogVersionState(string Version, string Sha256);
}
