/*
 * Integration tests for the mod's items in the running game. Each test starts a run with console
 * commands and gives items, pickups or equipment. It then reads back inventories, health, shield,
 * projectiles or log lines and compares them with the same formulas the unit tests pin. Dispose
 * ends any open run, so a test that fails midway does not pass its run on to the next one. Players
 * are numbered from 1. Monsters are kept in the order the hit command counts them, so an index
 * here matches the NAME#n addressing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace SelriVo.Tests.Game;

/// <summary>Items and pickups (issue 7): each job typed as host commands, its result read back.</summary>
[Collection("game")]
public class ItemTests(Game game) : IDisposable
{
    /// <summary>Each test's run ends here, also when an assertion failed midway.</summary>
    public void Dispose()
    {
        // Unity's bool conversion on Run.instance is true only while a run object exists.
        if (RoR2.Run.instance) game.Run("run_end");
    }

    /// <summary>
    /// n is 1-based, matching the player numbers the commands use.
    /// </summary>
    static CharacterMaster Master(int n = 1) => PlayerCharacterMasterController.instances[n - 1].master;
    static CharacterBody Player(int n = 1) => Master(n).GetBody();
    /// <summary>
    /// Only permanent counts are read, so temporary items do not change the result.
    /// </summary>
    static int Count(string item, int n = 1) => Master(n).inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex(item));
    /// <summary>The living monsters of that body, in the order the hit command counts them (NAME#n).</summary>
    static CharacterBody[] Monsters(string name) =>
        CharacterBody.readOnlyInstancesList.Where(b => b && b.name.StartsWith(name) && b.healthComponent && b.healthComponent.alive).ToArray();
    static CharacterBody Monster(string name) => Monsters(name)[0];
    /// <summary>
    /// The angle in degrees between two directions. The clamp keeps rounding from pushing the
    /// cosine past ±1 before Acos.
    /// </summary>
    static double Angle(Vector3 a, Vector3 b) =>
        Math.Acos(Math.Clamp((a.x * b.x + a.y * b.y + a.z * b.z) / (a.magnitude * b.magnitude), -1f, 1f)) * 180.0 / Math.PI;
    /// <summary>
    /// The invariant culture makes "." parse the same way in any system locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs the line until the hit is blocked (5% each); everyone's health right before that line.</summary>
    Dictionary<CharacterBody, float> UntilBlocked(string line)
    {
        // Health is captured before each attempt, so the returned values are those just before the
        // blocked hit. With a 5% chance, 600 misses in a row has a probability of about 4e-14.
        for (int i = 0; i < 600; i++)
        {
            var health = CharacterBody.readOnlyInstancesList.Where(b => b && b.healthComponent).ToDictionary(b => b, b => b.healthComponent.health);
            if (game.Run(line).Contains("blocked.")) return health;
        }
        throw new Exception("no block in 600 hits");
    }

    [Fact]
    public void PickupMultipliesEligibleItemsButNotUniqueTierlessScrapOrCapped()
    {
        var log = game.Run("run_begin", "pickup Hoof", "pickup LunarDagger", "pickup CritGlassesVoid", "pickup SelriVoHorde", "pickup BoostHp", "pickup BoostHp", "pickup ScrapWhite");
        // One pickup becomes 10 copies.
        Assert.Equal(10, Count("Hoof"));
        Assert.Equal(10, Count("LunarDagger")); // IncludeLunar and IncludeVoid are on by default
        Assert.Equal(10, Count("CritGlassesVoid"));
        // A unique item, a tierless item and scrap are not multiplied.
        Assert.Equal(1, Count("SelriVoHorde"));
        Assert.Equal(2, Count("BoostHp"));
        Assert.Equal(1, Count("ScrapWhite"));
        Assert.Single(Regex.Matches(log, @"\[Multiplier\] BoostHp NÃO multiplicado: tipo NoTier")); // once per session
        // 140 given plus the 10 from the first pickup is already 150, the cap, so the next pickup
        // is thrown away.
        log = game.Run("give_item Hoof 140", "pickup Hoof", "run_end");
        Assert.Contains("já está no teto (150); o item sumiu.", log);
        Assert.Contains("Hoof: Player 1 no teto (150/150); pickup descartado.", log);
    }

    [Fact]
    public void CommunismGivesTheOtherLivingPlayerTheMultipliedCopies()
    {
        game.Run("run_begin SelriVoCommunism players=2", "pickup Hoof");
        // With Communism, player 1's pickup sends the 10 multiplied copies to player 2.
        Assert.Equal(10, Count("Hoof", 2));
        game.Run("kill 2", "pickup Syringe");
        // With player 2 dead, the copies stay with player 1.
        Assert.Equal(10, Count("Syringe", 1));
        Assert.Equal(0, Count("Syringe", 2));
    }

    [Fact]
    public void DropHandsBackHeldCopiesThatComeBackUnmultipliedAndUnshared()
    {
        game.Run("run_begin SelriVoCommunism players=2", "give_item Hoof 12");
        // Asking for 20 out of 12 drops 10, leaving 2.
        var log = game.Run("selrivo_drop Hoof 20");
        Assert.Contains("Dropped: 10x Paul's Goat Hoof.", log);
        Assert.Equal(2, Count("Hoof"));
        Assert.Contains("None of your items match 'Syringe'.", game.Run("selrivo_drop Syringe"));
        Assert.Contains("None of your items match 'Nothing'.", game.Run("selrivo_drop Nothing 3"));
        // An amount of 0 drops a single copy.
        Assert.Contains("Dropped: 1x Paul's Goat Hoof.", game.Run("selrivo_drop Hoof 0"));
        game.Run("pickup Hoof");
        // The dropped copy comes back as one, not multiplied, and is not shared with player 2: 2 −
        // 1 + 1 = 2.
        Assert.Equal(2, Count("Hoof"));
        Assert.Equal(0, Count("Hoof", 2));
    }

    [Fact]
    public void DropMenuListsHeldItemsAndItsKeysDropTheChosenOne()
    {
        // F7 opens the drop menu. wait 0 lets a frame pass so the menu is drawn.
        game.Run("run_begin", "give_item Hoof 3", "give_item Syringe 2", "key F7", "wait 0");
        var screen = game.Run("screen");
        Assert.Contains("DROP ITEMS", screen);
        Assert.Contains("> Paul's Goat Hoof x3   [1]", screen);
        // Down selects the Syringe, Right raises the amount to 2, and Return drops it.
        var log = game.Run("key DownArrow", "key RightArrow", "key Return");
        Assert.Contains("Dropped: 2x Soldier's Syringe.", log);
        Assert.Equal(0, Count("Syringe"));
        // The menu command can open with a text filter that matches the Hoof by its display name.
        Assert.Contains("Drop screen open: Paul's Goat Hoof.", game.Run("key F7", "selrivo_drop_menu goat"));
        game.Run("key F7", "wait 0");
        Assert.DoesNotContain("DROP ITEMS", game.Run("screen"));
    }

    [Fact]
    public void HordeStacksRaiseTheDirectorsSpawnBudget()
    {
        var log = game.Run("run_begin", "pickup SelriVoHorde", "pickup SelriVoHorde", "run_end");
        // Each Horde stack adds 0.5 to the spawn budget multiplier.
        Assert.Contains("[Horde] stacks=1 => orçamento de spawn x1.50", log);
        Assert.Contains("[Horde] stacks=2 => orçamento de spawn x2.00", log);
        Assert.Matches(@"quantidade aplicada a [1-9]\d* diretor\(es\): fator x[\d.]+ \* horda x2\.00", log);
    }

    [Fact]
    public void HeavyHeartRaisesMaxHealthAndDamageTakenPerStack()
    {
        game.Run("run_begin");
        // Max health is read before the item is given.
        float baseHealth = Player().maxHealth;
        game.Run("give_item SelriVoHeavyHeart 2", "spawn BeetleBody");
        // Two stacks: 1.5 × 1.5 = 2.25.
        Assert.Equal(baseHealth * 2.25f, Player().maxHealth, 2);
        // The beetle hits player 1 for 10. Damage taken is multiplied by 1.3 × 1.3, so 16.9 is
        // lost.
        var m = Regex.Match(game.Run("hit BeetleBody 1 10"), @"for 10: ([\d.]+) -> ([\d.]+)\.");
        Assert.Equal(16.9f, Num(m.Groups[1].Value) - Num(m.Groups[2].Value), 1);
    }

    [Fact]
    public void BastionGivesShieldAndForcesItsRegenTwoSecondsAfterAHit()
    {
        game.Run("run_begin", "give_item SelriVoBastion 1", "spawn BeetleBody");
        var hc = Player().healthComponent;
        // One stack gives shield equal to 40% of max health.
        Assert.Equal(0.4f * Player().maxHealth, Player().maxShield, 2);
        game.Run("wait 1", "hit BeetleBody 1 30");
        float hitShield = hc.shield;
        Assert.True(hitShield < Player().maxShield);
        game.Run("wait 1.5");
        // 1.5 s after the hit, under the 2 s delay, the shield has not regenerated.
        Assert.Equal(hitShield, hc.shield, 2);
        game.Run("wait 1.5");
        // By 3 s after the hit, regen has been forced and the shield has grown.
        Assert.True(hc.shield > hitShield + 1f, $"shield {hc.shield} after 3 s (was {hitShield})");
    }

    [Fact]
    public void AegisBlockDrainsTheAttackerOrTheEnemiesAroundAndHeals()
    {
        // The player is hurt first so the heal can be seen. The item is given last so the setup
        // hit cannot be blocked.
        game.Run("run_begin", "spawn BeetleBody", "hit BeetleBody 1 50", "give_item SelriVoVampiricAegis 1");
        var beetle = Monster("BeetleBody");
        var before = UntilBlocked("hit BeetleBody 1 0.01");
        // A block drains 8% of the attacker's current health.
        Assert.InRange(beetle.healthComponent.health, before[beetle] * 0.92f - 0.1f, before[beetle] * 0.92f + 0.1f);
        float healed = before[Player()] + before[beetle] * 0.08f; // plus a frame of regen
        Assert.InRange(Player().healthComponent.health, healed - 0.3f, healed + 0.3f);

        Player().inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("SelriVoVampiricAegis"), 1);
        game.Run("give_item SelriVoDevourerAegis 1", "spawn LemurianBody");
        // Both monsters are placed within 13 m of the player, at 5 m and 8 m.
        TeleportHelper.TeleportBody(Monster("BeetleBody"), Player().footPosition + new Vector3(5f, 0f, 0f));
        TeleportHelper.TeleportBody(Monster("LemurianBody"), Player().footPosition + new Vector3(0f, 0f, -8f));
        before = UntilBlocked("hit BeetleBody 1 0.01");
        var monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).Where(before.ContainsKey).ToList(); // not one the director spawned in that frame
        Assert.Contains(Monster("LemurianBody"), monsters);
        foreach (var b in monsters) // 3% of everyone within 13 m, nothing from the others
        {
            // Every monster within 13 m loses 3% of its health. Monsters farther away lose
            // nothing.
            float expected = (b.corePosition - Player().corePosition).magnitude <= 13f ? before[b] * 0.97f : before[b];
            Assert.InRange(b.healthComponent.health, expected - 0.1f, expected + 0.1f);
        }
    }

    [Fact]
    public void SelfishFungusHealsTheHolderAsTimePasses()
    {
        game.Run("run_begin", "spawn BeetleBody", "hit BeetleBody 1 80");
        var hc = Player().healthComponent;
        float h0 = hc.health;
        // The natural regen over 2 s is measured first and then taken off the item's heal.
        game.Run("wait 2");
        float regen = hc.health - h0;
        game.Run("give_item SelriVoSelfishFungus 1");
        h0 = hc.health;
        game.Run("wait 2");
        Assert.InRange(hc.health - h0 - regen, 10f - 1.3f, 10f + 1.3f); // 5/s at level 1, 1.25 every 0.25 s
        Player().inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("SelriVoSelfishFungus"), 1);
        game.Run("give_item SelriVoSelfishFungusVoid 1");
        h0 = hc.health;
        game.Run("wait 2");
        Assert.InRange(hc.health - h0 - regen, 30f - 3.8f, 30f + 3.8f); // 15/s
        // The void version also keeps its buff active on the holder.
        Assert.True(Player().HasBuff(DLC1Content.Buffs.MushroomVoidActive));
    }

    [Fact]
    public void PortalBatteryChargesTheTeleporterFasterPerTeamStack()
    {
        // Reads the charge time the host logs when the teleporter completes.
        static float Seconds(string log) => Num(Regex.Match(log, @"Teleporter charged in ([\d.]+) s").Groups[1].Value);
        float plain = Seconds(game.Run("run_begin", "teleporter", "run_end"));
        float battery = Seconds(game.Run("run_begin", "give_item SelriVoPortalBattery 5", "teleporter", "run_end"));
        // Five stacks give a rate of 1 + 5 × 0.1 = 1.5, so the time is divided by 1.5 and compared
        // to whole seconds.
        Assert.Equal(plain / 1.5f, battery, 0);
    }

    [Fact]
    public void VoidBountyAddsVoidChestsOnTheAllVoidTableAndMonsterHealth()
    {
        game.Run("run_begin", "spawn BeetleBody");
        // The beetle's BoostHp count without the item, used as a baseline.
        int plainBoost = Monster("BeetleBody").inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp);
        var log = game.Run("run_end", "run_begin SelriVoVoidBounty", "spawn BeetleBody");
        var m = Regex.Match(log, @"\[VoidBounty\] estágio: \+5 baús do Vazio; (\d+) baú\(s\) sorteando entre todos os itens do Vazio\.");
        var tables = InstanceTracker.GetInstancesList<ChestBehavior>().Where(c => c.dropTable).Select(c => c.dropTable.name).ToList();
        Assert.InRange(int.Parse(m.Groups[1].Value), 5, 99); // the 5 added and any void chest the stage had
        // Every void chest on the stage uses the mod's table, so none keeps the game's own void
        // chest table.
        Assert.Equal(int.Parse(m.Groups[1].Value), tables.Count(t => t == "dtSelriVoAllVoid"));
        Assert.DoesNotContain("dtVoidChest", tables);
        // Each spawned monster gets 5 extra BoostHp.
        Assert.Equal(plainBoost + 5, Monster("BeetleBody").inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp));
    }

    [Fact]
    public void RustyNailAddsDamageAndBleedAndTheVoidSpikeMarkDetonates()
    {
        game.Run("run_begin", "spawn BeetleBody", "give_item SelriVoRustyNailStack 981");
        var nailed = Monster("BeetleBody").healthComponent;
        float before = nailed.health, damage = Player().damage;
        game.Run("hit 1 BeetleBody 10");
        // The first stack adds 0.1 × damage and each later stack adds 0.001, so 981 stacks give
        // 0.1 + 0.98 = 1.08 × damage on top of the 10.
        Assert.InRange(before - nailed.health, 10f + damage * (0.1f + 0.001f * 980) - 0.05f, 10f + damage * (0.1f + 0.001f * 980) + 0.05f);
        Assert.True(nailed.GetComponent<DotController>().HasDotActive(DotController.DotIndex.Bleed));

        Player().inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("SelriVoRustyNailStack"), 981);
        game.Run("give_item SelriVoVoidSpikeStack 197", "spawn BeetleBody");
        var beetles = Monsters("BeetleBody");
        // The newest beetle is the last in the list. It is hit by its #n number so the first
        // beetle is left alone.
        var spiked = beetles[^1].healthComponent;
        before = spiked.health;
        game.Run($"hit 1 BeetleBody#{beetles.Length} 10");
        float afterHit = spiked.health;
        // Each void stack after the first adds 0.005: 0.1 + 0.005 × 196 = 1.08.
        Assert.InRange(before - afterHit, 10f + damage * (0.1f + 0.005f * 196) - 0.05f, 10f + damage * (0.1f + 0.005f * 196) + 0.05f);
        game.Run("wait 2.5");
        float marked = spiked.health; // only regen until the mark's 3 s are up, then 2.5x damage (regen ~1/s aside)
        Assert.True(marked >= afterHit);
        game.Run("wait 1");
        // When the mark detonates it deals 2.5 × damage. The lower bound allows for the beetle's
        // regen over that second.
        Assert.InRange(marked - spiked.health, 2.5f * damage - 1.5f, 2.5f * damage + 0.1f);
    }

    [Fact]
    public void GrimoireMovesTheUserToAnAllyAndPaysTheDirectors()
    {
        // The grimoire is given to player 2, who will use it.
        game.Run("run_begin players=2", "give_equip SelriVoStolasGrimoire 2");
        var log = game.Run("use_equip 2", "wait 0.2");
        Assert.Matches(@"\[Grimoire\] Player 2 teleportado até Player 1 .*; \+\d+ crédito em [1-9]\d* diretor\(es\)", log);
        Assert.Contains("Player 2 used the grimoire and went to Player 1.", log);
        // The user lands within 12 m of the ally.
        Assert.True(Vector3.Distance(Player(1).footPosition, Player(2).footPosition) <= 12f);
    }

    [Fact]
    public void GhostBladeSpawnsPastTheCapInOneSecondAreSkipped()
    {
        static int Skipped(string status) => int.Parse(Regex.Match(status, @"lâminas fantasmas puladas (\d+)").Groups[1].Value);
        game.Run("run_begin players=12");
        int before = Skipped(game.Run("selrivo_status"));
        // All 12 players get the item in the same command, so every spawn falls in one second.
        game.Run(Enumerable.Range(1, 12).Select(i => $"give_item GhostBlades 1 {i}").ToArray());
        game.Run("wait 0.5");
        // Two spawns were skipped, so 10 got through in that second.
        Assert.Equal(before + 2, Skipped(game.Run("selrivo_status")));
    }

    [Fact]
    public void CervoTurnsSpeedAboveNeutralIntoDamage()
    {
        game.Run("run_begin", "give_item Hoof 5");
        var b = Player();
        // Neutral speed is the base speed plus the per-level gain times (level − 1). The hoofs
        // push the speed above it.
        float speed = b.moveSpeed, damage = b.damage, neutral = b.baseMoveSpeed + b.levelMoveSpeed * (b.level - 1f);
        Assert.True(speed > neutral);
        game.Run("give_item SelriVoCervo 2");
        Assert.Equal(neutral, b.moveSpeed, 3);
        // Two stacks turn the surplus ratio into damage at 1.5 times, while speed returns to
        // neutral.
        Assert.Equal(damage * (1f + (speed / neutral - 1f) * 1.5f), b.damage, 2);
    }

    [Fact]
    public void CanoFiresExtraProjectilesInAFan()
    {
        static ProjectileController[] Shots() => UnityEngine.Object.FindObjectsOfType<ProjectileController>();
        game.Run("run_begin", "give_item SelriVoCano 3");
        var old = Shots();
        game.Run("fire StickyBomb");
        var shots = Shots().Except(old).ToArray();
        // Three stacks fire three extra projectiles alongside the main one.
        Assert.Equal(4, shots.Length);
        Vector3 aim = Player().inputBank ? Player().inputBank.aimDirection : Player().transform.forward;
        var angles = shots.Select(s => (float)Math.Round(Angle(aim, s.transform.rotation * Vector3.forward))).OrderBy(a => a);
        // The main shot follows the aim (0°). The extras fan out to 5°, 5° and 10° when measured
        // as unsigned angles.
        Assert.Equal(new[] { 0f, 5f, 5f, 10f }, angles);
    }
}
