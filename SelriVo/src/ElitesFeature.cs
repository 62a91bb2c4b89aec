/*
 * Adds five elite types to the combat director and runs their extra effects on the server.
 * Register, run once at load, builds buffs, aspect equipment and EliteDefs, and records each
 * elite's tier lists as placements without touching them. Sync then adds or removes each EliteDef
 * in those tiers' eliteTypes arrays, using the feature switch and the per-elite config entries.
 * While the feature is enabled, hooks on buff gain and loss fill or empty per-body state: missile
 * timers, blink timers, wards and Blighted affixes. The fixed-update, hit and equipment hooks act
 * on that state; body destruction and ClearState empty it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Elites;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SelriVo
{
    /// <summary>
    /// Elites novos: cada um é aspecto (equipamento + buff) + EliteDef decorada com o ramp vanilla
    /// (R2API.EliteRamp) + o placement, que é a LISTA de EliteTierDef (GetEliteTierEnumerable) — o que o
    /// diretor realmente lê.
    /// Comportamento no servidor: Volátil explode ao acertar (+ míssil a cada 1–5 s), Frenético
    /// teleporta (perto do alvo a cada 10 s; o jogador, 25 m na direção do movimento), Fortalecedor
    /// carrega o Warbanner (buffWard de 25 m), Arruinado ganha dois afixos T1 aleatórios, Eco usa o edEcho do jogo.
    /// Kill-switch por elite + mestre (vale no próximo spawn). Host-only.
    /// </summary>
    public sealed class ElitesFeature : Feature
    {
        // Placements: listas de EliteTierDef, guardadas para os flips do kill-switch (troca do array).
        private static readonly List<Placement> Placements = new List<Placement>();

        /// <summary>
        /// Links one config key to one EliteDef and the tier defs it belongs in. Each T1 elite adds
        /// two placements under the same key (normal and honor), so one config entry switches both.
        /// </summary>
        private sealed class Placement
        {
            /// <summary>
            /// Looked up in _enabledByKey by Sync; it matches the name given to Bind.
            /// </summary>
            public string Key;
            public EliteDef Def;
            /// <summary>
            /// Filled by Place with the non-null tiers only, so Sync can iterate it without null
            /// checks.
            /// </summary>
            public List<CombatDirector.EliteTierDef> Tiers;
        }

        /// <summary>
        /// Per-elite switches keyed by the Bind names. Sync treats a placement whose key is missing
        /// here as disabled.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _enabledByKey = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Binds one config entry per elite. The keys must match the names later passed to AddT1,
        /// Elite and Place, or those placements stay switched off.
        /// </summary>
        public ElitesFeature(Cfg cfg, ManualLogSource log) : base("Elites", cfg, log,
            "New elites rolled by the director: Volatile, Frenzied and Empowering (T1), Blighted and Echo (T2, from the loop on). Off: the director doesn't roll them and those already alive lose their extra effects.",
            "Elites novos sorteados pelo diretor: Volátil, Frenético e Fortalecedor (T1), Arruinado e Eco (T2, a partir do loop). Desligado: o diretor não os sorteia e os que já estão vivos perdem os efeitos extras.", defaultEnabled: true)
        {
            Bind("Volatile", "Volatile (T1): every hit explodes and fires missiles every 1-5 s.",
                "Volátil (T1): todo golpe explode e dispara mísseis a cada 1-5 s.");
            Bind("Frenzied", "Frenzied (T1): more movement and attack speed; teleports close to the target every 10 s.",
                "Frenético (T1): mais velocidade de movimento e de ataque; se teleporta até perto do alvo a cada 10 s.");
            Bind("Empowering", "Empowering (T1): 25 m Warbanner aura for allies.",
                "Fortalecedor (T1): aura de Warbanner de 25 m para os aliados.");
            Bind("Blighted", "Blighted (T2): two random T1 elite affixes.",
                "Arruinado (T2): dois afixos de elite T1 aleatórios.");
            Bind("Echo", "Echo (T2): summons 2 echoes with 10% health that fire homing projectiles.",
                "Eco (T2): invoca 2 ecos com 10% da vida que atiram projéteis caçadores.");
        }

        /// <summary>
        /// Creates the per-elite entry (default on) and stores it under key for Sync.
        /// </summary>
        private void Bind(string key, string descriptionEn, string descriptionPt)
        {
            var entry = Cfg.Bind("Elites", key, true,
                descriptionEn + " Only the host needs it; applies immediately (next spawns).",
                descriptionPt + " Só o host precisa; vale na hora (próximos spawns).");
            // Re-runs Sync with Enabled as the master flag, so changing one elite while the whole
            // feature is off adds nothing, because Sync requires both flags.
            entry.SettingChanged += (_, __) => Sync(Enabled);
            _enabledByKey[key] = entry;
        }

        /// <summary>
        /// Brings every stored tier in line with the switches. An elite belongs in its tiers only
        /// when on is true and its own entry is true. Because it only adds a def when it is absent
        /// and only removes it when present, repeated calls change nothing and never duplicate a
        /// def. For example, a tier holding [edFire, edIce] with Volatile wanted becomes [edFire,
        /// edIce, Volatile]; with Volatile unwanted it is left unchanged.
        /// </summary>
        private void Sync(bool on)
        {
            foreach (var p in Placements)
            {
                var want = on && _enabledByKey.TryGetValue(p.Key, out var e) && e.Value;
                foreach (var tier in p.Tiers)
                {
                    // has is whether this exact def is already in the tier's array.
                    var has = Array.IndexOf(tier.eliteTypes, p.Def) >= 0;
                    if (want != has)
                    {
                        // Arrays have a fixed length, so a new array is built from a list copy and
                        // assigned back to the field the director reads.
                        var list = new List<EliteDef>(tier.eliteTypes);
                        if (want) list.Add(p.Def); else list.Remove(p.Def);
                        tier.eliteTypes = list.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the Addressables load finishes, so every asset is ready on the next line.
        /// </summary>
        private static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        /// <summary>
        /// Registra os aspectos + as elites T1 e T2 + os placements.
        /// </summary>
        public static void Register(ManualLogSource log)
        {
            // An exception anywhere in this block stops the remaining registration. Elites
            // registered before the throw keep their placements.
            try
            {
                // Vanilla fire elites act as templates: AddT1 copies health and damage
                // coefficients from the normal and honor versions.
                var fire = Load<EliteDef>("RoR2/Base/EliteFire/edFire.asset");
                var fireHonor = Load<EliteDef>("RoR2/Base/EliteFire/edFireHonor.asset");
                var poison = Load<EliteDef>("RoR2/Base/ElitePoison/edPoison.asset"); // coeficientes do Eco
                var rampIcon = Load<Sprite>("RoR2/DLC1/EliteEarth/texAffixEarthIcon.png");
                var buffWhite = Load<Sprite>("RoR2/Base/EliteIce/texBuffAffixWhite.tif");
                var missilePickup = ModItem.Model("RoR2/Base/EliteFire/PickupEliteFire.prefab", "Elites", log);
                // These prefabs are stored in static fields for the runtime effects: missiles, the
                // hit explosion, blink flashes and the Empowering ward.
                _missile = Load<GameObject>("RoR2/Base/Common/MissileProjectile.prefab");
                _explosion = Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
                _blink = Load<GameObject>("RoR2/Junk/Treebot/SonicBoomEffect.prefab");
                _ward = Load<GameObject>("RoR2/Base/EliteHaunted/AffixHauntedWard.prefab");

                var colorVolatile = new Color32(255, 70, 30, 255);
                // Buff and Aspect throw when ContentAddition refuses, which jumps to the catch
                // below.
                _volatile = Buff("Volatile", colorVolatile, buffWhite);
                var eqVolatile = Aspect("Volatile", _volatile, rampIcon, missilePickup,
                    ("Volatile Aspect", "Your attacks explode.",
                        "Every hit <style=cIsDamage>explodes</style> in <style=cIsDamage>4 m</style> for <style=cIsDamage>60%</style> of the damage and, every 1-5 s, you fire a <style=cIsDamage>missile</style>."),
                    ("Aspecto Volátil", "Seus ataques explodem.",
                        "Todo golpe <style=cIsDamage>explode</style> em <style=cIsDamage>4 m</style> por <style=cIsDamage>60%</style> do dano e, a cada 1-5 s, você dispara um <style=cIsDamage>míssil</style>."));
                // Creates both the normal and the honor Volatile elite in the Tier1Visible tiers,
                // using the fire templates.
                AddT1("Volatile", eqVolatile, colorVolatile, "Volatile {0}", "{0} Volátil",
                    "RoR2/DLC1/Common/ColorRamps/texRampStrongerBurn.png", fire, fireHonor, log);

                var colorFrenzied = new Color32(255, 220, 40, 255);
                _frenziedEquip = Load<EquipmentDef>("RoR2/Junk/EliteYellow/EliteYellowEquipment.asset");
                // Frenzied reuses an existing equipment asset. Its passive buff is kept if it has
                // one and created otherwise; either way it is then written back, so _frenzied and
                // the equipment always share the same buff.
                _frenzied = _frenziedEquip.passiveBuffDef ? _frenziedEquip.passiveBuffDef : Buff("Frenzied", colorFrenzied, buffWhite);
                _frenziedEquip.passiveBuffDef = _frenzied;
                Describe(_frenziedEquip, "Frenzied", rampIcon, missilePickup,
                    ("Frenzied Aspect", "Faster. Use to teleport.",
                        "<style=cIsUtility>+2</style> base movement speed and <style=cIsDamage>+50%</style> attack speed. Activate to <style=cIsUtility>teleport 25 m</style> in the direction of movement."),
                    ("Aspecto Frenético", "Mais rápido. Use para se teleportar.",
                        "<style=cIsUtility>+2</style> de velocidade de movimento base e <style=cIsDamage>+50%</style> de velocidade de ataque. Ative para se <style=cIsUtility>teleportar 25 m</style> na direção do movimento."));
                // Unlike the passive aspects (cooldown 0), this equipment has an active use, the
                // player teleport, limited by the same 10 s as the AI blink.
                _frenziedEquip.cooldown = BlinkInterval;
                AddT1("Frenzied", _frenziedEquip, colorFrenzied, "Frenzied {0}", "{0} Frenético",
                    "RoR2/Base/Common/ColorRamps/texRampWarbanner2.png", fire, fireHonor, log);

                var colorEmpowering = new Color32(255, 128, 0, 255);
                _empowering = Buff("Empowering", colorEmpowering, buffWhite);
                var eqEmpowering = Aspect("Empowering", _empowering, rampIcon, missilePickup,
                    ("Empowering Aspect", "Carry a war banner.",
                        "Allies within <style=cIsUtility>25 m</style> receive the <style=cIsDamage>Warbanner</style>: <style=cIsDamage>+30%</style> attack and movement speed."),
                    ("Aspecto Fortalecedor", "Carregue um estandarte de guerra.",
                        "Aliados a até <style=cIsUtility>25 m</style> recebem o <style=cIsDamage>Warbanner</style>: <style=cIsDamage>+30%</style> de velocidade de ataque e de movimento."));
                AddT1("Empowering", eqEmpowering, colorEmpowering, "Empowering {0}", "{0} Fortalecedor",
                    "RoR2/Base/Common/ColorRamps/texRampMagmaWorm.png", fire, fireHonor, log);

                // --- Arruinado (T2): dois afixos T1 aleatórios.
                var colorBlighted = new Color32(26, 26, 26, 255);
                // The Blighted buff only marks the body. Its effect comes from AddBlightedAffixes
                // when the buff is first gained.
                _blighted = Buff("Blighted", colorBlighted, buffWhite);
                var eqBlighted = Aspect("Blighted", _blighted, rampIcon, missilePickup,
                    ("Blighted Aspect", "Become an aspect of the blight.",
                        "Receive <style=cIsDamage>2</style> random elite affixes."),
                    ("Aspecto Arruinado", "Torne-se um aspecto da praga.",
                        "Receba <style=cIsDamage>2</style> afixos de elite aleatórios."));
                // Elite returns null when EliteAPI refuses. In that case Blighted gets no
                // coefficients and no placement, and the rest continues.
                var blightedDef = Elite("Blighted", eqBlighted, colorBlighted, "Blighted {0}", "{0} Arruinado",
                    "RoR2/DLC2/Items/DelayedDamage/texRampWarpedEcho.png", log);
                if (blightedDef)
                {
                    // Blighted uses fixed coefficients of 16 and 4 instead of copying a template.
                    blightedDef.healthBoostCoefficient = BlightedHealth;
                    blightedDef.damageBoostCoefficient = BlightedDamage;
                    Place("Blighted", blightedDef,
                        EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier2));
                }
                // Base de afixos do Arruinado: edFire, edIce, edLightning, edEarth. As versões Honor
                // ficam de fora.
                foreach (var path in new[]
                {
                    "RoR2/Base/EliteFire/edFire.asset",
                    "RoR2/Base/EliteIce/edIce.asset",
                    "RoR2/Base/EliteLightning/edLightning.asset",
                    "RoR2/DLC1/EliteEarth/edEarth.asset",
                })
                {
                    var e = Load<EliteDef>(path);
                    // Assets that fail to load are left out of the pool, which leaves fewer
                    // candidate affixes.
                    if (e) BlightedPool.Add(e);
                }

                // --- Eco (T2): 2 ecos com 10% de vida que atiram projéteis caçadores do jogo.
                // Registrado de forma isolada: se o Eco não puder entrar, segue sem Eco — os outros
                // quatro aspectos independem disso.
                RegisterEcho(poison, log);

                // The count is of placements, not elites. When every step succeeds, three T1
                // elites with two placements each, plus Blighted and Echo, give 8.
                log.LogInfo($"Elites: {Placements.Count} elite(s) registrados (Volátil, Frenético, Fortalecedor, Arruinado, Eco).");
            }
            catch (Exception e)
            {
                log.LogError($"Elites: falha ao registrar (o plugin segue sem eles): {e}");
            }
        }

        /// <summary>
        /// Turns an existing elite asset into the Echo T2 elite. Its own try/catch means a failure
        /// here only logs a warning and leaves the other four elites registered.
        /// </summary>
        private static void RegisterEcho(EliteDef poison, ManualLogSource log)
        {
            try
            {
                // When the asset is missing, this returns before anything is placed, so no Echo
                // placement exists for Sync to switch.
                var echo = Load<EliteDef>("RoR2/Junk/edEcho.asset");
                if (!echo)
                {
                    log.LogWarning("Elites: edEcho indisponível; sem Eco.");
                    return;
                }
                // Echo takes the poison elite's health and damage coefficients instead of keeping
                // its own.
                echo.healthBoostCoefficient = poison.healthBoostCoefficient;
                echo.damageBoostCoefficient = poison.damageBoostCoefficient;
                // Replaces the modifier token so the name prefix comes from this mod's localized
                // strings.
                echo.modifierToken = "SELRIVO_ELITE_ECHO";
                Loc.Add("SELRIVO_ELITE_ECHO", "Echo {0}", "{0} Eco");
                var rampEcho = Load<Texture2D>("RoR2/Base/Common/ColorRamps/texRampShadowClone.png");
                if (rampEcho) EliteRamp.AddRamp(echo, rampEcho);
                if (echo.eliteEquipmentDef)
                {
                    // Icon and model are null, so Describe keeps the equipment's existing pickup
                    // sprite and model, but it still replaces the tokens and drop settings.
                    Describe(echo.eliteEquipmentDef, "Echo", null, null,
                        ("Echo Aspect", "Summon echoes of yourself.",
                            "Summons <style=cIsUtility>2 echoes</style> with <style=cIsHealth>10%</style> health that fire homing projectiles and vanish when you die."),
                        ("Aspecto Eco", "Invoque ecos de si mesmo.",
                            "Invoca <style=cIsUtility>2 ecos</style> com <style=cIsHealth>10%</style> da vida, que atiram projéteis caçadores e somem quando você morre."));
                }
                // Projétil: se o prefab vier sem ghost, usa o EchoHunterGhost.
                var projectile = Load<GameObject>("RoR2/Junk/EchoHunterProjectile.prefab");
                // ctrl is null when the prefab failed to load or has no ProjectileController,
                // which skips the ghost check.
                var ctrl = projectile ? projectile.GetComponent<ProjectileController>() : null;
                // A ghost is added only when no ghost prefab is set and no valid ghost address
                // would supply one. A projectile that already has a ghost, by either means, is
                // left as is.
                if (ctrl && !ctrl.ghostPrefab)
                {
                    // Preenche só o que veio vazio (e só se o endereço do ghost for inválido).
                    if (ctrl.ghostPrefabAddress == null || !ctrl.ghostPrefabAddress.RuntimeKeyIsValid())
                    {
                        ctrl.ghostPrefab = Load<GameObject>("RoR2/Junk/EchoHunterGhost.prefab");
                        log.LogInfo($"Elites: projétil do Eco sem ghost; usando EchoHunterGhost ({(ctrl.ghostPrefab ? "ok" : "falhou")}).");
                    }
                }
                // A refused projectile only logs a warning; the Echo elite is still placed.
                if (projectile && !ContentAddition.AddProjectile(projectile))
                    log.LogWarning("Elites: ContentAddition recusou o projétil do Eco.");
                // Echo goes only into the Tier2 lists, the same tiers as Blighted.
                Place("Echo", echo, EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier2));
            }
            catch (Exception e)
            {
                log.LogWarning($"Elites: falha ao preparar o Eco (segue sem ele): {e.Message}");
            }
        }

        /// <summary>
        /// Builds a marker buff for an aspect. It is registered through ContentAddition and throws
        /// when refused, which aborts Register.
        /// </summary>
        private static BuffDef Buff(string name, Color32 color, Sprite icon)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = "SelriVoAffix" + name;
            // Non-stacking, so the first-stack-gained and final-stack-lost hooks each run once per
            // gain and loss.
            b.canStack = false;
            b.isDebuff = false;
            b.buffColor = color;
            b.iconSprite = icon;
            if (!ContentAddition.AddBuffDef(b)) throw new InvalidOperationException($"ContentAddition recusou o buff {b.name}");
            return b;
        }

        /// <summary>
        /// Builds a passive aspect equipment that grants buff, describes and localizes it, then
        /// registers it.
        /// </summary>
        private static EquipmentDef Aspect(string name, BuffDef buff, Sprite icon, GameObject model,
            (string, string, string) en, (string, string, string) pt)
        {
            var e = ScriptableObject.CreateInstance<EquipmentDef>();
            e.name = "SelriVoAffix" + name;
            e.passiveBuffDef = buff;
            e.canDrop = false;
            e.enigmaCompatible = false;
            e.canBeRandomlyTriggered = false;
            e.appearsInSinglePlayer = true;
            e.appearsInMultiPlayer = true;
            e.colorIndex = ColorCatalog.ColorIndex.Equipment;
            // A cooldown of 0 with no matching branch in OnPerformEquipmentAction leaves these
            // aspects purely passive.
            e.cooldown = 0f;
            Describe(e, name, icon, model, en, pt);
            // Throws when refused, like Buff, which stops Register.
            if (!ContentAddition.AddEquipmentDef(e)) throw new InvalidOperationException($"ContentAddition recusou o aspecto {e.name}");
            return e;
        }

        // Mesmo token para en e pt-BR; o jogo escolhe pelo idioma.
        private static void Describe(EquipmentDef def, string name, Sprite icon, GameObject model,
            (string, string, string) en, (string, string, string) pt)
        {
            // For example, name "Volatile" gives SELRIVO_AFFIX_VOLATILE_NAME, _PICKUP and _DESC.
            var id = "SELRIVO_AFFIX_" + name.ToUpperInvariant();
            // All three tokens share the SELRIVO_AFFIX_ prefix built from name, so two aspects
            // with the same name would overwrite each other's text.
            def.nameToken = id + "_NAME";
            def.pickupToken = id + "_PICKUP";
            def.descriptionToken = id + "_DESC";
            // Uses an empty lore token so no lore text is attached.
            def.loreToken = "";
            def.canDrop = false;
            // Every equipment passed in drops on its bearer's death at 1 in 4000, including the
            // reused Frenzied and Echo assets.
            def.dropOnDeathChance = DropChance;
            // A null icon or model leaves the existing value in place.
            if (icon) def.pickupIconSprite = icon;
            if (model) def.pickupModelPrefab = model;
            // Item1, Item2 and Item3 of each tuple are, in order, the name, the pickup line and
            // the description.
            Loc.Add(def.nameToken, en.Item1, pt.Item1);
            Loc.Add(def.pickupToken, en.Item2, pt.Item2);
            Loc.Add(def.descriptionToken, en.Item3, pt.Item3);
        }

        /// <summary>
        /// Creates and registers one EliteDef, adds its modifier text and color ramp, and returns
        /// null when EliteAPI refuses.
        /// </summary>
        private static EliteDef Elite(string name, EquipmentDef equip, Color32 color, string modifierEn, string modifierPt, string rampKey,
            ManualLogSource log)
        {
            // For example, name "Volatile" gives SELRIVO_ELITE_VOLATILE; "VolatileHonor" gives
            // SELRIVO_ELITE_VOLATILEHONOR with the same text.
            var modifierKey = "SELRIVO_ELITE_" + name.ToUpperInvariant();
            Loc.Add(modifierKey, modifierEn, modifierPt);
            // The empty tier array places the elite nowhere at registration; Place and Sync do the
            // placing later.
            var entry = new CustomElite("EliteSelriVo" + name, equip, color, modifierKey, Array.Empty<CombatDirector.EliteTierDef>());
            if (!EliteAPI.Add(entry))
            {
                log.LogError($"Elites: EliteAPI recusou {name}.");
                return null;
            }
            // A missing ramp texture only leaves the elite without a custom ramp.
            var ramp = Load<Texture2D>(rampKey);
            if (ramp) EliteRamp.AddRamp(entry.EliteDef, ramp);
            // In AddT1 the normal def is registered first and fills this link, so the honor call
            // finds it set and the buff keeps pointing at the normal def.
            if (equip.passiveBuffDef && !equip.passiveBuffDef.eliteDef) equip.passiveBuffDef.eliteDef = entry.EliteDef; // só os nossos; vanilla já vem preenchido
            return entry.EliteDef;
        }

        /// <summary>
        /// Copia os coeficientes dos modelos vanilla e registra as duas EliteDef (normal + honra).
        /// </summary>
        private static void AddT1(string name, EquipmentDef equip, Color32 color, string modifierEn, string modifierPt, string rampKey,
            EliteDef template, EliteDef honorTemplate, ManualLogSource log)
        {
            // When the normal elite is refused, this returns before the honor elite is attempted.
            var def = Elite(name, equip, color, modifierEn, modifierPt, rampKey, log);
            if (!def) return;
            def.healthBoostCoefficient = template.healthBoostCoefficient;
            def.damageBoostCoefficient = template.damageBoostCoefficient;
            // Both placements use the same key name, so the single config entry for this elite
            // controls the normal and the honor version together.
            Place(name, def, EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier1Visible));

            // The honor elite uses the same equipment and buff as the normal one. Only its def
            // name, modifier key and coefficients differ.
            var honorDef = Elite(name + "Honor", equip, color, modifierEn, modifierPt, rampKey, log);
            if (!honorDef) return;
            honorDef.healthBoostCoefficient = honorTemplate.healthBoostCoefficient;
            honorDef.damageBoostCoefficient = honorTemplate.damageBoostCoefficient;
            // Honor placements come from the honor tier list, not the normal one.
            Place(name, honorDef, EliteAPI.GetHonorEliteTierEnumerable(VanillaEliteTier.Tier1Visible));
        }

        /// <summary>
        /// O placement É a lista de tiers (GetEliteTierEnumerable) — o que o CombatDirector lê (campo
        /// eliteTypes: EliteDef[]). Aqui só se guarda a referência; o Sync aplica.
        /// </summary>
        private static void Place(string key, EliteDef def, IEnumerable<CombatDirector.EliteTierDef> tiers)
        {
            // Reads the enumerable into a list once and drops null entries, so Sync later works on
            // a fixed set of tier objects.
            var list = new List<CombatDirector.EliteTierDef>();
            foreach (var t in tiers)
                if (t != null) list.Add(t);
            // Placements is static, so anything stored here stays for the rest of the session.
            Placements.Add(new Placement { Key = key, Def = def, Tiers = list });
        }

        /// <summary>
        /// Run-scoped reset: drops all per-body state and the generator.
        /// </summary>
        public override void ResetRunState()
        {
            ClearState();
            // A null generator makes the next Rng() call seed itself from the new run's seed.
            _rng = null;
        }

        protected override void OnEnable()
        {
            // Each hook is paired with an unsubscribe in OnDisable, so enabling again after
            // disabling does not stack handlers.
            Track("CharacterBody.OnBuffFirstStackGained", () => { On.RoR2.CharacterBody.OnBuffFirstStackGained += OnBuffGained; });
            Track("CharacterBody.OnBuffFinalStackLost", () => { On.RoR2.CharacterBody.OnBuffFinalStackLost += OnBuffLost; });
            Track("GlobalEventManager.OnHitAll", () => { On.RoR2.GlobalEventManager.OnHitAll += OnHitAll; });
            Track("EquipmentSlot.PerformEquipmentAction", () => { On.RoR2.EquipmentSlot.PerformEquipmentAction += OnPerformEquipmentAction; });
            Track("RoR2Application.onFixedUpdate", () => { RoR2Application.onFixedUpdate += OnFixedUpdate; });
            Track("CharacterBody.onBodyDestroyGlobal", () => { CharacterBody.onBodyDestroyGlobal += Forget; });
            // Adds back every elite whose entry is on, after OnDisable removed them all.
            Sync(true); // o spawn do diretor lê eliteTypes na rodada
            // Living Blighted elites get their two affixes again; OnDisable took them away.
            if (NetworkServer.active && _blighted) foreach (var body in CharacterBody.readOnlyInstancesList) if (body && body.HasBuff(_blighted)) AddBlightedAffixes(body);
        }

        /// <summary>
        /// Unhooks first so no handler adds state while it is being cleared.
        /// </summary>
        protected override void OnDisable()
        {
            // Removing these hooks stops the missiles, blinks, explosions and ward spawns for
            // bodies that still carry an aspect.
            On.RoR2.CharacterBody.OnBuffFirstStackGained -= OnBuffGained;
            On.RoR2.CharacterBody.OnBuffFinalStackLost -= OnBuffLost;
            On.RoR2.GlobalEventManager.OnHitAll -= OnHitAll;
            On.RoR2.EquipmentSlot.PerformEquipmentAction -= OnPerformEquipmentAction;
            RoR2Application.onFixedUpdate -= OnFixedUpdate;
            CharacterBody.onBodyDestroyGlobal -= Forget;
            // Removes the elites from the tiers before the state is cleared. Bodies already alive
            // keep their aspect, but their missiles, blinks, wards and Blighted affixes stop.
            Sync(false);
            // Tears down the state only after the tiers are emptied, so the director can no longer
            // roll these elites.
            ClearState();
        }

        /// <summary>
        /// Shared by OnDisable and ResetRunState. It destroys live wards, drops the timers and hit
        /// lookup, and removes granted Blighted affixes from living bodies.
        /// </summary>
        private void ClearState()
        {
            // Destroyed wards compare as null in Unity, so they are skipped.
            foreach (var w in _wards.Values) if (w) Object.Destroy(w);
            _wards.Clear();
            _missiles.Clear();
            _volatileByObject.Clear();
            _blinkers.Clear();
            // Living Blighted elites lose the two affixes they were given.
            foreach (var body in new List<CharacterBody>(_blightedAffixes.Keys)) if (body) RemoveBlightedAffixes(body);
            // Also drops entries whose body was already destroyed, which the loop above skips.
            _blightedAffixes.Clear();
        }

        // --------------------------- aspectos ---------------------------

        private const float DropChance = 0.00025f; // 1/4000
        /// <summary>
        /// Seconds between automatic AI blinks; also the Frenzied equipment cooldown.
        /// </summary>
        private const float BlinkInterval = 10f;
        /// <summary>
        /// The AI blinks only when its target is within 50 m, checked with squared distances.
        /// </summary>
        private const float BlinkRange = 50f;
        /// <summary>
        /// Radius of the disk around the target's feet where the AI lands.
        /// </summary>
        private const float BlinkSpread = 15f;
        /// <summary>
        /// Distance a player travels per Frenzied equipment use.
        /// </summary>
        private const float PlayerBlinkDistance = 25f;
        /// <summary>
        /// Radius added to the carrier's own radius for the Warbanner ward.
        /// </summary>
        private const float EmpoweringRadius = 25f;

        /// <summary>
        /// Set once by Register. The hooks compare buffs by reference against these fields, and any
        /// that stay null never match.
        /// </summary>
        private static BuffDef _volatile, _frenzied, _empowering, _blighted;
        private static EquipmentDef _frenziedEquip;
        /// <summary>
        /// Prefabs used at runtime. Each use checks for null, so an asset that failed to load only
        /// skips that effect.
        /// </summary>
        private static GameObject _missile, _explosion, _blink, _ward;
        /// <summary>
        /// One generator per feature instance, created lazily and discarded by ResetRunState.
        /// </summary>
        private Xoroshiro128Plus _rng;

        /// <summary>
        /// Lets OnHitAll go from DamageInfo.attacker to the Volatile body that owns it with one
        /// lookup.
        /// </summary>
        private readonly Dictionary<GameObject, CharacterBody> _volatileByObject = new Dictionary<GameObject, CharacterBody>(); // chave: o GameObject do atacante (DamageInfo.attacker)
        /// <summary>
        /// Each Volatile body's next missile time.
        /// </summary>
        private readonly List<Timed> _missiles = new List<Timed>();
        /// <summary>
        /// Each AI-controlled Frenzied body's next blink time.
        /// </summary>
        private readonly List<Timed> _blinkers = new List<Timed>();
        /// <summary>
        /// Ward per Empowering body, so each body gets at most one and it can be destroyed when the
        /// buff is lost.
        /// </summary>
        private readonly Dictionary<CharacterBody, GameObject> _wards = new Dictionary<CharacterBody, GameObject>();
        /// <summary>
        /// Next is an absolute time on the run's fixed clock, compared against Now.
        /// </summary>
        private sealed class Timed { public CharacterBody Body; public float Next; }

        // --------------------------- Arruinado (T2) ---------------------------

        private const float BlightedHealth = 16;
        /// <summary>
        /// Multiplier passed to Blighted's damageBoostCoefficient; BlightedHealth, above, is the
        /// health multiplier.
        /// </summary>
        private const float BlightedDamage = 4;

        /// <summary>
        /// EliteDefs whose passive buffs can be granted to a Blighted body. Filled once in
        /// Register.
        /// </summary>
        private static readonly List<EliteDef> BlightedPool = new List<EliteDef>();
        /// <summary>
        /// The buffs granted to each Blighted body (one array of two, which may hold nulls), so
        /// only those are removed later.
        /// </summary>
        private readonly Dictionary<CharacterBody, BuffDef[]> _blightedAffixes = new Dictionary<CharacterBody, BuffDef[]>();
        /// <summary>
        /// Reused scratch list for AddBlightedAffixes; it is cleared at the start of each call.
        /// </summary>
        private readonly List<BuffDef> _pool = new List<BuffDef>();
        /// <summary>
        /// Seeded from the run seed XOR a fixed constant, or 0 outside a run. Within a run, the
        /// same order of calls gives the same missile delays, blink offsets and affix picks.
        /// </summary>
        private Xoroshiro128Plus Rng() => _rng ??= new Xoroshiro128Plus(Run.instance ? Run.instance.seed ^ 0x454C495445530000UL : 0);
        /// <summary>
        /// Falls back to 0 when there is no run, so the timers still compare consistently.
        /// </summary>
        private static float Now => Run.instance ? Run.instance.fixedTime : 0f;

        /// <summary>
        /// Runs the original first so the buff is applied before any state is built, then, on the
        /// server only, starts the effect tied to that buff.
        /// </summary>
        private void OnBuffGained(On.RoR2.CharacterBody.orig_OnBuffFirstStackGained orig, CharacterBody self, BuffDef buffDef)
        {
            orig(self, buffDef);
            if (!NetworkServer.active || !buffDef || !self) return;
            try
            {
                if (buffDef == _volatile)
                {
                    _volatileByObject[self.gameObject] = self;
                    // The first missile comes 1 to 5 s after the buff is gained, not immediately.
                    _missiles.Add(new Timed { Body = self, Next = Now + NextMissileDelay() });
                }
                else if (buffDef == _frenzied)
                {
                    // Player bodies with Frenzied never get a blink timer; they teleport only
                    // through the equipment.
                    if (!self.isPlayerControlled) // nada de teleport automático no jogador: o slot é dele
                        _blinkers.Add(new Timed { Body = self, Next = Now + BlinkInterval });
                }
                else if (buffDef == _empowering)
                {
                    // SpawnWard returns early if this body already has a ward.
                    SpawnWard(self);
                }
                else if (buffDef == _blighted)
                {
                    // AddBlightedAffixes rolls only once per body, so gaining Blighted again while
                    // tracked changes nothing.
                    AddBlightedAffixes(self);
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Undoes what OnBuffGained started for the lost buff. It is server-only, like the gain
        /// side.
        /// </summary>
        private void OnBuffLost(On.RoR2.CharacterBody.orig_OnBuffFinalStackLost orig, CharacterBody self, BuffDef buffDef)
        {
            orig(self, buffDef);
            if (!NetworkServer.active || !buffDef || !self) return;
            try
            {
                // Each branch mirrors one in OnBuffGained; other buffs fall through untouched.
                if (buffDef == _volatile) ForgetVolatile(self);
                else if (buffDef == _frenzied) RemoveTimed(_blinkers, self);
                else if (buffDef == _empowering) DestroyWard(self);
                else if (buffDef == _blighted) RemoveBlightedAffixes(self);
            }
            catch (Exception e) { Fail(e); }
        }

        // Morte do dono encerra os efeitos.
        private void Forget(CharacterBody body)
        {
            // Runs for every destroyed body, so each step below must tolerate bodies that were
            // never tracked.
            if (!body) return;
            // Removes the body from the hit lookup and the missile timers.
            ForgetVolatile(body);
            RemoveTimed(_blinkers, body);
            DestroyWard(body);
            // Only forgets the record; the affixes are not removed because the body is being
            // destroyed.
            _blightedAffixes.Remove(body);
        }

        /// <summary>
        /// Both Volatile collections are filled in OnBuffGained and emptied together here and in
        /// ClearState, so an empty lookup means there are no missile timers either.
        /// </summary>
        private void ForgetVolatile(CharacterBody body)
        {
            if (_volatileByObject.Count == 0) return;
            _volatileByObject.Remove(body.gameObject);
            RemoveTimed(_missiles, body);
        }

        /// <summary>
        /// Iterates from the end so RemoveAt does not skip the entry that shifts into the removed
        /// slot.
        /// </summary>
        private static void RemoveTimed(List<Timed> list, CharacterBody body)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Body == body) list.RemoveAt(i);
        }

        /// <summary>
        /// RangeInt excludes its upper bound, so the delay is a whole number of seconds.
        /// </summary>
        private float NextMissileDelay() => Rng().RangeInt(1, 6); // 1..5 s

        /// <summary>
        /// Server tick that fires due Volatile missiles and runs due AI blinks.
        /// </summary>
        private void OnFixedUpdate()
        {
            // Cheap early exit that skips the server check and the loops on every tick while
            // nothing is tracked.
            if (_missiles.Count == 0 && _blinkers.Count == 0) return;
            if (!NetworkServer.active) return;
            try
            {
                float now = Now;
                // The loops use indices and nothing here removes from the lists, so entries are
                // only dropped by the buff-loss and destroy handlers.
                for (int i = 0; i < _missiles.Count; i++)
                {
                    var t = _missiles[i];
                    if (now < t.Next) continue;
                    // Reschedules before the alive check, so a dead body stays silent but keeps
                    // its timer until it is removed elsewhere.
                    t.Next = now + NextMissileDelay();
                    var body = t.Body;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    // Each missile deals 40% of the body's damage stat; for example, a body with
                    // 20 damage fires 8-damage missiles.
                    if (_missile)
                        MissileUtils.FireMissile(body.corePosition, body, default, null, body.damage * 0.4f, false, _missile, DamageColorIndex.Item, Vector3.up, 200f, false);
                }
                // The blink list is handled the same way as the missiles, but with a fixed 10 s
                // interval.
                for (int i = 0; i < _blinkers.Count; i++)
                {
                    var t = _blinkers[i];
                    if (now < t.Next) continue;
                    // A blink that finds no target still waits the full interval before the next
                    // try.
                    t.Next = now + BlinkInterval;
                    // Failed AI lookups or missing nodes just skip this blink.
                    if (t.Body) BlinkTowardEnemy(t.Body);
                }
            }
            catch (Exception e) { Fail(e); } // a AI de um body destruído pode jogar
        }

        /// <summary>
        /// Makes every qualifying hit by a Volatile attacker set off an area blast where it landed.
        /// </summary>
        private void OnHitAll(On.RoR2.GlobalEventManager.orig_OnHitAll orig, GlobalEventManager self, DamageInfo damageInfo, GameObject hitObject)
        {
            orig(self, damageInfo, hitObject);
            if (_volatileByObject.Count == 0 || !NetworkServer.active) return;
            try
            {
                // The blast below has a proc coefficient of 0, so its own hits stop here and
                // cannot trigger more blasts.
                if (damageInfo.procCoefficient == 0 || damageInfo.rejected || !damageInfo.attacker) return;
                // Only attackers registered by OnBuffGained, whose body still exists, explode.
                if (!_volatileByObject.TryGetValue(damageInfo.attacker, out var body) || !body) return;
                // 4 m por coeficiente de proc.
                float radius = 4f * damageInfo.procCoefficient;
                // The effect scale matches the blast radius; the rotation follows the hit's force
                // direction.
                if (_explosion)
                    EffectManager.SpawnEffect(_explosion, new EffectData { origin = damageInfo.position, scale = radius, rotation = Util.QuaternionSafeLookRotation(damageInfo.force) }, true);
                // No falloff, so everything within the radius takes the full damage. For example,
                // a hit with proc coefficient 0.5 gives a 2 m blast.
                new BlastAttack
                {
                    // Uses the hit's position, crit, proc chain and damage type, and the
                    // attacker's team.
                    position = damageInfo.position,
                    baseDamage = Util.OnHitProcDamage(damageInfo.damage, body.damage, 0.6f),
                    baseForce = 0f,
                    radius = radius,
                    attacker = damageInfo.attacker,
                    inflictor = null,
                    teamIndex = TeamComponent.GetObjectTeam(damageInfo.attacker),
                    crit = damageInfo.crit,
                    procChainMask = damageInfo.procChainMask,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Item,
                    falloffModel = BlastAttack.FalloffModel.None,
                    damageType = damageInfo.damageType
                }.Fire();
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Runs the original for every other equipment. Frenzied activations become a teleport of
        /// PlayerBlinkDistance.
        /// </summary>
        private bool OnPerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef)
        {
            // A null _frenziedEquip also goes to the original, so the hook does nothing until
            // Register has set it.
            if (!_frenziedEquip || equipmentDef != _frenziedEquip)
                return orig(self, equipmentDef);
            try
            {
                var body = self.characterBody;
                // Returns false without teleporting when not on the server or when the body has no
                // input bank.
                if (!NetworkServer.active || !body || !body.inputBank) return false; // consome o slot
                // The direction is chosen in order: movement input, then aim, then body forward.
                // It is flattened first so the teleport stays horizontal.
                var dir = body.inputBank.moveVector;
                if (dir.sqrMagnitude < 0.01f) dir = body.inputBank.aimDirection;
                // Zeroing y here means looking straight up or down gives almost no horizontal
                // length, which falls through to forward.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = body.transform.forward;
                // Blink's result is returned, so a teleport that finds no node reports failure to
                // the caller.
                return Blink(body, body.footPosition + dir.normalized * PlayerBlinkDistance);
            }
            catch (Exception e) { Fail(e); return false; }
        }

        /// <summary>
        /// Blinks an AI body to a random point near its current enemy, and only when that enemy is
        /// within BlinkRange.
        /// </summary>
        private void BlinkTowardEnemy(CharacterBody body)
        {
            var master = body.master;
            var ai = master ? master.AiComponents : null;
            // Reads the enemy from the first AI component only; no master, no AI or no enemy
            // leaves target null and nothing happens.
            var target = ai != null && ai.Length > 0 && ai[0] && ai[0].currentEnemy != null ? ai[0].currentEnemy.characterBody : null;
            if (!target || (target.corePosition - body.corePosition).sqrMagnitude > BlinkRange * BlinkRange) return;
            var rng = Rng();
            // A random angle in radians around the target.
            float angle = rng.nextNormalizedFloat * 2f * Mathf.PI;
            // The square root spreads points evenly over the disk's area instead of crowding the
            // center; a roll of 0.25 gives 7.5 m.
            float dist = BlinkSpread * Mathf.Sqrt(rng.nextNormalizedFloat);
            // The point is taken at the target's feet; Blink moves it to the nearest graph node.
            Blink(body, target.footPosition + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist));
        }

        /// <summary>Teleport até o nó mais próximo do alvo (ar/chão conforme o corpo, distância livre),
        /// com flash dos dois lados. Servidor.</summary>
        private static bool Blink(CharacterBody body, Vector3 target)
        {
            // Snapping to the scene's node graph gives a reachable landing spot; without scene,
            // graph or node it returns false and does not move the body.
            var scene = SceneInfo.instance;
            // Flying bodies use the air graph and others the ground graph, with the closest node
            // found for the body's hull size.
            var graph = scene ? (body.isFlying ? scene.airNodes : scene.groundNodes) : null;
            if (!graph) return false;
            var node = graph.FindClosestNode(target, body.hullClassification);
            if (node == NodeGraph.NodeIndex.invalid || !graph.GetNodePosition(node, out var pos)) return false;
            if (_blink)
                EffectManager.SpawnEffect(_blink, new EffectData { origin = body.corePosition, scale = body.radius }, true);
            // The departure flash is spawned before the move and the arrival flash after, each
            // sized by the body's radius.
            TeleportHelper.TeleportBody(body, pos);
            if (_blink)
                EffectManager.SpawnEffect(_blink, new EffectData { origin = pos, scale = body.radius }, true);
            return true;
        }

        /// <summary>
        /// Gives an Empowering body a Warbanner ward that moves with it, at most one per body.
        /// </summary>
        private void SpawnWard(CharacterBody body)
        {
            if (!_ward || _wards.ContainsKey(body)) return;
            var ward = Object.Instantiate(_ward);
            // The team filter is set to the carrier's team so the buff goes to its allies.
            ward.GetComponent<TeamFilter>().teamIndex = body.teamComponent.teamIndex;
            var buffWard = ward.GetComponent<BuffWard>();
            buffWard.buffDef = RoR2Content.Buffs.Warbanner;
            // For example, a body of radius 2 gets a 27 m ward, so the reach is 25 m beyond its
            // edge.
            buffWard.Networkradius = EmpoweringRadius + body.radius; // raio efetivo de 25 m além do corpo
            // Attaches the ward to the body's GameObject and spawns it.
            ward.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(body.gameObject);
            // Recorded so DestroyWard and ClearState can remove it.
            _wards[body] = ward;
        }

        private void DestroyWard(CharacterBody body)
        {
            // Bodies without a recorded ward are ignored.
            if (!_wards.TryGetValue(body, out var ward)) return;
            if (ward) Object.Destroy(ward);
            _wards.Remove(body);
        }

        // --------------------------- Arruinado (T2) ---------------------------

        private void AddBlightedAffixes(CharacterBody body)
        {
            // Also stops the OnEnable re-grant from stacking affixes on bodies that still have
            // them.
            if (_blightedAffixes.ContainsKey(body)) return; // só adiciona uma vez
            _pool.Clear();
            foreach (var def in BlightedPool)
            {
                // A candidate is the pool elite's passive buff, kept only when the elite is
                // available and the body lacks that buff. Affixes the body already had are never
                // granted, so they are never removed later either.
                var buff = def.eliteEquipmentDef ? def.eliteEquipmentDef.passiveBuffDef : null;
                if (buff && def.IsAvailable() && !body.HasBuff(buff)) _pool.Add(buff);
            }
            // EliteRules escolhe dois índices distintos (negativo quando falta candidato).
            var rng = Rng();
            // With an empty pool both rolls are 0 and no range is requested. With one candidate
            // the second roll is 0, and EliteRules decides what that means.
            int count = _pool.Count;
            var (first, second) = EliteRules.PickTwoDistinct(count,
                count > 0 ? rng.RangeInt(0, count) : 0,
                count > 1 ? rng.RangeInt(0, count - 1) : 0);
            // Fixed length of two; a slot stays null when its index is negative.
            var granted = new BuffDef[2];
            if (first >= 0) { granted[0] = _pool[first]; body.AddBuff(granted[0]); }
            if (second >= 0) { granted[1] = _pool[second]; body.AddBuff(granted[1]); }
            // Stored even when nothing was granted, so the body is not rolled again while it is
            // tracked.
            _blightedAffixes[body] = granted; // guarda só o que pegou (pode ser 0)
        }

        /// <summary>
        /// Removes only the affixes this body was given by AddBlightedAffixes, then forgets the
        /// record.
        /// </summary>
        private void RemoveBlightedAffixes(CharacterBody body)
        {
            if (!_blightedAffixes.TryGetValue(body, out var granted)) return;
            // Null slots and buffs the body already lost are skipped.
            foreach (var buff in granted)
                if (buff && body.HasBuff(buff)) body.RemoveBuff(buff);
            // Forgetting the record allows a fresh roll if the body gains Blighted again.
            _blightedAffixes.Remove(body);
        }
    }
}
