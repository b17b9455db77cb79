/*
 * Loads a bundled promotional PNG, checks its file bytes against a fixed SHA-256 value and, only
 * when they match, builds one frozen composite that overlays a square cut from a second bundled
 * image onto a white framed panel. The template, the composite and the template's pixel hash are
 * each built once through Lazy fields and shared by CreateDefault and Prepare. Prepare swaps a
 * caller's bitmap for the composite only when its size and decoded pixels equal the template's.
 * Any artwork failure falls back to the image unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;

namespace TaltaTra.Services.Promotions;

internal sealed record PlayerServiceContentResult(
    System.Windows.Media.Imaging.BitmapSource Image,
    string Version,
    bool FromCache,
    bool Updated,
    string StatusText,
    bool Ready = false)
{
    /// <summary>
    /// Image is a non-nullable parameter, so this is false only when null was passed anyway.
    /// </summary>
    internal bool HasImage => Image is not null;
}

internal static class PlayerServiceDefaultArtwork
{
    private const string TemplateHash = "5CE8AE0FDADD6FA575656C0DAAD8B663F5C788EA7416B6CF2FA3A8F0EB2AFC7B";
    /// <summary>
    /// Lazy caches a thrown exception, and CreateDefault reads this outside its try block, so a
    /// load failure reaches every caller.
    /// </summary>
    private static readonly Lazy<TemplateAsset> Template = new(LoadTemplate);
    /// <summary>
    /// Frozen once and then handed to every caller, so all screens share one drawing.
    /// </summary>
    private static readonly Lazy<ImageSource> Composed = new(() => Compose(
        Template.Value.Image, LoadBitmapResource("player-service-contact-qr-20261012.jpg")));
    /// <summary>
    /// Caches match results per bitmap instance, only for frozen images whose pixels can no longer
    /// change; entries go away when the bitmap is collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Imaging.BitmapSource, TemplateMatch> TemplateMatches = new();
    /// <summary>
    /// Hashes decoded Bgra32 pixels rather than file bytes, so a differently encoded copy with the
    /// same pixels still matches.
    /// </summary>
    private static readonly Lazy<byte[]> TemplatePixelHash = new(() => PixelHash(Template.Value.Image));

    internal static ImageSource CreateDefault()
    {
        var template = Template.Value;
        // A template whose bytes do not match is shown bare, without the overlay.
        if (!template.IsKnown) return template.Image;
        try { return Composed.Value; }
        catch (Exception ex) when (IsArtworkFailure(ex)) { LogDecorationFailure(ex); return template.Image; }
    }

    internal static ImageSource Prepare(System.Windows.Media.Imaging.BitmapSource image)
    {
        try
        {
            // The size test runs first so that most images are never hashed.
            if (!Template.Value.IsKnown || image.PixelWidth != 1359 || image.PixelHeight != 1157) return image;
            var matched = image.IsFrozen
                ? TemplateMatches.GetValue(image, candidate => new TemplateMatch(
                    PixelHash(candidate).AsSpan().SequenceEqual(TemplatePixelHash.Value))).Value
                : PixelHash(image).AsSpan().SequenceEqual(TemplatePixelHash.Value);
            return matched ? Composed.Value : image;
        }
        catch (Exception ex) when (IsArtworkFailure(ex))
        {
            LogDecorationFailure(ex);
            return image;
        }
    }

    internal static DrawingImage Compose(System.Windows.Media.Imaging.BitmapSource advertisement,
        System.Windows.Media.Imaging.BitmapSource contactScreenshot)
    {
        // Both sizes are fixed because every crop and draw rectangle below is an absolute pixel
        // position.
        if (advertisement.PixelWidth != 1359 || advertisement.PixelHeight != 1157)
            throw new ArgumentException("默认广告尺寸不匹配。", nameof(advertisement));
        if (contactScreenshot.PixelWidth != 1080 || contactScreenshot.PixelHeight != 2369)
            throw new ArgumentException("联系二维码截图尺寸不匹配。", nameof(contactScreenshot));
        // Takes a 439-pixel square from the second image, which is scaled down to 314 pixels when
        // drawn.
        var qr = new System.Windows.Media.Imaging.CroppedBitmap(contactScreenshot, new System.Windows.Int32Rect(320, 661, 439, 439)); qr.Freeze();
        // 保留广告原像素并纯白衬底对位现有第一方码，避免整幅重绘造成锯齿。
        var card = new System.Windows.Media.Imaging.CroppedBitmap(advertisement, new System.Windows.Int32Rect(510, 731, 70, 385)); card.Freeze();
        var edge = new Pen(new SolidColorBrush(Color.FromRgb(137, 149, 168)), 1d) { }; edge.Freeze();
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            context.DrawImage(advertisement, new Rect(0, 0, 1359, 1157));
            // Stretches the 70-pixel-wide strip to 449 pixels at the same height of 385, covering
            // that area with the advertisement's own pixels.
            context.DrawImage(card, new Rect(57, 731, 449, 385));
            // The 382-pixel panel leaves a 34-pixel margin around the 314-pixel square: 124 − 90 =
            // 34 and 766.5 − 732.5 = 34.
            context.DrawRectangle(Brushes.White, edge, new Rect(90, 732.5, 382, 382));
            context.DrawImage(qr, new Rect(124, 766.5, 314, 314));
        }
        group.Freeze();
        var drawing = new DrawingImage(group); drawing.Freeze(); return drawing;
    }

    private static TemplateAsset LoadTemplate()
    {
        var data = ReadResource("player-service-default-20261008.png");
        using var stream = new MemoryStream(data, false);
        var hash = Convert.ToHexString(SHA256.HashData(data));
        // Convert.ToHexString yields uppercase hex, which matches the constant under ordinal
        // comparison.
        return new TemplateAsset(LoadBitmap(stream), string.Equals(hash, TemplateHash, StringComparison.Ordinal));
    }

    private static System.Windows.Media.Imaging.BitmapSource LoadBitmapResource(string name)
    {
        using var stream = new MemoryStream(ReadResource(name), false);
        return LoadBitmap(stream);
    }

    private static byte[] ReadResource(string name)
    {
        var uri = new Uri("pack://application:,,,/TaltaTra;component/Assets/Promotions/" + name, UriKind.Absolute);
        using var stream = System.Windows.Application.GetResourceStream(uri)?.Stream
            ?? throw new FileNotFoundException("玩家服务图片资源缺失。", name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory); return memory.ToArray();
    }

    private static System.Windows.Media.Imaging.BitmapSource LoadBitmap(Stream stream)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream in EndInit, so the caller's using block can dispose it
        // right after.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit(); image.Freeze(); return image;
    }

    private sealed record TemplateAsset(System.Windows.Media.Imaging.BitmapSource Image, bool IsKnown);
    private sealed record TemplateMatch(bool Value);

    private static byte[] PixelHash(System.Windows.Media.Imaging.BitmapSource image)
    {
        var source = image.Format == PixelFormats.Bgra32 ? image : new System.Windows.Media.Imaging.FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        // For 1359 × 1157 this gives a stride of 5436 and a buffer of 6,289,452 bytes. Checked
        // arithmetic throws OverflowException, which is not in IsArtworkFailure's list.
        var stride = checked(source.PixelWidth * 4);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        return SHA256.HashData(pixels);
    }

    private static bool IsArtworkFailure(Exception ex) =>
        ex is IOException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException or ExternalException;

    // 不记录装饰图片异常，避免持久化交换器、主机或本地路径。
    private static void LogDecorationFailure(Exception ex) { }
}
