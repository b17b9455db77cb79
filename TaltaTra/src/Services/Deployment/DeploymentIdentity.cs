// 正式部署身份读取与大小写无关比较工具。
// 本文件位于 TaltaTra/src/Services/Deployment/DeploymentIdentity.cs。
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TaltaTra.Services.Deployment;

// 集中读取本机正式部署身份；调用方负责决定读取失败后的安全失败语义。
internal static class DeploymentIdentity
{
    /// <summary>
    /// ReadRegisteredInstallRoot tries these uninstall keys in this order, and the first one with a
    /// non-blank InstallLocation wins.
    /// </summary>
    private const string InnoUninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TaltaTra_is1";
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TaltaTra";
    private const string PortableTestRegistryPath = @"SOFTWARE\ZENBEREX\PlayerCompanionPortableTest";
    private const string LegacyBrokerRegistryPath = @"SOFTWARE\ZENBEREX\SystemCompanionBroker";

    /// <summary>
    /// Reads only HKLM and returns the normalized InstallLocation, or null when no key has one or
    /// registry access fails.
    /// </summary>
    internal static string? ReadRegisteredInstallRoot()
    {
        try
        {
            // UI 启动只信任明确安装根目录：已安装客户端与旧安装包外壳使用的
            // Inno/旧版卸载项必须按顺序兼容读取。HKCU 和 DisplayVersion
            // 都不参与解析；ProductCode 仍只用于 Inno 内部现有升级链。
            foreach (var registryPath in new[] { InnoUninstallRegistryPath, UninstallRegistryPath })
            {
                using var key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key?.GetValue("InstallLocation") is string installLocation &&
                    !string.IsNullOrWhiteSpace(installLocation))
                    return NormalizeRoot(installLocation);
            }

            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Either the current key or the legacy key can authorize a root, and both are checked in the
    /// same way.
    /// </summary>
    internal static bool IsAuthorizedPortableTestRoot(string applicationRoot)
    {
        return IsAuthorizedPortableTestRoot(applicationRoot, PortableTestRegistryPath)
            || IsAuthorizedPortableTestRoot(applicationRoot, LegacyBrokerRegistryPath);
    }

    // 只有管理员测试启动器写入、并经客户端独立 SHA256 校验的记录可绕过正式安装重定向。
    private static bool IsAuthorizedPortableTestRoot(string applicationRoot, string registryPath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(registryPath);
            // A missing key or value gives null, which Convert.ToInt32 turns into 0, so only an
            // explicit 1 enables test mode.
            if (Convert.ToInt32(key?.GetValue("PortableTestMode", 0), CultureInfo.InvariantCulture) != 1)
                return false;
            var testRoot = key?.GetValue("PortableTestRoot") as string;
            var expectedHash = key?.GetValue("PortableClientSha256") as string;
            var normalizedRoot = NormalizeRoot(applicationRoot);
            var executable = Path.Combine(normalizedRoot, "TaltaTra.exe");
            // The cheap checks run first, so the executable is hashed only after the recorded root
            // matches this root ignoring case. Its uppercase hex SHA256 must then equal
            // PortableClientSha256 in any letter case.
            return !string.IsNullOrWhiteSpace(testRoot)
                && !string.IsNullOrWhiteSpace(expectedHash)
                && File.Exists(executable)
                && string.Equals(NormalizeRoot(testRoot), normalizedRoot, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable))), expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException or CryptographicException)
        {
            // A failure while reading the key or hashing the file counts as unauthorized.
            return false;
        }
    }

    /// <summary>
    /// Resolves relative segments and drops a trailing separator, so C:\Apps\X\ and C:\Apps\X
    /// compare equal; callers compare the results ignoring case.
    /// </summary>
    internal static string NormalizeRoot(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
