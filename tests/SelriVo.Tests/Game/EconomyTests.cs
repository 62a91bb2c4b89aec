using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using SelriVo.Core.Bazaar;
using Xunit;

namespace SelriVo.Tests.Game;

/// <summary>Gold and purchases (issue 8): Tithe, Tax, Capitalism items, Spend, Bazaar.</summary>
[Collection("game")]
public class EconomyTests(Game game)
{
    static CharacterMaster Player(int n) => PlayerCharacterMasterController.instances[n - 1].master;

    [Fact]
    public void TitheTurnsGoldIntoDirectorCreditCappedPerSecondAndThanksAtStageEnd()
    {
        var log = game.Run("run_begin SelriVoTithe", "give_money 100", "give_money 3000", "next_stage", "run_end");
        // 10% of 100; then 10% of 3000 trimmed to what is left of the 150 per second.
        var first = Regex.Match(log, @"\[Gold\] \+100 ouro de Player 1 => \+10\.0 crédito em (\d+) diretor");
        Assert.True(first.Success, log);
        int directors = int.Parse(first.Groups[1].Value);
        Assert.Contains($"[Gold] +3000 ouro de Player 1 => +140.0 crédito em {directors} diretor(es)", log);
        Assert.Contains($"Director:</color> Thanks for the tithe! Your $ 3.100 already became {150 * directors} monster credit.", log);
    }

    [Fact]
    public void TaxCostsHealthLessTheReliefNeverKillsAndSwapsAnOwnedCapitalismChest()
    {
        // The chest rolls from the run's seed: a seed whose chest holds the white Capitalism item (12 does).
        string log = "";
        for (int seed = 12; seed < 112 && !log.Contains("baú trocado"); seed++)
        {
            log = game.Run($"run_begin SelriVoTax seed={seed}", "give_item SelriVoTaxReliefWhite", "buy 0");
            if (!log.Contains("baú trocado")) game.Run("run_end");
        }
        var swap = Regex.Match(log, @"já tem SelriVoTaxReliefWhite: baú trocado por ItemIndex\.(\w+)");
        Assert.True(swap.Success, log);
        var swapped = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(swap.Groups[1].Value));
        Assert.Equal(ItemTier.Tier1, swapped.tier);
        Assert.DoesNotContain("TaxRelief", swapped.name);
        // 30% of 110 full health, less the white's 20%.
        Assert.Contains("comprou Chest1(Clone): -26 vida (#1)", log);
        var health = Player(1).GetBody().healthComponent;
        Assert.InRange(health.health, 110f - 26.4f - 0.01f, 110f - 26.4f + 1f);
        // The chest pays out the replacement.
        game.Run("wait 1.5");
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<GenericPickupController>(), g => PickupCatalog.GetPickupDef(g.pickupIndex).itemIndex == swapped.itemIndex);
        log = game.Run("buy 0", "buy 0", "buy 0", "buy 0");
        Assert.True(health.alive);
        Assert.InRange(health.health, 1f, 2f);
        game.Run("run_end");
    }

    [Fact]
    public void CapitalismItemsCapAtOneCutTheTaxAndRaiseGold()
    {
        var log = game.Run("run_begin SelriVoTax", "give_item SelriVoTaxReliefWhite 3", "give_item SelriVoTaxReliefGreen",
            "pickup SelriVoTaxReliefRed", "pickup SelriVoTaxReliefRed", "give_money 100", "buy 10");
        Assert.Contains("Gave 3 SelriVoTaxReliefWhite to Player 1 (now 1).", log);
        Assert.Contains("picked up ItemIndex.SelriVoTaxReliefRed (now 1).", log);
        // +10% +20% +30% gold; 20+30+50 = 100% relief, so the purchase costs no health.
        Assert.Contains("Player 1 earned 100 gold: 0 -> 160.", log);
        Assert.Contains("for 10 gold: 160 -> 150.", log);
        Assert.DoesNotContain("vida (#", log);
        Assert.Equal(110f, Player(1).GetBody().healthComponent.health, 0.01f);
        game.Run("run_end");
    }

    [Fact]
    public void SpendCountsPurchasesAndGoldPerPlayerAndAppendsTheCsvAtRunEnd()
    {
        string csv = Path.Combine(BepInEx.Paths.BepInExRootPath, "selrivo-spend.csv");
        int before = File.Exists(csv) ? File.ReadAllLines(csv).Length : 0;
        var log = game.Run("run_begin players=2", "give_money 100 1", "give_money 100 2",
            "buy 25", "buy 30 2", "buy 10", "selrivo_spend", "run_end");
        Assert.Contains("Player 1 | 2 | 35\nPlayer 2 | 1 | 30\nTotal | | 65", log.Replace("\r", ""));
        string[] rows = [];
        // Written from the background; a row of an earlier run's write may land here first.
        for (int i = 0; i < 100 && !(rows.Any(r => r.EndsWith(",Player 1,2,35")) && rows.Any(r => r.EndsWith(",Player 2,1,30"))); i++)
        {
            System.Threading.Thread.Sleep(50);
            rows = File.Exists(csv) ? File.ReadAllLines(csv).Skip(Math.Max(1, before)).ToArray() : [];
        }
        Assert.Contains(rows, r => r.EndsWith(",Player 1,2,35"));
        Assert.Contains(rows, r => r.EndsWith(",Player 2,1,30"));
    }

    [Fact]
    public void BazaarKeepsGoldPricesByThePreviousStageSellsItsItemsAndTheLunarPodTradesWithinItsLimit()
    {
        // A fixed seed fixes the shop: its first chest sells temporary items, and no other chest shows its item.
        game.Run("run_begin seed=22", "next_stage");
        float coef = Run.instance.difficultyCoefficient; // stage 2's, read as it starts
        var log = game.Run("give_money 1000", "give_coins 5", "wait 30", "next_stage bazaar", "wait 4");
        Assert.Contains("[Bazaar] portal do bazar: ouro de 1 jogador(es) guardado", log);
        Assert.Equal(1000u, Player(1).money);
        Assert.True(Run.instance.difficultyCoefficient > coef + 0.1f);
        // Prices follow stage 2's difficulty (within the frame it took to read it), not the bazaar's.
        int Low(int b, float m) => BazaarRules.ScaledCost(b, coef - 0.002f, m);
        int High(int b, float m) => BazaarRules.ScaledCost(b, coef + 0.002f, m);
        var ann = Regex.Match(log, @"Greater Bazaar</color>: 6 chest\(s\) for sale\. Lunar pod: 1 coin = \$(\d+) \(up to 3x\)\.");
        Assert.True(ann.Success, log);
        int coin = int.Parse(ann.Groups[1].Value);
        Assert.InRange(coin, Low(50, 1f), High(50, 1f));

        // The first shop chest: priced by the tier of the item on show, which it pays out.
        var chest = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>().First(p => p.name == "Chest1(Clone)");
        var shown = UnityEngine.Object.FindObjectsOfType<GenericPickupController>()
            .OrderBy(g => (g.transform.position - chest.transform.position).sqrMagnitude).First().pickup.pickupIndex;
        var tier = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(shown).itemIndex).tier;
        float mult = tier == ItemTier.Tier1 ? 1f : tier == ItemTier.Tier2 ? 2f : 16f;
        Assert.InRange(chest.cost, Low(25, mult), High(25, mult));
        // Captain's hacking beacon (no command reaches it) is refused at a gold chest of the shop.
        Assert.False(EntityStates.CaptainSupplyDrop.HackingMainState.PurchaseInteractionIsValidTarget(chest));
        int Shown() => UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Count(g => g.pickup.pickupIndex == shown);
        int before = Shown();
        log = game.Run("interact Chest1", "wait 2");
        Assert.Contains($"gold 1000 -> {1000 - chest.cost}", log);
        // TemporaryAmount (5) copies from the temporary chest: the one that lands at the buyer's feet is taken,
        // not multiplied (a temporary item); the display stays, the chest stays for sale.
        Assert.Equal(4, Shown() - before);
        Assert.Equal(1, Player(1).inventory.GetItemCountTemp(PickupCatalog.GetPickupDef(shown).itemIndex));
        Assert.True(chest.available);

        log = game.Run("interact LunarChest", "interact LunarChest", "interact LunarChest", "interact LunarChest");
        uint gold = (uint)(1000 - chest.cost);
        Assert.Contains($"gold {gold} -> {gold + coin}, lunar coins 5 -> 4", log);
        Assert.Contains($"gold {gold + 2 * coin} -> {gold + 3 * coin}, lunar coins 3 -> 2", log);
        Assert.Contains("cannot use LunarChest(Clone) (ConditionsNotMet", log);
        game.Run("run_end");
    }

    [Fact]
    public void MonsterLockLethalTaxAndShopStockFollowTheirSettings()
    {
        var cfg = SelriVo.Plugin.Instance.Config;
        (string, string, object)[] set = [("Gold", "MaxMonsters", 3), ("Tax", "Lethal", true),
            ("Bazaar", "WhiteStock", 2), ("Bazaar", "GreenStock", 2), ("Bazaar", "RedStock", 2)];
        var old = set.Select(e => cfg[e.Item1, e.Item2].BoxedValue).ToArray();
        try
        {
            foreach (var (section, key, value) in set) cfg[section, key].BoxedValue = value;
            var log = game.Run("run_begin SelriVoTithe SelriVoTax", "spawn BeetleBody 3", "give_money 100", "buy 0", "buy 0", "buy 0", "buy 0");
            // Three monsters alive: the Tithe holds its credit back.
            Assert.DoesNotContain("[Gold] +100", log);
            // 110 - 3 x 33 leaves 11: the fourth tax kills.
            Assert.Contains("comprou Chest1(Clone): -33 vida (#4)", log);
            var body = Player(1).GetBody();
            Assert.False(body && body.healthComponent.alive);
            game.Run("run_end");

            log = game.Run("run_begin", "give_money 1000", "next_stage bazaar", "wait 1", "interact Chest1", "interact Chest1", "interact Chest1");
            Assert.Equal(2, Regex.Matches(log, @"uses Chest1\(Clone\) for \d+ Money").Count);
            Assert.True(log.Contains("cannot use Chest1(Clone) (Disabled"), log);
        }
        finally
        {
            for (int i = 0; i < set.Length; i++) cfg[set[i].Item1, set[i].Item2].BoxedValue = old[i];
            game.Run("run_end");
        }
    }
}
