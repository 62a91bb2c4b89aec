using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace SelriVo.Tests.Game;

/// <summary>Run jobs of issue 9: difficulty, progression, limits, particles, fixes, QoL, contract, revive.</summary>
[Collection("game")]
public class RunTests(Game game)
{
    /// <summary>Sets a plugin setting (raising SettingChanged) and returns a restorer.</summary>
    internal static IDisposable Set(string section, string key, object value)
    {
        var entry = Plugin.Instance.Config[section, key];
        object old = entry.BoxedValue;
        entry.BoxedValue = value;
        return new Restore(() => entry.BoxedValue = old);
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    internal static CharacterBody Body(string prefix) => CharacterBody.readOnlyInstancesList
        .Last(b => b && b.name.StartsWith(prefix) && b.healthComponent.alive);

    [Fact]
    public void DifficultyFactorScalesSpawnBudgetPaceAndMonsterStats()
    {
        game.Run("run_begin");
        try
        {
            string log;
            Run run = Run.instance;
            float before = run.difficultyCoefficient;
            using (Set("Difficulty", "Factor", 2f))
            {
                // Factor 2: health x2 x1.75 bonus = x3.5 (25 stacks), damage x1.5 x1.5 = x2.25 (12), quantity x3, pace x1.5.
                log = game.Run("spawn Drone1Body", "hit 1 Drone1Body 10");
                log += game.Run("give_item SelriVoHorde 2");
                Assert.Equal(1.5f, run.difficultyCoefficient / before, 1);
            }
            Assert.Contains("+25 vida, +12 dano", log);
            Assert.Contains("525 -> 515", log); // 150 HP x3.5
            Assert.Contains("[Horde] stacks=2 => orçamento de spawn x2.00", log);
            Assert.Matches(@"quantidade aplicada a [1-9]\d* diretor\(es\): fator x3\.00 \* horda x2\.00", log);
        }
        finally { game.Run("run_end"); }
    }

    [Fact]
    public void ProgressionScoresRunsMovesTheLevelAndScalesTheNextDirector()
    {
        string state = Path.Combine(Paths.ConfigPath, "selrivo-progress.txt"), csv = Path.Combine(Paths.BepInExRootPath, "selrivo-runs.csv");
        File.Delete(state); // the reset writes it again from the background: a level=0 left by an earlier session proves nothing
        game.Run("selrivo_progress_reset");
        Until(_ => File.Exists(state) && File.ReadAllText(state).Contains("level=0"));

        string played = game.Run("run_begin", "spawn Drone1Body", "kill Drone1Body 1", "run_end win");
        Until(log => log.Contains("Director goes up: level 0 -> 1 (spawn budget x1.15 next run)"), played);
        Assert.Contains("level=1", File.ReadAllText(state));
        string row = File.ReadAllLines(csv).Last();
        Assert.Matches(@",true,1,.*,1,0\.\d\d,.*,0,1$", row); // won, 1 player, 1 kill, level 0 -> 1
        Assert.Contains("level 1", game.Run("selrivo_progress"));

        // Another program holds the CSV open: the state file, the level in memory and the summary still move.
        using var held = File.Open(csv, FileMode.Open, FileAccess.Read, FileShare.None);
        game.Run("run_begin");
        try
        {
            CombatDirector main = CombatDirector.instancesList.First(d => d.teamIndex == TeamIndex.Monster && !d.isBossDirector);
            Assert.Equal(1.15f, main.creditMultiplier, 3);
        }
        finally { played = game.Run("run_end"); }
        Until(log => log.Contains("Director goes down: level 1 -> 0"), played); // a loss lowers the level
        Assert.Contains("level=0", File.ReadAllText(state));
        Assert.Contains("level 0", game.Run("selrivo_progress"));
    }

    /// <summary>Runs frames until the background scoring is done; returns what they printed.</summary>
    string Until(Func<string, bool> done, string log = "")
    {
        for (int i = 0; i < 100 && !done(log); i++) { System.Threading.Thread.Sleep(20); log += game.Run("wait 0.02"); }
        Assert.True(done(log), log);
        return log;
    }

    [Fact]
    public void LimitedCalcAggregatesBundleOfFireworks()
    {
        game.Run("run_begin", "give_item Firework 30", "give_money 100");
        try
        {
            game.Run("buy 10");
            FireworkLauncher fl = UnityEngine.Object.FindObjectsOfType<FireworkLauncher>().Single();
            // 4 + 4x30 = 124 missiles capped at 4 + 4x20 = 84; the damage of the cut ones goes to the rest.
            Assert.InRange(fl.remaining, 80, 84);
            Assert.Equal(3f * 124f / 84f, fl.damageCoefficient, 3);
        }
        finally { game.Run("run_end"); }
    }

    [Fact]
    public void ProjectileBudgetDropsTheExcessAndCarriesItsDamage()
    {
        game.Run("run_begin");
        try
        {
            string log = game.Run(Enumerable.Repeat("fire StickyBomb", 17).ToArray());
            Assert.Equal(15, Regex.Matches(log, @"fires StickyBomb: damage 12\.").Count);
            Assert.Equal(2, Regex.Matches(log, "fires StickyBomb: no projectile came out").Count);
            // The next window releases one shot carrying the two dropped shots' damage.
            Assert.Contains("fires StickyBomb: damage 36.", game.Run("wait 1", "fire StickyBomb"));

            // An Acolyte haunted kill's 10 wights are cut to 3, each carrying 10/3 of a wight's damage.
            var wights = new GameObject("WightLauncher").AddComponent<WightLauncher>();
            wights.owner = GameRunPlayer(0).gameObject;
            wights.projectilePrefab = ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex("StickyBomb"));
            wights.remaining = 10;
            game.Run("wait 0.1");
            Assert.False(wights);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ProjectileDamage>(), p => Math.Abs(p.damage - 40f) < 0.001f);
        }
        finally
        {
            string end = game.Run("run_end");
            Assert.Contains("[ProjectileBudget] run: 2 projéteis de jogadores agregados", end);
            Assert.Contains("[ProjectileBudget] run: 7 espectros da Acolyte cortados", end);
        }
    }

    [Fact]
    public void ParticlesCutEffectsPastTheCapAndCountThem()
    {
        using var count = Set("Particles", "CountSpawns", true);
        using var raised = Set("Particles", "RaisedMaxPerSecond", 2);
        game.Run("run_begin", "spawn Drone1Body EliteSelriVoVolatile");
        try
        {
            // Each Volatile hit spawns one OmniExplosionVFXQuick: 4 in 4 frames against a cap of 2/s.
            game.Run("hit Drone1Body 1 1", "hit Drone1Body 1 1", "hit Drone1Body 1 1", "hit Drone1Body 1 1");
            Assert.Matches(@"4  OmniExplosionVFXQuick", game.Run("selrivo_effects 5"));
            string log = game.Run("next_stage", "wait 0.1");
            Assert.Contains("[Particles] teto de 10/s: 2 efeito(s) não mostrados/enviados na fase anterior.", log);
            Assert.Contains("4  OmniExplosionVFXQuick", log);
        }
        finally { game.Run("run_end"); }
    }

    [Fact]
    public void GameFixesGuardsBrokenModelsAndCountsThemInTheRunSummary()
    {
        string log = game.Run("run_begin", "spawn Drone1Body 3", "spawn ClayBossBody");
        try
        {
            // A Dunestrider whose model lost its center still collapses (at its own transform).
            CharacterBody boss = Body("ClayBossBody");
            UnityEngine.Object.DestroyImmediate(boss.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("Center").gameObject);
            log += game.Run("kill ClayBossBody");
            // A body without a model is not teleported: it stays at its feet.
            CharacterBody drone = Body("Drone1Body");
            UnityEngine.Object.DestroyImmediate(drone.modelLocator);
            Assert.False(drone.TeleportAwayFrom(Vector3.zero, out Vector3 to, 30f, 5f, null));
            Assert.Equal(drone.footPosition, to);
        }
        finally { log += game.Run("run_end"); }
        Assert.DoesNotContain("Exception", log);
        var m = Regex.Match(log, @"\[GameFixes\] run: Runic Lens 0, .*, teleporte sem modelo 1, .*, Dunestrider 1, .* erro\(s\) evitados; Enxame: (\d+) spawn\(s\) corrigidos\.");
        Assert.True(m.Success, log);
        Assert.True(int.Parse(m.Groups[1].Value) >= 4, m.Value);
    }

    [Fact]
    public void QoLBringsItemsAndDeadDronesThatFellOffTheMapBack()
    {
        game.Run("run_begin");
        try
        {
            // An allied drone that dies off the map leaves its broken drone on the nearest ground node.
            CharacterMaster drone = CharacterMaster.Summon(MasterCatalog.FindMasterPrefab("Drone1Master"), new Vector3(0f, 500f, 0f), TeamIndex.Player);
            Assert.Contains($"[QoL] {drone.GetBody().name} morreu sem chão em (0.00, 501.00, 0.00); drone quebrado em (0.00, 0.00, 0.00).", game.Run("kill Drone1Body"));

            var info = new GenericPickupController.CreatePickupInfo
            {
                position = new Vector3(13f, -400f, 27f), rotation = Quaternion.identity,
                pickup = new UniquePickup(PickupCatalog.FindPickupIndex(RoR2Content.Items.Firework.itemIndex)),
            };
            GenericPickupController pickup = GenericPickupController.CreatePickup(ref info);
            string log = game.Run("wait 1.1");
            Assert.Contains("caiu do mapa em", log);
            // The nearest ground node of the 10 m grid, 2 m up.
            Assert.Equal(new Vector3(10f, 2f, 30f), pickup.transform.position);
            Assert.Contains("[QoL] run: 1 item(ns) trazido(s) de volta, 1 drone(s) quebrado(s) salvo(s).", game.Run("run_end"));
        }
        finally { if (Run.instance) game.Run("run_end"); }
    }

    [Fact]
    public void ImpContractMarksTheFirstEliteAndPaysForIt()
    {
        game.Run("run_begin", "give_item SelriVoImpContract 2");
        try
        {
            string log = game.Run("spawn Drone1Body edFire", "wait 1", "screen");
            CharacterBody target = Body("Drone1Body");
            Assert.True(target.HasBuff(RoR2Content.Buffs.DeathMark));
            Assert.Contains("new contract! Eliminate Gunner Drone", log);
            Assert.Contains("CONTRACT TARGET", log);
            uint gold = target.GetComponent<DeathRewards>().goldReward * 2;
            log = game.Run("kill Drone1Body 1");
            Assert.Contains($"cumprido em 1 s: +{gold} ouro, item verde", log);
            Assert.Contains("contract fulfilled!", log);
            PickupDropletController drop = UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Single();
            ItemDef reward = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(drop.pickup.pickupIndex).itemIndex);
            Assert.Equal(ItemTier.Tier2, reward.tier);
            // It lands at the target's place, and the player walks there to take it.
            log = game.Run("wait 2", $"pickup {reward.name}");
            Assert.Matches($@"{reward.name} landed at \([^)]*\)\.[\s\S]*picked up ItemIndex\.{reward.name}", log);
        }
        finally { game.Run("run_end"); }
    }

    [Fact]
    public void ReviveTombstoneRevivesAPlayerWhenAnAllyStaysNear()
    {
        game.Run("run_begin SelriVoRevive players=2");
        try
        {
            string log = game.Run("kill 1", "wait 1", "screen");
            Assert.Contains("lápide de Player 1 criada (raio 4.0 m, 3.0 s)", log);
            Assert.Contains("LÁPIDE de Player 1", log);
            log = game.Run("wait 3");
            Assert.Contains("Player 2 reviveu Player 1", log);
            Assert.Contains("pagou 55 de vida", log); // half of the reviver's 110
            HealthComponent revived = GameRunPlayer(0).healthComponent;
            Assert.True(revived.alive);
            Assert.InRange(revived.health, 55f, 60f); // half health, plus regen since
        }
        finally { game.Run("run_end"); }
    }

    static CharacterBody GameRunPlayer(int i) => PlayerCharacterMasterController.instances[i].master.GetBody();
}
