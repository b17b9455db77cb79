/*
 * Shared parsing rules of the esports catalog, cache state files and content packages: one set of
 * JSON options (camelCase names, no comments or trailing commas), versions of exactly three
 * numeric parts such as 26.10.25, and SHA-256 hashes of exactly 64 hex digits. Every rejection is
 * an InvalidDataException or a JsonException, which the update client treats as a validation
 * failure.
 */
using System.IO;
using System.Text.Json;

namespace TaltaTra.Services.Esports;

internal static class PlayerEsportsFormat
{
    internal static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 16,
    };

    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        MaxDepth = 16,
    };

    /// <summary>
    /// "26.10.25" gives 26.10.25. Two or four parts, signs, spaces or leading '+' are rejected, so
    /// every parsed version compares on the same three fields.
    /// </summary>
    internal static Version ParseVersion(string? value)
    {
        var parts = value is null || value.Length > 32 ? [] : value.Split('.');
        if (parts.Length != 3 ||
            parts.Any(part => part.Length is < 1 or > 9 || part.Any(c => c is < '0' or > '9')))
            throw new InvalidDataException("电竞版本号格式无效。");
        return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    internal static JsonDocument ParseJson(byte[] utf8Json) => JsonDocument.Parse(utf8Json, DocumentOptions);

    /// <summary>
    /// Returns the hash unchanged; callers lower-case it where it names a file and compare it
    /// ignoring case.
    /// </summary>
    internal static string RequireHash(string? value)
    {
        if (value is null || value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new InvalidDataException("电竞内容校验值无效。");
        return value;
    }
}
