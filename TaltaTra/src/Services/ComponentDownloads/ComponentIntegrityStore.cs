/*
 * Seals an installed component directory and later checks that it is unchanged. Every non-runtime
 * file is hashed, and the inventory is signed with HMAC-SHA256 under a random key that DPAPI
 * protects for the current user. SealAsync settles the component's identity, version, build id and
 * protocol range from a verified signed release, the manifest or the embedded identity. It writes
 * or checks version.json, hashes the files and writes the receipt. VerifyIfSealed runs VerifyCore
 * under a lock and caches the result briefly. VerifyCore adopts a signed release when no receipt
 * exists; otherwise it checks identity, protocol overlap, signature, per-file hashes and the exact
 * file inventory.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaltaTra.Services.Security;

namespace TaltaTra.Services.ComponentDownloads;

/// <summary>
/// Seals an installed component tree. A random user-protected key signs the
/// canonical file inventory, while every file has its own SHA-256. The receipt
/// is verified before the component is trusted.
/// </summary>
internal sealed class ComponentIntegrityStore
{
    /// <summary>
    /// Indented output is used for version.json and the receipt; the signature does not depend on
    /// this formatting, because Sign builds its own canonical text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Held as a full path, so GetRelativePath and the prefix test in ResolveChildPath both compare
    /// against the same absolute form.
    /// </summary>
    private readonly string componentRoot;
    private readonly ComponentPackageDefinition definition;
    /// <summary>
    /// There is one receipt per component slug; SealAsync, RestoreReceipt and signed-release
    /// adoption replace it, and VerifyCore reads it.
    /// </summary>
    private readonly string receiptPath;
    /// <summary>
    /// There is one key file per state root, shared by every component sealed under that root.
    /// </summary>
    private readonly string keyPath;
    private readonly ComponentReleaseSignatureVerifier releaseVerifier;
    /// <summary>
    /// The cache fields are only read and written inside verificationLock; a default expiry means
    /// the cache is empty.
    /// </summary>
    private DateTimeOffset cacheExpiresAt;
    private ComponentIntegrityResult? cachedResult;
    private readonly object verificationLock = new();

    public ComponentIntegrityStore(
        string componentRoot,
        ComponentPackageDefinition definition,
        string? stateRoot = null,
        ComponentReleaseSignatureVerifier? releaseVerifier = null)
    {
        this.componentRoot = Path.GetFullPath(componentRoot);
        this.definition = definition;
        // With no explicit state root, the state lives in the current user's local application
        // data folder.
        var root = stateRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "security");
        // For a slug "x", the receipt is stored as components/x.integrity.json under the state
        // root.
        receiptPath = Path.Combine(root, "components", definition.Slug + ".integrity.json");
        keyPath = Path.Combine(root, "component-integrity.key");
        this.releaseVerifier = releaseVerifier ?? new ComponentReleaseSignatureVerifier();
    }

    /// <summary>
    /// Failed results are cached too. For example, a call at second 0 runs VerifyCore, a call at
    /// second 10 returns the same object, and a call at second 16 verifies again.
    /// </summary>
    public ComponentIntegrityResult VerifyIfSealed()
    {
        lock (verificationLock)
        {
            // The time is taken before VerifyCore runs, so the 15 seconds count from the start of
            // the check and not from after hashing.
            var now = DateTimeOffset.UtcNow;
            if (cachedResult is not null && cacheExpiresAt > now)
            {
                return cachedResult;
            }

            cachedResult = VerifyCore();
            cacheExpiresAt = now.AddSeconds(15);
            return cachedResult;
        }
    }

    /// <summary>
    /// Decides the trusted identity, writes or checks version.json, hashes the tree and writes a
    /// signed receipt; any exception leaves the previous receipt in place.
    /// </summary>
    public async Task SealAsync(
        RecordingComponentManifest manifest,
        CancellationToken cancellationToken,
        bool writeVersionMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!Directory.Exists(componentRoot))
        {
            throw new DirectoryNotFoundException(componentRoot);
        }

        // The same expected id is used by sealing, verification and adoption, so they all agree on
        // which component is meant.
        var expectedComponentId = GetExpectedComponentId(definition);
        // A blank manifest id is accepted; any other id must match exactly once trimmed.
        if (!string.IsNullOrWhiteSpace(manifest.ComponentId) &&
            !string.Equals(manifest.ComponentId.Trim(), expectedComponentId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Component identity does not match the requested package.");
        }

        // Only an embedded identity that reports itself as hardened takes part in these checks.
        var embeddedIdentity = ComponentIdentityReader.Read(componentRoot);
        if (embeddedIdentity?.HasHardenedIdentity == true &&
            !string.Equals(embeddedIdentity.ComponentId, expectedComponentId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Embedded component identity does not match the requested package.");
        }

        // The failure reason is discarded here; when verification succeeds, the release's values
        // override the manifest below.
        var signedRelease = releaseVerifier.TryVerify(
            componentRoot,
            expectedComponentId,
            out var verifiedRelease,
            out _) && verifiedRelease is not null;

        if (!signedRelease && embeddedIdentity?.HasHardenedIdentity == true &&
            !string.IsNullOrWhiteSpace(embeddedIdentity.Version) &&
            !string.Equals(embeddedIdentity.Version, manifest.Version.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Without a signed release, an embedded identity must agree with
            // the manifest version before it can be sealed.
            throw new InvalidDataException("Unsigned embedded component version does not match the trusted cloud release.");
        }

        // A signed release wins for the version; otherwise the trimmed manifest version is used.
        var componentVersion = signedRelease ? verifiedRelease!.ComponentVersion : manifest.Version.Trim();
        var manifestProvidesBuildId = !string.IsNullOrWhiteSpace(manifest.BuildId);
        // The build id comes, in order of precedence, from the signed release, then the manifest's
        // build id, then a hardened embedded identity, and finally a value derived from the
        // manifest.
        var buildId = signedRelease
            ? verifiedRelease!.BuildId
            : manifestProvidesBuildId
                ? manifest.BuildId.Trim()
                : embeddedIdentity?.HasHardenedIdentity == true
                    ? embeddedIdentity.BuildId
                    : DeriveLegacyBuildId(manifest);
        // A non-positive manifest minimum becomes 1. For example, a manifest with ProtocolMin 0
        // seals with a minimum of 1.
        var protocolMin = signedRelease
            ? verifiedRelease!.ProtocolMin
            : manifestProvidesBuildId
                ? manifest.ProtocolMin <= 0 ? 1 : manifest.ProtocolMin
                : embeddedIdentity?.HasHardenedIdentity == true
                    ? embeddedIdentity.ProtocolMin
                    : manifest.ProtocolMin <= 0 ? 1 : manifest.ProtocolMin;
        // A non-positive manifest maximum collapses to the minimum. For example, min 3 with max 0
        // gives the range 3..3.
        var protocolMax = signedRelease
            ? verifiedRelease!.ProtocolMax
            : manifestProvidesBuildId
                ? manifest.ProtocolMax <= 0 ? protocolMin : manifest.ProtocolMax
                : embeddedIdentity?.HasHardenedIdentity == true
                    ? embeddedIdentity.ProtocolMax
                    : manifest.ProtocolMax <= 0 ? protocolMin : manifest.ProtocolMax;
        // An inverted range, such as min 4 and max 2, is refused before anything is written.
        if (protocolMax < protocolMin)
        {
            throw new InvalidDataException("Component protocol range is invalid.");
        }

        var versionPath = Path.Combine(componentRoot, "version.json");
        // IntegrityRequired is set so that, if the receipt later vanishes, VerifyCore reports
        // MissingReceipt instead of accepting the component as legacy.
        var localVersion = new LocalComponentVersion
        {
            Version = componentVersion,
            ComponentId = expectedComponentId,
            BuildId = buildId,
            ProtocolMin = protocolMin,
            ProtocolMax = protocolMax,
            IntegrityRequired = true
        };
        var embeddedIdentityAlreadyTrusted = embeddedIdentity?.HasHardenedIdentity == true;
        // The file is written under a unique temporary name and then moved over version.json, so a
        // failed or cancelled write does not leave a half-written file at the final name.
        if (writeVersionMetadata && !embeddedIdentityAlreadyTrusted)
        {
            var versionTemporaryPath = versionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(
                versionTemporaryPath,
                JsonSerializer.Serialize(localVersion, JsonOptions),
                cancellationToken);
            File.Move(versionTemporaryPath, versionPath, overwrite: true);
        }
        else
        {
            // Metadata already present in the component must match the
            // trusted manifest before it is sealed.
            var writtenVersion = ReadLocalVersion();
            // The version is compared case-insensitively, while the id and build id must match
            // exactly, as VerifyCore later requires.
            if (writtenVersion is null ||
                !string.Equals(writtenVersion.Version, localVersion.Version, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(writtenVersion.ComponentId, localVersion.ComponentId, StringComparison.Ordinal) ||
                !string.Equals(writtenVersion.BuildId, localVersion.BuildId, StringComparison.Ordinal) ||
                writtenVersion.ProtocolMin != localVersion.ProtocolMin ||
                writtenVersion.ProtocolMax != localVersion.ProtocolMax)
            {
                throw new InvalidDataException("Elevated installer metadata does not match the trusted component manifest.");
            }
        }

        // Every file is read and hashed, so the work runs on the thread pool; cancellation is
        // checked before each file.
        var files = await Task.Run(
            () => BuildProtectedFileList(componentRoot, cancellationToken),
            cancellationToken);
        // VerifyCore treats a receipt with no files as incomplete, so an empty tree could never
        // verify.
        if (files.Count == 0)
        {
            throw new InvalidDataException("Component contains no files to seal.");
        }

        // The signature starts empty because Sign never reads it; the sealing time is signed at
        // millisecond precision.
        var unsigned = new ComponentIntegrityReceipt(
            expectedComponentId,
            componentVersion,
            buildId,
            protocolMin,
            protocolMax,
            DateTimeOffset.UtcNow,
            files,
            string.Empty);
        // The first seal creates the per-user key if it does not exist yet.
        var key = GetOrCreateSigningKey();
        var receipt = unsigned with { Signature = Sign(unsigned, key) };

        Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
        // The receipt goes through a temporary file and a move, like version.json, so a failed
        // write does not replace the previous receipt.
        var receiptTemporaryPath = receiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(
            receiptTemporaryPath,
            JsonSerializer.Serialize(receipt, JsonOptions),
            cancellationToken);
        File.Move(receiptTemporaryPath, receiptPath, overwrite: true);
        // Without this reset, VerifyIfSealed could return a decision about the old receipt for up
        // to 15 seconds.
        lock (verificationLock)
        {
            // The receipt changed; drop the cached decision.
            cachedResult = null;
            cacheExpiresAt = default;
        }
    }

    /// <summary>
    /// Returns the raw receipt bytes, or null when no receipt exists; the result is meant to be
    /// handed back to RestoreReceipt.
    /// </summary>
    internal byte[]? CaptureReceipt()
    {
        return File.Exists(receiptPath) ? File.ReadAllBytes(receiptPath) : null;
    }

    /// <summary>
    /// A null argument means there was no receipt, so the current one is deleted; otherwise the
    /// bytes are put back through a temporary file. The cache is cleared either way.
    /// </summary>
    internal void RestoreReceipt(byte[]? receipt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
        if (receipt is null)
        {
            File.Delete(receiptPath);
        }
        else
        {
            var temporaryPath = receiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporaryPath, receipt);
            File.Move(temporaryPath, receiptPath, overwrite: true);
        }

        lock (verificationLock)
        {
            cachedResult = null;
            cacheExpiresAt = default;
        }
    }

    private ComponentIntegrityResult VerifyCore()
    {
        // The version metadata is read first because the legacy and missing-receipt decisions
        // below depend on it.
        var localVersion = ReadLocalVersion();
        var hasReceipt = File.Exists(receiptPath);
        // Adoption is only tried when no receipt exists; if no valid signed release is found, the
        // legacy and missing-receipt rules below still apply.
        if (!hasReceipt && TryAdoptSignedRelease(out var adopted))
        {
            return adopted;
        }

        // Missing metadata next to a receipt means a sealed component was damaged; missing
        // metadata with no receipt is treated as a legacy install.
        if (localVersion is null)
        {
            return hasReceipt
                ? new(ComponentIntegrityState.InvalidReceipt, "A previously sealed component is missing version metadata.")
                : new(ComponentIntegrityState.LegacyUnsealed, "Legacy component is accepted by the compatibility adapter until its next trusted update.");
        }

        // Metadata that does not require integrity, with no receipt, is still accepted as legacy.
        if (!localVersion.IntegrityRequired && !hasReceipt)
        {
            return new(ComponentIntegrityState.LegacyUnsealed, "Legacy component is accepted by the compatibility adapter until its next trusted update.");
        }

        // Metadata that requires integrity but has no receipt is refused.
        if (!hasReceipt)
        {
            return new(ComponentIntegrityState.MissingReceipt, "Component integrity receipt is missing.");
        }

        ComponentIntegrityReceipt? receipt;
        try
        {
            receipt = JsonSerializer.Deserialize<ComponentIntegrityReceipt>(File.ReadAllText(receiptPath));
        }
        catch (JsonException)
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component integrity receipt is invalid.");
        }

        // A receipt that parses but has no files or no signature cannot be checked and is
        // rejected.
        if (receipt is null || receipt.Files.Count == 0 || string.IsNullOrWhiteSpace(receipt.Signature))
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component integrity receipt is incomplete.");
        }

        var expectedComponentId = GetExpectedComponentId(definition);
        // The receipt must name this package, and version.json must agree with it on id, build id
        // and version; only the version is compared case-insensitively.
        if (!string.Equals(receipt.ComponentId, expectedComponentId, StringComparison.Ordinal) ||
            !string.Equals(localVersion.ComponentId, receipt.ComponentId, StringComparison.Ordinal) ||
            !string.Equals(localVersion.BuildId, receipt.BuildId, StringComparison.Ordinal) ||
            !string.Equals(localVersion.Version, receipt.ComponentVersion, StringComparison.OrdinalIgnoreCase))
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component identity does not match its receipt.");
        }

        // The component passes when its protocol range overlaps the shell's. For example, receipt
        // 2..4 against shell 4..6 passes, while receipt 1..3 against 4..6 fails.
        if (receipt.ProtocolMax < ShellBuildIdentity.ProtocolMin || receipt.ProtocolMin > ShellBuildIdentity.ProtocolMax)
        {
            return new(ComponentIntegrityState.ProtocolMismatch, "Component protocol is not compatible with this shell.");
        }

        byte[] key;
        try
        {
            // If the key file is absent, a new random key is created here, and the signature check
            // below then fails with "modified".
            key = GetOrCreateSigningKey();
        }
        catch (CryptographicException)
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component integrity key is unavailable.");
        }

        // The signature is recomputed over the receipt with its Signature blanked, matching how it
        // was produced, and the two values are compared in constant time.
        if (!FixedTimeEqualsHex(Sign(receipt with { Signature = string.Empty }, key), receipt.Signature))
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component integrity receipt was modified.");
        }

        // Files are checked in receipt order, and the first unsafe path, missing file or changed
        // hash ends the check.
        foreach (var file in receipt.Files)
        {
            string fullPath;
            try
            {
                fullPath = ResolveChildPath(componentRoot, file.Path);
            }
            catch (InvalidDataException)
            {
                return new(ComponentIntegrityState.InvalidReceipt, "Component receipt contains an unsafe path.");
            }

            if (!File.Exists(fullPath))
            {
                return new(ComponentIntegrityState.MissingFile, "A protected component file is missing.");
            }

            // ToHexString produces uppercase hex, and the comparison ignores case, so a receipt
            // stored in either case still matches.
            var actualHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fullPath)));
            if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new(ComponentIntegrityState.HashMismatch, "A protected component file was modified.");
            }
        }

        // The per-file checks cannot see extra files, so the tree is listed again with the same
        // runtime-artifact filter used when sealing, and the two sets must be equal.
        var protectedFiles = receipt.Files.Select(static file => file.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var actualProtectedFiles = Directory.EnumerateFiles(componentRoot, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(componentRoot, path).Replace('\\', '/'))
            .Where(path => !ComponentIntegrityPathPolicy.IsMutableRuntimeArtifact(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actualProtectedFiles.SetEquals(protectedFiles))
        {
            return new(ComponentIntegrityState.InvalidReceipt, "Component file inventory changed after sealing.");
        }

        return new(ComponentIntegrityState.Verified, "Component integrity verified.");
    }

    /// <summary>
    /// A false return means no usable signed release exists and VerifyCore should continue. A true
    /// return means the result is final, whether adoption succeeded or failed.
    /// </summary>
    private bool TryAdoptSignedRelease(out ComponentIntegrityResult result)
    {
        result = new(
            ComponentIntegrityState.MissingReceipt,
            "Component integrity receipt is missing.");
        var expectedComponentId = GetExpectedComponentId(definition);
        if (!releaseVerifier.TryVerify(componentRoot, expectedComponentId, out var release, out var failure) ||
            release is null)
        {
            // The verifier's own failure text is passed on in the result.
            result = new(ComponentIntegrityState.MissingReceipt, failure);
            return false;
        }

        // An incompatible signed release is final: no metadata or receipt is written.
        if (release.ProtocolMax < ShellBuildIdentity.ProtocolMin ||
            release.ProtocolMin > ShellBuildIdentity.ProtocolMax)
        {
            result = new(
                ComponentIntegrityState.ProtocolMismatch,
                "Signed component protocol is not compatible with this shell.");
            return true;
        }

        try
        {
            // The metadata is written before the file list is built, so the hashed inventory
            // reflects the version.json that VerifyCore will read.
            WriteTrustedVersionMetadata(release);
            // This path is synchronous and has no caller token, so hashing cannot be cancelled.
            var files = BuildProtectedFileList(componentRoot, CancellationToken.None);
            var receipt = new ComponentIntegrityReceipt(
                release.ComponentId,
                release.ComponentVersion,
                release.BuildId,
                release.ProtocolMin,
                release.ProtocolMax,
                DateTimeOffset.UtcNow,
                files,
                string.Empty);
            receipt = receipt with { Signature = Sign(receipt, GetOrCreateSigningKey()) };

            Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
            var temporaryPath = receiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(receipt, JsonOptions),
                Encoding.UTF8);
            File.Move(temporaryPath, receiptPath, overwrite: true);
            // A receipt now exists, so this call verifies it instead of trying adoption again.
            result = VerifyCore();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException)
        {
            result = new(ComponentIntegrityState.InvalidReceipt, "Signed component adoption failed.");
            return true;
        }
    }

    /// <summary>
    /// Never writes over a hardened embedded identity; such an identity must match the release
    /// field for field, and only the version ignores case.
    /// </summary>
    private void WriteTrustedVersionMetadata(VerifiedComponentRelease release)
    {
        var embeddedIdentity = ComponentIdentityReader.Read(componentRoot);
        if (embeddedIdentity?.HasHardenedIdentity == true)
        {
            // An embedded identity is kept as it is, but it must agree with
            // the signed release; otherwise the release is refused.
            if (!string.Equals(embeddedIdentity.ComponentId, release.ComponentId, StringComparison.Ordinal) ||
                !string.Equals(embeddedIdentity.BuildId, release.BuildId, StringComparison.Ordinal) ||
                !string.Equals(embeddedIdentity.Version, release.ComponentVersion, StringComparison.OrdinalIgnoreCase) ||
                embeddedIdentity.ProtocolMin != release.ProtocolMin ||
                embeddedIdentity.ProtocolMax != release.ProtocolMax)
            {
                throw new InvalidDataException("Embedded component identity does not match the signed release.");
            }

            return;
        }

        // Without a hardened identity, version.json is written from the signed release and marked
        // as requiring integrity, through a temporary file and a move.
        var localVersion = new LocalComponentVersion
        {
            Version = release.ComponentVersion,
            ComponentId = release.ComponentId,
            BuildId = release.BuildId,
            ProtocolMin = release.ProtocolMin,
            ProtocolMax = release.ProtocolMax,
            IntegrityRequired = true
        };
        var versionPath = Path.Combine(componentRoot, "version.json");
        var temporaryPath = versionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(localVersion, JsonOptions),
            Encoding.UTF8);
        File.Move(temporaryPath, versionPath, overwrite: true);
    }

    private LocalComponentVersion? ReadLocalVersion()
    {
        // Returns null when the identity reader finds no metadata, which VerifyCore treats as
        // unsealed or damaged depending on whether a receipt exists.
        return ComponentIdentityReader.Read(componentRoot)?.ToLocalVersion();
    }

    private byte[] GetOrCreateSigningKey()
    {
        // The signing key is stored encrypted with the current user's DPAPI
        // scope, outside the component payload.
        if (File.Exists(keyPath))
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        // The key is 32 random bytes, used directly as the HMAC-SHA256 key.
        var key = RandomNumberGenerator.GetBytes(32);
        var encryptedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
        var temporaryPath = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporaryPath, encryptedKey);
        try
        {
            // The move does not overwrite, so when another writer creates the key first, that key
            // is kept and every seal uses one key.
            File.Move(temporaryPath, keyPath);
            return key;
        }
        catch (IOException) when (File.Exists(keyPath))
        {
            // Another writer created the key first: the temporary copy is discarded and the
            // existing key is decrypted and used.
            File.Delete(temporaryPath);
            return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// Produces entries sorted case-insensitively by full path, each with a forward-slash relative
    /// path, its byte length and an uppercase SHA-256 hex digest; runtime artifacts are skipped.
    /// </summary>
    private static List<ComponentIntegrityFile> BuildProtectedFileList(
        string root,
        CancellationToken cancellationToken)
    {
        var files = new List<ComponentIntegrityFile>();
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For example, root\bin\a.dll becomes "bin/a.dll", the form stored in receipts and
            // compared by VerifyCore.
            var relativePath = Path.GetRelativePath(root, path).Replace('\\', '/');
            if (ComponentIntegrityPathPolicy.IsMutableRuntimeArtifact(relativePath))
            {
                continue;
            }

            files.Add(new(
                relativePath,
                new FileInfo(path).Length,
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))));
        }

        return files;
    }

    /// <summary>
    /// Builds a canonical text with the identity fields, protocol range, sealing time in Unix
    /// milliseconds and one "path|size|hash" line per file, then applies HMAC-SHA256 to it.
    /// </summary>
    private static string Sign(ComponentIntegrityReceipt receipt, byte[] key)
    {
        var builder = new StringBuilder();
        builder.AppendLine(receipt.ComponentId);
        builder.AppendLine(receipt.ComponentVersion);
        builder.AppendLine(receipt.BuildId);
        builder.AppendLine(receipt.ProtocolMin.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine(receipt.ProtocolMax.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine(receipt.SealedAtUtc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
        // The files are re-sorted by ordinal path, so the signature does not depend on the order
        // in which the receipt stores them.
        foreach (var file in receipt.Files.OrderBy(static item => item.Path, StringComparer.Ordinal))
        {
            builder.Append(file.Path).Append('|')
                .Append(file.Size.ToString(CultureInfo.InvariantCulture)).Append('|')
                .AppendLine(file.Sha256);
        }

        // AppendLine uses the platform newline, so the signed text depends on it; the result is
        // uppercase hex.
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Blank and rooted paths are refused, and ".." segments are resolved before the prefix test.
    /// For example, "../x" resolves outside the root and throws.
    /// </summary>
    private static string ResolveChildPath(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Unsafe component path.");
        }

        // The trailing separator stops a sibling folder such as "root2" from passing the prefix
        // test for "root".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(
            root,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsafe component path.");
        }

        return fullPath;
    }

    private static string GetExpectedComponentId(ComponentPackageDefinition definition)
    {
        // The id is a fixed prefix followed by the slug, and it is compared ordinally wherever it
        // is used.
        return "zenberex." + definition.Slug;
    }

    private static string DeriveLegacyBuildId(RecordingComponentManifest manifest)
    {
        // Legacy manifests carry no build id; derive one from the archive hash,
        // or from the version when the hash is too short.
        var archiveHex = new string(manifest.Sha256.Where(Uri.IsHexDigit).ToArray());
        if (archiveHex.Length >= 24)
        {
            return "archive-" + archiveHex[..24].ToUpperInvariant();
        }

        return "version-" + manifest.Version.Trim().Replace('.', '-');
    }

    /// <summary>
    /// Both values are decoded from hex before comparing; malformed hex returns false, and byte
    /// arrays of different lengths compare unequal.
    /// </summary>
    private static bool FixedTimeEqualsHex(string expected, string actual)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(expected),
                Convert.FromHexString(actual));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serialized as the receipt JSON; Signature is empty while the text is signed and holds the
    /// HMAC hex afterwards.
    /// </summary>
    private sealed record ComponentIntegrityReceipt(
        string ComponentId,
        string ComponentVersion,
        string BuildId,
        int ProtocolMin,
        int ProtocolMax,
        DateTimeOffset SealedAtUtc,
        List<ComponentIntegrityFile> Files,
        string Signature);

    /// <summary>
    /// Path is relative with forward slashes and Size is in bytes; Size is signed, but verification
    /// only checks the hash.
    /// </summary>
    private sealed record ComponentIntegrityFile(string Path, long Size, string Sha256);
}
