/*
 * Tests two parts of the system companion. The first is the home optimization policy's three
 * static decisions: whether settings count as optimized, the result message, and the confirmation
 * wording. The second is the broker provisioner's readiness and repair checks, run against a
 * component folder laid out under a temporary root. Each test instance gets its own temporary
 * root, which Dispose deletes recursively. WritePayload fills a folder with the five assemblies
 * and the worker executable that the provisioner expects.
 */
using Xunit;
using ZENBEREX.SystemCompanion.SystemLoad.Models;

namespace TaltaTra.Tests;

public sealed class SystemCompanionTests : IDisposable
{
    /// <summary>
    /// Both provisioner tests build on this folder name under the temporary root: once as the
    /// parent of a runtime subfolder, and once directly as the component root.
    /// </summary>
    private const string ComponentFolderName = "玩家伴侣系统伴侣组件";
    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share a root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("system-companion-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// These cases show the rule. The result is true only when exactly one entry has the exact,
    /// case-sensitive id "edge.startup-boost" and is optimized. Other entries' flags are ignored,
    /// an uppercase id fails, and two optimized copies of the id also fail.
    /// </summary>
    [Theory]
    [InlineData(new[] { "other" }, new[] { true }, false)]
    [InlineData(new[] { "other", "edge.startup-boost" }, new[] { false, true }, true)]
    [InlineData(new[] { "edge.startup-boost" }, new[] { false }, false)]
    [InlineData(new[] { "EDGE.STARTUP-BOOST" }, new[] { true }, false)]
    [InlineData(new[] { "edge.startup-boost", "edge.startup-boost" }, new[] { true, true }, false)]
    public void HomeOptimizationPolicy_IsOptimizedOnlyByOneEdgeStartupBoostEntry(string[] ids, bool[] optimized, bool expected)
    {
        // Pairs each id with the flag at the same index, so both arrays must have the same length.
        var settings = ids.Select((id, index) => new BackgroundSetting { Id = id, IsOptimized = optimized[index] }).ToArray();

        Assert.Equal(expected, SystemHomeOptimizationPolicy.IsOptimized(settings));
    }

    /// <summary>
    /// The test name gives the precedence: a cancel status is checked first, then the batch result,
    /// then the enabled flag.
    /// </summary>
    [Theory]
    [InlineData(true, true, "已取消一键优化", "已取消优化。")]
    [InlineData(false, true, "完成", "优化完成。")]
    [InlineData(true, false, "失败", "Edge 启动增强已优化，其他项目未全部完成。请到系统伴侣查看。")]
    [InlineData(false, false, "失败", "优化未完成，请到系统伴侣查看未完成项后重试。")]
    public void HomeOptimizationPolicy_ResultMessageFollowsCancelThenBatchThenEnabled(
        bool enabled, bool batchSucceeded, string status, string expected)
    {
        Assert.Equal(expected, SystemHomeOptimizationPolicy.ResultMessage(enabled, batchSucceeded, status));
    }

    /// <summary>
    /// Only the two known prompts get a new title. An unknown prompt keeps its title.
    /// </summary>
    [Theory]
    [InlineData("确认全量优化", "任意", "一键优化")]
    [InlineData("确认执行", "将关闭所有可安全关闭的应用自启动，继续？", "关闭应用自启动")]
    [InlineData("确认执行", "将迁移应用", "确认执行")]
    public void HomeOptimizationPolicy_ConfirmationRewordsOnlyKnownPrompts(string title, string message, string expectedTitle)
    {
        var (resolvedTitle, resolvedMessage) = SystemHomeOptimizationPolicy.Confirmation(title, message);

        Assert.Equal(expectedTitle, resolvedTitle);
        // The message must stay unchanged exactly when the title stays unchanged, and be replaced
        // when the title is replaced.
        Assert.Equal(expectedTitle == title, resolvedMessage == message);
    }

    [Fact]
    public async Task Provisioner_RepairFindsCompletePayloadInRuntimeFolder()
    {
        // The payload sits in a runtime subfolder, and repair is given only the root, so it has to
        // find that folder itself.
        WritePayload(Path.Combine(root, ComponentFolderName, "runtime"));

        var result = await SystemCompanionBrokerProvisioner.RepairInstallationAsync(root, CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(SystemCompanionBrokerProvisionFailureReason.None, result.FailureReason);
    }

    [Fact]
    public async Task Provisioner_ReportsIncompleteWhenOneFileIsMissing()
    {
        string componentRoot = Path.Combine(root, ComponentFolderName);
        WritePayload(componentRoot);
        // Removing any one of the six files is enough to fail the check.
        File.Delete(Path.Combine(componentRoot, "ZENBEREX.SystemCompanion.Contracts.dll"));

        var result = await SystemCompanionBrokerProvisioner.EnsureReadyAsync(root, componentRoot, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(SystemCompanionBrokerProvisionFailureReason.IncompleteInstallation, result.FailureReason);
    }

    [Fact]
    public async Task Provisioner_ReportsUnavailableForABadRoot()
    {
        // The null character makes the path invalid, which is reported as Unavailable rather than
        // as an incomplete installation.
        var result = await SystemCompanionBrokerProvisioner.EnsureReadyAsync(root, "bad\0root", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(SystemCompanionBrokerProvisionFailureReason.Unavailable, result.FailureReason);
    }

    private static void WritePayload(string directory)
    {
        // The Worker subfolder has to exist before the executable can be written into it.
        Directory.CreateDirectory(Path.Combine(directory, "Worker"));
        foreach (string name in new[]
                 {
                     "ZENBEREX.SystemCompanion.Plugin.dll",
                     "ZENBEREX.SystemCompanion.Contracts.dll",
                     "ZENBEREX.SystemCompanion.Components.dll",
                     "ZENBEREX.SystemCompanion.Runtime.dll",
                     "ZENBEREX.SystemCompanion.SystemLoad.dll",
                     Path.Combine("Worker", "ZENBEREX.SystemCompanion.Worker.exe")
                 })
        {
            // The files are written empty; a full set of empty files passes the check.
            File.WriteAllText(Path.Combine(directory, name), "");
        }
    }
}
