using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using Xunit;
using static SelriVo.Tests.Game.RunTests;

namespace SelriVo.Tests.Game;

/// <summary>The Tempest difficulty and the mod's elites (issue 9).</summary>
[Collection("game")]
public class TempestEliteTests(Game game)
{
    [Fact]
    public void TempestProtectsBoostsAndReducesDamageOfMonsters()
    {
        string log = game.Run("run_begin tm");
        try
        {
            Assert.Contains("teto de monstros 40 -> 60", log);
            Assert.Equal(60, TeamCatalog.GetTeamDef(TeamIndex.Monster).softCharacterLimit);

            // A new elite is invulnerable for 5 s and has two extra lives.
            Assert.Contains("hits Gunner Drone for 10: blocked.", game.Run("spawn Drone1Body edFire", "hit 1 Drone1Body 10"));
            Assert.Equal(2, Body("Drone1Body").inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife));
            Assert.Contains("TEMPEST\nMonsters ", game.Run("key F8", "key F8", "wait 1.1", "screen"));

            // From stage 2 the damage monsters take is reduced by the frozen stage reduction.
            log = game.Run("next_stage", "wait 0.1");
            float reduction = float.Parse(Regex.Match(log, @"redução de dano e vida \+([\d.]+)%").Groups[1].Value, CultureInfo.InvariantCulture) / 100f;
            Assert.True(reduction > 0f, log);
            var hit = Regex.Match(game.Run("spawn Drone1Body", "wait 5.1", "hit 1 Drone1Body 100"), @"for 100: ([\d.]+) -> ([\d.]+)\.");
            Assert.True(hit.Success);
            // ... and their max health is raised by the same percentage (Vigor stacks).
            Assert.Equal((int)Math.Round(reduction * 100f), Body("Drone1Body").inventory.GetItemCountPermanent(TempestHealthItem.Index));
            float lost = float.Parse(hit.Groups[1].Value, CultureInfo.InvariantCulture) - float.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture);
            Assert.Equal(100f * (1f - reduction), lost, 0);
        }
        finally { game.Run("run_end"); }
        Assert.Equal(40, TeamCatalog.GetTeamDef(TeamIndex.Monster).softCharacterLimit);
    }

    [Fact]
    public void ElitesVolatileExplodesBlightedTakesTwoAffixesAndSettingsSwitchThemOff()
    {
        game.Run("run_begin");
        try
        {
            // The Volatile hit explodes for 60% more: 5 + 3.
            Assert.Contains("Gunner Drone hits Player 1 for 5: 110 -> 102.", game.Run("spawn Drone1Body EliteSelriVoVolatile", "hit Drone1Body 1 5"));

            game.Run("spawn TitanBody EliteSelriVoBlighted");
            CharacterBody titan = Body("TitanBody");
            var tier1 = new[] { "edFire", "edIce", "edLightning", "edEarth" }.Select(n => EliteCatalog.FindEliteDef(n).eliteEquipmentDef.passiveBuffDef);
            Assert.Equal(2, tier1.Count(titan.HasBuff));
            using (Set("Elites", "Enabled", false))
                Assert.Equal(0, tier1.Count(titan.HasBuff)); // switched off, the living one loses its extra affixes
            Assert.Equal(2, tier1.Count(titan.HasBuff)); // and gets them back when it is on again

            EliteDef blighted = EliteCatalog.FindEliteDef("EliteSelriVoBlighted");
            bool placed() => CombatDirector.eliteTiers.Any(t => t.eliteTypes.Contains(blighted));
            Assert.True(placed());
            using (Set("Elites", "Blighted", false))
                Assert.False(placed());
            Assert.True(placed());
        }
        finally { game.Run("run_end"); }
    }
}
