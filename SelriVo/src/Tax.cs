/*
 * Adds the Taxade artifact and the Capitalism relief items. TaxArtifact registers the artifact and
 * reports whether the current run enabled it. TaxFeature works on the server: each gold purchase
 * under the artifact costs a fraction of full health scaled by TaxReliefItems.TaxMultiplier, and
 * every money gain first passes through BoostGold. When a chest's drop is a relief item the opener
 * already owns, it is swapped for another item of the same tier. TaxReliefItems holds the three
 * item definitions and trims each one back to a single copy whenever the server gives it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.Tax;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Registration and run-state check for the Taxade artifact; _def stays null on failure, so
    /// IsEnabled returns false.
    /// </summary>
    public static class TaxArtifact
    {
        public const string Name = "SelriVoTax";
        public const string Token = "SELRIVO_ARTIFACT_TAX";
        private static ArtifactDef _def;

        public static void Register(ManualLogSource log)
        {
            try
            {
                _def = ScriptableObject.CreateInstance<ArtifactDef>();
                _def.cachedName = Name;
                _def.nameToken = "SELRIVO_ARTIFACT_TAX_NAME";
                _def.descriptionToken = "SELRIVO_ARTIFACT_TAX_DESC";
                _def.smallIconSelectedSprite = TitheArtifact.LoadIcon("taxade_selecionado.png", new Color32(190, 40, 40, 255));
                _def.smallIconDeselectedSprite = TitheArtifact.LoadIcon("taxade_desmarcado.png", new Color32(90, 90, 90, 255));
                LanguageAPI.Add(_def.nameToken, "Artefato Taxade");
                LanguageAPI.Add(_def.descriptionToken, "Toda compra paga com ouro (baús, santuários, drones...) custa vida ao jogador (30% da vida máxima por padrão).");
                if (!ContentAddition.AddArtifactDef(_def))
                {
                    log.LogError("Tax: ContentAddition recusou o artefato.");
                    _def = null;
                }
                else
                {
                    log.LogInfo($"Tax: artefato '{Name}' registrado.");
                }
            }
            catch (Exception e)
            {
                log.LogError($"Tax: falha ao registrar o artefato (o plugin segue sem ele): {e}");
                _def = null;
            }
        }

        public static bool IsEnabled()
        {
            RunArtifactManager manager = RunArtifactManager.instance;
            return _def && manager && manager.IsArtifactEnabled(_def);
        }
    }

    /// <summary>
    /// Artefato Taxade: toda compra paga com ouro cobra vida do jogador, em fração da vida
    /// máxima (padrão 30%). Os itens Capitalismo reduzem essa taxa e dão ouro a mais; se quem
    /// abre um baú já tem o item Capitalismo sorteado, o drop troca por outro da mesma raridade.
    /// </summary>
    public sealed class TaxFeature : Feature
    {
        private readonly ConfigEntry<float> _percent;
        private readonly ConfigEntry<bool> _lethal;
        /// <summary>
        /// Tax as a fraction of full health, recomputed by Refresh on any setting change, so
        /// purchases read fields instead of config entries.
        /// </summary>
        private float _fraction;
        private bool _lethalValue;
        /// <summary>
        /// Count of taxed purchases this run, used only to thin out the log.
        /// </summary>
        private long _logged;
        /// <summary>
        /// Created lazily on the first chest of a run from the run seed, and discarded by
        /// ResetRunState.
        /// </summary>
        private Xoroshiro128Plus _rng;

        public TaxFeature(Cfg cfg, ManualLogSource log)
            : base("Tax", cfg, log, "Artefato Taxade e itens Capitalismo: com o artefato ativado no lobby, toda compra paga com ouro (baú, santuário, drone...) custa vida. Os itens Capitalismo (branco, verde, vermelho) reduzem essa taxa e dão bônus de ouro mesmo sem o artefato; esta opção precisa estar ligada para eles funcionarem.", enabledDefault: true)
        {
            _percent = cfg.Bind("Tax", "Percent", 30f, "Artefato Taxade: vida perdida a cada compra paga com ouro, em % da vida máxima (30 = 30%). 0 = sem taxa.");
            _lethal = cfg.Bind("Tax", "Lethal", false, "Desligado: a taxa nunca mata (deixa 1 de vida). Ligado: comprar com pouca vida pode matar.");
            _percent.SettingChanged += delegate { Refresh(); };
            _lethal.SettingChanged += delegate { Refresh(); };
            Refresh();
        }

        private void Refresh()
        {
            float value = _percent.Value;
            // NaN or infinite settings mean no tax; other values are clamped to 0..100 and scaled,
            // e.g. 30 gives 0.3 and 150 gives 1.
            _fraction = float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp(value, 0f, 100f) / 100f;
            _lethalValue = _lethal.Value;
            Log.LogInfo($"[Tax] Percent={_fraction * 100f:F0}%, Lethal={_lethalValue}");
        }

        public override void ResetRunState()
        {
            // The next chest rebuilds the generator from the new run's seed.
            _rng = null;
            _logged = 0L;
        }

        protected override void OnEnable()
        {
            Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetTax(OnPurchase));
            Track("CharacterMaster.GiveMoney", () => MoneyHub.SetBefore(BoostMoney));
        }

        protected override void OnDisable()
        {
            PurchaseHub.SetTax(null);
            MoneyHub.SetBefore(null);
        }

        /// <summary>
        /// Antes de qualquer ouro cair no jogador, aplica o bônus dos itens Capitalismo.
        /// </summary>
        private uint BoostMoney(CharacterMaster self, uint amount)
        {
            try
            {
                // Zero amounts, clients, missing masters and exceptions all return the amount
                // unchanged.
                if (amount > 0 && NetworkServer.active && self)
                {
                    return TaxReliefItems.BoostGold(self.inventory, amount);
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
            return amount;
        }

        private void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            try
            {
                if (!NetworkServer.active)
                {
                    return;
                }
                GameObject purchased = ctx.purchasedObject;
                if (!purchased)
                {
                    return;
                }
                // The chest swap runs for any chest purchase whose activator has an inventory,
                // before and independently of the artifact and cost-type checks.
                ChestBehavior chest = purchased.GetComponent<ChestBehavior>();
                Inventory inventory = ctx.activatorMaster ? ctx.activatorMaster.inventory : null;
                if (chest && inventory)
                {
                    Run run = Run.instance;
                    if (_rng == null && run)
                    {
                        // XOR with a fixed constant makes swaps repeat for a given run seed while
                        // giving a different stream than a generator seeded with the run seed
                        // alone.
                        _rng = new Xoroshiro128Plus(run.seed ^ 6071230861570032965UL);
                    }
                    if (_rng != null && TaxReliefItems.TryReplaceOwnedDrop(chest, inventory, _rng, out ItemIndex replaced, out PickupIndex replacement))
                    {
                        ItemDef itemDef = ItemCatalog.GetItemDef(replaced);
                        PickupDef pickupDef = PickupCatalog.GetPickupDef(replacement);
                        Log.LogInfo($"[Tax] {Util.GetBestMasterName(ctx.activatorMaster)} já tem {(itemDef ? itemDef.name : "?")}: baú trocado por {(pickupDef != null ? pickupDef.internalName : "?")}");
                    }
                }
                PurchaseInteraction interaction = ctx.purchaseInteraction;
                // Tax applies only when the fraction is positive, the purchase was paid in money
                // and the run enabled Taxade.
                if (_fraction <= 0f || !interaction || interaction.costType != CostTypeIndex.Money || !TaxArtifact.IsEnabled())
                {
                    return;
                }
                CharacterBody body = ctx.activatorBody;
                HealthComponent health = body ? body.healthComponent : null;
                if (!health || !health.alive)
                {
                    return;
                }
                // Example: 200 full health, a 0.3 fraction and a multiplier of 1 give 60 damage;
                // relief items change the multiplier.
                float damage = health.fullHealth * _fraction * TaxReliefItems.TaxMultiplier(body.inventory);
                // Example: at 40 health the cap is 39; at 1 health or less the cap is 0 and the
                // check below returns without damage.
                if (!_lethalValue)
                {
                    // Reserva o último HP.
                    damage = Mathf.Min(damage, Mathf.Max(0f, health.health - 1f));
                }
                if (damage <= 0f)
                {
                    return;
                }
                // Armor, block and one-shot protection are bypassed; NonLethal is added as a
                // second guard when lethal mode is off.
                DamageType type = DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection;
                if (!_lethalValue)
                {
                    type |= DamageType.NonLethal;
                }
                // Raised only around this call and lowered in finally, so it does not stay set if
                // TakeDamage throws.
                BodyHooks.RawDamage = true;
                try
                {
                    health.TakeDamage(new DamageInfo
                    {
                        damage = damage,
                        position = body.corePosition,
                        damageType = type,
                        damageColorIndex = DamageColorIndex.Item
                    });
                }
                finally
                {
                    BodyHooks.RawDamage = false;
                }
                long count = _logged + 1;
                _logged = count;
                // Logs the first five taxed purchases of a run and then every 50th.
                if (count <= 5 || _logged % 50 == 0)
                {
                    Log.LogInfo($"[Tax] {Util.GetBestMasterName(ctx.activatorMaster)} comprou {purchased.name}: -{damage:F0} vida (#{_logged})");
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }
    }

    /// <summary>
    /// Itens Capitalismo (branco, verde e vermelho): reduzem a taxa do Taxade e dão ouro a
    /// mais ao jogador. Limitados a um por jogador.
    /// </summary>
    public static partial class TaxReliefItems
    {
        /// <summary>
        /// Static description of one relief item; Item is the registered definition and Index
        /// caches its catalog index.
        /// </summary>
        private sealed class Def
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

        /// <summary>
        /// Limits the cap hook's error log to its first failure.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// The three items share one display name and differ by tier, tax percentage and gold
        /// percentage, all taken from TaxRelief.
        /// </summary>
        private static readonly Def White = new Def { Name = "SelriVoTaxReliefWhite", Token = "SELRIVO_ITEM_TAXRELIEF_WHITE", PtName = "Capitalismo", Tier = ItemTier.Tier1, Percent = TaxRelief.WhitePercent, GoldPercent = TaxRelief.WhiteGoldPercent, Fallback = new Color32(235, 235, 235, 255) };
        private static readonly Def Green = new Def { Name = "SelriVoTaxReliefGreen", Token = "SELRIVO_ITEM_TAXRELIEF_GREEN", PtName = "Capitalismo", Tier = ItemTier.Tier2, Percent = TaxRelief.GreenPercent, GoldPercent = TaxRelief.GreenGoldPercent, Fallback = new Color32(80, 190, 90, 255) };
        private static readonly Def Red = new Def { Name = "SelriVoTaxReliefRed", Token = "SELRIVO_ITEM_TAXRELIEF_RED", PtName = "Capitalismo", Tier = ItemTier.Tier3, Percent = TaxRelief.RedPercent, GoldPercent = TaxRelief.RedGoldPercent, Fallback = new Color32(200, 50, 50, 255) };
        private static readonly Def[] All = new[] { White, Green, Red };

        public static void Register(ManualLogSource log)
        {
            foreach (Def def in All)
            {
                RegisterOne(def, log);
            }
            try
            {
                // Hooked after the items are registered; if hooking fails, the items keep their
                // effects but the one-per-player cap is not enforced.
                Inventory.onServerItemGiven += OnItemGiven;
            }
            catch (Exception e)
            {
                log.LogError($"TaxRelief: falha ao ligar o limite de 1 por jogador: {e}");
            }
        }

        private static ItemIndex IndexOf(Def d)
        {
            // The index is read from the item only while the cache still holds None, so an item
            // whose index is still None is re-read on each call.
            if (d.Index == ItemIndex.None && d.Item)
            {
                d.Index = d.Item.itemIndex;
            }
            return d.Index;
        }

        public static bool IsReliefItem(ItemIndex index)
        {
            if (index == ItemIndex.None)
            {
                return false;
            }
            for (int i = 0; i < All.Length; i++)
            {
                if (IndexOf(All[i]) == index)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Has(Inventory inv, Def d)
        {
            ItemIndex index = IndexOf(d);
            // Only permanent copies count; rented or temporary copies of a relief item change
            // neither tax nor gold.
            return index != ItemIndex.None && inv.GetItemCountPermanent(index) > 0;
        }

        /// <summary>
        /// Multiplicador na taxa do Taxade (aplicado em TaxFeature.OnPurchase).
        /// </summary>
        public static float TaxMultiplier(Inventory inv)
        {
            if (!inv)
            {
                return 1f;
            }
            // With no inventory the multiplier is 1, meaning full tax; otherwise TaxRelief
            // combines which of the three items are held.
            return TaxRelief.Multiplier(Has(inv, White), Has(inv, Green), Has(inv, Red));
        }

        /// <summary>
        /// Ouro a mais pelos itens Capitalismo que o jogador tem.
        /// </summary>
        public static uint BoostGold(Inventory inv, uint amount)
        {
            return inv ? TaxRelief.Gold(amount, Has(inv, White), Has(inv, Green), Has(inv, Red)) : amount;
        }

        private static readonly System.Collections.Generic.List<PickupIndex> Candidates = new System.Collections.Generic.List<PickupIndex>();
        private static readonly System.Reflection.PropertyInfo CurrentPickupProperty = typeof(ChestBehavior).GetProperty("currentPickup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

        /// <summary>
        /// Se quem abriu o baú já tem o item Capitalismo sorteado, o drop troca por outro
        /// item da mesma raridade (que não seja Capitalismo).
        /// </summary>
        public static bool TryReplaceOwnedDrop(ChestBehavior chest, Inventory opener, Xoroshiro128Plus rng, out ItemIndex replaced, out PickupIndex replacement)
        {
            replaced = ItemIndex.None;
            replacement = PickupIndex.none;
            // This is a copy of the struct; changes reach the chest only through the reflected
            // setter below.
            UniquePickup pickup = chest.currentPickup;
            if (!pickup.isValid)
            {
                return false;
            }
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            ItemIndex itemIndex = pickupDef != null ? pickupDef.itemIndex : ItemIndex.None;
            Def relief = null;
            for (int i = 0; i < All.Length; i++)
            {
                if (IndexOf(All[i]) == itemIndex)
                {
                    relief = All[i];
                    break;
                }
            }
            // Nothing changes unless the drop is a relief item the opener holds a permanent copy
            // of.
            if (relief == null || opener.GetItemCountPermanent(itemIndex) <= 0)
            {
                return false;
            }
            Run run = Run.instance;
            // Without a run or the public currentPickup property, there is nowhere to draw a
            // replacement from or write it to.
            if (!run || CurrentPickupProperty == null)
            {
                return false;
            }
            // Tier1 and Tier2 map to their own drop lists; any other tier falls through to the
            // Tier3 list.
            System.Collections.Generic.List<PickupIndex> dropList = relief.Tier == ItemTier.Tier1
                ? run.availableTier1DropList
                : relief.Tier == ItemTier.Tier2 ? run.availableTier2DropList : run.availableTier3DropList;
            // Candidates is a shared static buffer, cleared before filling and after use; relief
            // items are excluded, so the swap cannot land on another one of them.
            Candidates.Clear();
            for (int i = 0; i < dropList.Count; i++)
            {
                PickupDef def = PickupCatalog.GetPickupDef(dropList[i]);
                if (def != null && !IsReliefItem(def.itemIndex))
                {
                    Candidates.Add(dropList[i]);
                }
            }
            if (Candidates.Count == 0)
            {
                return false;
            }
            // Uniform pick among the candidates with the run-seeded generator; only pickupIndex
            // changes, and the other fields of the pickup are kept.
            pickup.pickupIndex = rng.NextElementUniform(Candidates);
            // UniquePickup é struct: o getter só lê o currentPickup, precisa reescrever.
            CurrentPickupProperty.SetValue(chest, pickup);
            Candidates.Clear();
            replaced = itemIndex;
            replacement = pickup.pickupIndex;
            return true;
        }

        private static void OnItemGiven(Inventory inv, ItemIndex item, int count)
        {
            try
            {
                if (!IsReliefItem(item) || !NetworkServer.active || !inv)
                {
                    return;
                }
                // Trims the permanent count of this relief item to one, e.g. owning 3 removes 2.
                int owned = inv.GetItemCountPermanent(item);
                if (owned > 1)
                {
                    inv.RemoveItemPermanent(item, owned - 1);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged for the session.
                if (_loggedFailure)
                {
                    return;
                }
                _loggedFailure = true;
                Debug.LogError($"[SelriVo] TaxRelief: falha ao limitar a 1 por jogador (próximas omitidas): {e}");
            }
        }
    }
}
