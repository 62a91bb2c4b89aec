/*
 * Adds stat and damage behaviour to character bodies for four features, and attaches each game
 * hook only while at least one relevant feature has holders. Sync decides which hooks are
 * attached. The stats hook lets the game recalculate, then applies each holding feature's stats,
 * caps the pools and, on the server, readjusts current health or shield. The damage hook wraps the
 * game's damage processing with Aegis and Heart steps before it and after it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    internal static class BodyHooks
    {
        internal static HeavyHeartFeature Heart;
        internal static BastionFeature Bastion;
        internal static CervoFeature Cervo;
        internal static AegisFeature Aegis;

        /// <summary>
        /// Record whether each hook is attached, so Sync adds or removes a handler only on a change
        /// and never subscribes it twice.
        /// </summary>
        private static bool _stats;
        private static bool _damage;

        /// <summary>
        /// Looked up once through reflection; any of them may be null, and ClampPools then does
        /// nothing.
        /// </summary>
        private static readonly System.Action<CharacterBody, float> SetMaxHealth = Setter("maxHealth");
        private static readonly System.Action<CharacterBody, float> SetMaxShield = Setter("maxShield");
        private static readonly System.Action<CharacterBody, float> SetMaxBarrier = Setter("maxBarrier");
        private static readonly System.Action<CharacterBody, float> SetMaxHull = Setter("maxHull");

        private static System.Action<CharacterBody, float> Setter(string property)
        {
            // GetSetMethod(true) also returns a non-public setter. The result is null when the
            // property or its setter is absent; otherwise it is an open delegate that takes the
            // body as its first argument.
            var method = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
            return method == null
                ? null
                : (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(
                    typeof(System.Action<CharacterBody, float>), method);
        }

        private static bool Active(IHolderSet f) => f != null && f.HasHolders;

        /// <summary>
        /// Must be called again whenever a feature's holders change, because the hooks follow
        /// HasHolders only at the moment of this call.
        /// </summary>
        public static void Sync()
        {
            bool wantStats = Active(Heart) || Active(Bastion) || Active(Cervo);
            if (wantStats != _stats)
            {
                if (wantStats) On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
                else On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
                _stats = wantStats;
                Diag.Log?.LogInfo($"[BodyHooks] hook de stats {(wantStats ? "ligado" : "desligado")} (Coração/Bastião/Cervo)");
            }

            bool wantDamage = Active(Heart) || Active(Aegis);
            if (wantDamage != _damage)
            {
                if (wantDamage) On.RoR2.HealthComponent.TakeDamageProcess += OnTakeDamage;
                else On.RoR2.HealthComponent.TakeDamageProcess -= OnTakeDamage;
                _damage = wantDamage;
                Diag.Log?.LogInfo($"[BodyHooks] hook de dano {(wantDamage ? "ligado" : "desligado")} (Égides/Coração)");
            }
        }

        private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            var go = self ? self.gameObject : null;
            bool heart = go && Heart != null && Heart.Holds(go);
            bool bastion = go && Bastion != null && Bastion.Holds(go);
            bool cervo = go && Cervo != null && Cervo.Holds(go);
            if (!heart && !bastion && !cervo) { orig(self); return; }

            var hc = self.healthComponent;
            // Read before orig, which overwrites the maximums, so the readjustment below can
            // compare the values from before and after.
            float oldMaxHealth = self.maxHealth, oldHealth = hc ? hc.health : 0f;
            float oldMaxShield = self.maxShield, oldShield = hc ? hc.shield : 0f;

            orig(self);

            if (heart) Heart.ApplyStats(self);
            if (bastion) Bastion.ApplyStats(self);
            if (cervo) Cervo.ApplyStats(self);

            ClampPools(self);

            // Current health and shield are networked values, so only the server writes them, and
            // only for a living body; Heart readjusts health, Bastion readjusts shield, and Cervo
            // readjusts neither.
            if (!NetworkServer.active || !hc || !hc.alive) return;
            try
            {
                if (heart)
                    hc.Networkhealth = Core.Stats.StatPool.Adjust(oldHealth, oldMaxHealth, self.maxHealth);
                if (bastion)
                    hc.Networkshield = Core.Stats.StatPool.Adjust(oldShield, oldMaxShield, self.maxShield);
            }
            catch (System.Exception e) { Diag.Log?.LogWarning($"[BodyHooks] reajuste de vida/escudo falhou: {e.Message}"); }
        }

        private static void ClampPools(CharacterBody self)
        {
            try
            {
                // When the scale is below 1, health and shield shrink by it and barrier and hull
                // become their sum: max health 1000, shield 500 and scale 0.5 give 500 and 250,
                // with 750 for barrier and for hull. If any setter is missing, the whole cap is
                // skipped so the four values stay consistent.
                float scale = Core.Stats.StatPool.ClampScale(self.maxHealth, self.maxShield);
                if (scale >= 1f || SetMaxHealth == null || SetMaxShield == null
                    || SetMaxBarrier == null || SetMaxHull == null) return;
                float h = self.maxHealth * scale, s = self.maxShield * scale;
                SetMaxHealth(self, h);
                SetMaxShield(self, s);
                SetMaxBarrier(self, h + s);
                SetMaxHull(self, h + s);
            }
            catch (System.Exception e) { Diag.Log?.LogWarning($"[BodyHooks] teto de vida/escudo falhou: {e.Message}"); }
        }

        private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // With RawDamage set, the game processes the hit with no Aegis or Heart step.
            if (RawDamage) { orig(self, damageInfo); return; }

            CharacterBody aegisBody = null;
            bool armed = Aegis != null && Aegis.BeforeDamage(self, damageInfo, out aegisBody);

            // Runs before orig so the game processes the amplified damage.
            Heart?.AmplifyDamage(self, damageInfo);

            orig(self, damageInfo);

            // rejected is read after orig, since the game's own processing decides whether the hit
            // was blocked.
            if (armed && damageInfo.rejected)
                Aegis.AfterBlocked(aegisBody, damageInfo);
        }
    }
}
