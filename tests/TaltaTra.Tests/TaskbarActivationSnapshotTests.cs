/*
 * Checks that TaskbarActivationSnapshot.Parse turns a plugin's JSON report into a snapshot of
 * generation, state and hResult, and returns null for malformed input.
 */
using Xunit;

namespace TaltaTra.Tests;

public sealed class TaskbarActivationSnapshotTests
{
    [Theory]
    [InlineData("Pending")]
    [InlineData("Retrying")]
    [InlineData("Running")]
    [InlineData("Failed")]
    [InlineData("Cancelled")]
    [InlineData("Disabled")]
    [InlineData("DisableUnconfirmed")]
    public void Parse_ReadsEachStateOfThePluginReport(string state)
    {
        var snapshot = TaskbarActivationSnapshot.Parse(
            $$"""{"generation":"g-7","state":"{{state}}","hResult":-2147467259}""");

        Assert.Equal(new TaskbarActivationSnapshot("g-7", state, -2147467259), snapshot);
    }

    /// <summary>
    /// The cases cover null, empty text, broken JSON, a missing generation, a missing state, and an
    /// hResult that is not a number.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("""{"State":"Running"}""")]
    [InlineData("""{"Generation":"g-1"}""")]
    [InlineData("""{"Generation":"g-1","State":"Running","HResult":"x"}""")]
    public void Parse_TurnsAMalformedReportIntoNoRead(string? json)
    {
        Assert.Null(TaskbarActivationSnapshot.Parse(json));
    }
}
