/*
 * Stores at most one pending subscription payment for the current Windows user, encrypted with
 * DPAPI under its own entropy value. SaveAsync rejects a context that fails IsValid before
 * touching the disk, then writes through a temporary file that is moved over the target. LoadAsync
 * decrypts, deserializes and runs the same check, deleting the file whenever decryption, parsing
 * or validation fails. ClearAsync removes the file, and one semaphore orders the three operations
 * within an instance.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// Carries the account, plan, idempotency key, order number and expiry of one unpaid order;
/// PaymentChannel defaults to wechat_native, one of the two values IsValid accepts.
/// </summary>
internal sealed record PendingPaymentContext(
    string AccountId,
    string PlanCode,
    string IdempotencyKey,
    string OrderNo,
    DateTimeOffset ExpiresAt,
    string PaymentChannel = "wechat_native");

internal sealed class DpapiPaymentContextStore : IDisposable
{
    private static readonly byte[] AdditionalEntropy =
        Encoding.UTF8.GetBytes("ZENBEREX.PlayerCompanion.Payment.v1");

    private readonly string contextPath;
    private readonly SemaphoreSlim gate = new(1, 1);

    public DpapiPaymentContextStore(string? contextPath = null)
    {
        this.contextPath = contextPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "Auth",
            "payment.dat");
    }

    public async Task<PendingPaymentContext?> LoadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(contextPath))
            {
                return null;
            }

            var encrypted = await File.ReadAllBytesAsync(contextPath, cancellationToken).ConfigureAwait(false);
            byte[]? plaintext = null;
            try
            {
                plaintext = ProtectedData.Unprotect(encrypted, AdditionalEntropy, DataProtectionScope.CurrentUser);
                var context = JsonSerializer.Deserialize<PendingPaymentContext>(plaintext);
                // The rule SaveAsync enforces also applies on load, so a context that could not
                // have been saved, such as one with an unknown channel, is discarded instead of
                // returned.
                if (!IsValid(context))
                {
                    DeleteContextFile();
                    return null;
                }

                return context;
            }
            catch (CryptographicException)
            {
                DeleteContextFile();
                return null;
            }
            catch (JsonException)
            {
                DeleteContextFile();
                return null;
            }
            finally
            {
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

    public async Task SaveAsync(PendingPaymentContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Checked before waiting on the gate, so invalid input throws without blocking and leaves
        // any stored context unchanged.
        if (!IsValid(context))
        {
            throw new ArgumentException("待支付订单状态无效。", nameof(context));
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(contextPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("支付状态存储目录无效。");
            }

            Directory.CreateDirectory(directory);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(context);
            var encrypted = ProtectedData.Protect(plaintext, AdditionalEntropy, DataProtectionScope.CurrentUser);
            var temporaryPath = $"{contextPath}.{Guid.NewGuid():N}.tmp";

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

                // The move replaces any earlier context, so only the most recently saved pending
                // payment is kept.
                File.Move(temporaryPath, contextPath, overwrite: true);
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
            DeleteContextFile();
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
    /// Example: the key order_abc-123456 is 16 characters of letters, digits, hyphen and underscore
    /// and passes, while a 15-character key, a 65-character key or one containing a space fails; a
    /// blank account or plan code also fails.
    /// </summary>
    private static bool IsValid(PendingPaymentContext? context)
    {
        // A default DateTimeOffset lies in year 1, before the Unix epoch, so an expiry that was
        // never set fails the last check.
        return context is not null
            && !string.IsNullOrWhiteSpace(context.AccountId)
            && !string.IsNullOrWhiteSpace(context.PlanCode)
            && context.IdempotencyKey.Length is >= 16 and <= 64
            && context.IdempotencyKey.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            && context.PaymentChannel is "wechat_native" or "alipay_page"
            && context.ExpiresAt > DateTimeOffset.UnixEpoch;
    }

    /// <summary>
    /// Deletes the context file and any temporary files left by interrupted saves in its folder;
    /// callers hold the gate while it runs.
    /// </summary>
    private void DeleteContextFile()
    {
        if (File.Exists(contextPath))
        {
            File.Delete(contextPath);
        }

        var directory = Path.GetDirectoryName(contextPath);
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        foreach (var orphan in Directory.EnumerateFiles(directory, "payment.dat.*.tmp", SearchOption.TopDirectoryOnly))
        {
            File.Delete(orphan);
        }
    }
}
