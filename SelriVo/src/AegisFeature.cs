/*
 * Registers two shield items and tracks, on the server, which bodies hold either of them in
 * _holders. Body start, inventory change and destroy events keep that map current, and every
 * change goes through SetHook to BodyHooks.Sync. OnEnable also stores this instance in
 * BodyHooks.Aegis, and the internal BeforeDamage and AfterBlocked methods are called around
 * incoming damage. BeforeDamage rolls the block and marks the hit rejected. AfterBlocked then
 * drains the attacker (green item) and/or each enemy-team body in a radius (void item) through
 * Drain, and heals the holder once with the total. Register fills the static definitions and
 * effects that these handlers read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using SelriVo.Core.Aegis;

namespace SelriVo
{
    /// <summary>
    /// Égide Vampírica (verde) e Égide do Devorador (void): 5% de chance de bloquear o ataque por inteiro
    /// e, ao bloquear: aegis drena uma fração da vida do agressor; devourer_aegis drena uma fração da
    /// vida de cada inimigo na área. O portador é curado pelo que foi drenado. Drenagens da própria
    /// Égide não são bloqueadas. Efeito visual ao bloquear.
    /// </summary>
    public sealed class AegisFeature : Feature, IHolderSet
    {
        public const string ItemName = "SelriVoVampiricAegis";
        public const string Token = "SELRIVO_ITEM_VAMPIRICAEGIS";
        public const string VoidName = "SelriVoDevourerAegis";
        public const string VoidToken = "SELRIVO_ITEM_DEVOURERAEGIS";

        /// <summary>
        /// Filled by Register; stays null if registration fails, and the index getters then keep
        /// returning ItemIndex.None.
        /// </summary>
        private static ItemDef _def;
        private static ItemDef _voidDef;

        /// <summary>
        /// Maps each holder's GameObject to its body; only bodies with at least one copy of either
        /// item stay here, and BeforeDamage looks up the damaged object in it.
        /// </summary>
        private readonly Dictionary<GameObject, CharacterBody> _holders = new Dictionary<GameObject, CharacterBody>();

        private static ItemIndex _index = ItemIndex.None;
        private static ItemIndex Index
        {
            // ItemDef.itemIndex is None until the item catalog assigns it, so the index is read
            // lazily and cached only once it is no longer None.
            get { if (_index == ItemIndex.None && _def) _index = _def.itemIndex; return _index; }
        }
        private static ItemIndex _voidIndex = ItemIndex.None;
        private static ItemIndex VoidIndex
        {
            get { if (_voidIndex == ItemIndex.None && _voidDef) _voidIndex = _voidDef.itemIndex; return _voidIndex; }
        }

        public bool HasHolders => _holders.Count > 0;
        public bool Holds(GameObject body) => _holders.ContainsKey(body);

        private static GameObject _blockFx;
        private static GameObject _waveFx;
        /// <summary>
        /// Teams searched by the void drain; the holder's own team is skipped in the loop, so
        /// allies are never drained.
        /// </summary>
        private static readonly TeamIndex[] EnemyTeams =
        {
            TeamIndex.Monster, TeamIndex.Void, TeamIndex.Lunar
        };

        /// <summary>
        /// Profile handed to ProcModel.AddLathe for the pickup shield.
        /// </summary>
        private static readonly Vector2[] ShieldProfile =
        {
            new Vector2(0f, -0.03f), new Vector2(0.46f, -0.03f), new Vector2(0.5f, -0.02f),
            new Vector2(0.52f, 0f), new Vector2(0.52f, 0.05f), new Vector2(0.49f, 0.07f),
            new Vector2(0.46f, 0.05f), new Vector2(0.3f, 0.08f), new Vector2(0.14f, 0.1f),
            new Vector2(0.12f, 0.11f), new Vector2(0.11f, 0.15f), new Vector2(0.07f, 0.19f),
            new Vector2(0f, 0.2f)
        };
        /// <summary>
        /// One value per ShieldProfile point; both arrays hold 13 entries.
        /// </summary>
        private static readonly float[] ShieldV =
        {
            0.25f, 0.25f, 0.75f, 0.75f, 0.75f, 0.75f, 0.75f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f, 0.75f
        };

        /// <summary>Escudo redondo torneado: corpo e aro metálico em faixas de cor.</summary>
        private static GameObject ShieldModel(string name, Color32 body, Color32 metal, Color emission, ManualLogSource log)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // The rotation matrix (90 degrees about X) is passed with the profile, so the turned
            // shape is reoriented before its vertices land in verts.
            ProcModel.AddLathe(ShieldProfile, ShieldV, 32, Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f)), verts, uvs, tris);
            // Each band pairs a colour with a shade of it: body is pulled 35% toward black and
            // metal 25% toward white; for body (150, 25, 35) the shade is (97, 16, 22) after byte
            // truncation.
            Texture2D tex = ProcModel.Bands(name + "Tex", new[]
            {
                (body, Color32.Lerp(body, new Color32(0, 0, 0, 255), 0.35f)),
                (metal, Color32.Lerp(metal, new Color32(255, 255, 255, 255), 0.25f))
            });
            return ProcModel.Build(name, verts, uvs, tris, tex, 0.4f, emission, log);
        }

        private static GameObject Load(string key, ManualLogSource log)
        {
            try
            {
                // WaitForCompletion blocks until the addressable loads, so Register returns with
                // the effect ready or null.
                return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            }
            catch (Exception e)
            {
                // A failed load is only logged; the caller gets null and the effect is then
                // skipped at spawn time.
                log.LogWarning("Aegis: efeito " + key + " indisponível (" + e.GetType().Name + ").");
                return null;
            }
        }

        public static void Register(ManualLogSource log)
        {
            // P formats a fraction as a percent in the given culture: 0.05 gives "5%", and 0.125
            // gives "12.5%" in English or "12,5%" in Portuguese.
            string P(float f, System.Globalization.CultureInfo c) => (f * 100f).ToString("0.##", c) + "%";
            // M formats a distance with at most one decimal: 12 gives "12 m", 7.5 gives "7.5 m".
            string M(float f, System.Globalization.CultureInfo c) => f.ToString("0.#", c) + " m";
            var en = Loc.EnCulture;
            var pt = Loc.PtCulture;
            // The numbers in the texts come from AegisRules, the same values the block uses.
            _def = ModItem.Register(ItemName, Token, ItemTier.Tier2,
                new[] { ItemTag.Utility, ItemTag.Healing },
                "egide_vampirica.png", new Color32(170, 30, 40, 255),
                ("Vampiric Aegis",
                    "Chance to block a hit and steal health from the attacker.",
                    "<style=cIsHealing>" + P(AegisRules.BlockChancePercent / 100f, en) + "</style> chance to <style=cIsUtility>block</style> an incoming hit. " +
                    "On a block, drain <style=cIsHealing>" + P(AegisRules.StealPerStack, en) + "</style> <style=cStack>(+" + P(AegisRules.StealPerStack, en) + " per stack, up to " + P(AegisRules.StealCap, en) + ")</style> " +
                    "of the attacker's current health and <style=cIsHealing>heal</style> for the amount drained.",
                    "It does not stop the blade. It drinks from it."),
                ("Égide Vampírica",
                    "Chance de bloquear um golpe e roubar vida do agressor.",
                    "<style=cIsHealing>" + P(AegisRules.BlockChancePercent / 100f, pt) + "</style> de chance de <style=cIsUtility>bloquear</style> um golpe. " +
                    "Ao bloquear, drena <style=cIsHealing>" + P(AegisRules.StealPerStack, pt) + "</style> <style=cStack>(+" + P(AegisRules.StealPerStack, pt) + " por acúmulo, até " + P(AegisRules.StealCap, pt) + ")</style> " +
                    "da vida atual do agressor e <style=cIsHealing>cura</style> você pelo que drenou.",
                    "Ela não para a lâmina. Ela bebe dela."),
                log);
            // The void item uses the same block chance as the green one; only its drain fractions
            // and radius come from the Void* rules.
            _voidDef = ModItem.Register(VoidName, VoidToken, ItemTier.VoidTier2,
                new[] { ItemTag.Utility, ItemTag.Healing },
                "egide_devorador.png", new Color32(120, 40, 170, 255),
                ("Devourer Aegis",
                    "Chance to block a hit and drain every enemy nearby. <style=cIsVoid>Corrupts all Vampiric Aegises.</style>",
                    "<style=cIsHealing>" + P(AegisRules.BlockChancePercent / 100f, en) + "</style> chance to <style=cIsUtility>block</style> an incoming hit. " +
                    "On a block, drain <style=cIsHealing>" + P(AegisRules.VoidPerStack, en) + "</style> <style=cStack>(+" + P(AegisRules.VoidPerStack, en) + " per stack, up to " + P(AegisRules.VoidCap, en) + ")</style> " +
                    "of the current health of every enemy within <style=cIsUtility>" + M(AegisRules.VoidBaseRadius, en) + "</style> <style=cStack>(+" + M(AegisRules.VoidRadiusPerStack, en) + " per stack, up to " + M(AegisRules.VoidRadiusCap, en) + ")</style> " +
                    "and <style=cIsHealing>heal</style> for the total drained. <style=cIsVoid>Corrupts all Vampiric Aegises.</style>",
                    "It blocks one blow and makes everyone around pay for it."),
                ("Égide do Devorador",
                    "Chance de bloquear um golpe e drenar todos os inimigos próximos. <style=cIsVoid>Corrompe todas as Égides Vampíricas.</style>",
                    "<style=cIsHealing>" + P(AegisRules.BlockChancePercent / 100f, pt) + "</style> de chance de <style=cIsUtility>bloquear</style> um golpe. " +
                    "Ao bloquear, drena <style=cIsHealing>" + P(AegisRules.VoidPerStack, pt) + "</style> <style=cStack>(+" + P(AegisRules.VoidPerStack, pt) + " por acúmulo, até " + P(AegisRules.VoidCap, pt) + ")</style> " +
                    "da vida atual de cada inimigo a até <style=cIsUtility>" + M(AegisRules.VoidBaseRadius, pt) + "</style> <style=cStack>(+" + M(AegisRules.VoidRadiusPerStack, pt) + " por acúmulo, até " + M(AegisRules.VoidRadiusCap, pt) + ")</style> " +
                    "e <style=cIsHealing>cura</style> você pelo total drenado. <style=cIsVoid>Corrompe todas as Égides Vampíricas.</style>",
                    "Bloqueia um golpe e faz todos em volta pagarem por ele."),
                log);
            // Links the green definition to the void one as its corrupted form.
            ModItem.Corrupt(_def, _voidDef, log);

            // The turned shield replaces the placeholder model when it can be built.
            try
            {
                // If ShieldModel returns null, the ?? keeps the pickup model registration already
                // set.
                if (_def) _def.pickupModelPrefab = ShieldModel(ItemName, new Color32(150, 25, 35, 255), new Color32(200, 170, 90, 255), new Color(0.6f, 0.05f, 0.08f), log) ?? _def.pickupModelPrefab;
                if (_voidDef) _voidDef.pickupModelPrefab = ShieldModel(VoidName, new Color32(90, 30, 140, 255), new Color32(60, 60, 80, 255), new Color(0.4f, 0.1f, 0.6f), log) ?? _voidDef.pickupModelPrefab;
            }
            catch (Exception e) { log.LogWarning("Aegis: modelo do escudo indisponível (" + e.GetType().Name + "); fica o placeholder."); }

            // Effects are optional: with a null effect the block and the drain still happen, unseen.
            _blockFx = Load("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab", log);
            // Both effects are loaded once here and shared by every holder.
            _waveFx = Load("RoR2/DLC1/ExplodeOnDeathVoid/ExplodeOnDeathVoidExplosionEffect.prefab", log);
        }

        public AegisFeature(Cfg cfg, ManualLogSource log)
            : base("Aegis", cfg, log,
                   "Vampiric Aegis (green) and Devourer Aegis (void) items: 5% chance to block; on a block they steal health from the attacker (green) or from every nearby enemy (void). Off: the items exist but do nothing.",
                   "Itens Égide Vampírica (verde) e Égide do Devorador (void): 5% de chance de bloquear; " +
                   "ao bloquear, roubam vida do agressor (verde) ou de todos os inimigos próximos (void). " +
                   "Desligado: os itens existem mas não fazem nada.", true)
        { }

        /// <summary>
        /// A new run starts with no holders; SetHook then lets BodyHooks resync.
        /// </summary>
        public override void ResetRunState()
        {
            _holders.Clear();
            SetHook(false);
        }

        protected override void OnEnable()
        {
            Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
            Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
            // BodyHooks is handed this instance so it can route damage calls here.
            BodyHooks.Aegis = this;
        }

        protected override void OnDisable()
        {
            CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
            // Clearing before SetHook means BodyHooks sees no holders when it resyncs.
            _holders.Clear();
            SetHook(false);
        }

        private static void SetHook(bool on) => BodyHooks.Sync();

        /// <summary>
        /// Returns 0 when the inventory is missing or the item index is not resolved yet, so
        /// callers need no separate checks.
        /// </summary>
        private static int Count(Inventory inv, ItemIndex idx)
            => inv && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;

        /// <summary>
        /// Runs on body start and on every inventory change, so a holder is added on the first copy
        /// of either item and removed when both counts reach zero.
        /// </summary>
        private void OnHolderMaybeChanged(CharacterBody body)
        {
            try
            {
                // Only the server keeps the holder map; on clients it stays empty and BeforeDamage
                // returns false at once.
                if (!NetworkServer.active || !body) return;
                Inventory inv = body.inventory;
                // Assigning by key also covers a body already present, so repeated events never
                // add duplicates.
                if (Count(inv, Index) > 0 || Count(inv, VoidIndex) > 0) _holders[body.gameObject] = body;
                else if (_holders.Count > 0) _holders.Remove(body.gameObject);
                SetHook(_holders.Count > 0);
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Drops a destroyed body so the map does not keep dead GameObjects as keys.
        /// </summary>
        private void OnBodyDestroy(CharacterBody body)
        {
            if (_holders.Count > 0 && body && _holders.Remove(body.gameObject)) SetHook(_holders.Count > 0);
        }

        /// <summary>Override de BeforeTakeDamage: rejeita o ataque e devolve o portador.</summary>
        internal bool BeforeDamage(HealthComponent self, DamageInfo damageInfo, out CharacterBody body)
        {
            // body must be assigned on every path because of the out parameter; failures leave it
            // null.
            body = null;
            try
            {
                // Hits already rejected elsewhere are left alone, so a second roll never runs on
                // them.
                if (_holders.Count == 0 || !self || damageInfo == null || damageInfo.rejected) return false;
                // Drenagens da própria Égide não são bloqueadas
                if ((ulong)(damageInfo.damageType & DamageType.BypassBlock) != 0ul) return false;
                // The out body is filled here; a stale entry whose body is gone makes the method
                // return false.
                if (!_holders.TryGetValue(self.gameObject, out body) || !body) return false;
                // While the holder has any of these four buffs, the override is declined and the
                // roll is not made.
                bool ok = !body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)
                       && !body.HasBuff(RoR2Content.Buffs.Immune)
                       && !body.HasBuff(DLC2Content.Buffs.SojournVehicle)
                       && !body.HasBuff(RoR2Content.Buffs.BrotherThroneShield);
                // Util.CheckRoll takes a percent and the holder's master, so the master's luck can
                // change the roll; zero-damage hits are never blocked.
                if (ok && damageInfo.damage > 0f && Util.CheckRoll(AegisRules.BlockChancePercent, body.master))
                {
                    damageInfo.rejected = true;
                    // The block effect faces along the hit's force; a zero force gets a random
                    // direction so the look rotation has a usable vector.
                    if (_blockFx) EffectManager.SpawnEffect(_blockFx,
                        new EffectData { origin = damageInfo.position,
                                         rotation = Util.QuaternionSafeLookRotation(
                                             damageInfo.force != Vector3.zero ? damageInfo.force : UnityEngine.Random.onUnitSphere) },
                        true);
                }
                return ok; // aceita override: fora da chance, o dano entra normalmente
            }
            catch (Exception e) { Fail(e); }
            // Reached only after an exception, which Fail has already reported.
            return false;
        }

        /// <summary>Aplica os efeitos do bloqueio.</summary>
        internal void AfterBlocked(CharacterBody body, DamageInfo damageInfo)
        {
            try { OnBlocked(body, damageInfo); }
            catch (Exception e) { Fail(e); }
        }

        private static void OnBlocked(CharacterBody body, DamageInfo damageInfo)
        {
            // A holder that died from something else in the meantime gains nothing and drains
            // nobody.
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            Inventory inv = body.inventory;
            int aegis = Count(inv, Index), devourer = Count(inv, VoidIndex);
            // A body without a TeamComponent counts as TeamIndex.None; IsEnemy then treats any
            // other team as hostile.
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            float heal = 0f;

            CharacterBody attacker = damageInfo.attacker
                ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // The green drain needs a CharacterBody attacker that is not the holder and is on
            // another, non-None team; fall damage or world damage drains nothing.
            if (aegis > 0 && attacker && attacker != body && IsEnemy(attacker, team))
                heal += Drain(body, attacker, AegisRules.StealFraction(aegis), DamageColorIndex.Heal);

            if (devourer > 0)
            {
                // Radius and fraction both grow with the void stack count, within the caps set in
                // AegisRules.
                float radius = AegisRules.VoidRadius(devourer);
                float fraction = AegisRules.VoidFraction(devourer);
                Vector3 center = body.corePosition;
                // Comparing squared distances avoids a square root: with radius 10, r2 is 100, and
                // a body offset by (6, 8, 0) gives exactly 100 and is included.
                float r2 = radius * radius;
                foreach (TeamIndex enemyTeam in EnemyTeams)
                {
                    if (enemyTeam == team) continue;
                    ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(enemyTeam);
                    // Counting down keeps the remaining indexes valid if a drained member leaves
                    // the team list during the loop.
                    for (int i = members.Count - 1; i >= 0; i--)
                    {
                        CharacterBody other = members[i] ? members[i].body : null;
                        if (other && (other.corePosition - center).sqrMagnitude <= r2)
                            heal += Drain(body, other, fraction, DamageColorIndex.Void);
                    }
                }
                // The wave effect is scaled by the drain radius, so it grows with stacks.
                if (_waveFx) EffectManager.SpawnEffect(_waveFx,
                    new EffectData { origin = center, scale = radius, rotation = Quaternion.identity }, true);
            }
            // All drains are summed first and healed in one call, so one block heals once however
            // many bodies were hit.
            if (heal > 0f) body.healthComponent.Heal(heal, default, true);
        }

        private static bool IsEnemy(CharacterBody other, TeamIndex team)
        {
            TeamIndex otherTeam = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
            // TeamIndex.None never counts as an enemy, so teamless bodies are not drained by the
            // green item.
            return otherTeam != team && otherTeam != TeamIndex.None;
        }

        /// <summary>Drena do alvo (ignorando armadura e bloqueio) em nome do dono; devolve o que drenou.</summary>
        private static float Drain(CharacterBody owner, CharacterBody target, float fraction, DamageColorIndex color)
        {
            HealthComponent hp = target.healthComponent;
            // A zero fraction, a missing HealthComponent or a dead target yields 0 without dealing
            // damage.
            if (fraction <= 0f || !hp || !hp.alive) return 0f;
            // The amount comes from current health, not max: a target at 200 health with fraction
            // 0.1 takes 20.
            float amount = hp.health * fraction;
            if (amount <= 0f) return 0f;
            // combinedHealth includes shield and barrier, so the before/after difference counts
            // whatever the hit actually removed.
            float before = hp.combinedHealth;
            // Zero proc coefficient keeps the drain from triggering on-hit items, and BypassBlock
            // makes BeforeDamage return at its early check for this hit.
            hp.TakeDamage(new DamageInfo
            {
                damage = amount,
                attacker = owner.gameObject, inflictor = owner.gameObject,
                position = target.corePosition, procCoefficient = 0f, crit = false,
                damageType = DamageType.BypassArmor | DamageType.BypassBlock, // Aegis não se bloqueia de novo
                damageColorIndex = color,
                procChainMask = default
            });
            // If the target is gone after the hit, the full before value counts as drained; a
            // negative difference is clamped to 0.
            float gained = before - (hp ? hp.combinedHealth : 0f);
            return gained > 0f ? gained : 0f;
        }
    }
}
