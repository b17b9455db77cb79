/*
 * The desktop decoration plug-in's report on its taskbar engine, read from the JSON that its
 * GetTaskbarActivationStateJson method returns. Generation names the taskbar request the report
 * belongs to, State is the engine's state (Pending, Retrying, Running, Failed, Cancelled, Disabled
 * or DisableUnconfirmed) and HResult the last Windows error code. Property names match in any
 * case. Parse returns null for empty or malformed JSON and for a report without a generation or a
 * state, so callers treat it like a missing read.
 */
using System.Text.Json;

namespace TaltaTra;

internal sealed record TaskbarActivationSnapshot(string Generation, string State, int HResult)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A generation is opaque to the shell; the empty string stands for a result that carried none.
    /// </summary>
    public static bool IsGeneration(string? value) => !string.IsNullOrWhiteSpace(value);

    public static TaskbarActivationSnapshot? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<TaskbarActivationSnapshot>(json, JsonOptions);
            return snapshot is not null && IsGeneration(snapshot.Generation) && !string.IsNullOrWhiteSpace(snapshot.State)
                ? snapshot
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
