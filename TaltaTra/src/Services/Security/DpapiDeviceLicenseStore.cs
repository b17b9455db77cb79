/*
 * Keeps the last device licence for the current Windows user, encrypted with DPAPI and a fixed
 * entropy value, the same way DpapiDeviceBindingStore keeps the binding secret. Only the raw
 * licence JSON is stored; the caller parses and verifies it again on every load. A file that fails
 * to decrypt is deleted and reported as no licence. One semaphore orders LoadAsync, SaveAsync and
 * ClearAsync within an instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace TaltaTra.Services.Security;

internal sealed record StoredDeviceLicense(string RawJson);

internal sealed class DpapiDeviceLicenseStore : IDisposable
{
    private static readonly byte[] AdditionalEntropy =
        Encoding.UTF8.GetBytes("ZENBEREX.PlayerCompanion.DeviceLicense.v1");

    private readonly string licensePath;
    private readonly SemaphoreSlim gate = new(1, 1);

    public DpapiDeviceLicenseStore(string? licensePath = null)
    {
        this.licensePath = licensePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "Security",
            "device-license.dat");
    }

    public async Task<StoredDeviceLicense?> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(licensePath))
            {
                return null;
            }

            var encrypted = await File.ReadAllBytesAsync(licensePath, cancellationToken).ConfigureAwait(false);
            try
            {
                var plaintext = ProtectedData.Unprotect(encrypted, AdditionalEntropy, DataProtectionScope.CurrentUser);
                try
                {
                    return new StoredDeviceLicense(Encoding.UTF8.GetString(plaintext));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }
            catch (CryptographicException)
            {
                File.Delete(licensePath);
                return null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(StoredDeviceLicense license, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(licensePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("Device license storage path is invalid.");
            }

            Directory.CreateDirectory(directory);
            var plaintext = Encoding.UTF8.GetBytes(license.RawJson);
            var encrypted = ProtectedData.Protect(plaintext, AdditionalEntropy, DataProtectionScope.CurrentUser);
            // Written to a uniquely named temporary file and moved over the target, so the licence
            // file is either the old or the new complete copy.
            var temporaryPath = $"{licensePath}.{Guid.NewGuid():N}.tmp";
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

                File.Move(temporaryPath, licensePath, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(encrypted);
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(licensePath))
            {
                File.Delete(licensePath);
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
}
