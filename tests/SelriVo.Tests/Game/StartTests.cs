/*
 * Drives a shared game instance through console commands and checks the returned text: the status
 * report must show every config-enabled feature as on with zero failures, and a run must reach the
 * features without exceptions.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace SelriVo.Tests.Game;

[Collection("game")]
public class StartTests(Game game)
{
    [Fact]
    public void StatusListsEveryEnabledFeatureWithItsHooks()
    {
        var status = game.Run("selrivo_status");
        foreach (var feature in SelriVo.Plugin.Instance.Features)
        {
            if (!feature.ConfigEnabled)
                continue;
            Assert.Contains("- " + feature.Name + ": ligada | falhas 0", status);
            Assert.True(feature.Enabled, feature.Name);
        }
        Assert.Contains("- QoL: ligada", status);
        Assert.Contains("- Tempest: ligada", status);
        // The negative lookahead fails the test on any hook line whose result is not ok.
        Assert.DoesNotMatch(new Regex("hook .*: (?!ok)"), status);
    }

    [Fact]
    public void RunStartAndEndReachTheFeatures()
    {
        var log = game.Run("run_begin tm", "next_stage", "run_end");
        Assert.Contains("difficulty Tempest", log);
        Assert.Contains("[Tempest] run da Tormenta", log);
        Assert.Contains("Run ended", log);
        Assert.DoesNotContain("Exception", log);
    }
}
