/*
 * Keeps one sign-in token pair for the current Windows user. SaveAsync serializes the tokens to
 * JSON, encrypts them with DPAPI and a fixed entropy value, and swaps the result into place
 * through a temporary file; LoadAsync reverses those steps. A file that fails to decrypt, fails to
 * parse or lacks either token is deleted and reported as no session, so callers only ever get null
 * or a complete pair. One semaphore orders LoadAsync, SaveAsync and ClearAsync within an instance,
 * and plaintext and ciphertext buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaltaTra.Services.Authentication;

internal sealed class DpapiAuthTokenStore : IDisposable
{
    /// <summary>
    /// Mixed into every Protect and Unprotect call, so only data written with this same value
    /// decrypts; changing it makes existing session files unreadable, and LoadAsync then deletes
    /// them.
    /// </summary>
    private static readonly byte[] AdditionalEntropy =
        Encoding.UTF8.GetBytes("ZENBEREX.PlayerCompanion.Auth.v1");

    private readonly string tokenPath;
    /// <summary>
    /// Allows one operation at a time, so within this instance a load never reads a file that a
    /// save or clear is replacing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public DpapiAuthTokenStore(string? tokenPath = null)
    {
        // A null argument falls back to the per-user local application data folder.
        this.tokenPath = tokenPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "Auth",
            "session.dat");
    }

    internal string TokenPath => tokenPath;

    public async Task<ZenberexAuthTokens?> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(tokenPath))
            {
                return null;
            }

            var encrypted = await File.ReadAllBytesAsync(tokenPath, cancellationToken).ConfigureAwait(false);
            byte[]? plaintext = null;
            try
            {
                plaintext = ProtectedData.Unprotect(encrypted, AdditionalEntropy, DataProtectionScope.CurrentUser);
                var envelope = JsonSerializer.Deserialize<TokenEnvelope>(plaintext);
                // Missing properties deserialize as null strings, so an incomplete envelope is
                // treated like a damaged file and removed.
                if (envelope is null
                    || string.IsNullOrWhiteSpace(envelope.AccessToken)
                    || string.IsNullOrWhiteSpace(envelope.RefreshToken))
                {
                    DeleteTokenFile();
                    return null;
                }

                return new ZenberexAuthTokens(
                    envelope.AccessToken,
                    envelope.RefreshToken,
                    envelope.AccessTokenExpiresAt);
            }
            catch (CryptographicException)
            {
                DeleteTokenFile();
                return null;
            }
            catch (JsonException)
            {
                DeleteTokenFile();
                return null;
            }
            finally
            {
                // Runs on every exit path, including exceptions not caught here, so token bytes do
                // not stay in these arrays.
                CryptographicOperations.ZeroMemory(encrypted);
                if (plaintext is not null)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(ZenberexAuthTokens tokens, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(tokenPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("令牌存储目录无效。");
            }

            Directory.CreateDirectory(directory);
            var envelope = new TokenEnvelope(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(envelope);
            var encrypted = ProtectedData.Protect(plaintext, AdditionalEntropy, DataProtectionScope.CurrentUser);
            // A random suffix makes each temporary name unique, so FileMode.CreateNew does not
            // collide with a leftover from another save.
            var temporaryPath = $"{tokenPath}.{Guid.NewGuid():N}.tmp";

            try
            {
                await using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.Asynchronous | FileOptions.WriteThrough))
                {
                    await stream.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // FlushAsync only hands buffered bytes to the operating system; this call also
                    // asks it to commit them to disk before the move makes the file visible.
                    stream.Flush(flushToDisk: true);
                }

                // Replacing the target in a single move means a reader sees either the previous
                // complete file or the new one, never a partial write.
                File.Move(temporaryPath, tokenPath, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(encrypted);
                // The temporary file still exists only if writing or moving failed or was
                // cancelled; deleting it keeps a failed save from leaving an encrypted copy
                // behind.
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
            DeleteTokenFile();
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
    /// Removes the session file and any temporary files left by interrupted saves in the same
    /// folder; callers hold the gate while it runs.
    /// </summary>
    private void DeleteTokenFile()
    {
        if (File.Exists(tokenPath))
        {
            File.Delete(tokenPath);
        }

        var directory = Path.GetDirectoryName(tokenPath);
        if (directory is not null && Directory.Exists(directory))
        {
            foreach (var orphan in Directory.EnumerateFiles(directory, "session.dat.*.tmp", SearchOption.TopDirectoryOnly))
            {
                File.Delete(orphan);
            }
        }
    }

    private sealed record TokenEnvelope(
        string AccessToken,
        string RefreshToken,
        DateTimeOffset AccessTokenExpiresAt);
}
