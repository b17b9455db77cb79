/*
 * Builds a one-entry zip package in memory and checks that PlayerEsportsPackage.Read refuses it
 * when its SHA-256 or its declared version disagree with the catalog. It also checks the strict
 * three-part version format and the preview command-line switch.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using TaltaTra.Services.Esports;
using Xunit;

namespace TaltaTra.Tests;

// PlayerEsportsContent and PlayerServiceContentResult hold WPF BitmapSource fields, so nothing that
// builds one (the update clients' results, the built-in defaults) can run here; these tests cover
// the rules that run before a content object is built.
public sealed class PlayerEsportsTests
{
    [Fact]
    public void Package_RejectsBytesThatDoNotMatchTheCatalogHash()
    {
        var package = Package("26.11.0");

        // The hash of 64 'a' characters never matches the package bytes, so the hash check fails
        // whatever the content.
        var error = Assert.Throws<InvalidDataException>(() =>
            PlayerEsportsPackage.Read(package, new string('a', 64), "26.11.0", default));

        Assert.Contains("校验失败", error.Message);
    }

    [Fact]
    public void Package_RejectsADefinitionOfAnotherVersionThanTheCatalogNames()
    {
        var package = Package("26.10.30");

        // The hash is the package's real SHA-256, so the only remaining mismatch is the version
        // inside content.json against the catalog's version.
        Assert.Throws<InvalidDataException>(() =>
            PlayerEsportsPackage.Read(package, Convert.ToHexString(SHA256.HashData(package)), "26.11.0", default));
    }

    /// <summary>
    /// Valid only as three dot-separated non-negative integers with no surrounding space; null is
    /// rejected. Each valid value must order above 26.10.25.
    /// </summary>
    [Theory]
    [InlineData("26.11.0", true)]
    [InlineData("26.10.30", true)]
    [InlineData("26.11", false)]
    [InlineData("26.11.0.1", false)]
    [InlineData("26.11.-1", false)]
    [InlineData(" 26.11.0", false)]
    [InlineData(null, false)]
    public void Version_HasExactlyThreeNumericParts(string? value, bool valid)
    {
        if (valid) Assert.True(PlayerEsportsFormat.ParseVersion(value) > PlayerEsportsFormat.ParseVersion("26.10.25"));
        else Assert.Throws<InvalidDataException>(() => PlayerEsportsFormat.ParseVersion(value));
    }

    [Fact]
    public void PresentationPolicy_PreviewOnlyWithItsSwitch()
    {
        // Preview is on only when its exact switch is among the arguments, alongside others such
        // as --autostart.
        Assert.True(PlayerEsportsPresentationPolicy.IsDeveloperPreviewEnabled(["--autostart", "--player-esports-preview"]));
        Assert.False(PlayerEsportsPresentationPolicy.IsDeveloperPreviewEnabled(["--autostart"]));
    }

    private static byte[] Package(string version)
    {
        // The using blocks close the writer and then the archive before ToArray, so the zip's
        // central directory is written. leaveOpen keeps the MemoryStream readable afterwards.
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("content.json").Open()))
            writer.Write($"{{\"schemaVersion\":1,\"version\":\"{version}\",\"canvasWidth\":1360,\"canvasHeight\":1157}}");
        return output.ToArray();
    }
}
