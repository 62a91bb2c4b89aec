/*
 * Adds a lunar item that multiplies a holder's maximum health after each stat recalculation and
 * multiplies damage taken from other character bodies, with both factors coming from
 * Core.Stats.HeavyHeart. Register creates the ItemDef, and the item index is resolved from it
 * lazily. While enabled, the feature keeps a dictionary of holders keyed by GameObject, updated by
 * the inventory-change, body-start and body-destroy events, and calls BodyHooks.Sync after each
 * change. BodyHooks.Heart points at this instance, and ApplyStats and AmplifyDamage do the actual
 * math on the bodies they are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    // Coração Pesado (Heavy Heart): item lunar que troca vida por represália.
    // Cada cópia multiplica a vida MÁXIMA por 1,5 (de novo a cada acúmulo) e o dano recebido dos
    // inimigos por 1,3 (de novo a cada acúmulo); multas compostas (nunca somadas).
    public sealed class HeavyHeartFeature : Feature, IHolderSet
    {
        public const string ItemName = "SelriVoHeavyHeart";
        public const string Token = "SELRIVO_ITEM_HEAVYHEART";

        // Setters privados, resolvidos por reflexão uma vez e cacheados: a busca por nome em todo
        // recálculo cairia no hot path.
        static readonly Action<CharacterBody, float> SetMaxHealth = Setter("maxHealth");
        static readonly Action<CharacterBody, float> SetMaxBarrier = Setter("maxBarrier");
        static readonly Action<CharacterBody, float> SetMaxHull = Setter("maxHull");

        /// <summary>
        /// GetSetMethod(true) also returns a non-public setter; the open-instance delegate takes
        /// the body as its first argument, and null is returned when the property or its setter is
        /// absent.
        /// </summary>
        static Action<CharacterBody, float> Setter(string property)
        {
            var set = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
            return set == null ? null : (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), set);
        }

        static ItemDef _def;   // preenchido por ModItem.Register
        static ItemIndex _index = ItemIndex.None;
        /// <summary>
        /// While the def is missing or still reports None, each read tries again; after that the
        /// cached index is returned.
        /// </summary>
        static ItemIndex Index => _index == ItemIndex.None && _def ? (_index = _def.itemIndex) : _index;

        public bool HasHolders => _holders.Count > 0;

        public bool Holds(GameObject body) => _holders.ContainsKey(body);

        public static void Register(ManualLogSource log)
        {
            // Formats a fraction as a percentage in the given culture, e.g. 0.125 becomes "12.5%"
            // in English and "12,5%" in Portuguese.
            string P(float f, CultureInfo c) => (f * 100f).ToString("0.##", c) + "%";
            var en = Loc.EnCulture;
            var pt = Loc.PtCulture;
            // The description percentages are built from the same Core stats constants that the
            // multipliers use.
            _def = ModItem.Register(
                ItemName, Token, ItemTier.Lunar,
                new[] { ItemTag.Healing, ItemTag.AIBlacklist },
                "coracao_pesado.png", new Color32(90, 140, 220, 255),
                ("Heavy Heart",
                    "More health. <style=cDeath>Every hit weighs more.</style>",
                    "Increases <style=cIsHealing>maximum health by " + P(SelriVo.Core.Stats.HeavyHeart.HealthPerStack, en) + "</style> <style=cStack>(multiplies again with each stack)</style>. <style=cDeath>Increases damage taken from enemies by " + P(SelriVo.Core.Stats.HeavyHeart.DamageTakenPerStack, en) + "</style> <style=cStack>(multiplies again with each stack)</style>.",
                    "The more the heart grows, the deeper every wound reaches."),
                ("Coração Pesado",
                    "Mais vida. <style=cDeath>Cada golpe pesa mais.</style>",
                    "Aumenta a <style=cIsHealing>vida máxima em " + P(SelriVo.Core.Stats.HeavyHeart.HealthPerStack, pt) + "</style> <style=cStack>(multiplica de novo a cada acúmulo)</style>. <style=cDeath>Aumenta o dano recebido de inimigos em " + P(SelriVo.Core.Stats.HeavyHeart.DamageTakenPerStack, pt) + "</style> <style=cStack>(multiplica de novo a cada acúmulo)</style>.",
                    "Quanto mais o coração cresce, mais fundo cada ferida chega."),
                log,
                "RoR2/Base/Pearl/PickupPearl.prefab");
        }

        /// <summary>
        /// Only these bodies are considered by AmplifyDamage, which makes the damage path cheap
        /// when nobody holds the item.
        /// </summary>
        readonly Dictionary<GameObject, CharacterBody> _holders = new Dictionary<GameObject, CharacterBody>();

        public HeavyHeartFeature(Cfg cfg, ManualLogSource log)
            : base("HeavyHeart", cfg, log,
                   "Heavy Heart lunar item: each stack multiplies max health by 1.5 and damage taken from enemies by 1.3 (compounding). Off: the item exists but does nothing.",
                   "Item lunar Coração Pesado: cada cópia multiplica a vida máxima por 1,5 e o dano recebido de inimigos por 1,3 (composto). Desligado: o item existe mas não faz nada.",
                   defaultEnabled: true) { }

        protected override void OnEnable()
        {
            // Fails before any event is hooked if a setter could not be resolved; ApplyStats calls
            // all three without null checks.
            if (SetMaxHealth == null || SetMaxBarrier == null || SetMaxHull == null)
                throw new MissingMemberException("CharacterBody.maxHealth/maxBarrier/maxHull sem setter (versão do jogo mudou?)");
            Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
            BodyHooks.Heart = this;
        }

        protected override void OnDisable()
        {
            CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
            _holders.Clear();
            BodyHooks.Sync();
        }

        public override void ResetRunState() { _holders.Clear(); BodyHooks.Sync(); }

        static int Stacks(CharacterBody body)
        {
            var inv = body ? body.inventory : null;
            var idx = Index;
            // Returns 0 when the body or inventory is gone or the item index is still unresolved.
            return inv && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;
        }

        void OnHolderMaybeChanged(CharacterBody body)
        {
            try
            {
                if (!body) return;
                if (Stacks(body) > 0)
                {
                    // Only a body's first appearance syncs and forces a recalculation; further
                    // inventory changes while it holds the item do neither.
                    if (!_holders.ContainsKey(body.gameObject))
                    {
                        _holders[body.gameObject] = body;
                        BodyHooks.Sync();
                        body.MarkAllStatsDirty();   // aplica a vida na hora, não só no próximo recálculo
                    }
                }
                else if (_holders.Remove(body.gameObject))
                {
                    BodyHooks.Sync();
                }
            }
            catch (Exception e) { Fail(e); }
        }

        void OnBodyDestroy(CharacterBody body)
        {
            // Removes a destroyed holder so the dictionary does not keep dead GameObjects.
            if (_holders.Count > 0 && body && _holders.Remove(body.gameObject)) BodyHooks.Sync();
        }

        // Pós-recálculo (vida máxima etc.): aplica o multiplicativo se este corpo tem o item.
        internal void ApplyStats(CharacterBody self)
        {
            try
            {
                var mult = SelriVo.Core.Stats.HeavyHeart.HealthMultiplier(Stacks(self));
                // Exactly 1 means there are no stacks, so stats are left untouched.
                if (mult == 1f) return;   // não tem uma cópia sequer: mecânica inerte
                // Example: with a multiplier of 2.25, a max health of 100 becomes 225; barrier and
                // hull are then set to the new health plus shield, so they follow the scaled
                // value.
                var health = self.maxHealth * mult;
                SetMaxHealth(self, health);
                SetMaxBarrier(self, health + self.maxShield);
                SetMaxHull(self, health + self.maxShield);
            }
            catch (Exception e) { Fail(e); }
        }

        // Receptor portador + atacante com corpo que não é o próprio receptor + dano aceito = multiplica.
        internal void AmplifyDamage(HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                if (_holders.Count == 0 || !self || damageInfo == null || damageInfo.rejected) return;
                // The stored body is checked too, since the GameObject key can still exist after
                // its body is gone.
                if (!_holders.TryGetValue(self.gameObject, out var body) || !body) return;
                var attacker = damageInfo.attacker;
                // Self-inflicted damage and sources without a CharacterBody pass through
                // unchanged.
                if (!attacker || attacker == self.gameObject || !attacker.GetComponent<CharacterBody>()) return;
                var stacks = Stacks(body);
                // Stacks are read again at hit time, so the damage factor follows the current
                // count even though the holder list only records presence.
                if (stacks > 0) damageInfo.damage *= SelriVo.Core.Stats.HeavyHeart.DamageTakenMultiplier(stacks);
            }
            catch (Exception e) { Fail(e); }
        }
    }
}
