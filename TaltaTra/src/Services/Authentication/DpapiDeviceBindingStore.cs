/*
 * Keeps a random 32-byte device secret encrypted with DPAPI for the current Windows user and hands
 * out only its SHA-256 hash as uppercase hex. GetOrCreateHashAsync takes the gate and then calls
 * LoadOrCreateSecretAsync, which decrypts the stored secret or, when the file is absent,
 * undecryptable or the wrong length, generates and atomically saves a replacement. The same hash
 * comes back on every call until the file is lost or damaged.
 */
using System.Security.Cryptography;
using System.Text;

namespace TaltaTra.Services.Authentication;

internal sealed class DpapiDeviceBindingStore : IDisposable
{
    private static readonly byte[] AdditionalEntropy =
        Encoding.UTF8.GetBytes("ZENBEREX.PlayerCompanion.DeviceBinding.v1");

    private readonly string bindingPath;
    private readonly SemaphoreSlim gate = new(1, 1);

    public DpapiDeviceBindingStore(string? bindingPath = null)
    {
        this.bindingPath = bindingPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "Security",
            "device-binding.dat");
    }

    internal string BindingPath => bindingPath;

    public async Task<string> GetOrCreateHashAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var secret = await LoadOrCreateSecretAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // 32 secret bytes hash to 32 bytes, which hex-encode to a 64-character string; the
                // raw secret itself is never returned.
                return Convert.ToHexString(SHA256.HashData(secret));
            }
            finally
            {
                // Both loaded and newly created secrets are zeroed here after hashing, since
                // neither helper below clears the array it returns.
                CryptographicOperations.ZeroMemory(secret);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose()
    {
        gate.Dispose();
    }

    /// <summary>
    /// Takes no lock of its own, so it must only be called while the gate is held, or two callers
    /// could each create and save a different secret.
    /// </summary>
    private async Task<byte[]> LoadOrCreateSecretAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(bindingPath))
        {
            var encrypted = await File.ReadAllBytesAsync(bindingPath, cancellationToken).ConfigureAwait(false);
            try
            {
                var secret = ProtectedData.Unprotect(encrypted, AdditionalEntropy, DataProtectionScope.CurrentUser);
                // Any other length is treated like a damaged file and falls through to creating a
                // new secret.
                if (secret.Length == 32)
                {
                    return secret;
                }

                CryptographicOperations.ZeroMemory(secret);
            }
            catch (CryptographicException)
            {
                // A damaged device binding is replaced with a new one.
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }

        // A new secret yields a different hash, so callers receive a different value from then on.
        var replacement = RandomNumberGenerator.GetBytes(32);
        await SaveSecretAsync(replacement, cancellationToken).ConfigureAwait(false);
        return replacement;
    }

    private async Task SaveSecretAsync(byte[] secret, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(bindingPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Device binding storage path is invalid.");
        }

        Directory.CreateDirectory(directory);
        var encrypted = ProtectedData.Protect(secret, AdditionalEntropy, DataProtectionScope.CurrentUser);
        // Written to a uniquely named temporary file first and then moved over the target, so the
        // binding file is either the old or the new complete copy.
        var temporaryPath = $"{bindingPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, bindingPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
