/*
 * Named-pipe server that hands a component the device licence this shell activated. The pipe name
 * is random per instance and the pipe admits only the current user. A component connects, writes
 * one JSON line naming the shell session and its own identity, and reads one JSON line back: the
 * raw licence when the session matches, the licence is still valid and the component is both
 * installed and covered by the licence, otherwise a refusal. Update replaces the licence served,
 * Clear withdraws it, Dispose stops the server.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.Security;

internal sealed record DeviceLicensePipeRequest(
    string ShellSessionId,
    string ComponentId,
    string ComponentBuildId,
    string ComponentManifestSha256);

internal sealed record DeviceLicensePipeReply(bool Success, string? LicenseJson, string? Message);

internal sealed class DeviceLicenseVerifierServer : IDisposable
{
    private const int MaximumRequestCharacters = 4096;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly CancellationTokenSource shutdown = new();
    private readonly object gate = new();
    private ActiveLicense? active;

    public DeviceLicenseVerifierServer()
    {
        PipeName = "TaltaTra.DeviceLicense." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _ = Task.Run(() => LineRequestPipeServer.RunAsync(PipeName, (line, _) => AnswerLine(line), shutdown.Token));
    }

    public string PipeName { get; }

    public void Update(
        DeviceLicenseV1 license,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<InstalledComponentState> installed)
    {
        var snapshot = new ActiveLicense(license, runtime.ShellSessionId, installed.Select(static item => item.Identity).ToArray());
        lock (gate)
        {
            active = snapshot;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            active = null;
        }
    }

    internal DeviceLicensePipeReply Answer(DeviceLicensePipeRequest? request, DateTimeOffset now)
    {
        ActiveLicense? current;
        lock (gate)
        {
            current = active;
        }
        if (current is null)
        {
            return new(false, null, "No device license is active.");
        }
        if (request is null ||
            !string.Equals(request.ShellSessionId, current.ShellSessionId, StringComparison.Ordinal))
        {
            return new(false, null, "Device license request did not match this shell session.");
        }
        var identity = new DeviceLicenseComponentV1(
            request.ComponentId,
            request.ComponentBuildId,
            request.ComponentManifestSha256);
        if (now >= current.License.ExpiresAt ||
            !current.Installed.Contains(identity) ||
            !current.License.ContainsComponent(identity))
        {
            return new(false, null, "Device license does not cover this component.");
        }
        return new(true, current.License.RawJson, null);
    }

    public void Dispose()
    {
        shutdown.Cancel();
    }

    private string AnswerLine(string? line)
    {
        DeviceLicensePipeRequest? request = null;
        try
        {
            request = line is null || line.Length > MaximumRequestCharacters
                ? null
                : JsonSerializer.Deserialize<DeviceLicensePipeRequest>(line, JsonOptions);
        }
        catch (JsonException)
        {
        }
        return JsonSerializer.Serialize(Answer(request, DateTimeOffset.UtcNow), JsonOptions);
    }

    private sealed record ActiveLicense(
        DeviceLicenseV1 License,
        string ShellSessionId,
        IReadOnlyList<DeviceLicenseComponentV1> Installed);
}
