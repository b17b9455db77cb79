/*
 * Reads a downloaded esports content package into a PlayerEsportsContent. The package is a zip
 * holding content.json (a PlayerEsportsContentDefinition) and up to four optional PNG or JPEG
 * images: pure, social, manual-order and online-order. The package bytes must match the expected
 * SHA-256 and stay within 44 MiB, packed and unpacked alike; the definition must carry schema 1
 * and the expected version. Images are decoded and frozen here, so the content can be handed from
 * the thread pool to the UI thread. Nothing is written anywhere.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace TaltaTra.Services.Esports;

internal static class PlayerEsportsPackage
{
    private const int MaximumPackageBytes = 44 * 1024 * 1024;
    private const int MaximumDefinitionBytes = 512 * 1024;
    private const string DefinitionEntry = "content.json";

    internal static PlayerEsportsContent Read(byte[] packageBytes, string hash, string version, CancellationToken ct)
    {
        if (packageBytes.Length is 0 or > MaximumPackageBytes)
            throw new InvalidDataException("电竞内容包大小异常。");
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(packageBytes)), PlayerEsportsFormat.RequireHash(hash),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("电竞内容包校验失败。");
        ct.ThrowIfCancellationRequested();
        using var archive = new ZipArchive(new MemoryStream(packageBytes, false), ZipArchiveMode.Read);
        // The declared sizes are summed before anything is unpacked; ReadEntry enforces each cap
        // again while reading, in case a header lies.
        if (archive.Entries.Sum(entry => entry.Length) > MaximumPackageBytes)
            throw new InvalidDataException("电竞内容包解压后超出大小限制。");
        var definitionBytes = ReadEntry(archive, DefinitionEntry, MaximumDefinitionBytes, ct)
                              ?? throw new InvalidDataException("电竞内容包缺少内容定义。");
        using var document = PlayerEsportsFormat.ParseJson(definitionBytes);
        var definition = JsonSerializer.Deserialize<PlayerEsportsContentDefinition>(document.RootElement, PlayerEsportsFormat.JsonOptions)
                         ?? throw new InvalidDataException("电竞内容定义为空。");
        if (definition.SchemaVersion != 1 || definition.CanvasWidth <= 0 || definition.CanvasHeight <= 0 ||
            PlayerEsportsFormat.ParseVersion(definition.Version) != PlayerEsportsFormat.ParseVersion(version))
            throw new InvalidDataException("电竞内容定义与版本不符。");
        return CreateContent(archive, definition, ct);
    }

    /// <summary>
    /// Kept apart from Read so that the checks above run without loading the WPF imaging types.
    /// </summary>
    private static PlayerEsportsContent CreateContent(ZipArchive archive, PlayerEsportsContentDefinition definition, CancellationToken ct)
    {
        return new PlayerEsportsContent(
            definition.Version,
            ReadImage(archive, "pure", ct),
            ReadImage(archive, "social", ct),
            definition,
            ReadImage(archive, "manual-order", ct),
            ReadImage(archive, "online-order", ct));
    }

    private static BitmapSource? ReadImage(ZipArchive archive, string name, CancellationToken ct)
    {
        var bytes = ReadEntry(archive, name + ".png", MaximumPackageBytes, ct) ?? ReadEntry(archive, name + ".jpg", MaximumPackageBytes, ct);
        return bytes is null ? null : DecodeImage(bytes);
    }

    internal static BitmapSource DecodeImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes during EndInit, so the stream can be closed and the frozen image shared
        // across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static byte[]? ReadEntry(ZipArchive archive, string name, int maximumBytes, CancellationToken ct)
    {
        var entry = archive.GetEntry(name);
        if (entry is null) return null;
        if (entry.Length is <= 0 || entry.Length > maximumBytes)
            throw new InvalidDataException("电竞内容包条目大小异常。");
        using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            if (output.Length + read > maximumBytes)
                throw new InvalidDataException("电竞内容包条目超出大小限制。");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
