/*
 * Runs the Tempest difficulty on the host. A per-run config snapshot drives four things: item
 * stacks and spawn protection for each enemy, damage reduction on each hit, a director pass about
 * once per second, and gating of portals and the Primordial Teleporter. EnsureSnapshot is the gate
 * that the spawn, stage, teleporter and portal hooks call. It decides _active and fills _settings,
 * and most paths return early until then. Run state (settings, saved monster cap, frozen
 * reduction) lasts until ResetRunState, while stage state (director originals, protection ids,
 * counters) is cleared on every scene change. The Lens execute is split between an IL patch and a
 * post-damage step that share _lensCount.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.LunarTeleporter;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using SelriVo.Core.Tempest;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine;

namespace SelriVo
{
    /// <summary>
    /// Dificuldade Tormenta. Host only, só nas runs com a dificuldade marcada no lobby.
    /// - por inimigo: invulnerabilidade ao surgir (de novo a cada Dio's Best Friend consumido),
    ///   vida/dano por itens e Dio's Best Friend para inimigos normais e elites (chefes nunca);
    /// - por estágio: redução de dano e o mesmo em vida máxima, e portais bloqueados por card
    ///   até o FinalStage;
    /// - por segundo: teto de monstros no TeamDef, crédito extra dos diretores com portão,
    ///   pressão de permanência, fases de enxame e o OverloadGovernor, que só recolhe o crédito extra.
    /// </summary>
    public sealed class TempestFeature : Feature
    {
        #region config
        /// <summary>
        /// Localization key for the notice broadcast when the Primordial Teleporter is held back;
        /// the {0} slot in both texts receives the configured FinalStage.
        /// </summary>
        const string FinalLockedToken = "SELRIVO_TEMPEST_FINAL_LOCKED";

        /// <summary>
        /// Pairs a float config entry with the default and range that Read uses to clamp it;
        /// Default is what TempestRules.Clamp gets as the fallback value.
        /// </summary>
        sealed class FloatKey
        {
            public ConfigEntry<float> Entry;
            public float Default;
            public float Min, Max;
        }

        /// <summary>
        /// Integer counterpart of FloatKey; it has no Default, so the integer Clamp overload works
        /// from Min and Max alone.
        /// </summary>
        sealed class IntKey
        {
            public ConfigEntry<int> Entry;
            public int Min, Max;
        }

        readonly FloatKey _protection;
        readonly FloatKey _creditPerSecond, _ramp;
        readonly FloatKey _pressureStart, _pressurePerMinute, _pressureMax;
        readonly FloatKey _swarmSeconds, _heavySeconds;
        readonly FloatKey _multiplierExponent;
        readonly FloatKey _perfEnterMs, _perfEnterSeconds, _perfExitMs, _perfExitSeconds, _perfRecovery;
        /// <summary>
        /// Each array holds the three keys built by Curve, in the fixed order PerMinute, PerStage,
        /// Max, which ReadCurve reads by index.
        /// </summary>
        readonly FloatKey[] _spawn, _health, _damage, _elite;
        readonly IntKey _capBase, _capPerPlayer, _capMax, _headroom, _swarmWave, _finalStage;
        readonly IntKey _livesNormal, _livesElite;

        readonly ConfigEntry<string> _steps;

        readonly ConfigEntry<bool> _debug;
        bool _debugOn;
        /// <summary>
        /// Per-stage sample counters for the debug log, each passed to Sample so only the first ten
        /// and then every hundredth event of a kind are written.
        /// </summary>
        int _dbgSpawns, _dbgHits, _dbgRejected, _dbgHealth;
        float _dbgNextTick;
        /// <summary>
        /// Instance IDs of bodies whose health was already logged, so LogHealth writes at most one
        /// line per body until the debug counters are reset.
        /// </summary>
        readonly HashSet<int> _dbgHealthBodies = [];

        readonly ConfigEntry<bool> _blockObliteration, _blockVoidling, _blockFalseSon, _blockSolus, _blockChampRush;

        #endregion

        /// <summary>
        /// Last enabled instance, read by the static AppendSummary; set in OnEnable and cleared in
        /// OnDisable only if it still points at that instance.
        /// </summary>
        internal static TempestFeature Current { get; private set; }

        /// <summary>
        /// Recomputed at each stage start outside the server check, so clients get it too; cleared
        /// by ResetRunState and OnDisable.
        /// </summary>
        internal bool HealthHook { get; private set; }
        /// <summary>
        /// Evaluated on each read: true only while a Tempest run is active and this peer is the
        /// server.
        /// </summary>
        internal bool DamageHook => _active && NetworkServer.active;
        internal bool DebugOn => _debugOn;

        public TempestFeature(Cfg cfg, ManualLogSource log) : base("Tempest", cfg, log,
            "Tempest difficulty: only in runs with it selected in the lobby. Larger hordes (more director credit and a higher monster cap), 3 s of invulnerability for new enemies, health/damage/elites growing with time and stages, damage reduction plus the same in max health per stage cleared, and the Primordial Teleporter only opens on FinalStage. Host only.",
            "Dificuldade Tormenta: só nas runs com ela escolhida no lobby. Hordas maiores (mais crédito do diretor e teto de monstros maior), 3 s de invulnerabilidade para inimigos novos, vida/dano/elites crescendo com o tempo e os estágios, redução de dano e o mesmo em vida máxima por estágio concluído, e o Teleportador Primordial só se abre no FinalStage. Só o host.",
            true)
        {
            _protection = F("ProtectionSeconds", 5f, 0f, 10f,
                "Seconds of invulnerability for each new enemy (damage, knockback, damage over time and on-hit effects are ignored; it still moves and attacks). Once per enemy, and again each time it revives with Dio's Best Friend. 0 = off. Applies from the next run.",
                "Segundos de invulnerabilidade de cada inimigo novo (dano, empurrão, dano contínuo e efeitos ao acertar são ignorados; ele continua andando e atacando). Uma vez por inimigo, e de novo a cada vez que ele revive com o Dio's Best Friend. 0 = desliga. Vale a partir da próxima run.");
            float protection = _protection.Entry.Value;
            // When the loaded config reports a version below 3 and ProtectionSeconds still holds 3
            // or 10 (within 0.01), the value is rewritten to 5 and logged; any other value is left
            // as set.
            if (cfg.LoadedConfigVersion < 3 && (Math.Abs(protection - 3f) < 0.01f || Math.Abs(protection - 10f) < 0.01f))
            {
                _protection.Entry.Value = 5f;
                log.LogInfo($"[Tempest] ProtectionSeconds {protection:0} -> 5 (padrão novo da 0.11.3).");
            }
            _livesNormal = I("ExtraLivesNormal", 1, 0, 5,
                "Dio's Best Friend given to each normal enemy (revives once per copy). Bosses never get it. Applies from the next run.",
                "Dio's Best Friend dado a cada inimigo normal (revive uma vez por cópia). Chefes nunca recebem. Vale a partir da próxima run.");
            _livesElite = I("ExtraLivesElite", 2, 0, 5,
                "Dio's Best Friend given to each elite enemy (bosses never get it, even elite ones). Applies from the next run.",
                "Dio's Best Friend dado a cada inimigo elite (chefes nunca recebem, mesmo elites). Vale a partir da próxima run.");
            _capBase = I("CapacityBase", 60, TempestRules.MinCapacity, 200,
                "Maximum monsters alive at once with 1 player (game: 40). The director's extra credit stops before reaching it. Applies from the next run.",
                "Máximo de monstros vivos ao mesmo tempo com 1 jogador (jogo: 40). O crédito extra do diretor para antes de chegar nele. Vale a partir da próxima run.");
            _capPerPlayer = I("CapacityPerExtraPlayer", 10, 0, 50,
                "Extra monster cap per player beyond the first, counted at the start of the run. Applies from the next run.",
                "Teto extra de monstros por jogador além do primeiro, contado no início da run. Vale a partir da próxima run.");
            _capMax = I("CapacityMax", 120, TempestRules.MinCapacity, 300,
                "Absolute cap of monsters alive. Applies from the next run.", "Teto absoluto de monstros vivos. Vale a partir da próxima run.");
            _headroom = I("CapacityHeadroom", 5, 1, 20,
                "How many free slots below the cap make the extra credit stop. Applies from the next run.",
                "Quantas vagas abaixo do teto fazem o crédito extra parar. Vale a partir da próxima run.");
            _ramp = F("CapacityRampSeconds", 10f, 1f, 60f,
                "Seconds for the extra credit to come back to 100% after slots open up (no burst). Applies from the next run.",
                "Segundos para o crédito extra voltar a 100% depois que abrem vagas (sem rajada). Vale a partir da próxima run.");
            _creditPerSecond = F("SpawnCreditPerSecond", 1f, 0f, 20f,
                "Base of the director's extra credit per second, with the same growth as the game's credit. 0 = no extra hordes. Applies from the next run.",
                "Base do crédito extra do diretor por segundo, com o mesmo crescimento do crédito do jogo. 0 = sem hordas extras. Vale a partir da próxima run.");
            // The four curve axes share one key layout; the last two numbers are the default and
            // the upper bound of each Max key, so Health's cap can be set anywhere from 1 to 20.
            _spawn = Curve("Spawn", 0.02f, 0.1f, 3f, 10f, "extra hordes", "hordas extras");
            _health = Curve("Health", 0.01f, 0.05f, 3f, 20f, "enemy health (10% steps)", "vida dos inimigos (passos de 10%)");
            _damage = Curve("Damage", 0.005f, 0.03f, 2f, 10f, "enemy damage (10% steps)", "dano dos inimigos (passos de 10%)");
            _elite = Curve("Elite", 0.01f, 0.05f, 3f, 10f, "elite frequency (elites get cheaper for the director)", "frequência de elites (elites ficam mais baratos para o diretor)");
            _pressureStart = F("StagePressureStartSeconds", 300f, 0f, 3600f,
                "Seconds in the stage before the stay pressure starts adding hordes. Frozen while the teleporter charges. Applies from the next run.",
                "Segundos no estágio antes de a pressão por permanência começar a somar hordas. Congela enquanto o teleportador carrega. Vale a partir da próxima run.");
            _pressurePerMinute = F("StagePressurePerMinute", 0.1f, 0f, 2f,
                "How much the stay pressure adds to the spawn curve per minute. Applies from the next run.",
                "Quanto a pressão por permanência soma à curva de spawn por minuto. Vale a partir da próxima run.");
            _pressureMax = F("StagePressureMax", 1f, 0f, 5f,
                "Cap of the stay pressure. Applies from the next run.", "Teto da pressão por permanência. Vale a partir da próxima run.");
            _perfEnterMs = F("PerfEnterMs", 33f, 10f, 200f,
                "Average frame time (ms) above which, for PerfEnterSeconds, the extra credit stops. Applies immediately.",
                "Tempo médio de frame (ms) acima do qual, por PerfEnterSeconds, o crédito extra para. Vale na hora.");
            _perfEnterSeconds = F("PerfEnterSeconds", 10f, 1f, 120f,
                "Seconds above PerfEnterMs to enter the reduced mode. Applies immediately.", "Segundos acima de PerfEnterMs para entrar no modo reduzido. Vale na hora.");
            _perfExitMs = F("PerfExitMs", 25f, 5f, 200f,
                "Average frame time (ms) below which, for PerfExitSeconds, the extra credit starts coming back. Must be below PerfEnterMs. Applies immediately.",
                "Tempo médio de frame (ms) abaixo do qual, por PerfExitSeconds, o crédito extra começa a voltar. Precisa ser menor que PerfEnterMs. Vale na hora.");
            _perfExitSeconds = F("PerfExitSeconds", 20f, 1f, 300f,
                "Seconds below PerfExitMs to leave the reduced mode. Applies immediately.", "Segundos abaixo de PerfExitMs para sair do modo reduzido. Vale na hora.");
            _perfRecovery = F("PerfRecoverySeconds", 30f, 1f, 300f,
                "Seconds for the extra credit to go from 0 back to 100% after the reduced mode. Applies immediately.",
                "Segundos para o crédito extra ir de 0 a 100% depois do modo reduzido. Vale na hora.");
            _swarmSeconds = F("SwarmPhaseSeconds", 45f, 0f, 600f,
                "Swarm phase: the director also uses cheap monsters (many small enemies). Each stage starts with it. 0 = off (director as in the game). Applies from the next run.",
                "Fase de enxame: o diretor também usa monstros baratos (muitos inimigos pequenos). Todo estágio começa nela. 0 = desliga (diretor como no jogo). Vale a partir da próxima run.");
            _heavySeconds = F("HeavyPhaseSeconds", 75f, 10f, 600f,
                "Heavy phase between swarms: director as in the game (expensive monsters and elites). Applies from the next run.",
                "Fase pesada entre os enxames: diretor como no jogo (monstros caros e elites). Vale a partir da próxima run.");
            _swarmWave = I("SwarmWaveSize", 10, 1, 30,
                "Monsters per wave during the swarm phase (game: 6). Applies from the next run.", "Monstros por onda na fase de enxame (jogo: 6). Vale a partir da próxima run.");
            _finalStage = I("FinalStage", 10, 5, 50,
                "Stage where the Primordial Teleporter opens the way to Commencement (multiple of 5; 5 = game). Before it, it leads to the next loop. Applies from the next run.",
                "Estágio em que o Teleportador Primordial abre o caminho para a Commencement (múltiplo de 5; 5 = jogo). Antes dele, leva ao próximo loop. Vale a partir da próxima run.");
            _blockObliteration = cfg.Bind("Tempest", "BlockObliterationUntilFinalStage", false,
                "Celestial Portal (Obliteration and A Moment, Whole) only appears from FinalStage on. Applies from the next run.",
                "Portal Celeste (Obliteração e Um Momento, Inteiro) só aparece a partir do FinalStage. Vale a partir da próxima run.");
            _blockVoidling = cfg.Bind("Tempest", "BlockVoidlingUntilFinalStage", false,
                "Deep Void portal (Voidling) only appears from FinalStage on; before it, the Void Locus portal leads to the next normal stage. Applies from the next run.",
                "Portal do Vazio Profundo (Voidling) só aparece a partir do FinalStage; antes dele, o portal do Void Locus leva ao próximo estágio normal. Vale a partir da próxima run.");
            _blockFalseSon = cfg.Bind("Tempest", "BlockFalseSonUntilFinalStage", false,
                "Path of the Colossus portal (False Son) only appears from FinalStage on. Applies from the next run.",
                "Portal do Caminho do Colosso (Filho Falso) só aparece a partir do FinalStage. Vale a partir da próxima run.");
            _blockSolus = cfg.Bind("Tempest", "BlockSolusUntilFinalStage", false,
                "Solus portals (Alloyed Collective) only appear from FinalStage on. Applies from the next run.",
                "Portais do Solus (Alloyed Collective) só aparecem a partir do FinalStage. Vale a partir da próxima run.");
            _blockChampRush = cfg.Bind("Tempest", "BlockChampRushUntilFinalStage", false,
                "Champ Rush portal only appears from FinalStage on. Applies from the next run.",
                "Portal do Champ Rush só aparece a partir do FinalStage. Vale a partir da próxima run.");
            // Parsed only at snapshot time by TempestRules.ParseSteps; the resulting array, not
            // this string, feeds the reduction for the rest of the run.
            _steps = cfg.Bind("Tempest", "DamageReductionSteps", "20,40,55,70,90,99",
                "Enemy damage reduction AND the same extra max health, in %, per stage cleared (1st value = stage 2; the last one repeats). Each value 0 to 99. Applies from the next stage.",
                "Redução de dano E o mesmo em vida máxima extra dos inimigos, em %, por estágio concluído (1º valor = estágio 2; o último se repete). Cada valor de 0 a 99. Vale a partir do próximo estágio.");
            _multiplierExponent = F("MultiplierReductionExponent", 0.5f, 0f, 2f,
                "With the item Multiplier on (x M), the damage that gets through the reduction is divided by M^this value (0.5 with x10: 20% becomes 75%). Also raises the extra max health. Stage 1 stays at 0; cap 99%. 0 = Multiplier doesn't change the reduction. The Multiplier value is read at each stage start. Applies from the next run.",
                "Com o Multiplicador de itens ligado (x M), o dano que passa pela redução é dividido por M^este valor (0,5 com x10: 20% vira 75%). Também aumenta a vida máxima extra. Estágio 1 continua 0; teto 99%. 0 = o Multiplicador não muda a redução. O valor do Multiplicador é lido no início de cada estágio. Vale a partir da próxima run.");
            _debug = cfg.Bind("Tempest", "DebugLog", false,
                "Validation log in LogOutput.log ([Tempest:debug]): stacks given to each enemy, health before/after the Tempest bonus, damage before/after the reduction, hits ignored by the protection and a director line every 10 s. Sampled (first 10 of each kind per stage, then 1 in 100). Applies immediately; keep it off for regular play.",
                "Log de validação no LogOutput.log ([Tempest:debug]): stacks dados a cada inimigo, vida antes/depois do bônus da Tormenta, dano antes/depois da redução, golpes ignorados pela proteção e uma linha do diretor a cada 10 s. Por amostragem (10 primeiros de cada tipo por estágio, depois 1 a cada 100). Vale na hora; deixe desligado no dia a dia.");
            // The flag is mirrored into a plain field so the per-hit paths read a bool. Toggling
            // it mid-run resets the sampling counters and resyncs BodyHooks, so the change takes
            // effect at once.
            _debugOn = _debug.Value;
            _debug.SettingChanged += (_, _) => { _debugOn = _debug.Value; ResetDebug(); log.LogInfo("[Tempest] DebugLog " + (_debugOn ? "ligado" : "desligado")); BodyHooks.Sync(); };

            // Only the five performance keys reconfigure the governor live; every other key is
            // read once in EnsureSnapshot, which is why they only apply from the next run.
            foreach (var k in new[] { _perfEnterMs, _perfEnterSeconds, _perfExitMs, _perfExitSeconds, _perfRecovery })
                k.Entry.SettingChanged += (_, _) => ConfigureGovernor();
            ConfigureGovernor();

            Loc.Add(FinalLockedToken,
                "<color=#a070e0>Tempest:</color> the Primordial Teleporter only opens on stage {0}. For now it leads to the next loop.",
                "<color=#a070e0>Tormenta:</color> o Teleportador Primordial só se abre no estágio {0}. Por enquanto ele leva ao próximo loop.");
        }

        /// <summary>
        /// Binds a float key under the Tempest section and keeps its range beside it; no range is
        /// given to Bind, so clamping is left to Read.
        /// </summary>
        FloatKey F(string key, float def, float min, float max, string en, string pt) => new()
        {
            Entry = Cfg.Bind("Tempest", key, def, en, pt),
            Default = def, Min = min, Max = max
        };

        IntKey I(string key, int def, int min, int max, string en, string pt) => new()
        {
            Entry = Cfg.Bind("Tempest", key, def, en, pt),
            Min = min, Max = max
        };

        /// <summary>
        /// Builds the three keys of one axis: PerMinute allows 0..1, PerStage 0..2 and Max
        /// 1..maxCap, so a curve's cap can't be configured below 1.
        /// </summary>
        FloatKey[] Curve(string axis, float perMinute, float perStage, float max, float maxCap,
                         string en, string pt) =>
        [
            F(axis + "PerMinute", perMinute, 0f, 1f,
                "Growth per minute of the run of " + en + ". Applies from the next run.",
                "Crescimento por minuto da run de " + pt + ". Vale a partir da próxima run."),
            F(axis + "PerStage", perStage, 0f, 2f,
                "Growth per stage cleared of " + en + " (continues in loops). Applies from the next run.",
                "Crescimento por estágio concluído de " + pt + " (continua nos loops). Vale a partir da próxima run."),
            F(axis + "Max", max, 1f, maxCap,
                "Cap of the " + en + " multiplier. Applies from the next run.",
                "Teto do multiplicador de " + pt + ". Vale a partir da próxima run.")
        ];

        /// <summary>
        /// Clamps the stored value through TempestRules and, when it was out of range, warns and
        /// writes the corrected value back to the entry. For the performance keys that write raises
        /// SettingChanged and calls ConfigureGovernor again, which stops there because the value is
        /// now in range.
        /// </summary>
        float Read(FloatKey k)
        {
            float v = TempestRules.Clamp(k.Entry.Value, k.Default, k.Min, k.Max, out bool bad);
            if (bad) { Log.LogWarning($"Tempest.{k.Entry.Definition.Key}={k.Entry.Value} fora de {k.Min}..{k.Max}; usando {v}."); k.Entry.Value = v; }
            return v;
        }

        int Read(IntKey k)
        {
            int v = TempestRules.Clamp(k.Entry.Value, k.Min, k.Max, out bool bad);
            if (bad) { Log.LogWarning($"Tempest.{k.Entry.Definition.Key}={k.Entry.Value} fora de {k.Min}..{k.Max}; usando {v}."); k.Entry.Value = v; }
            return v;
        }

        /// <summary>
        /// Index order matches Curve: per minute, per stage, cap.
        /// </summary>
        TempestCurve ReadCurve(FloatKey[] c) => new(Read(c[0]), Read(c[1]), Read(c[2]));

        /// <summary>
        /// Pushes the five performance thresholds into the governor; called from the constructor,
        /// on any change of those keys, and again at each run snapshot.
        /// </summary>
        void ConfigureGovernor() =>
            _governor.Configure(Read(_perfEnterMs), Read(_perfEnterSeconds),
                Read(_perfExitMs), Read(_perfExitSeconds), Read(_perfRecovery));

        #region lifecycle

        /// <summary>
        /// Registers every hook through Track and hands this instance to BodyHooks. Nothing here
        /// turns the difficulty on: _active is only decided later, by EnsureSnapshot.
        /// </summary>
        protected override void OnEnable()
        {
            Current = this;
            // A missing field only loses the hiding of the Commencement toggle; OnLunarActiveEnter
            // and OnSceneExitBegin still keep the destination locked.
            if (PreferredInteractabilityField == null)
                Log.LogWarning("[Tempest] LunarTeleporterBaseState.preferredInteractability não encontrado; a alternância do Teleportador Primordial fica visível (o destino continua travado).");
            Track("Stage.onStageStartGlobal", () => Stage.onStageStartGlobal += OnStageStart);
            Track("SceneManager.activeSceneChanged", () => SceneManager.activeSceneChanged += OnSceneChanged);
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnBodyStart);
            Track("CharacterMaster.onStartGlobal", () => CharacterMaster.onStartGlobal += OnMasterStart);
            Track("RoR2Application.onFixedUpdate", () => RoR2Application.onFixedUpdate += OnFixedUpdate);
            Track("LunarTeleporter.Active.OnEnter", () => On.EntityStates.LunarTeleporter.Active.OnEnter += OnLunarActiveEnter);
            Track("LunarTeleporterBaseState.FixedUpdate", () => On.EntityStates.LunarTeleporter.LunarTeleporterBaseState.FixedUpdate += OnLunarFixedUpdate);
            Track("SceneExitController.Begin", () => On.RoR2.SceneExitController.Begin += OnSceneExitBegin);
            Track("TeleporterInteraction.Start", () => On.RoR2.TeleporterInteraction.Start += OnTeleporterStart);
            Track("PortalSpawner.Start", () => On.RoR2.PortalSpawner.Start += OnPortalSpawnerStart);
            Track("PortalSpawner.AttemptSpawnPortalServer", () => On.RoR2.PortalSpawner.AttemptSpawnPortalServer += OnPortalAttempt);
            Track("VoidStageMissionController.OnBatteryActivated", () => On.RoR2.VoidStageMissionController.OnBatteryActivated += OnVoidBatteryActivated);
            Track("HealthComponent.TakeDamageProcess (IL)", () => IL.RoR2.HealthComponent.TakeDamageProcess += ILLensExecute);
            // The effect prefab is loaded asynchronously, once; until it arrives AfterDamage skips
            // the visual, since it checks _lensEffect before spawning it.
            if (!_lensEffect)
                LegacyResourcesAPI.LoadAsync<GameObject>("Prefabs/Effects/CritGlassesVoidExecuteEffect").Completed +=
                    h => _lensEffect = h.Result;
            Track("BodyHooks", () => { BodyHooks.Tempest = this; BodyHooks.Sync(); });
        }

        /// <summary>
        /// Removes the hooks OnEnable added and puts back the monster cap and director values.
        /// _active and HealthHook are always cleared, but BodyHooks and Current are only cleared if
        /// they still point at this instance.
        /// </summary>
        protected override void OnDisable()
        {
            Stage.onStageStartGlobal -= OnStageStart;
            SceneManager.activeSceneChanged -= OnSceneChanged;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            CharacterMaster.onStartGlobal -= OnMasterStart;
            RoR2Application.onFixedUpdate -= OnFixedUpdate;
            On.EntityStates.LunarTeleporter.Active.OnEnter -= OnLunarActiveEnter;
            On.EntityStates.LunarTeleporter.LunarTeleporterBaseState.FixedUpdate -= OnLunarFixedUpdate;
            On.RoR2.SceneExitController.Begin -= OnSceneExitBegin;
            On.RoR2.TeleporterInteraction.Start -= OnTeleporterStart;
            On.RoR2.PortalSpawner.Start -= OnPortalSpawnerStart;
            On.RoR2.PortalSpawner.AttemptSpawnPortalServer -= OnPortalAttempt;
            On.RoR2.VoidStageMissionController.OnBatteryActivated -= OnVoidBatteryActivated;
            IL.RoR2.HealthComponent.TakeDamageProcess -= ILLensExecute;
            RestoreAll();
            _active = false;
            HealthHook = false;
            if (BodyHooks.Tempest == this) BodyHooks.Tempest = null;
            BodyHooks.Sync();
            if (Current == this) Current = null;
        }

        /// <summary>Nova run: restaura o que foi aplicado e zera o estado.</summary>
        public override void ResetRunState()
        {
            // The previous stage summary is logged while its numbers still exist, then everything
            // applied is undone. Clearing _snapshotted lets the next hook that calls
            // EnsureSnapshot take a fresh snapshot, and _reductionStage of -1 forces
            // StageReduction to recompute.
            if (_active) LogStageSummary();
            RestoreAll();
            _snapshotted = false;
            _active = false;
            _settings = null;
            _reduction = 0f;
            _reductionStage = -1;
            HealthHook = false;
            _governor.Reset();
            ResetStage();
            BodyHooks.Sync();
        }

        /// <summary>Un-applies what was applied: no item ever gets removed.</summary>
        void RestoreAll()
        {
            RestoreDirectors();
            // _capSaved keeps a limit that was never saved from being written back. It is cleared
            // before the TeamDef lookup, so the saved state ends even if that lookup fails.
            if (!_capSaved) return;
            _capSaved = false;
            TeamDef team = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            if (team == null) return;
            // A mismatch means something changed the limit after EnsureSnapshot raised it; it is
            // reported, and the saved original is written back anyway.
            if (team.softCharacterLimit != _capacity)
                Log.LogWarning($"[Tempest] softCharacterLimit mudou durante a run ({_capacity} -> {team.softCharacterLimit}); outro mod? Restaurando {_origLimit}.");
            team.softCharacterLimit = _origLimit;
            Log.LogInfo($"[Tempest] teto de monstros restaurado para {_origLimit}");
        }

        /// <summary>
        /// Writes back the elite bias, skip flag and wave size recorded by State, for each director
        /// still alive, matched by instance ID. Records of destroyed directors are just dropped
        /// when the map is cleared.
        /// </summary>
        void RestoreDirectors()
        {
            if (_directors.Count == 0) return;
            List<CombatDirector> dirs = CombatDirector.instancesList;
            for (int i = 0; i < dirs.Count; i++)
            {
                CombatDirector d = dirs[i];
                if (d && _directors.TryGetValue(d.GetInstanceID(), out DirectorState s))
                {
                    d.eliteBias = s.EliteBias;
                    d.skipSpawnIfTooCheap = s.Skip;
                    d.maximumNumberToSpawnBeforeSkipping = s.MaxSpawns;
                }
            }
            _directors.Clear();
        }

        /// <summary>
        /// Clears per-stage state without writing any director values back; RestoreAll is the path
        /// that restores them. Clearing _protectedIds lets a master ID be protected anew on the
        /// next stage, and clearing _noticeSent and _lockLogged lets the teleporter notices fire
        /// once per stage.
        /// </summary>
        void ResetStage()
        {
            _directors.Clear();
            _protectedIds.Clear();
            _acc = _gate = _chargeSeconds = 0f;
            _noticeSent = _overCapWarned = _lockLogged = false;
            _sPeak = _sOverCap = _sSwitches = _sProtected = 0;
            _sCredit = 0d;
            _sGateClosed = _sDegraded = 0f;
            _lastSwarm = _lastCharged = false;
            ResetDebug();
        }

        void ResetDebug()
        {
            _dbgHealthBodies.Clear();
            _dbgSpawns = _dbgHits = _dbgRejected = _dbgHealth = _dbgLens = 0;
            _dbgNextTick = 0f;
        }

        /// <summary>
        /// Pre-increments the counter and lets through the first ten events, then only multiples of
        /// 100: n = 1..10 pass, 11..99 fail, then 100, 200 and so on pass.
        /// </summary>
        static bool Sample(ref int n) => ++n <= 10 || n % 100 == 0;

        #endregion

        #region per-run application

        /// <summary>
        /// Takes the per-run snapshot the first time a server hook needs it while a Run exists. It
        /// decides _active from the feature toggle and the lobby difficulty, then reads and clamps
        /// every run-scoped key into Settings. It also builds the blocked card set and raises the
        /// monster team's soft limit, so config changes after this wait for the next run.
        /// </summary>
        void EnsureSnapshot()
        {
            // _snapshotted is only set once a Run exists, so calls from the lobby or from clients
            // leave the snapshot to a later hook.
            if (_snapshotted || !NetworkServer.active) return;
            Run run = Run.instance;
            if (!run) return;
            _snapshotted = true;
            // A run without Tempest still counts as snapshotted, so later hooks return quickly
            // without rereading config. _settings stays null, which is why the paths below check
            // _active first.
            _active = Enabled && TempestDifficulty.IsSelected();
            if (!_active) return;

            var s = new Settings
            {
                Protection = Read(_protection),
                CapacityBase = Read(_capBase),
                CapacityPerPlayer = Read(_capPerPlayer),
                CapacityMax = Read(_capMax),
                Headroom = Read(_headroom),
                RampSeconds = Read(_ramp),
                CreditPerSecond = Read(_creditPerSecond),
                Spawn = ReadCurve(_spawn),
                Health = ReadCurve(_health),
                Damage = ReadCurve(_damage),
                Elite = ReadCurve(_elite),
                PressureStart = Read(_pressureStart),
                PressurePerMinute = Read(_pressurePerMinute),
                PressureMax = Read(_pressureMax),
                SwarmSeconds = Read(_swarmSeconds),
                HeavySeconds = Read(_heavySeconds),
                SwarmWaveSize = Read(_swarmWave),
                MultiplierExponent = Read(_multiplierExponent),
                LivesNormal = Read(_livesNormal),
                LivesElite = Read(_livesElite)
            };
            // FinalStage is clamped first, then snapped by TempestRules to a multiple of 5; a
            // corrected value is written back to the config so the warning does not repeat next
            // run.
            int finalStage = TempestRules.SanitizeFinalStage(Read(_finalStage), out bool finalBad);
            if (finalBad) { Log.LogWarning($"Tempest.FinalStage={_finalStage.Entry.Value} não é múltiplo de 5; usando {finalStage}."); _finalStage.Entry.Value = finalStage; }
            s.FinalStage = finalStage;
            // The corrected array is only logged, not written back, so the raw string stays as
            // typed and is parsed again each run.
            s.Steps = TempestRules.ParseSteps(_steps.Value, out bool stepsBad);
            if (stepsBad) Log.LogWarning("Tempest.DamageReductionSteps=\"" + _steps.Value + "\" corrigido para \"" + string.Join(",", s.Steps) + "\" (0..99, sem diminuir).");
            if (s.CapacityMax < s.CapacityBase)
                Log.LogWarning($"Tempest.CapacityMax={s.CapacityMax} menor que CapacityBase={s.CapacityBase}; o teto vale.");
            _settings = s;

            // bloqueios por card
            _blockedCards.Clear();
            _blockMs = _blockObliteration.Value;
            // The Celestial Portal uses a separate flag because it is turned off on the teleporter
            // in OnTeleporterStart; the other portals are matched by spawn card name in
            // PortalBlocked.
            if (_blockVoidling.Value) _blockedCards.UnionWith(VoidlingCards);
            if (_blockFalseSon.Value) _blockedCards.UnionWith(FalseSonCards);
            if (_blockSolus.Value) _blockedCards.UnionWith(SolusCards);
            if (_blockChampRush.Value) _blockedCards.UnionWith(ChampRushCards);
            // Looked up each run; OnMasterStart compares against it so Void Infestors get no extra
            // lives.
            _infestorIndex = MasterCatalog.FindMasterIndex("VoidInfestorMaster");

            // Read once per run and floored at 1, so the capacity and the credit formula never see
            // zero players.
            _players = Math.Max(1, run.participatingPlayerCount);
            _capacity = TempestRules.Capacity(_players, s.CapacityBase, s.CapacityPerPlayer, s.CapacityMax);
            TeamDef team = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            // The original limit is saved only once, guarded by _capSaved, so a repeated call
            // cannot save Tempest's own raised limit as the original.
            if (team != null && !_capSaved)
            {
                _origLimit = team.softCharacterLimit;
                _capSaved = true;
                team.softCharacterLimit = _capacity;
            }
            // The governor gets the current thresholds and a fresh state, so its state does not
            // carry over from the previous run.
            ConfigureGovernor();
            _governor.Reset();

            Log.LogInfo($"[Tempest] run da Tormenta: {_players} jogador(es) de referência, teto de monstros {_origLimit} -> {_capacity}, " +
                $"proteção {s.Protection:0.#} s, crédito {s.CreditPerSecond:0.##}/s, enxame {s.SwarmSeconds:0}/{s.HeavySeconds:0} s (onda {s.SwarmWaveSize}), " +
                $"redução [{string.Join(",", s.Steps)}]%, final no estágio {s.FinalStage}, finais bloqueados: " +
                (_blockMs ? "Obliteração " : "") + string.Join(" ", _blockedCards));
        }

        /// <summary>Congela a redução (e o Multiplicador lido) uma vez por estágio.</summary>
        float StageReduction(Run run)
        {
            if (!_active || _settings == null) return 0f;
            // _reductionStage starts at -1 and goes back to -1 on each run reset, so the first
            // call in a run always computes. After that the value changes only with
            // stageClearCount, and the Multiplier value read here is kept for the whole stage.
            if (_reductionStage != run.stageClearCount)
            {
                _reductionStage = run.stageClearCount;
                _reductionMultiplier = MultiplierFeature.ActiveValue;
                _reduction = TempestRules.Reduction(_reductionStage, _settings.Steps, _reductionMultiplier, _settings.MultiplierExponent);
            }
            return _reduction;
        }

        /// <summary>
        /// True while a Tempest run is active, settings exist and TempestRules still reports the
        /// cleared-stage count as before FinalStage. Every teleporter and portal lock in this class
        /// checks it.
        /// </summary>
        bool FinalLockedNow()
        {
            Run run = Run.instance;
            return _active && _settings != null && run && TempestRules.FinalLocked(run.stageClearCount, _settings.FinalStage);
        }

        void OnSceneChanged(Scene from, Scene to)
        {
            try
            {
                // Scene changes in the lobby or in a non-Tempest run do nothing; in a Tempest run
                // the finished stage is summarized before its counters are cleared.
                if (!_active) return;   // lobby
                LogStageSummary();
                ResetStage();
            }
            catch (Exception e) { Fail(e); }
        }

        void OnStageStart(Stage stage)
        {
            try
            {
                // Set before the server check so clients also know whether the Vigor max health
                // item is in play; it needs the item registered as well as the difficulty
                // selected.
                HealthHook = Enabled && TempestHealthItem.Index != ItemIndex.None && TempestDifficulty.IsSelected();
                if (NetworkServer.active)
                {
                    // Stage start is one of the places the snapshot can happen, and StageReduction
                    // runs here so the reduction for the new stage is frozen as soon as the stage
                    // starts.
                    EnsureSnapshot();
                    if (_active)
                    {
                        Run run = Run.instance;
                        float reduction = StageReduction(run);
                        Log.LogInfo($"[Tempest] estágio {run.stageClearCount + 1} ({(stage && stage.sceneDef ? stage.sceneDef.cachedName : "?")}): " +
                            $"redução de dano e vida +{reduction * 100f:0.#}% (Multiplicador x{_reductionMultiplier}), " +
                            $"final {(FinalLockedNow() ? "fechado" : "aberto")}");
                    }
                }
                BodyHooks.Sync();
            }
            catch (Exception e) { Fail(e); }
        }

        void LogStageSummary()
        {
            // Stages with no monster counted and nobody protected produce no line.
            if (_sPeak == 0 && _sProtected == 0) return;
            Log.LogInfo($"[Tempest] resumo do estágio: pico {_sPeak}/{_capacity} monstros, teto excedido {_sOverCap}x, {_sProtected} protegidos, " +
                $"crédito extra {_sCredit:0}, portão fechado {_sGateClosed:0} s, degradado {_sDegraded:0} s, {_sSwitches} trocas de fase");
        }

        #endregion

        #region invulnerability

        /// <summary>
        /// Gives new enemy bodies a timed invulnerability made of two buffs: HiddenRejectAllDamage,
        /// which ReduceDamage turns into a rejected hit, and Immune. The enemy is keyed by its
        /// master when it has one, so a body rebuilt by a revive is seen as the same enemy.
        /// </summary>
        void OnBodyStart(CharacterBody body)
        {
            try
            {
                if (!NetworkServer.active || !body) return;
                EnsureSnapshot();
                if (!_active || _settings.Protection <= 0f || !IsEnemy(body)) return;

                CharacterMaster master = body.master;
                int key = master ? master.GetInstanceID() : body.GetInstanceID();
                int consumed = master && master.inventory
                    ? master.inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLifeConsumed) : 0;
                // The stored value is the ExtraLifeConsumed count at the last protection. A fresh
                // enemy stores 0. After one revive the count is 1, which is above 0, so it is
                // protected again and 1 is stored. Another body start with the count still 1 is
                // skipped.
                if (_protectedIds.TryGetValue(key, out int seen) && seen >= consumed) return;   // já protegido nesta vida
                _protectedIds[key] = consumed;
                body.AddTimedBuff(DLC2Content.Buffs.HiddenRejectAllDamage, _settings.Protection);
                body.AddTimedBuff(RoR2Content.Buffs.Immune, _settings.Protection);
                _sProtected++;
                if (_debugOn && (_sProtected <= 10 || _sProtected % 100 == 0))
                    Log.LogInfo($"[Tempest:debug] proteção #{_sProtected}: {body.name} invulnerável por {_settings.Protection:0.#} s");
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// A body counts as an enemy when it is on the Monster, Void or Lunar team, no player
        /// controls it, and its master is not the wisp soul. A body without a master passes.
        /// </summary>
        static bool IsEnemy(CharacterBody body)
        {
            TeamComponent tc = body.teamComponent;
            if (!tc) return false;
            TeamIndex team = tc.teamIndex;
            if (team != TeamIndex.Monster && team != TeamIndex.Void && team != TeamIndex.Lunar) return false;
            if (body.isPlayerControlled) return false;
            CharacterMaster master = body.master;
            return !master || !IsSoul(master);
        }

        /// <summary>
        /// Compares master indices with the wisp soul prefab from GlobalEventManager's common
        /// assets; returns false when that prefab is not available.
        /// </summary>
        static bool IsSoul(CharacterMaster master)
        {
            CharacterMaster prefab = GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent;
            return prefab && master.masterIndex == prefab.masterIndex;
        }
        #endregion

        #region per-spawn stacks
        /// <summary>
        /// Gives each new enemy master its run stacks once, at master start, as permanent items.
        /// Health and damage come from the curves, Vigor from the stage reduction, and Dio's Best
        /// Friend from boss and elite status. Player masters, teams other than Monster, Lunar and
        /// Void, and the wisp soul are skipped.
        /// </summary>
        void OnMasterStart(CharacterMaster master)
        {
            try
            {
                if (!NetworkServer.active || !master) return;
                EnsureSnapshot();
                if (!_active || master.playerCharacterMasterController) return;
                TeamIndex team = master.teamIndex;
                if (team != TeamIndex.Monster && team != TeamIndex.Lunar && team != TeamIndex.Void) return;
                if (IsSoul(master)) return;

                Inventory inv = master.inventory;
                if (!inv) return;
                Run run = Run.instance;
                // Curves are evaluated at run-stopwatch minutes and the cleared-stage count; 6 min
                // 30 s gives t = 6.5.
                float t = run.GetRunStopwatch() / 60f;
                int stage = run.stageClearCount;
                // On stage 1 (no stage cleared) the Multiplier does not scale health and damage,
                // matching the zero reduction of that stage.
                float factor = stage > 0
                    ? TempestRules.MultiplierFactor(MultiplierFeature.ActiveValue, _settings.MultiplierExponent) : 1f;
                int hp = TempestRules.BoostStacks(_settings.Health.Evaluate(t, stage) * factor);
                int dmg = TempestRules.BoostStacks(_settings.Damage.Evaluate(t, stage) * factor);
                // Minions with an owner master, masters that kill themselves on a timer and Void
                // Infestors get no lives. All others get TempestRules.ExtraLives from the boss and
                // elite checks and the two configured counts.
                int lives = master.minionOwnership && master.minionOwnership.ownerMaster
                    || master.GetComponent<MasterSuicideOnTimer>()
                    || master.masterIndex == _infestorIndex
                    ? 0 : TempestRules.ExtraLives(IsBoss(master), IsElite(inv), _settings.LivesNormal, _settings.LivesElite);
                // Vigor stacks follow the same frozen reduction that ReduceDamage applies, so a
                // stage that cuts incoming damage also adds max health. Without a registered Vigor
                // item this part is skipped.
                int extraMax = TempestRules.HealthStacks(StageReduction(run));   // mesma % de HP máximo a mais (Vigor)
                if (hp > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, hp);
                if (dmg > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmg);
                ItemIndex vigor = TempestHealthItem.Index;
                if (extraMax > 0 && vigor != ItemIndex.None) inv.GiveItemPermanent(vigor, extraMax);
                if (lives > 0) inv.GiveItemPermanent(RoR2Content.Items.ExtraLife, lives);
                if (_debugOn && Sample(ref _dbgSpawns))
                    Log.LogInfo($"[Tempest:debug] spawn #{_dbgSpawns} {master.name} (estágio {stage + 1}, {t:0.0} min): " +
                        $"BoostHp +{hp} (+{hp * 10}% vida), BoostDamage +{dmg} (+{dmg * 10}% dano), Vigor +{extraMax} (+{extraMax}% vida, redução {extraMax}%), " +
                        $"Dio's +{lives} | no inventário: BoostHp {inv.GetItemCountPermanent(RoR2Content.Items.BoostHp)}, " +
                        $"BoostDamage {inv.GetItemCountPermanent(RoR2Content.Items.BoostDamage)}, " +
                        $"Vigor {(vigor != ItemIndex.None ? inv.GetItemCountPermanent(vigor) : 0)}");
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Counts as a boss when the master is flagged as one or its body prefab is a champion, so
        /// champions spawned outside boss events count too.
        /// </summary>
        static bool IsBoss(CharacterMaster master)
        {
            if (master.isBoss) return true;
            CharacterBody body = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            return body && body.isChampion;
        }

        /// <summary>
        /// Elite status is read from the current equipment: an elite aspect is equipment whose
        /// passive buff is marked elite.
        /// </summary>
        static bool IsElite(Inventory inv)
        {
            EquipmentDef eq = EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex);
            return eq && eq.passiveBuffDef && eq.passiveBuffDef.isElite;
        }
        #endregion

        #region per-hit damage reduction
        /// <summary>
        /// Edits damageInfo in place, so it only has effect if it runs before the damage is
        /// applied. _lensCount is cleared first, so a count left from an earlier hit cannot carry
        /// into this one.
        /// </summary>
        internal void ReduceDamage(HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                if (!_active) return;
                _lensCount = 0;
                if (!self || damageInfo == null || damageInfo.damage <= 0f) return;
                CharacterBody body = self.body;
                if (!body || !IsEnemy(body)) return;
                // While the spawn buff from OnBodyStart lasts, the hit is marked rejected instead
                // of reduced.
                if (body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage))
                {
                    damageInfo.rejected = true;
                    if (_debugOn && Sample(ref _dbgRejected))
                        Log.LogInfo($"[Tempest:debug] golpe #{_dbgRejected} ignorado pela proteção: {body.name} ({damageInfo.damage:0.#} de dano de {(damageInfo.attacker ? damageInfo.attacker.name : "?")})");
                    return;
                }
                // Uses the cached _reduction, which is 0 on stage 1, so those hits pass untouched.
                // With 0.55, a 100-damage hit becomes 100 × 0.45 = 45.
                if (_reduction <= 0f) return;   // estágio 1
                float before = damageInfo.damage;
                damageInfo.damage *= 1f - _reduction;
                if (_debugOn && Sample(ref _dbgHits))
                    Log.LogInfo($"[Tempest:debug] golpe #{_dbgHits} em {body.name}: {before:0.#} -> {damageInfo.damage:0.#} " +
                        $"(redução {_reduction * 100f:0}%, vida {self.health:0}/{body.maxHealth:0}, de {(damageInfo.attacker ? damageInfo.attacker.name : "?")})");
            }
            catch (Exception e) { Fail(e); }
        }

        // IL em TakeDamageProcess: a execução das Lentes do jogo fica desligada e a contagem vai para o pós-dano (AfterDamage).
        const float LensHealthCut = 0.9f;
        /// <summary>
        /// Lens copies captured by LensCount during the current hit and consumed by AfterDamage;
        /// ReduceDamage, LensCount and AfterDamage share it for one hit at a time.
        /// </summary>
        int _lensCount;
        int _dbgLens;
        GameObject _lensEffect;

        /// <summary>
        /// Finds the read of the CritGlassesVoid item count in TakeDamageProcess and routes that
        /// count through LensCount. If either match fails the method is left unpatched and the
        /// game's own execute stays in place.
        /// </summary>
        void ILLensExecute(ILContext il)
        {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(x => x.MatchLdsfld(typeof(RoR2.DLC1Content.Items), nameof(RoR2.DLC1Content.Items.CritGlassesVoid))) ||
                !c.TryGotoNext(MoveType.After, x => x.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective))))
            {
                Log.LogError("[Tempest] Lentes do Vidente Perdido: leitura do item no TakeDamageProcess não encontrada; IL hook não aplicado (as Lentes executam como no jogo).");
                return;
            }
            // The delegate takes the int that GetItemCountEffective left on the stack and puts its
            // own return value there.
            c.EmitDelegate<Func<int, int>>(LensCount);
        }

        /// <summary>
        /// In a Tempest run the game's execute check sees 0 copies while the real count is kept for
        /// AfterDamage; outside one the count passes through unchanged.
        /// </summary>
        int LensCount(int count)
        {
            if (!_active) return count;
            _lensCount = count;
            return 0;
        }

        /// <summary>
        /// Replaces the Lens instant kill with a cut of 90% of current health and shield, rolled
        /// after damage. The chance is copies × 0.5 × procCoefficient percent, rolled with the
        /// attacker's master: 2 copies at proc 1.0 give a 1% chance. The count is cleared before
        /// anything else, so one hit uses it at most once.
        /// </summary>
        internal void AfterDamage(HealthComponent self, DamageInfo damageInfo)
        {
            int count = _lensCount;
            _lensCount = 0;
            if (count <= 0) return;
            try
            {
                if (!self || !self.alive || damageInfo.rejected) return;
                CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                if (!Util.CheckRoll(count * 0.5f * damageInfo.procCoefficient, attacker ? attacker.master : null)) return;

                float before = self.health;
                // With 1000 health, 1000 × 0.1 = 100 remains; with 5 health the 0.5 result is
                // raised to 1, so this path alone cannot kill. The Network setters are used so the
                // new values reach clients.
                self.Networkhealth = Mathf.Max(1f, before * (1f - LensHealthCut));
                if (self.shield > 0f) self.Networkshield = self.shield * (1f - LensHealthCut);
                CharacterBody body = self.body;
                if (_lensEffect && body)
                    EffectManager.SpawnEffect(_lensEffect, new EffectData { origin = body.corePosition, scale = body.radius }, true);
                if (_debugOn && Sample(ref _dbgLens))
                    Log.LogInfo($"[Tempest:debug] Lentes #{_dbgLens} ({count} cópia(s)) em {(body ? body.name : "?")}: vida {before:0} -> {self.health:0}");
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Logs one sampled health recalculation per body. before is the max health passed in, and
        /// the printed factor counts each Vigor stack as 1%: 55 stacks print x1.55.
        /// </summary>
        internal void LogHealth(CharacterBody body, float before, int stacks)
        {
            if (!_debugOn || !body || !_dbgHealthBodies.Add(body.GetInstanceID()) || !Sample(ref _dbgHealth)) return;
            Log.LogInfo($"[Tempest:debug] vida #{_dbgHealth} {body.name}: {before:0} -> {body.maxHealth:0} (Vigor {stacks} = x{1f + stacks / 100f:0.00}, " +
                $"BoostHp {(body.inventory ? body.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp) : 0)}, nível {body.level:0}, " +
                (NetworkServer.active ? "host" : "cliente") + ")");
        }

        #endregion

        #region governor and spawn credit

        #region credit and pressure
        /// <summary>
        /// Batches fixed steps in _acc and calls Tick about once per second with the whole sum as
        /// dt; 50 steps of 0.02 s give a dt of about 1.0.
        /// </summary>
        void OnFixedUpdate()
        {
            if (!_active || !NetworkServer.active) return;
            _acc += Time.fixedDeltaTime;
            if (_acc < 1f) return;
            float dt = _acc;
            _acc = 0f;
            try { Tick(dt); }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Per-second director pass. It reads the teleporter state, time in stage and alive
        /// monsters, updates the governor and the capacity gate, and evaluates the curves. It then
        /// writes elite bias to every monster director, but extra credit and phase settings only to
        /// the main ones. Nothing runs while the run stopwatch is paused.
        /// </summary>
        void Tick(float dt)
        {
            Run run = Run.instance;
            Stage stage = Stage.instance;
            if (!run || !stage || run.isRunStopwatchPaused) return;

            TeleporterInteraction tp = TeleporterInteraction.instance;
            bool charging = tp && tp.isCharging;
            bool charged = tp && tp.isCharged;
            // Charge time is summed so stay pressure can leave it out: pressure is measured on
            // timeInStage minus this total.
            if (charging) _chargeSeconds += dt;
            float timeInStage = stage.entryTime.timeSince;
            float minutes = run.GetRunStopwatch() / 60f;
            int stageCount = run.stageClearCount;

            // Only the Monster team is counted against the cap, although Void and Lunar enemies
            // get the other Tempest effects.
            _alive = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count;
            if (_governor.Update(Diag.FrameMsAvg, dt))
                Log.LogInfo($"[Tempest] desempenho: {_governor.State} (frame médio {Diag.FrameMsAvg:0.0} ms, {_alive} monstros)");
            float perf = _governor.Level;
            if (perf < 1f) _sDegraded += dt;
            if (_alive > _sPeak) _sPeak = _alive;
            // Going over the cap is counted every tick and warned about once per stage; no monster
            // is removed.
            if (_alive > _capacity)
            {
                _sOverCap++;
                if (!_overCapWarned)
                {
                    _overCapWarned = true;
                    Log.LogWarning($"[Tempest] {_alive} monstros acima do teto {_capacity} (chefe/evento ou outro mod); nada é removido. Pico: {Diag.MonsterBreakdown(6)}");
                }
            }

            // The gate carries over between ticks, so TempestRules can bring it back over
            // RampSeconds after slots free up instead of jumping; ticks with the gate at 0 add to
            // the closed-time stat.
            _gate = TempestRules.Gate(_gate, _capacity, _alive, _settings.Headroom, _settings.RampSeconds, dt);
            if (_gate <= 0f) _sGateClosed += dt;
            // Once the teleporter is charged the pressure is 0, and the extra credit below is 0
            // too, so no extra hordes follow a finished teleporter event.
            _lastPressure = charged ? 0f : TempestRules.Pressure(timeInStage - _chargeSeconds,
                _settings.PressureStart, _settings.PressurePerMinute, _settings.PressureMax);
            _lastSpawn = _settings.Spawn.Evaluate(minutes, stageCount);
            _lastHealth = _settings.Health.Evaluate(minutes, stageCount);
            _lastDamage = _settings.Damage.Evaluate(minutes, stageCount);
            _lastElite = _settings.Elite.Evaluate(minutes, stageCount);
            _lastCharged = charged;
            // Extra credit per second combines the base rate, the game's compensated difficulty
            // coefficient, the player count, the spawn curve plus pressure, the gate and the
            // governor level, then is scaled by dt.
            float extra = charged ? 0f
                : TempestRules.Credit(_settings.CreditPerSecond, run.compensatedDifficultyCoefficient,
                    _players, _lastSpawn + _lastPressure, _gate, perf) * dt;
            // The swarm phase needs the teleporter not charged and the governor at full level;
            // while performance is degraded the directors stay in the heavy phase.
            bool swarm = !charged && perf >= 1f && TempestRules.IsSwarm(timeInStage, _settings.SwarmSeconds, _settings.HeavySeconds);
            if (swarm != _lastSwarm) { _lastSwarm = swarm; _sSwitches++; }
            float eliteBias = TempestRules.EliteBias(_lastElite);

            List<CombatDirector> dirs = CombatDirector.instancesList;
            for (int i = 0; i < dirs.Count; i++)
            {
                CombatDirector d = dirs[i];
                if (!d || d.teamIndex != TeamIndex.Monster) continue;
                DirectorState s = State(d, tp);
                // Elite bias is always set from the saved original times the curve factor, so
                // repeated ticks do not compound it; this reaches all monster directors, main or
                // not.
                d.eliteBias = s.EliteBias * eliteBias;
                if (!s.Main) continue;
                // Credit goes only to enabled main directors, and _sCredit totals what was handed
                // out for the stage summary.
                if (extra > 0f && d.enabled) { d.monsterCredit += extra; _sCredit += extra; }
                if (s.Swarm != swarm)
                {
                    s.Swarm = swarm;
                    // Phase settings are written only on a change: swarm turns off
                    // skipSpawnIfTooCheap and sets the wave size, heavy puts the director's own
                    // values back.
                    d.skipSpawnIfTooCheap = !swarm && s.Skip;
                    d.maximumNumberToSpawnBeforeSkipping = swarm ? _settings.SwarmWaveSize : s.MaxSpawns;
                    if (Cfg.VerboseLogging || _debugOn) Log.LogInfo($"[Tempest:debug] {d.name}: fase {(swarm ? "enxame" : "pesada")}");
                }
            }

            // One debug line every 10 s of stage time; _dbgNextTick starts at 0, so the first tick
            // of a stage logs.
            if (_debugOn && timeInStage >= _dbgNextTick)
            {
                _dbgNextTick = timeInStage + 10f;
                Log.LogInfo($"[Tempest:debug] diretor t={timeInStage:0}s: monstros {_alive}/{_capacity}, portão {_gate:0.00}, desempenho {_governor.State} {perf:0.00} (frame {Diag.FrameMsAvg:0.0} ms), " +
                    $"crédito extra {extra / dt:0.00}/s (total {_sCredit:0}), fase {(swarm ? "enxame" : "pesada")}, " +
                    $"spawn x{_lastSpawn:0.00} + pressão {_lastPressure:0.00}, vida x{_lastHealth:0.00}, dano x{_lastDamage:0.00}, elite x{_lastElite:0.00} (eliteBias {eliteBias:0.00}), " +
                    $"redução {_reduction * 100f:0}%, carga {(charging ? "sim" : (charged ? "concluída" : "não"))}");
            }
        }

        /// <summary>
        /// Records a director's original elite bias, skip flag and wave size the first time Tick
        /// sees it. It also decides once whether the director is main: Directors.IsMainMonster
        /// accepts it and it is not the teleporter's bonus or boss director. Later calls return the
        /// same record, so the originals are never replaced by Tempest's values.
        /// </summary>
        DirectorState State(CombatDirector d, TeleporterInteraction tp)
        {
            int key = d.GetInstanceID();
            if (_directors.TryGetValue(key, out DirectorState s)) return s;
            s = new DirectorState
            {
                EliteBias = d.eliteBias,
                Skip = d.skipSpawnIfTooCheap,
                MaxSpawns = d.maximumNumberToSpawnBeforeSkipping,
                Main = Directors.IsMainMonster(d)
                    && (!tp || (d != tp.bonusDirector && d != tp.bossDirector))
            };
            _directors[key] = s;
            return s;
        }

        /// <summary>
        /// Swarm holds the phase last written to that director, starting false (heavy), so Tick
        /// writes settings only when the phase differs.
        /// </summary>
        sealed class DirectorState
        {
            public float EliteBias;
            public bool Skip;
            public int MaxSpawns;
            public bool Main;
            public bool Swarm;
        }

        /// <summary>
        /// Run-wide snapshot of the clamped config; null until EnsureSnapshot runs in a Tempest
        /// run, and again after ResetRunState.
        /// </summary>
        sealed class Settings
        {
            public float Protection;
            public float CreditPerSecond;
            public float RampSeconds;
            public float PressureStart;
            public float PressurePerMinute;
            public float PressureMax;
            public float SwarmSeconds;
            public float HeavySeconds;
            public float MultiplierExponent;
            public int CapacityBase;
            public int CapacityPerPlayer;
            public int CapacityMax;
            public int Headroom;
            public int SwarmWaveSize;
            public int FinalStage;
            public int LivesNormal;
            public int LivesElite;
            public TempestCurve Spawn;
            public TempestCurve Health;
            public TempestCurve Damage;
            public TempestCurve Elite;
            public int[] Steps;
        }

        // por run
        bool _snapshotted, _active, _blockMs;
        /// <summary>
        /// _reductionMultiplier starts at 1 only for the stage log; _reductionStage of -1 means no
        /// stage has been computed yet.
        /// </summary>
        int _players, _capacity, _origLimit, _reductionMultiplier = 1, _reductionStage = -1;
        bool _capSaved;
        float _reduction;
        Settings _settings;
        readonly OverloadGovernor _governor = new();
        /// <summary>
        /// Master (or body) instance ID mapped to the ExtraLifeConsumed count at its last
        /// protection.
        /// </summary>
        readonly Dictionary<int, int> _protectedIds = new();
        /// <summary>
        /// Spawn card names blocked until FinalStage, refilled at each snapshot from the four block
        /// toggles.
        /// </summary>
        readonly HashSet<string> _blockedCards = new();
        /// <summary>
        /// Per-stage director records from State, keyed by instance ID.
        /// </summary>
        readonly Dictionary<int, DirectorState> _directors = new();

        // live
        float _acc;
        /// <summary>
        /// _gate is the credit scale from TempestRules.Gate, where 0 means closed; _chargeSeconds
        /// is the teleporter charge time in this stage.
        /// </summary>
        float _gate, _chargeSeconds;
        bool _noticeSent, _overCapWarned, _lockLogged;
        int _alive;
        int _sPeak, _sOverCap, _sSwitches, _sProtected;
        double _sCredit;
        float _sGateClosed, _sDegraded;

        /// <summary>
        /// Last values computed by Tick, kept for the debug line and AppendSummary; they hold
        /// neutral values until the first tick.
        /// </summary>
        float _lastSpawn = 1f, _lastPressure, _lastHealth = 1f, _lastDamage = 1f, _lastElite = 1f;   // diagnóstico
        bool _lastSwarm;
        bool _lastCharged;

        #endregion
        #endregion

        #region final-stage gating (Teleportador Primordial)

        /// <summary>
        /// After the game enters the Active state, a locked run sends the Primordial Teleporter
        /// straight back to Idle, so before FinalStage it does not stay active; the lock is logged
        /// once per stage.
        /// </summary>
        void OnLunarActiveEnter(On.EntityStates.LunarTeleporter.Active.orig_OnEnter orig, Active self)
        {
            orig.Invoke(self);
            try
            {
                if (!NetworkServer.active || !FinalLockedNow()) return;
                self.outer.SetNextState(new Idle());
                if (!_lockLogged)
                {
                    _lockLogged = true;
                    Log.LogInfo($"[Tempest] Teleportador Primordial preso no próximo loop até o estágio {_settings.FinalStage}");
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Runs before the game's FixedUpdate, so that update already sees the forced Disabled
        /// interactability; the notice is broadcast once per stage.
        /// </summary>
        void OnLunarFixedUpdate(On.EntityStates.LunarTeleporter.LunarTeleporterBaseState.orig_FixedUpdate orig,
                                LunarTeleporterBaseState self)
        {
            try
            {
                if (NetworkServer.active && FinalLockedNow())
                {
                    // Written through reflection on every fixed step while locked; when the field
                    // was not found the null-conditional call does nothing.
                    PreferredInteractabilityField?.SetValue(self, DisabledBoxed);   // esconde a alternância para a Commencement
                    if (!_noticeSent)
                    {
                        _noticeSent = true;
                        Loc.Broadcast(FinalLockedToken, _settings.FinalStage.ToString());
                    }
                }
            }
            catch (Exception e) { Fail(e); }
            orig.Invoke(self);
        }

        /// <summary>
        /// Only the main teleporter's exit is checked, and only while locked. If it was switched
        /// off the run's next stage scene, it is switched back before the game's Begin runs.
        /// </summary>
        void OnSceneExitBegin(On.RoR2.SceneExitController.orig_Begin orig, SceneExitController self)
        {
            try
            {
                bool mine = NetworkServer.active && self
                            && TeleporterInteraction.instance && TeleporterInteraction.instance.sceneExitController == self
                            && !self.useRunNextStageScene && FinalLockedNow();
                if (mine)
                {
                    self.useRunNextStageScene = true;
                    Log.LogWarning("[Tempest] destino do teleportador mudado para a Commencement antes do FinalStage (outro mod?); voltando para o próximo estágio.");
                }
            }
            catch (Exception e) { Fail(e); }
            orig.Invoke(self);
        }
        #endregion

        #region portals

        /// <summary>
        /// The Celestial Portal flag is cleared after the game's Start has set it, so the
        /// teleporter does not try that portal before FinalStage. EnsureSnapshot runs first so
        /// _blockMs is known even if no earlier hook took the snapshot.
        /// </summary>
        void OnTeleporterStart(On.RoR2.TeleporterInteraction.orig_Start orig, TeleporterInteraction self)
        {
            orig.Invoke(self);
            try
            {
                if (!NetworkServer.active || !self) return;
                EnsureSnapshot();
                if (_blockMs && self.shouldAttemptToSpawnMSPortal && FinalLockedNow())
                {
                    self.shouldAttemptToSpawnMSPortal = false;
                    Log.LogInfo($"[Tempest] Portal Celeste bloqueado até o estágio {_settings.FinalStage}");
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Cancels a blocked portal right after its spawner starts; WillSpawn is only ever cleared
        /// here, never set.
        /// </summary>
        void OnPortalSpawnerStart(On.RoR2.PortalSpawner.orig_Start orig, PortalSpawner self)
        {
            orig.Invoke(self);
            try
            {
                if (self && self.WillSpawn && PortalBlocked(self))
                {
                    self.WillSpawn = false;
                    Log.LogInfo($"[Tempest] portal {self.PortalSpawnCard.name} bloqueado até o estágio {_settings.FinalStage}");
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Checked again at each spawn attempt, before the game's attempt runs, so a WillSpawn
        /// turned back on later is cleared again.
        /// </summary>
        bool OnPortalAttempt(On.RoR2.PortalSpawner.orig_AttemptSpawnPortalServer orig, PortalSpawner self)
        {
            try { if (self && PortalBlocked(self)) self.WillSpawn = false; }
            catch (Exception e) { Fail(e); }
            return orig.Invoke(self);
        }

        /// <summary>Com todas as baterias ligadas, o portal para o Voidling passa a levar ao próximo estágio normal.</summary>
        void OnVoidBatteryActivated(On.RoR2.VoidStageMissionController.orig_OnBatteryActivated orig, VoidStageMissionController self)
        {
            orig.Invoke(self);
            try
            {
                if (!NetworkServer.active || !self) return;
                // Acts only when the last battery is activated, and only if the Voidling block is
                // on, the run is locked and the run has a next stage scene to send players to.
                if (self.numBatteriesActivated < self.numBatteriesSpawned) return;
                EnsureSnapshot();
                if (!_blockedCards.Contains(VoidlingCards[0]) || !FinalLockedNow() || !Run.instance.nextStageScene) return;
                SceneExitController[] exits = UnityEngine.Object.FindObjectsOfType<SceneExitController>();
                for (int i = 0; i < exits.Length; i++)
                {
                    SceneExitController exit = exits[i];
                    // The Deep Void portal is found by its destination scene name. Only the first
                    // match is redirected, and if none is found a warning says the Voidling path
                    // stays open.
                    if (!exit.destinationScene || exit.destinationScene.cachedName != "voidraid") continue;
                    exit.useRunNextStageScene = true;
                    Log.LogInfo($"[Tempest] portal do Vazio Profundo redirecionado para {Run.instance.nextStageScene.cachedName} até o estágio {_settings.FinalStage}");
                    return;
                }
                Log.LogWarning("[Tempest] portal do Vazio Profundo não encontrado no Void Locus; o caminho para o Voidling continua aberto.");
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Server only. An empty block set or an unlocked run lets every portal through; otherwise
        /// the portal's spawn card name decides.
        /// </summary>
        bool PortalBlocked(PortalSpawner p)
        {
            if (!NetworkServer.active) return false;
            EnsureSnapshot();
            if (_blockedCards.Count == 0 || !FinalLockedNow()) return false;
            InteractableSpawnCard card = p.PortalSpawnCard;
            return card && _blockedCards.Contains(card.name);
        }

        /// <summary>
        /// Names compared against PortalSpawnCard.name; OnVoidBatteryActivated tests
        /// VoidlingCards[0] to tell whether the Voidling block is on.
        /// </summary>
        static readonly string[] VoidlingCards = ["iscDeepVoidPortal"];
        static readonly string[] FalseSonCards = ["iscColossusPortal"];
        static readonly string[] SolusCards = ["iscEyePortal", "iscHardwareProgPortal", "iscHardwareProgPortal_Haunt"];
        static readonly string[] ChampRushCards = ["iscChampRushPortal"];
        /// <summary>
        /// Non-public field looked up once; it may be null, which OnEnable reports and
        /// OnLunarFixedUpdate tolerates.
        /// </summary>
        static readonly FieldInfo PreferredInteractabilityField =
            typeof(LunarTeleporterBaseState).GetField("preferredInteractability", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Boxed once, so the reflected SetValue on every fixed step reuses the same object.
        /// </summary>
        static readonly object DisabledBoxed = Interactability.Disabled;
        /// <summary>
        /// Static, and filled per run in EnsureSnapshot; none until then.
        /// </summary>
        static MasterCatalog.MasterIndex _infestorIndex = MasterCatalog.MasterIndex.none;

        #endregion

        /// <summary>
        /// Writes a two-line status in English or Portuguese from the values the last Tick left. It
        /// returns false and writes nothing when there is no enabled instance or no active Tempest
        /// run, or when this peer is not the server.
        /// </summary>
        internal static bool AppendSummary(System.Text.StringBuilder sb, bool pt)
        {
            TempestFeature f = Current;
            if (f == null || !f._active || f._settings == null || !NetworkServer.active) return false;
            // Labels are tested in order: charged teleporter, then degraded performance, then a
            // partly closed gate. With governor level 0.5 and gate 0.3 the label is degraded,
            // because that test comes first.
            string state = f._lastCharged ? (pt ? "parado (teleportador)" : "stopped (teleporter)")
                : f._governor.Level < 1f ? (pt ? "degradado" : "degraded")
                : f._gate < 1f ? (pt ? "limitado" : "limited")
                : "normal";
            sb.Append(pt ? "Monstros " : "Monsters ").Append(f._alive).Append('/').Append(f._capacity)
              .Append(pt ? "   crédito extra " : "   extra credit ").Append(state)
              .Append(pt ? "   fase " : "   phase ").Append(f._lastSwarm ? (pt ? "enxame" : "swarm") : (pt ? "pesada" : "heavy")).Append('\n')
              .Append("spawn x").Append(f._lastSpawn.ToString("0.00"))
              .Append(pt ? "   vida x" : "   health x").Append(f._lastHealth.ToString("0.00"))
              .Append(pt ? "   dano x" : "   damage x").Append(f._lastDamage.ToString("0.00"))
              .Append("   elite x").Append(f._lastElite.ToString("0.00"))
              .Append(pt ? "   redução " : "   reduction ").Append((f._reduction * 100f).ToString("0")).Append('%')
              .Append(pt ? "   pressão +" : "   pressure +").Append(f._lastPressure.ToString("0.00"));
            return true;
        }
    }
}
