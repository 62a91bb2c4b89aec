/*
 * Adds a red item that grows a body's maximum shield and restarts its shield recharge sooner.
 * Holder bodies are tracked in _holders from body start, inventory and destroy events, and
 * OnEnable hands this instance to BodyHooks. BodyHooks calls ApplyStats during stat recalculation,
 * which writes the raw max shield, barrier and hull through private setters. While any holder
 * exists, a fixed-update tick runs every 0.25 s on the server and forces shield regeneration when
 * Bastion.ShouldForceRegen allows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SelriVo.Core.Stats;

namespace SelriVo
{
    /// <summary>
    /// Bastião (vermelho): +40% da vida máxima em escudo por cópia e recarga do escudo
    /// 2 s depois do último golpe (jogo: 7 s). Recarga verificada por tick de 0,25 s.
    /// </summary>
    public sealed class BastionFeature : Feature, IHolderSet
    {
        public const string ItemName = "SelriVoBastion";
        public const string Token = "SELRIVO_ITEM_BASTION";

        private static ItemDef _def;
        private const float Interval = 0.25f;

        /// <summary>
        /// Holders keyed by GameObject; while this map is non-empty, OnFixedUpdate stays
        /// subscribed.
        /// </summary>
        private readonly Dictionary<GameObject, CharacterBody> _holders = new Dictionary<GameObject, CharacterBody>();
        /// <summary>
        /// Reused snapshot of holders, refilled each tick so the loop does not enumerate the
        /// dictionary itself.
        /// </summary>
        private readonly List<CharacterBody> _tickList = new List<CharacterBody>();
        private static ItemIndex _index = ItemIndex.None;
        /// <summary>
        /// Tracks whether OnFixedUpdate is subscribed, so SetHook never adds or removes it twice.
        /// </summary>
        private bool _ticking;
        /// <summary>
        /// Seconds gathered since the last tick.
        /// </summary>
        private float _acc;

        private static System.Action<CharacterBody, float> Setter(string property)
        {
            // The setters may be non-public, so GetSetMethod(true) is asked for them; an
            // open-instance delegate then calls them with the body as first argument.
            MethodInfo mi = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
            return mi != null
                ? (System.Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(System.Action<CharacterBody, float>), mi)
                : null;
        }
        /// <summary>
        /// Each setter is null if the property or its setter is not found; OnEnable refuses to
        /// start in that case.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetMaxShield = Setter("maxShield");
        private static readonly System.Action<CharacterBody, float> SetMaxBarrier = Setter("maxBarrier");
        private static readonly System.Action<CharacterBody, float> SetMaxHull = Setter("maxHull");

        private static ItemIndex Index
        {
            get { if (_index == ItemIndex.None && _def) _index = _def.itemIndex; return _index; }
        }

        public bool HasHolders => _holders.Count > 0;
        public bool Holds(GameObject body) => _holders.ContainsKey(body);

        public static void Register(ManualLogSource log)
        {
            var pt = CultureInfo.GetCultureInfo(Loc.PtBr);
            // The description text is built with Portuguese number formatting, so 40 shows as
            // "40%" and a delay of 2.5 would show as "2,5".
            string pct = 40f.ToString("0.##", pt) + "%";
            string sec = Bastion.RegenDelaySeconds.ToString("0.#", pt);
            _def = ModItem.Register(ItemName, Token, ItemTier.Tier3,
                new[] { ItemTag.Utility },
                "bastiao.png",
                new Color32(90, 170, 240, 255),
                "Bastião",
                "Um escudo enorme que volta rápido.",
                "Ganhe <style=cIsHealing>escudo</style> igual a <style=cIsHealing>" + pct + " da sua vida máxima</style> " +
                "<style=cStack>(+" + pct + " por acúmulo)</style>. O escudo começa a <style=cIsUtility>recarregar " + sec + " s</style> " +
                "depois do último golpe (normalmente 7 s).",
                "Nenhuma muralha cai se for reerguida mais rápido do que é derrubada.",
                log, "RoR2/Base/PersonalShield/PickupShieldGenerator.prefab");
        }

        public BastionFeature(Cfg cfg, ManualLogSource log)
            : base("Bastion", cfg, log,
                   "Bastion item (red): shield of 40% of max health per stack, and the shield recharges 2 s after the last hit (game: 7 s). Off: the item exists but does nothing.",
                   "Item Bastião (vermelho): escudo de 40% da vida máxima por cópia e recarga do escudo 2 s depois do " +
                   "último golpe (jogo: 7 s). Desligado: o item existe mas não faz nada.", true)
        { }

        protected override void OnEnable()
        {
            // ApplyStats calls all three delegates, so a missing one throws here instead of on
            // every stat recalculation.
            if (SetMaxShield == null || SetMaxBarrier == null || SetMaxHull == null)
                throw new MissingMemberException("CharacterBody.maxShield/maxBarrier/maxHull sem setter (versão do jogo mudou?)");
            Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
            BodyHooks.Bastion = this;
        }

        protected override void OnDisable()
        {
            CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
            _holders.Clear();
            // With the map cleared, SetHook(false) also unsubscribes the tick if it was running.
            SetHook(false);
        }

        public override void ResetRunState()
        {
            _holders.Clear();
            SetHook(false);
        }

        private void SetHook(bool on)
        {
            // BodyHooks is resynced on every call, even when the tick state does not change.
            BodyHooks.Sync();
            if (on == _ticking) return;
            if (on) RoR2Application.onFixedUpdate += OnFixedUpdate;
            else RoR2Application.onFixedUpdate -= OnFixedUpdate;
            _ticking = on;
            // The accumulator restarts whenever the tick is switched on or off.
            _acc = 0f;
        }

        private static int Stacks(CharacterBody body)
        {
            Inventory inv = body ? body.inventory : null;
            ItemIndex idx = Index;
            return inv && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;
        }

        private void OnHolderMaybeChanged(CharacterBody body)
        {
            try
            {
                if (!body) return;
                // Only the first copy on a body adds it, starts the tick and marks stats dirty so
                // the extra shield is applied; later stack changes leave the entry as is.
                if (Stacks(body) > 0)
                {
                    if (!_holders.ContainsKey(body.gameObject))
                    {
                        _holders[body.gameObject] = body;
                        SetHook(true);
                        body.MarkAllStatsDirty();
                    }
                }
                else if (_holders.Remove(body.gameObject)) SetHook(_holders.Count > 0);
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnBodyDestroy(CharacterBody body)
        {
            if (_holders.Count > 0 && body && _holders.Remove(body.gameObject)) SetHook(_holders.Count > 0);
        }

        /// <summary>Override de RecalculateStats: +fração da vida máxima em escudo, como o Escudo de Acampamento.</summary>
        internal void ApplyStats(CharacterBody self)
        {
            try
            {
                // Stacks(self) of 0 is expected to give a non-positive extra, which leaves the
                // stats untouched.
                float extra = Bastion.ExtraShield(self.maxHealth, Stacks(self));
                if (extra <= 0f) return;
                float shield = self.maxShield + extra;
                SetMaxShield(self, shield);
                // Barrier and hull maximums are recomputed from the new shield: with maxHealth
                // 100, maxShield 0 and an extra of 40, maxShield becomes 40 and both become 140.
                SetMaxBarrier(self, self.maxHealth + shield);
                SetMaxHull(self, self.maxHealth + shield);
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnFixedUpdate()
        {
            try
            {
                _acc += Time.fixedDeltaTime;
                // With a fixed step of 0.02 s, a tick fires on the 13th step (0.26 s); clients
                // gather time but never reach the reset.
                if (_acc < Interval || !NetworkServer.active) return;
                // The remainder over the interval is dropped rather than carried, so ticks never
                // bunch up after a long frame.
                _acc = 0f;
                _tickList.Clear();
                _tickList.AddRange(_holders.Values);
                foreach (CharacterBody body in _tickList)
                {
                    HealthComponent hp = body ? body.healthComponent : null;
                    // Bodies that are gone or dead are skipped; the rule on hit time and shield
                    // level lives in Bastion.ShouldForceRegen.
                    if (hp && hp.alive && Bastion.ShouldForceRegen(hp.timeSinceLastHit, hp.shield, body.maxShield))
                        hp.ForceShieldRegen();
                }
            }
            catch (Exception e) { Fail(e); }
        }
    }
}
