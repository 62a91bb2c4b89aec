/*
 * Registers five elite types with the combat director and runs their server-side effects while the
 * feature is on. Register builds the buffs, the aspect equipment and the EliteDefs at load time,
 * and Place records which director tiers each one belongs to. Sync then adds each EliteDef to
 * those tiers' eliteTypes arrays, or removes it, according to the feature switch and that elite's
 * config entry. At runtime, the buff gain and loss hooks fill per-body lists and dictionaries
 * (missile timers, blink timers, wards and granted affixes). The fixed-update tick, the on-hit
 * hook and the equipment hook read that state, and body destruction, disabling or a run reset
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using SelriVo.Core.Elites;

namespace SelriVo;

// Elites raros próprios (EliteAPI + CombatDirector.EliteTierDef), sorteados pelo diretor ao lado dos
// originais, nunca substituindo-os.
//
//  Volátil    (T1) — todo golpe explode e dispara mísseis a cada 1-5 s.
//  Frenético  (T1) — mais rápido; a cada 10 s se teleporta até perto do alvo.
//  Fortalecedor (T1) — aura que dá o Warbanner (25 m) ao time.
//  Arruinado  (T2) — dois afixos T1 aleatórios; +16 de vida e +4 de dano.
//  Eco        (T2) — invoca dois ecos (10% da vida) que perseguem com projéteis.
//
// O estado por corpo (timers, afixos presos) fica em dicionários que se limpam no fim da run e a cada
// corpo destruído; listas que crescem só quando o elite está presente.
public sealed class ElitesFeature : Feature
{
    // Chance de largar o aspecto quando um inimigo com o afixo morre.
    private const float DropChance = 0.00025f;

    /// <summary>
    /// Used both as the period of the AI blink timer and as the cooldown of the Frenzied equipment,
    /// so players and AI can blink at the same rate.
    /// </summary>
    private const float BlinkInterval = 10f;
    private const float BlinkRange = 50f;    // inimigos a até 50 m; o bote cai a até 15 m de um
    /// <summary>
    /// Radius of the disc around the target's feet where an AI blink aims, before the point is
    /// snapped to the nearest navigation node.
    /// </summary>
    private const float BlinkSpread = 15f;
    private const float PlayerBlinkDistance = 25f; // movimento * 25 m, por tecla de equipamento

    private const float EmpoweringRadius = 25f;
    /// <summary>
    /// Written directly as the Blighted EliteDef's health boost coefficient, replacing whatever
    /// value it had instead of adding to a template.
    /// </summary>
    private const float BlightedHealth = 16f;
    private const float BlightedDamage = 4f;

    /// <summary>
    /// Prefix for every log line, and also the config section that holds the per-elite toggles.
    /// </summary>
    private const string T = "Elites";

    // Buffs: deles nascem os afixos (BuffDef.eliteDef).
    private static BuffDef _volatile, _frenzied, _empowering, _blighted;
    // Equipamento do Frenético: o passiveBuffDef dele é o afixo, e ativá-lo teleporta.
    private static EquipmentDef _frenziedEquip;
    /// <summary>
    /// Loaded once in Register and shared by every body. Each use checks the prefab first, so a
    /// failed load only drops that one effect.
    /// </summary>
    private static GameObject _missile, _explosion, _blink, _ward;

    // ---- providers
    private static readonly List<Placement> Placements = new List<Placement>();
    /// <summary>
    /// Source elites whose aspect buffs are the candidates for Blighted. It is filled once in
    /// Register and filtered per body in AddBlightedAffixes.
    /// </summary>
    private static readonly List<EliteDef> BlightedPool = new List<EliteDef>();

    /// <summary>
    /// One entry per EliteDef and director tier set. Key ties it to a config entry, and the normal
    /// and honor Frenzied defs both use the key "Frenzied", so one toggle controls both.
    /// </summary>
    private sealed class Placement
    {
        public string Key;
        public EliteDef Def;
        public List<CombatDirector.EliteTierDef> Tiers;
    }

    /// <summary>
    /// Blocks until the asset has loaded, so Register finishes all of its loads before it returns.
    /// </summary>
    private static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    // Cria os buffs, equipamentos e elites e deixa tudo pendente.
    public static void Register(ManualLogSource log)
    {
        // An exception anywhere in here stops the remaining registrations and is logged. Elites
        // already added to Placements stay there and are still synced.
        try
        {
            // The fire elites only supply health and damage coefficients, which AddT1 copies into
            // the normal and honor versions of each T1 elite.
            var fireT1 = Load<EliteDef>("RoR2/Base/EliteFire/edFire.asset");              // valores dos T1
            var fireT2 = Load<EliteDef>("RoR2/Base/EliteFire/edFireHonor.asset");
            var poison = Load<EliteDef>("RoR2/Base/ElitePoison/edPoison.asset");          // fonte do "Eco": só valores
            var iconT1 = Load<Sprite>("RoR2/DLC1/EliteEarth/texAffixEarthIcon.png");
            var iconNeutral = Load<Sprite>("RoR2/Base/EliteIce/texBuffAffixWhite.tif");
            var eliteModel = ModItem.Model("RoR2/Base/EliteFire/PickupEliteFire.prefab", "Elites", log);

            _missile = Load<GameObject>("RoR2/Base/Common/MissileProjectile.prefab");
            _explosion = Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            _blink = Load<GameObject>("RoR2/Junk/Treebot/SonicBoomEffect.prefab");
            _ward = Load<GameObject>("RoR2/Base/EliteHaunted/AffixHauntedWard.prefab");

            // ---- Volátil (T1): explosão no golpe, míssil no timer ----
            var orange = new Color32(255, 70, 30, 255);
            // A new, non-stacking buff. The aspect's passiveBuffDef points at it, and Elite later
            // sets its eliteDef.
            _volatile = Buff("Volatile", orange, iconNeutral);
            var volatileEquip = Aspect("Volatile", _volatile, iconT1, eliteModel,
                "Aspecto Volátil", "Seus ataques explodem.",
                "Todo golpe <style=cIsDamage>explode</style> em <style=cIsDamage>4 m</style> por <style=cIsDamage>60%</style> do dano e, a cada 1-5 s, você dispara um <style=cIsDamage>míssil</style>.");
            AddT1("Volatile", volatileEquip, orange, "{0} Volátil", "RoR2/DLC1/Common/ColorRamps/texRampStrongerBurn.png", fireT1, fireT2, log);

            // ---- Frenético (T1): velocidade e o botão de teleporte ----
            var yellow = new Color32(255, 220, 40, 255);
            _frenziedEquip = Load<EquipmentDef>("RoR2/Junk/EliteYellow/EliteYellowEquipment.asset");
            // Reuses the game's EliteYellow equipment. If it already has a passive buff, that buff
            // becomes the Frenzied affix; otherwise a new one is created, and the next line links
            // equipment and buff on both paths.
            _frenzied = _frenziedEquip.passiveBuffDef ? _frenziedEquip.passiveBuffDef : Buff("Frenzied", yellow, iconNeutral);
            _frenziedEquip.passiveBuffDef = _frenzied;
            Describe(_frenziedEquip, "Frenzied", iconT1, eliteModel,
                "Aspecto Frenético", "Mais rápido. Use para se teleportar.",
                "<style=cIsUtility>+2</style> de velocidade de movimento base e <style=cIsDamage>+50%</style> de velocidade de ataque. Ative para se <style=cIsUtility>teleportar 25 m</style> na direção do movimento.");
            // Sets the equipment cooldown equal to the AI blink period.
            _frenziedEquip.cooldown = BlinkInterval;
            AddT1("Frenzied", _frenziedEquip, yellow, "{0} Frenético", "RoR2/Base/Common/ColorRamps/texRampWarbanner2.png", fireT1, fireT2, log);

            // ---- Fortalecedor (T1): aura de Warbanner, redesenhada como afixo ----
            var warbanner = new Color32(255, 128, 0, 255);
            _empowering = Buff("Empowering", warbanner, iconNeutral);
            var empoweringEquip = Aspect("Empowering", _empowering, iconT1, eliteModel,
                "Aspecto Fortalecedor", "Carregue um estandarte de guerra.",
                "Aliados a até <style=cIsUtility>25 m</style> recebem o <style=cIsDamage>Warbanner</style>: <style=cIsDamage>+30%</style> de velocidade de ataque e de movimento.");
            AddT1("Empowering", empoweringEquip, warbanner, "{0} Fortalecedor", "RoR2/Base/Common/ColorRamps/texRampMagmaWorm.png", fireT1, fireT2, log);

            // ---- Arruinado (T2): dois afixos T1 aleatórios + vida e dano extras ----
            var black = new Color32(26, 26, 26, 255);
            _blighted = Buff("Blighted", black, iconNeutral);
            var blightedEquip = Aspect("Blighted", _blighted, iconT1, eliteModel,
                "Aspecto Arruinado", "Torne-se um aspecto da praga.",
                "Receba <style=cIsDamage>2</style> afixos de elite aleatórios.");
            // Blighted calls Elite directly rather than AddT1, so it gets one Tier2 placement and
            // no honor version. If EliteAPI refuses it, blight is null and nothing is placed.
            var blight = Elite("Blighted", blightedEquip, black, "{0} Arruinado",
                "RoR2/DLC2/Items/DelayedDamage/texRampWarpedEcho.png", log);
            if (blight)
            {
                blight.healthBoostCoefficient = BlightedHealth;
                blight.damageBoostCoefficient = BlightedDamage;
                // The health and damage values are set before placement, so the director sees the
                // boosted coefficients from the first spawn.
                Place("Blighted", blight, EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier2));
            }
            // afixos: os de fogo, gelo, raio e terra
            foreach (var key in new[] { "RoR2/Base/EliteFire/edFire.asset", "RoR2/Base/EliteIce/edIce.asset", "RoR2/Base/EliteLightning/edLightning.asset", "RoR2/DLC1/EliteEarth/edEarth.asset" })
            {
                // Sources that fail to load are skipped, so the pool can hold fewer than four
                // elites.
                var source = Load<EliteDef>(key);
                if (source) BlightedPool.Add(source);
            }

            // ---------------------------------------------------------------------------- Eco (T2)
            RegisterEcho(poison, log);

            // Counts placements, not elites. When everything succeeds this is 8: two each for the
            // three T1 elites, plus one for Blighted and one for Echo.
            log.LogInfo($"{T}: {Placements.Count} elite(s) registrados (Volátil, Frenético, Fortalecedor, Arruinado, Eco).");
        }
        catch (Exception e)
        {
            // Registration can end part-way. Anything placed before the failure still takes part
            // in Sync.
            log.LogError($"{T}: falha ao registrar (o plugin segue sem eles): {e}");
        }
    }

    // O Eco reaproveita o edEcho do jogo com os valores do veneno: invoca dois ecos com 10% da vida
    // que atiram projéteis caçadores.
    private static void RegisterEcho(EliteDef poison, ManualLogSource log)
    {
        // A separate try block, so a failure in Echo is logged as a warning and leaves the elites
        // registered earlier in place.
        try
        {
            // If edEcho is missing, the method returns without placing Echo, and the rest of the
            // registration is unaffected.
            var echo = Load<EliteDef>("RoR2/Junk/edEcho.asset");
            if (!echo) { log.LogWarning($"{T}: edEcho indisponível; sem Eco."); return; }

            // Writes the poison coefficients straight onto the loaded EliteDef, giving Echo the
            // same health and damage scaling as the poison elite.
            echo.healthBoostCoefficient = poison.healthBoostCoefficient;
            echo.damageBoostCoefficient = poison.damageBoostCoefficient;
            echo.modifierToken = "SELRIVO_ELITE_ECHO";
            LanguageAPI.Add(echo.modifierToken, "{0} Eco");
            var shadowRamp = Load<Texture2D>("RoR2/Base/Common/ColorRamps/texRampShadowClone.png");
            if (shadowRamp) EliteRamp.AddRamp(echo, shadowRamp);
            if (echo.eliteEquipmentDef)
            {
                // The null icon and model keep whatever sprite and model the equipment already
                // had, because Describe only assigns them when they are non-null.
                Describe(echo.eliteEquipmentDef, "Echo", null, null,
                    "Aspecto Eco", "Invoque ecos de si mesmo.",
                    "Invoca <style=cIsUtility>2 ecos</style> com <style=cIsHealth>10%</style> da vida, que atiram projéteis caçadores e somem quando você morre.");
            }

            var hunter = Load<GameObject>("RoR2/Junk/EchoHunterProjectile.prefab");
            var pc = hunter ? hunter.GetComponent<ProjectileController>() : null;
            // EchoHunterGhost is attached only when the projectile has neither a direct ghost
            // prefab nor a valid ghost address. A projectile that already has one is left
            // unchanged.
            if (pc && !pc.ghostPrefab && (pc.ghostPrefabAddress == null || !pc.ghostPrefabAddress.RuntimeKeyIsValid()))
            {
                pc.ghostPrefab = Load<GameObject>("RoR2/Junk/EchoHunterGhost.prefab");
                log.LogInfo($"{T}: projétil do Eco sem ghost; usando EchoHunterGhost ({(pc.ghostPrefab ? "ok" : "falhou")}).");
            }
            // If the projectile is missing, this step is skipped with no message. If
            // ContentAddition refuses it, only a warning is logged and Echo is still placed.
            if (hunter && !ContentAddition.AddProjectile(hunter))
                log.LogWarning($"{T}: ContentAddition recusou o projétil do Eco.");

            Place("Echo", echo, EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier2));
        }
        catch (Exception e)
        {
            log.LogWarning($"{T}: falha ao preparar o Eco (segue sem ele): {e.Message}");
        }
    }

    /// <summary>
    /// Non-stacking, so each body either has the buff or does not, and the first-gain and
    /// final-loss hooks fire once per apply and remove. A refused buff throws, which aborts
    /// Register.
    /// </summary>
    private static BuffDef Buff(string name, Color32 color, Sprite icon)
    {
        var b = ScriptableObject.CreateInstance<BuffDef>();
        b.name = "SelriVoAffix" + name;
        b.canStack = false;
        b.isDebuff = false;
        b.buffColor = color;
        b.iconSprite = icon;
        if (!ContentAddition.AddBuffDef(b)) throw new InvalidOperationException($"ContentAddition recusou o buff {b.name}");
        return b;
    }

    // Todo afixo tem um aspecto; o equipamento também é o loot que cai do elite.
    private static EquipmentDef Aspect(string name, BuffDef buff, Sprite icon, GameObject model,
        string displayName, string pickup, string desc)
    {
        // The aspect has zero cooldown and is kept out of Enigma, random triggers and the regular
        // drop pool. The only way to get it is the death drop that Describe sets up.
        var e = ScriptableObject.CreateInstance<EquipmentDef>();
        e.name = "SelriVoAffix" + name;
        e.passiveBuffDef = buff;
        e.canDrop = false;
        e.enigmaCompatible = false;
        e.canBeRandomlyTriggered = false;
        e.appearsInSinglePlayer = true;
        e.appearsInMultiPlayer = true;
        e.colorIndex = ColorCatalog.ColorIndex.Equipment;
        e.cooldown = 0f;
        Describe(e, name, icon, model, displayName, pickup, desc);
        if (!ContentAddition.AddEquipmentDef(e)) throw new InvalidOperationException($"ContentAddition recusou o aspecto {e.name}");
        return e;
    }

    /// <summary>
    /// Builds tokens from the name, for example "Volatile" becomes SELRIVO_AFFIX_VOLATILE_NAME,
    /// _PICKUP and _DESC. It is also applied to the reused Frenzied and Echo equipment, so those
    /// get the same drop chance.
    /// </summary>
    private static void Describe(EquipmentDef def, string name, Sprite icon, GameObject model,
        string displayName, string pickup, string desc)
    {
        var key = "SELRIVO_AFFIX_" + name.ToUpperInvariant();
        def.nameToken = key + "_NAME";
        def.pickupToken = key + "_PICKUP";
        def.descriptionToken = key + "_DESC";
        def.loreToken = "";
        def.canDrop = false;               // aspecto de elite nunca aparece como item solto
        // A chance of 0.00025 is one drop in 4000 deaths of a body that has the aspect.
        def.dropOnDeathChance = DropChance;
        if (icon) def.pickupIconSprite = icon;
        if (model) def.pickupModelPrefab = model;
        LanguageAPI.Add(def.nameToken, displayName);
        LanguageAPI.Add(def.pickupToken, pickup);
        LanguageAPI.Add(def.descriptionToken, desc);
    }

    /// <summary>
    /// Registers a CustomElite under the token SELRIVO_ELITE_&lt;NAME&gt; with no tiers, and
    /// returns null if EliteAPI refuses it. Callers check for null before they set coefficients or
    /// place it.
    /// </summary>
    private static EliteDef Elite(string name, EquipmentDef equip, Color32 color, string modifier, string rampKey, ManualLogSource log)
    {
        var token = "SELRIVO_ELITE_" + name.ToUpperInvariant();
        LanguageAPI.Add(token, modifier);
        var custom = new CustomElite("EliteSelriVo" + name, equip, color, token,
            Array.Empty<CombatDirector.EliteTierDef>()); // sem tiers aqui: a ligação ao diretor é feita por Place
        if (!EliteAPI.Add(custom)) { log.LogError($"{T}: EliteAPI recusou {name}."); return null; }
        var ramp = Load<Texture2D>(rampKey);
        if (ramp) EliteRamp.AddRamp(custom.EliteDef, ramp);
        // The buff's eliteDef is set only if it is still empty. When AddT1 builds the honor
        // version with the same equipment, the buff keeps pointing at the normal EliteDef.
        if (equip.passiveBuffDef && !equip.passiveBuffDef.eliteDef) equip.passiveBuffDef.eliteDef = custom.EliteDef;
        return custom.EliteDef;
    }

    // Dois placements: o elite normal e o de honra.
    private static void AddT1(string name, EquipmentDef equip, Color32 color, string modifier,
        string rampKey, EliteDef template, EliteDef honorTemplate, ManualLogSource log)
    {
        // If the normal elite fails, the honor elite is never created, because of the early return
        // below.
        var def = Elite(name, equip, color, modifier, rampKey, log);
        if (!def) return;
        def.healthBoostCoefficient = template.healthBoostCoefficient;
        def.damageBoostCoefficient = template.damageBoostCoefficient;
        Place(name, def, EliteAPI.GetEliteTierEnumerable(VanillaEliteTier.Tier1));

        // "Honor" is appended so the EliteDef and its modifier token are unique. The placement
        // still uses the plain name, so one config toggle turns on or off both versions.
        var honor = Elite(name + "Honor", equip, color, modifier, rampKey, log);
        if (!honor) return;
        honor.healthBoostCoefficient = honorTemplate.healthBoostCoefficient;
        honor.damageBoostCoefficient = honorTemplate.damageBoostCoefficient;
        Place(name, honor, EliteAPI.GetHonorEliteTierEnumerable(VanillaEliteTier.Tier1));
    }

    // Guarda os tiers (sem nulos) em que o elite entra; Sync liga e desliga conforme a config.
    private static void Place(string key, EliteDef def, IEnumerable<CombatDirector.EliteTierDef> tiers)
    {
        // The tier objects are kept as references, so later Sync calls edit the same EliteTierDef
        // instances that the director reads.
        var list = new List<CombatDirector.EliteTierDef>();
        foreach (var t in tiers) if (t != null) list.Add(t);
        Placements.Add(new Placement { Key = key, Def = def, Tiers = list });
    }

    // -------------------------------------------------------------------------------- config / sync

    private readonly Dictionary<string, ConfigEntry<bool>> _enabledByKey = new Dictionary<string, ConfigEntry<bool>>();

    /// <summary>
    /// Binds one toggle per key. A key without a binding would make Sync treat that placement as
    /// unwanted.
    /// </summary>
    public ElitesFeature(Cfg cfg, ManualLogSource log) : base("Elites", cfg, log,
        "Elites novos sorteados pelo diretor: Volátil, Frenético e Fortalecedor (T1), Arruinado e Eco (T2, a partir do loop). Desligado: o diretor não os sorteia e os que já estão vivos perdem os efeitos extras.", true)
    {
        Bind("Volatile", "Volátil (T1): todo golpe explode e dispara mísseis a cada 1-5 s.");
        Bind("Frenzied", "Frenético (T1): mais velocidade de movimento e de ataque; se teleporta até perto do alvo a cada 10 s.");
        Bind("Empowering", "Fortalecedor (T1): aura de Warbanner de 25 m para os aliados.");
        Bind("Blighted", "Arruinado (T2): dois afixos de elite T1 aleatórios.");
        Bind("Echo", "Eco (T2): invoca 2 ecos com 10% da vida que atiram projéteis caçadores.");
    }

    private void Bind(string key, string description)
    {
        // Each toggle defaults to true and is stored in the "Elites" config section.
        var entry = Cfg.Bind(T, key, true,
            description + " Só o host precisa; vale na hora (próximos spawns).");
        // Any change resyncs every placement using the feature-wide Enabled flag. Turning on one
        // elite while the whole feature is off changes nothing.
        entry.SettingChanged += (_, __) => Sync(Enabled);
        _enabledByKey[key] = entry;
    }

    /// <summary>
    /// A placement is wanted only when the feature is on and its key's entry is true. A tier's
    /// array is rebuilt only when membership differs, so repeated calls do not add duplicates. For
    /// example, turning Volatile off rewrites both of its tiers without its two defs and leaves
    /// every other tier as it was.
    /// </summary>
    private void Sync(bool on)
    {
        foreach (var p in Placements)
        {
            bool wanted = on && _enabledByKey.TryGetValue(p.Key, out var entry) && entry.Value;
            foreach (var tier in p.Tiers)
            {
                bool has = Array.IndexOf(tier.eliteTypes, p.Def) >= 0;
                if (wanted == has) continue;
                // The array is copied into a list, edited and assigned back, because eliteTypes is
                // a fixed-size array.
                var list = new List<EliteDef>(tier.eliteTypes);
                if (wanted) list.Add(p.Def);
                else list.Remove(p.Def);
                tier.eliteTypes = list.ToArray();
            }
        }
    }

    // -------------------------------------------------------------------------------- estado por run

    private readonly List<Timed> _missiles = new List<Timed>();
    /// <summary>
    /// Keyed by GameObject because OnHitAll only receives the attacker as a GameObject. The value
    /// gives back the body, whose damage stat the blast uses.
    /// </summary>
    private readonly Dictionary<GameObject, CharacterBody> _volatileByObject = new Dictionary<GameObject, CharacterBody>();
    private readonly List<Timed> _blinkers = new List<Timed>();
    /// <summary>
    /// At most one ward per body. The entry is removed whenever the ward is destroyed.
    /// </summary>
    private readonly Dictionary<CharacterBody, GameObject> _wards = new Dictionary<CharacterBody, GameObject>();
    /// <summary>
    /// Records the affixes given to each Blighted body. A slot can be null when the pool had fewer
    /// than two candidates.
    /// </summary>
    private readonly Dictionary<CharacterBody, BuffDef[]> _blightedAffixes = new Dictionary<CharacterBody, BuffDef[]>();
    /// <summary>
    /// Scratch list reused by AddBlightedAffixes to avoid allocating one on every call.
    /// </summary>
    private readonly List<BuffDef> _pool = new List<BuffDef>();
    /// <summary>
    /// Created on first use. ResetRunState sets it back to null so the next run builds a new
    /// generator from its own seed.
    /// </summary>
    private Xoroshiro128Plus _rng;

    /// <summary>
    /// Next is the Run.fixedTime at which the action fires next. It is updated in place, so the
    /// lists never need to be re-sorted or rebuilt.
    /// </summary>
    private sealed class Timed
    {
        public CharacterBody Body;
        public float Next;
    }

    /// <summary>
    /// Clears all per-body state and drops the RNG so that the seed of the next run is used.
    /// </summary>
    public override void ResetRunState() { ClearState(); _rng = null; }

    /// <summary>
    /// Subscribes to every hook and then adds the enabled elites to their tiers. Only Blighted
    /// effects are restored on bodies that are already alive.
    /// </summary>
    protected override void OnEnable()
    {
        Track("CharacterBody.OnBuffFirstStackGained", () => { On.RoR2.CharacterBody.OnBuffFirstStackGained += OnBuffGained; });
        Track("CharacterBody.OnBuffFinalStackLost", () => { On.RoR2.CharacterBody.OnBuffFinalStackLost += OnBuffLost; });
        Track("GlobalEventManager.OnHitAll", () => { On.RoR2.GlobalEventManager.OnHitAll += OnHitAll; });
        Track("EquipmentSlot.PerformEquipmentAction", () => { On.RoR2.EquipmentSlot.PerformEquipmentAction += OnPerformEquipmentAction; });
        Track("RoR2Application.onFixedUpdate", () => { RoR2Application.onFixedUpdate += OnFixedUpdate; });
        Track("CharacterBody.onBodyDestroyGlobal", () => { CharacterBody.onBodyDestroyGlobal += Forget; });
        Sync(true);
        // Living Blighted elites get their two affixes again; OnDisable took them away.
        if (NetworkServer.active && _blighted) foreach (var body in CharacterBody.readOnlyInstancesList) if (body && body.HasBuff(_blighted)) AddBlightedAffixes(body);
    }

    /// <summary>
    /// Unsubscribes first, so no hook can refill the state that ClearState empties afterwards.
    /// Volatile and Frenzied bodies keep their buffs but lose their timers, and Empowering wards
    /// are destroyed.
    /// </summary>
    protected override void OnDisable()
    {
        On.RoR2.CharacterBody.OnBuffFirstStackGained -= OnBuffGained;
        On.RoR2.CharacterBody.OnBuffFinalStackLost -= OnBuffLost;
        On.RoR2.GlobalEventManager.OnHitAll -= OnHitAll;
        On.RoR2.EquipmentSlot.PerformEquipmentAction -= OnPerformEquipmentAction;
        RoR2Application.onFixedUpdate -= OnFixedUpdate;
        CharacterBody.onBodyDestroyGlobal -= Forget;
        Sync(false);
        ClearState();
    }

    private void ClearState()
    {
        // Each ward GameObject is destroyed before the dictionary is cleared, so no aura is left
        // attached to its body.
        foreach (var w in _wards.Values) if (w) UnityEngine.Object.Destroy(w);
        _wards.Clear();
        _missiles.Clear();
        _volatileByObject.Clear();
        _blinkers.Clear();
        // Living Blighted elites lose the two affixes they were given.
        foreach (var body in new List<CharacterBody>(_blightedAffixes.Keys)) if (body) RemoveBlightedAffixes(body);
        // Removes any remaining entries whose bodies were already destroyed and so were skipped
        // above.
        _blightedAffixes.Clear();
    }

    // RNG do servidor, derivado da seed da run
    private Xoroshiro128Plus Rng() => _rng ?? (_rng = new Xoroshiro128Plus(
        Run.instance ? Run.instance.seed ^ 0x454C495445530000UL : 0UL));

    /// <summary>
    /// Returns 0 outside a run, so timers set then would fire on the first tick of a run.
    /// </summary>
    private static float Now => Run.instance ? Run.instance.fixedTime : 0f;

    // ---------------------------------------------------------------------------------- timers

    private void OnBuffGained(On.RoR2.CharacterBody.orig_OnBuffFirstStackGained orig, CharacterBody self, BuffDef buffDef)
    {
        // orig runs first, so the buff is applied before any reaction. All tracking is done on the
        // server only.
        orig(self, buffDef);
        if (!NetworkServer.active || !buffDef || !self) return;
        try
        {
            // Volatile puts the body into both the hit lookup and the missile list, with the first
            // missile due 1 to 5 s later. Frenzied gives a blink timer only to AI bodies; players
            // blink through the equipment instead.
            if (buffDef == _volatile) { _volatileByObject[self.gameObject] = self; _missiles.Add(new Timed { Body = self, Next = Now + NextMissileDelay() }); }
            else if (buffDef == _frenzied) { if (!self.isPlayerControlled) _blinkers.Add(new Timed { Body = self, Next = Now + BlinkInterval }); }
            else if (buffDef == _empowering) SpawnWard(self);
            else if (buffDef == _blighted) AddBlightedAffixes(self);
        }
        catch (Exception e) { Fail(e); }
    }

    private void OnBuffLost(On.RoR2.CharacterBody.orig_OnBuffFinalStackLost orig, CharacterBody self, BuffDef buffDef)
    {
        // Mirrors OnBuffGained: each affix removes exactly the state that its gain created.
        orig(self, buffDef);
        if (!NetworkServer.active || !buffDef || !self) return;
        try
        {
            if (buffDef == _volatile) ForgetVolatile(self);
            else if (buffDef == _frenzied) RemoveTimed(_blinkers, self);
            else if (buffDef == _empowering) DestroyWard(self);
            else if (buffDef == _blighted) RemoveBlightedAffixes(self);
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Called when a body is destroyed. The Blighted entry is dropped without removing buffs,
    /// because the body is going away.
    /// </summary>
    private void Forget(CharacterBody body)
    {
        if (!body) return;
        ForgetVolatile(body);
        RemoveTimed(_blinkers, body);
        DestroyWard(body);
        _blightedAffixes.Remove(body);
    }

    private void ForgetVolatile(CharacterBody body)
    {
        // Quick exit when no Volatile body is tracked. Missile timers are only ever added together
        // with a lookup entry.
        if (_volatileByObject.Count == 0) return;
        _volatileByObject.Remove(body.gameObject);
        RemoveTimed(_missiles, body);
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not shift items that have not been checked yet.
    /// </summary>
    private static void RemoveTimed(List<Timed> list, CharacterBody body)
    {
        for (int i = list.Count - 1; i >= 0; i--)
            if (list[i].Body == body) list.RemoveAt(i);
    }

    /// <summary>
    /// RangeInt excludes its upper bound, so the delay is a whole number from 1 to 5 seconds.
    /// </summary>
    private float NextMissileDelay() => Rng().RangeInt(1, 6); // 1-5 s

    private void OnFixedUpdate()
    {
        // Returns early when there are no timers, so the tick costs nothing in runs without these
        // elites.
        if ((_missiles.Count == 0 && _blinkers.Count == 0) || !NetworkServer.active) return;
        try
        {
            float now = Now;
            for (int i = 0; i < _missiles.Count; i++)
            {
                var t = _missiles[i];
                if (now < t.Next) continue;
                // Rescheduled before the body checks, so a dead body's timer keeps coming due
                // without firing until Forget removes it.
                t.Next = now + NextMissileDelay();
                var body = t.Body;
                if (!body || !body.healthComponent || !body.healthComponent.alive || !_missile) continue;
                // Each missile deals 40% of the body's damage stat and launches upward from its
                // core position.
                MissileUtils.FireMissile(body.corePosition, body, new ProcChainMask(), null,
                    body.damage * 0.4f, false, _missile, DamageColorIndex.Bleed, Vector3.up, 200f, false);
            }
            for (int i = 0; i < _blinkers.Count; i++)
            {
                var t = _blinkers[i];
                if (now < t.Next) continue;
                // The blink is rescheduled even when no target is in range, so the next attempt
                // comes 10 s later.
                t.Next = now + BlinkInterval;
                if (t.Body) BlinkTowardEnemy(t.Body);
            }
        }
        catch (Exception e) { Fail(e); }
    }

    // ------------------------------------------------------------------------------ Volátil/dano

    private void OnHitAll(On.RoR2.GlobalEventManager.orig_OnHitAll orig, GlobalEventManager self, DamageInfo damageInfo, GameObject hitObject)
    {
        orig(self, damageInfo, hitObject);
        // Quick exit when no Volatile body is alive, which avoids the dictionary lookup on every
        // hit.
        if (_volatileByObject.Count == 0 || !NetworkServer.active) return;
        try
        {
            // Hits with a zero proc coefficient are ignored. The blast below uses a proc
            // coefficient of 0, so its own hits can never trigger another explosion.
            if (damageInfo.procCoefficient == 0f || damageInfo.rejected || !damageInfo.attacker) return;
            if (!_volatileByObject.TryGetValue(damageInfo.attacker, out var attackerBody) || !attackerBody) return;

            // For example, a proc coefficient of 1 gives a 4 m blast and 0.5 gives 2 m. The effect
            // scale uses the same value.
            float radius = 4f * damageInfo.procCoefficient; // 4 m multiplicado pelo proc do golpe
            if (_explosion)
            {
                EffectManager.SpawnEffect(_explosion, new EffectData
                {
                    origin = damageInfo.position,
                    scale = radius,
                    rotation = Util.QuaternionSafeLookRotation(damageInfo.force)
                }, true);
            }
            // Damage comes from Util.OnHitProcDamage, given the hit's damage, the attacker's
            // damage stat and a 0.6 coefficient. There is no falloff, so every target in the
            // radius takes the full amount, and the hit's crit, proc chain and damage type are
            // carried over.
            new BlastAttack
            {
                position = damageInfo.position,
                baseDamage = Util.OnHitProcDamage(damageInfo.damage, attackerBody.damage, 0.6f),
                baseForce = 0f,
                radius = radius,
                attacker = damageInfo.attacker,
                inflictor = null,
                teamIndex = TeamComponent.GetObjectTeam(damageInfo.attacker),
                crit = damageInfo.crit,
                procChainMask = damageInfo.procChainMask,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Bleed,
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = damageInfo.damageType
            }.Fire();
        }
        catch (Exception e) { Fail(e); }
    }

    // ---------------------------------------------------------------------------- teleporte (botão)

    // Ativar o equipamento do Frenético teleporta o corpo 25 m na direção do movimento.
    private bool OnPerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef)
    {
        // Any other equipment goes straight to the original method.
        if (!_frenziedEquip || equipmentDef != _frenziedEquip) return orig(self, equipmentDef);
        try
        {
            var body = self.characterBody;
            // Off the server, or with no body or input bank, it returns false and the activation
            // is reported as not performed.
            if (!NetworkServer.active || !body || !body.inputBank) return false;
            Vector3 dir = body.inputBank.moveVector;
            // Falls back in order: movement input, then aim, then the facing direction. Aiming
            // straight down becomes zero once y is flattened, which leads to transform.forward.
            if (dir.sqrMagnitude < 0.01f) dir = body.inputBank.aimDirection; // parado: na mira
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = body.transform.forward;
            // The target is 25 m from the feet, but Blink moves the body to the nearest navigation
            // node, so the distance actually travelled can differ.
            return Blink(body, body.footPosition + dir.normalized * PlayerBlinkDistance);
        }
        catch (Exception e) { Fail(e); return false; }
    }

    /// <summary>
    /// Takes the target from the first AI component's current enemy. If there is no target or it is
    /// more than 50 m away (the squared distances are compared), nothing happens.
    /// </summary>
    private void BlinkTowardEnemy(CharacterBody body)
    {
        var master = body.master;
        var ai = master ? master.AiComponents : null;
        var target = ai != null && ai.Length > 0 && ai[0] && ai[0].currentEnemy != null ? ai[0].currentEnemy.characterBody : null;
        if (!target || (target.corePosition - body.corePosition).sqrMagnitude > BlinkRange * BlinkRange) return;
        var rng = Rng();
        float angle = rng.nextNormalizedFloat * 2f * Mathf.PI;            // ponto com
        // Taking the square root spreads the points evenly over the disc's area. For example, a
        // draw of 0.25 gives 0.5 × 15 = 7.5 m from the target.
        float dist = BlinkSpread * Mathf.Sqrt(rng.nextNormalizedFloat);   // área uniforme até o raio
        Blink(body, target.footPosition + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist));
    }

    // Teleporta ao nó de navegação (de ar ou de terra, conforme o corpo) mais perto do ponto.
    private static bool Blink(CharacterBody body, Vector3 target)
    {
        // Flying bodies use air nodes and all others use ground nodes. Without a scene or a node
        // graph the method returns false and the body stays where it was.
        var scene = SceneInfo.instance;
        var nodes = scene ? (body.isFlying ? scene.airNodes : scene.groundNodes) : null;
        if (!nodes) return false;
        // Searches with no distance limit, so any valid node of the body's hull size counts,
        // however far it is.
        var node = nodes.FindClosestNode(target, body.hullClassification, float.PositiveInfinity);
        if (node == NodeGraph.NodeIndex.invalid || !nodes.GetNodePosition(node, out var pos)) return false;
        // Plays the effect at the start and end points, with the teleport between them.
        if (_blink) EffectManager.SpawnEffect(_blink, new EffectData { origin = body.corePosition, scale = body.radius }, true);
        TeleportHelper.TeleportBody(body, pos);
        if (_blink) EffectManager.SpawnEffect(_blink, new EffectData { origin = pos, scale = body.radius }, true);
        return true;
    }

    // ------------------------------------------------------------------------------ aura Warbanner

    private void SpawnWard(CharacterBody body)
    {
        // At most one ward per body, so gaining the buff again does not stack auras.
        if (!_ward || _wards.ContainsKey(body)) return;
        var go = UnityEngine.Object.Instantiate(_ward);
        // Takes the owner's team, so the Warbanner buff only reaches that team's members.
        go.GetComponent<TeamFilter>().teamIndex = body.teamComponent.teamIndex;
        var ward = go.GetComponent<BuffWard>();
        ward.buffDef = RoR2Content.Buffs.Warbanner;
        // For example, a body with radius 1 gets a 26 m ward.
        ward.Networkradius = EmpoweringRadius + body.radius; // raio do corpo + 25 m
        // Attached to the body and spawned on the network, so the ward follows the elite.
        go.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(body.gameObject);
        _wards[body] = go;
    }

    private void DestroyWard(CharacterBody body)
    {
        // Nothing to do if the body never had a ward.
        if (!_wards.TryGetValue(body, out var go)) return;
        if (go) UnityEngine.Object.Destroy(go);
        _wards.Remove(body);
    }

    // ----------------------------------------------------------------------------------- Arruinado

    // Dois afixos distintos do pool, sem os que o corpo já tem e só os disponíveis.
    private void AddBlightedAffixes(CharacterBody body)
    {
        // Skips bodies that already have an entry, so regaining the buff or the OnEnable pass
        // never adds a second pair.
        if (_blightedAffixes.ContainsKey(body)) return;
        _pool.Clear();
        foreach (var elite in BlightedPool)
        {
            var buff = elite.eliteEquipmentDef ? elite.eliteEquipmentDef.passiveBuffDef : null;
            // Leaves out elites with no aspect buff, elites that report themselves unavailable,
            // and affixes the body already has.
            if (buff && elite.IsAvailable() && !body.HasBuff(buff)) _pool.Add(buff);
        }
        var rng = Rng();
        int poolCount = _pool.Count;
        // The first draw is from [0, count) and the second from one fewer choice. With 4
        // candidates the draws are 0–3 and 0–2. With fewer than two candidates the missing draws
        // are passed as 0.
        var (firstIndex, secondIndex) = EliteRules.PickTwoDistinct(poolCount,
            poolCount > 0 ? rng.RangeInt(0, poolCount) : 0,
            poolCount > 1 ? rng.RangeInt(0, poolCount - 1) : 0);
        var picked = new[] { firstIndex, secondIndex };
        var given = new BuffDef[2];
        for (int i = 0; i < 2; i++)
        {
            // A negative index leaves that slot empty, and its entry in given stays null.
            if (picked[i] < 0) continue;
            given[i] = _pool[picked[i]];
            body.AddBuff(given[i]);
        }
        // Recorded even when both slots are null, so the check at the top stops later attempts for
        // this body.
        _blightedAffixes[body] = given;
    }

    private void RemoveBlightedAffixes(CharacterBody body)
    {
        if (!_blightedAffixes.TryGetValue(body, out var given)) return;
        foreach (var buff in given)
            if (buff && body.HasBuff(buff)) body.RemoveBuff(buff);
        _blightedAffixes.Remove(body);
    }
}
