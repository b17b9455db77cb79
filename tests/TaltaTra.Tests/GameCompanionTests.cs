/*
 * Checks that the optional filter component loader refuses an incomplete or broken component
 * folder, that stale display backups are handled, and that reflection exceptions are unwrapped. It
 * also checks the aim-trainer score stores, which share one data file. A module initializer points
 * XDG_CONFIG_HOME at a temporary folder before any test code runs. On Linux this makes that shared
 * data file live under the temporary folder.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;
using Xunit;

namespace TaltaTra.Tests;

public sealed class GameCompanionTests : IDisposable
{
    /// <summary>
    /// The score stores keep their file under ApplicationData, which on Linux follows
    /// XDG_CONFIG_HOME; it is pointed at a temporary folder before AimTrainerDataFile is first read.
    /// </summary>
    private static readonly string ConfigHome = Directory.CreateTempSubdirectory("taltatra-config-").FullName;

    /// <summary>
    /// Runs when the test assembly loads, ahead of any test. Reading ConfigHome here creates the
    /// temporary folder first.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectApplicationData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    private readonly string root = Directory.CreateTempSubdirectory("gamecompanion-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// An empty string means neither file exists. Each one-file row shows that both DLLs must be
    /// present.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ZENBEREX.Filter.Plugin.dll")]
    [InlineData("ZENBEREX.Filter.Components.dll")]
    public void GameFilterRuntime_WithoutTheWholeComponent_ReportsItMissingAndCreatesNoModule(string presentFile)
    {
        if (presentFile.Length > 0) File.WriteAllText(Path.Combine(root, presentFile), "");

        Assert.False(GameFilterOptionalRuntime.ComponentFilesExistIn(root));
        Assert.False(GameFilterOptionalRuntime.TryCreateModule(root, out var module, out var error));
        Assert.Null(module);
        Assert.Equal("iCC滤镜组件文件不完整。", error);
        // The parameterless property checks no folder given by this test and is also expected to
        // report false.
        Assert.False(GameFilterOptionalRuntime.ComponentFilesExist);
    }

    [Fact]
    public void GameFilterRuntime_WithABrokenAssembly_OffersRepair()
    {
        // Both files exist but are not assemblies, so loading fails after the presence check. The
        // resulting error text is one the repair classifier accepts.
        File.WriteAllText(Path.Combine(root, "ZENBEREX.Filter.Plugin.dll"), "garbage");
        File.WriteAllText(Path.Combine(root, "ZENBEREX.Filter.Components.dll"), "garbage");

        Assert.False(GameFilterOptionalRuntime.TryCreateModule(root, out var module, out var error));
        Assert.Null(module);
        Assert.True(ComponentRepairFailureClassifier.IsRepairable(error));
    }

    [Fact]
    public void RecoverStaleSession_WithNoBackup_HasNothingToRecover_AndKeepsAnUnreadableBackup()
    {
        var backup = Path.Combine(root, "display-backup.json");
        // A missing backup means there is nothing to recover, and that counts as success.
        Assert.True(GameFilterOptionalRuntime.RecoverStaleSession(backup));

        File.WriteAllText(backup, """{"displays":[{"device":"\\\\.\\DISPLAY1","ramp":[1,2,3]}]}""");
        // A backup naming a display cannot be restored here, so recovery reports false and leaves
        // the file in place.
        Assert.False(GameFilterOptionalRuntime.RecoverStaleSession(backup));
        Assert.True(File.Exists(backup));
    }

    [Fact]
    public void Unwrap_PeelsReflectionWrappersDownToTheComponentsException()
    {
        var inner = new InvalidOperationException("滤镜失败");
        // Two layers of wrappers around the real error, as a reflection call into the component
        // produces them.
        var wrapped = new System.Reflection.TargetInvocationException(new AggregateException(inner));

        Assert.Same(inner, GameFilterOptionalRuntime.Unwrap(wrapped));
    }

    [Fact]
    public void ScoreStores_AsThePanelsUseThem_ReadBestScoresAndKeepTheBestReaction()
    {
        // Returns without asserting when the data file does not resolve under the redirected
        // folder, for example where XDG_CONFIG_HOME is ignored, so a real user's file is never
        // deleted.
        if (!AimTrainerDataFile.CurrentPath.StartsWith(ConfigHome, StringComparison.Ordinal)) return;
        if (File.Exists(AimTrainerDataFile.CurrentPath)) File.Delete(AimTrainerDataFile.CurrentPath);
        var scoreStore = new ExpertScoreStore();
        var reactionStore = new ReactionTimeScoreStore();
        string[] modes = ["3D_HEAD_LEVEL_V1", "3D_TRACKING_TRAINING_V1", "3D_HOLD_ANGLE_TRAINING_V1"];

        Assert.Empty(scoreStore.LoadScores(modes));
        Assert.False(scoreStore.HasTrainingPreset());
        Assert.Equal(new ReactionTimeStats(null, null), reactionStore.Load());

        scoreStore.SaveTrainingPresetForAll(modes, useExpertMode: true);
        // This local root shadows the field. It is the merged JSON of the shared data file, edited
        // directly to plant two ratings under the two key shapes the store reads.
        var root = AimTrainerDataFile.LoadMerged();
        root["ZENBEREX::BestAssessment::3D_HEAD_LEVEL_V1"] = new JsonObject { ["rating"] = 130 };
        root["3D_TRACKING_TRAINING_V1::ExpertBestAssessment"] = new JsonObject { ["rating"] = 72.5 };
        AimTrainerDataFile.Save(root);
        reactionStore.SaveResult(250);
        // After 250 and then 310, the returned stats hold 310 first and 250 second: the newest
        // reaction and the lowest one kept.
        var latest = reactionStore.SaveResult(310);

        Assert.True(scoreStore.HasTrainingPreset());
        // The planted 130 reads back as 100, so LoadScores caps ratings at 100. The hold-angle
        // mode has no rating and is absent from the result.
        Assert.Equal(new Dictionary<string, double> { ["3D_HEAD_LEVEL_V1"] = 100, ["3D_TRACKING_TRAINING_V1"] = 72.5 }, scoreStore.LoadScores(modes));
        Assert.Equal(new ReactionTimeStats(310, 250), latest);
        Assert.Equal(latest, reactionStore.Load());
    }
}
