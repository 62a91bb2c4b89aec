// Stand-in for the R2API modding library's elite modules (R2API.EliteAPI, R2API.EliteRamp): an elite
// definition built around its aspect equipment, added to the content pack and to the director's
// elite tiers it names; lookups of the game's own elite tiers; color ramps kept per elite.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    /// <summary>The game's own elite tiers, as the combat director uses them.</summary>
    public enum VanillaEliteTier
    {
        Tier1Visible,
        Tier2,
    }

    /// <summary>An elite: its EliteDef (built here) and the tiers it joins.</summary>
    public class CustomElite
    {
        public EliteDef EliteDef;
        public IEnumerable<CombatDirector.EliteTierDef> EliteTierDefs;

        public CustomElite(string name, EquipmentDef equipmentDef, Color32 color, string modifierToken,
            IEnumerable<CombatDirector.EliteTierDef> eliteTierDefs)
        {
            EliteDef = ScriptableObject.CreateInstance<EliteDef>();
            EliteDef.name = name;
            EliteDef.eliteEquipmentDef = equipmentDef;
            EliteDef.color = color;
            EliteDef.modifierToken = modifierToken;
            EliteTierDefs = eliteTierDefs ?? Array.Empty<CombatDirector.EliteTierDef>();
        }
    }

    public static class EliteAPI
    {
        public const string PluginGUID = "com.bepis.r2api.elites";

        /// <summary>
        /// Adds the elite to the content pack and appends its EliteDef to each of its tiers. Refused
        /// without an aspect equipment, or on the pack's usual grounds.
        /// </summary>
        public static bool Add(CustomElite elite)
        {
            if (elite == null || !elite.EliteDef) return false;
            if (!elite.EliteDef.eliteEquipmentDef)
            {
                R2APIContent.Log.LogError($"Elite '{elite.EliteDef.name}' refused: no aspect equipment");
                return false;
            }
            if (!R2APIContent.TryAdd(p => p.eliteDefs, elite.EliteDef, "EliteDef", e => e.name)) return false;
            foreach (var tier in elite.EliteTierDefs)
            {
                if (tier == null) continue;
                var types = tier.eliteTypes ?? Array.Empty<EliteDef>();
                if (Array.IndexOf(types, elite.EliteDef) < 0) tier.eliteTypes = types.Append(elite.EliteDef).ToArray();
            }
            return true;
        }

        /// <summary>The director's tiers of that kind (normal elites).</summary>
        public static IEnumerable<CombatDirector.EliteTierDef> GetEliteTierEnumerable(VanillaEliteTier tier)
            => VanillaTiers(tier, honor: false);

        /// <summary>The director's tiers of that kind used while the Honor artifact is on.</summary>
        public static IEnumerable<CombatDirector.EliteTierDef> GetHonorEliteTierEnumerable(VanillaEliteTier tier)
            => VanillaTiers(tier, honor: true);

        private static IEnumerable<CombatDirector.EliteTierDef> VanillaTiers(VanillaEliteTier tier, bool honor)
        {
            // The director's order: [0] no elite, [1] tier 1, [2] tier 1 honor, [3] tier 2, [4] lunar.
            // Tier 2 has no honor version.
            var tiers = CombatDirector.eliteTiers ?? Array.Empty<CombatDirector.EliteTierDef>();
            int index = tier == VanillaEliteTier.Tier1Visible ? (honor ? 2 : 1) : (honor ? -1 : 3);
            if (index >= 0 && index < tiers.Length) yield return tiers[index];
        }
    }

    /// <summary>Color ramps of elites: each ramp gets a shader index that its EliteDef points to.</summary>
    public static class EliteRamp
    {
        private static readonly List<Texture2D> _ramps = new List<Texture2D>();
        private static readonly Dictionary<EliteDef, Texture2D> _byElite = new Dictionary<EliteDef, Texture2D>();

        public static void AddRamp(EliteDef eliteDef, Texture2D rampTexture)
        {
            if (!eliteDef) throw new ArgumentNullException(nameof(eliteDef));
            if (!rampTexture) throw new ArgumentNullException(nameof(rampTexture));
            int index = _ramps.IndexOf(rampTexture);
            if (index < 0)
            {
                _ramps.Add(rampTexture);
                index = _ramps.Count - 1;
            }
            _byElite[eliteDef] = rampTexture;
            eliteDef.shaderEliteRampIndex = index;
        }

        /// <summary>The ramp added for an elite, or null.</summary>
        public static Texture2D GetRamp(EliteDef eliteDef)
            => eliteDef && _byElite.TryGetValue(eliteDef, out var ramp) ? ramp : null;
    }
}
