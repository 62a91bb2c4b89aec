/*
 * Charges a share of max health on gold purchases, adds the Capitalism relief items and registers
 * a custom difficulty, all server-side. While enabled, TaxFeature installs OnPurchase and
 * BoostMoney as the purchase and gold-grant callbacks on PurchaseHub and MoneyHub. On each
 * purchase it may first swap a chest's contents through TaxReliefItems.TryReplaceOwnedDrop, then
 * charges health scaled by TaxReliefItems.TaxMultiplier. TaxReliefItems caches item indices lazily
 * and caps each relief item at one per inventory through Inventory.onServerItemGiven.
 * TempestDifficulty binds and clamps a scaling value, adds localized strings, registers a
 * DifficultyDef through R2API and exposes IsSelected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core;
using SelriVo.Core.Tax;
using SelriVo.Core.Tempest;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Artifact of Taxade: while it's active, every purchase the player pays with gold
/// (chests, altars, shrines, drones, etc.) costs a share of max health, reduced by the
/// Capitalism items and applied through <see cref="BodyHooks.Charge"/> (non-lethal by
/// default). A purchased chest that would drop a Capitalism item the opener already
/// owns swaps its contents for a random other item of the same tier. The Capitalism
/// items also raise gold gains. Server-only; the item support lives in
/// <see cref="TaxReliefItems"/>.
/// </summary>
public sealed class TaxFeature : Feature
{
    /// <summary>
    /// Raw config entry; OnPurchase reads the sanitized copy in _fraction, never this value
    /// directly.
    /// </summary>
    readonly ConfigEntry<float> _percent;
    /// <summary>
    /// Raw config entry, mirrored into _lethalValue by Refresh.
    /// </summary>
    readonly ConfigEntry<bool> _lethal;

    float _fraction;       // Percent/100, sanitized.
    bool _lethalValue;
    /// <summary>
    /// Counts taxed purchases in the current run, only to throttle the log line at the end of
    /// OnPurchase.
    /// </summary>
    long _logged;
    /// <summary>
    /// Created on the first chest purchase of a run from the run seed XORed with a fixed constant,
    /// so swaps follow the seed; ResetRunState nulls it so the next run reseeds.
    /// </summary>
    Xoroshiro128Plus _rng;

    public TaxFeature(Cfg cfg, ManualLogSource log)
        : base("Tax", cfg, log,
            "Artifact of Taxade and Capitalism items: with the artifact enabled in the lobby, every purchase paid with gold (chest, shrine, drone...) costs health. The Capitalism items (white, green, red) reduce this tax and give a gold bonus even without the artifact; this option must be on for them to work.",
            "Artefato Taxade e itens Capitalismo: com o artefato ativado no lobby, toda compra paga com ouro (baú, santuário, drone...) custa vida. Os itens Capitalismo (branco, verde, vermelho) reduzem essa taxa e dão bônus de ouro mesmo sem o artefato; esta opção precisa estar ligada para eles funcionarem.",
            true)
    {
        _percent = cfg.Bind("Tax", "Percent", 30f,
            "Artifact of Taxade: health lost on each purchase paid with gold, as % of max health (30 = 30%). 0 = no tax.",
            "Artefato Taxade: vida perdida a cada compra paga com ouro, em % da vida máxima (30 = 30%). 0 = sem taxa.");
        _lethal = cfg.Bind("Tax", "Lethal", false,
            "Off: the tax never kills (leaves 1 health). On: buying with low health can kill.",
            "Desligado: a taxa nunca mata (deixa 1 de vida). Ligado: comprar com pouca vida pode matar.");
        // Re-sanitizes on every config edit, so changes apply mid-game without rebuilding the
        // feature.
        _percent.SettingChanged += (_, _) => Refresh();
        _lethal.SettingChanged += (_, _) => Refresh();
        Refresh();
    }

    void Refresh()
    {
        float raw = _percent.Value;
        // NaN or infinite input disables the tax; otherwise the value is clamped to 0–100 and
        // scaled, e.g. 30 gives 0.3 and 150 gives 1.0.
        _fraction = float.IsNaN(raw) || float.IsInfinity(raw)
            ? 0f
            : Mathf.Clamp(raw, 0f, 100f) / 100f;
        _lethalValue = _lethal.Value;
        Log.LogInfo($"[Tax] Percent={_fraction * 100f:F0}%, Lethal={_lethalValue}");
    }

    /// <summary>
    /// Clears per-run state so one run's RNG and log counter do not carry into the next.
    /// </summary>
    public override void ResetRunState()
    {
        _rng = null;
        _logged = 0L;
    }

    protected override void OnEnable()
    {
        // Each hub setter holds one handler; OnDisable passes null to detach both.
        Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetTax(OnPurchase));
        Track("CharacterMaster.GiveMoney", () => MoneyHub.SetBefore(BoostMoney));
    }

    protected override void OnDisable()
    {
        PurchaseHub.SetTax(null);
        MoneyHub.SetBefore(null);
    }

    uint BoostMoney(CharacterMaster self, uint amount)
    {
        // Any exception goes to Fail and the unmodified amount is returned, so an error never
        // removes gold from a grant.
        try
        {
            // Zero grants, client-side calls and destroyed masters pass through unchanged.
            return amount > 0 && NetworkServer.active && self
                ? TaxReliefItems.BoostGold(self.inventory, amount)
                : amount;
        }
        catch (Exception e) { Fail(e); return amount; }
    }

    void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
    {
        try
        {
            // Purchases are handled only on the server; clients return at once.
            if (!NetworkServer.active)
                return;
            GameObject purchased = ctx.purchasedObject;
            if (!purchased)
                return;

            // Chests: if the opener already owns the Capitalism item inside, swap the
            // contents for a random other item of the same tier. Resolved on chest buys
            // even at 0% tax or with the artifact off.
            ChestBehavior chest = purchased.GetComponent<ChestBehavior>();
            CharacterMaster activator = ctx.activatorMaster;
            Inventory opener = activator ? activator.inventory : null;
            // The chest swap runs before, and regardless of, the tax checks below.
            if (chest && opener)
            {
                Run run = Run.instance;
                // While no Run exists the RNG stays null and the swap is skipped; creation is
                // retried on the next chest purchase.
                _rng ??= run ? new Xoroshiro128Plus(run.seed ^ 6071230861570032965UL) : null;
                if (_rng != null && TaxReliefItems.TryReplaceOwnedDrop(chest, opener, _rng,
                    out ItemIndex replaced, out PickupIndex replacement))
                {
                    var item = ItemCatalog.GetItemDef(replaced);
                    var drop = PickupCatalog.GetPickupDef(replacement);
                    Log.LogInfo(
                        $"[Tax] {Util.GetBestMasterName(activator)} já tem {(item ? item.name : "?")}: baú trocado por {(drop != null ? drop.internalName : "?")}");
                }
            }

            PurchaseInteraction interaction = ctx.purchaseInteraction;
            // Tax applies only with a positive fraction, a Money cost type and the artifact
            // enabled; other currencies return here.
            if (_fraction <= 0f || !interaction || interaction.costType != CostTypeIndex.Money
                || !TaxArtifact.IsEnabled())
                return;

            CharacterBody body = ctx.activatorBody;
            HealthComponent health = body ? body.healthComponent : null;
            if (!health || !health.alive)
                return;

            // Example: fullHealth 200, fraction 0.3 and multiplier 1 give 60 damage.
            float damage = health.fullHealth * _fraction * TaxReliefItems.TaxMultiplier(body.inventory);
            if (!_lethalValue)
                damage = Mathf.Min(damage, Mathf.Max(0f, health.health - 1f));
            if (damage <= 0f)
                return;
            // The lethal flag is passed on so Charge knows whether the hit may kill.
            BodyHooks.Charge(health, damage, _lethalValue);

            // Logs purchases #1 to #5 and then every 50th (#50, #100, …).
            if (++_logged <= 5 || _logged % 50 == 0)
                Log.LogInfo($"[Tax] {Util.GetBestMasterName(ctx.activatorMaster)} comprou {purchased.name}: -{damage:F0} vida (#{_logged})");
        }
        catch (Exception e) { Fail(e); }
    }
}

/// <summary>
/// Tax-relief items, the Capitalism items (white = Common, green = Uncommon,
/// red = Legendary): they lower the purchase tax and raise gold gains. A player
/// holds at most one of each.
/// </summary>
public static partial class TaxReliefItems
{
    public static void Register(ManualLogSource log)
    {
        foreach (var def in All)
            RegisterOne(def, log);
        try
        {
            // If the subscription fails only the one-per-player cap is lost; the items registered
            // above stay in place.
            Inventory.onServerItemGiven += OnItemGiven;
        }
        catch (Exception e)
            { log.LogError($"TaxRelief: falha ao ligar o limite de 1 por jogador: {e}"); }
    }

    // Caps each Capitalism item at one per inventory.
    static void OnItemGiven(Inventory inv, ItemIndex item, int count)
    {
        try
        {
            if (!IsReliefItem(item) || !NetworkServer.active || !inv)
                return;
            // Example: a grant that brings the permanent count to 3 removes 2, leaving exactly 1.
            int total = inv.GetItemCountPermanent(item);
            if (total > 1)
                inv.RemoveItemPermanent(item, total - 1);
        }
        catch (Exception e)
        {
            // Only the first failure is logged, so a repeating error does not flood the log.
            if (_loggedFailure)
                return;
            _loggedFailure = true;
            Debug.LogError($"[SelriVo] TaxRelief: falha ao limitar a 1 por jogador (próximas omitidas): {e}");
        }
    }

    /// <summary>
    /// Per-item description; Index caches the catalog index once Item is set.
    /// </summary>
    sealed class Def
    {
        public string Name;
        public string Token;
        public string PtName;
        public ItemTier Tier;
        public int Percent;
        public int GoldPercent;
        public Color32 Fallback;
        public ItemDef Item;
        public ItemIndex Index = ItemIndex.None;
    }

    static readonly Def White = new Def
    {
        Name = "SelriVoTaxReliefWhite",
        Token = "SELRIVO_ITEM_TAXRELIEF_WHITE",
        PtName = "Capitalismo",
        Tier = ItemTier.Tier1,
        Percent = TaxRelief.WhitePercent,
        GoldPercent = TaxRelief.WhiteGoldPercent,
        Fallback = new Color32(235, 235, 235, 255)
    };

    static readonly Def Green = new Def
    {
        Name = "SelriVoTaxReliefGreen",
        Token = "SELRIVO_ITEM_TAXRELIEF_GREEN",
        PtName = "Capitalismo",
        Tier = ItemTier.Tier2,
        Percent = TaxRelief.GreenPercent,
        GoldPercent = TaxRelief.GreenGoldPercent,
        Fallback = new Color32(80, 190, 90, 255)
    };

    static readonly Def Red = new Def
    {
        Name = "SelriVoTaxReliefRed",
        Token = "SELRIVO_ITEM_TAXRELIEF_RED",
        PtName = "Capitalismo",
        Tier = ItemTier.Tier3,
        Percent = TaxRelief.RedPercent,
        GoldPercent = TaxRelief.RedGoldPercent,
        Fallback = new Color32(200, 50, 50, 255)
    };

    static readonly Def[] All = { White, Green, Red };

    static bool _loggedFailure;

    /// <summary>
    /// Reads the index from Item on first use and caches it; returns None while Item is unset.
    /// </summary>
    static ItemIndex Index(Def d)
    {
        if (d.Index == ItemIndex.None && d.Item)
            d.Index = d.Item.itemIndex;
        return d.Index;
    }

    /// <summary>
    /// Shared scratch list cleared before and after each use; it is static, so calls must not
    /// overlap.
    /// </summary>
    static readonly List<PickupIndex> Candidates = new List<PickupIndex>();

    /// <summary>
    /// Used to write the chest's pickup back; if the property is not found, TryReplaceOwnedDrop
    /// always returns false.
    /// </summary>
    static readonly PropertyInfo CurrentPickupProperty =
        typeof(ChestBehavior).GetProperty("currentPickup", BindingFlags.Instance | BindingFlags.Public);

    public static bool IsReliefItem(ItemIndex index)
    {
        if (index == ItemIndex.None)
            return false;
        foreach (var d in All)
            if (Index(d) == index)
                return true;
        return false;
    }

    static bool Has(Inventory inv, Def d)
    {
        ItemIndex index = Index(d);
        return index != ItemIndex.None && inv.GetItemCountPermanent(index) > 0;
    }

    /// <summary> Factor the purchase tax is multiplied by (1 without the inventory). </summary>
    public static float TaxMultiplier(Inventory inv)
    {
        // The three owned flags go to TaxRelief.Multiplier; a missing inventory means no
        // reduction.
        return inv
            ? TaxRelief.Multiplier(Has(inv, White), Has(inv, Green), Has(inv, Red))
            : 1f;
    }

    /// <summary> Gold grant with the Capitalism bonus applied (unchanged without the inventory). </summary>
    public static uint BoostGold(Inventory inv, uint amount)
    {
        // The same three flags go to TaxRelief.Gold; a missing inventory leaves the amount
        // unchanged.
        return inv
            ? TaxRelief.Gold(amount, Has(inv, White), Has(inv, Green), Has(inv, Red))
            : amount;
    }

    /// <summary>
    /// When the chest holds a Capitalism item the opener already owns, swaps it for a
    /// random non-Capitalism item from the run's drop list of the same tier.
    /// Returns true when the swap happened.
    /// </summary>
    public static bool TryReplaceOwnedDrop(
        ChestBehavior chest, Inventory opener, Xoroshiro128Plus rng,
        out ItemIndex replaced, out PickupIndex replacement)
    {
        replaced = ItemIndex.None;
        replacement = PickupIndex.none;

        // Edits to this value take effect only when it is written back through
        // CurrentPickupProperty below.
        UniquePickup current = chest.currentPickup;
        if (!current.isValid)
            return false;
        PickupDef def = PickupCatalog.GetPickupDef(current.pickupIndex);
        ItemIndex item = def != null ? def.itemIndex : ItemIndex.None;
        Def relief = null;
        foreach (var d in All)
            if (Index(d) == item)
            {
                relief = d;
                break;
            }
        // A swap happens only when the chest item is one of the three relief items and the opener
        // already holds at least one.
        if (relief == null || opener.GetItemCountPermanent(item) <= 0)
            return false;
        Run run = Run.instance;
        if (!run || CurrentPickupProperty == null)
            return false;

        // Picks the run's drop list for the item's tier; any tier other than Tier1 or Tier2 falls
        // to the Tier3 list.
        List<PickupIndex> dropList = relief.Tier == ItemTier.Tier1 ? run.availableTier1DropList
                 : relief.Tier == ItemTier.Tier2 ? run.availableTier2DropList
                 : run.availableTier3DropList;
        Candidates.Clear();
        for (int i = 0; i < dropList.Count; i++)
        {
            PickupDef candidate = PickupCatalog.GetPickupDef(dropList[i]);
            // Skips unknown pickups and all relief items, so the replacement is never another
            // Capitalism item.
            if (candidate == null || IsReliefItem(candidate.itemIndex))
                continue;
            Candidates.Add(dropList[i]);
        }
        // With no eligible item the chest keeps its original contents.
        if (Candidates.Count == 0)
            return false;

        // Uniform pick from the filtered list using the run-seeded RNG, then written back to the
        // chest.
        current.pickupIndex = rng.NextElementUniform(Candidates);
        CurrentPickupProperty.SetValue(chest, current);
        Candidates.Clear();
        replaced = item;
        replacement = current.pickupIndex;
        return true;
    }
}

/// <summary>
/// "Tempest" difficulty (R2API.Difficulty): a custom <c>DifficultyDef</c> whose
/// scalingValue comes from the config (default 3.5), with a purple icon and the
/// hard-mode flag set.
/// </summary>
public static class TempestDifficulty
{
    public const string Token = "SELRIVO_DIFFICULTY_TEMPEST";

    /// <summary> Registered difficulty (-1 when registration was skipped or failed). </summary>
    public static DifficultyIndex Index { get; private set; } = DifficultyIndex.Invalid;

    public static void Register(ManualLogSource log, Cfg cfg)
    {
        try
        {
            var scaling = cfg.Bind("Tempest", "ScalingValue", 3.5f,
                "How fast the Tempest difficulty scales over time (Drizzle 1, Rainstorm 2, Monsoon 3). Range 2 to 10. Requires restarting the game.",
                "Quão rápido a dificuldade Tormenta escala com o tempo (Garoa 1, Tempestade 2, Monção 3). Faixa 2 a 10. Exige reiniciar o jogo.");
            // Out-of-range or invalid values are corrected by TempestRules.Clamp within 2–10, with
            // 3.5 as the default; the corrected value is saved back to the config.
            float value = TempestRules.Clamp(scaling.Value, 3.5f,
                2f, 10f, out bool scalingCorrected);
            if (scalingCorrected)
            {
                log.LogWarning($"Tempest.ScalingValue={scaling.Value} inválido; usando {value}.");
                scaling.Value = value;
            }
            Loc.Add("SELRIVO_DIFFICULTY_TEMPEST_NAME", "Tempest", "Tormenta");
            Loc.Add("SELRIVO_DIFFICULTY_TEMPEST_DESC",
                "For those who think Monsoon is a breeze." +
                $"<style=cStack>\n\n>Difficulty scaling: +{Percent(value)}\n" +
                ">Larger, constant hordes; more elites\n>New enemies are invulnerable for 3 s\n" +
                ">Each stage cleared gives enemies damage reduction and the same in max health (up to 99%)\n" +
                ">The Primordial Teleporter only opens on stage 10</style>",
                "Para quem acha a Monção uma brisa." +
                $"<style=cStack>\n\n>Escalada da dificuldade: +{Percent(value)}\n" +
                ">Hordas maiores e constantes; mais elites\n>Inimigos novos ficam invulneráveis por 3 s\n" +
                ">Cada estágio concluído dá aos inimigos redução de dano e o mesmo em vida máxima (até 99%)\n" +
                ">O Teleportador Primordial só se abre no estágio 10</style>");
            // The scaling value, both string tokens, the purple color and the hard-mode flag go
            // into the definition; the icon is added separately below.
            var def = new DifficultyDef(value,
                "SELRIVO_DIFFICULTY_TEMPEST_NAME", "",
                "SELRIVO_DIFFICULTY_TEMPEST_DESC",
                new Color32(120, 50, 170, 255), "tm", true);
            var icon = TitheArtifact.LoadIcon("tempestade.png", new Color32(120, 50, 170, 255));
            // R2API returns Invalid when it refuses the definition; IsSelected then always returns
            // false.
            Index = DifficultyAPI.AddDifficulty(def, icon);
            if (Index == DifficultyIndex.Invalid)
                log.LogError("Tempest: R2API.Difficulty recusou a dificuldade.");
            else
                log.LogInfo($"Tempest: dificuldade registrada (índice {(int)Index}, scalingValue {value}).");
        }
        catch (Exception e)
        {
            log.LogError($"Tempest: falha ao registrar a dificuldade (o plugin segue sem ela): {e}");
            // Reset after an exception so a partial registration never counts as selected.
            Index = DifficultyIndex.Invalid;
        }
    }

    /// <summary> Scaling shown as a percent: (scalingValue - 2) × 50. </summary>
    static string Percent(float scaling) =>
        ((scaling - 2f) * 50f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    public static bool IsSelected()
    {
        Run run = Run.instance;
        // False outside a run, when registration failed, or when another difficulty is chosen.
        return Index != DifficultyIndex.Invalid && run && run.selectedDifficulty == Index;
    }
}
