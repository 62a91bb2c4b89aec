/*
 * Starts the mod and manages its features. Awake registers the static items, artifacts and UI,
 * builds the shared Cfg, then fills an ordered feature list and enables the features that config
 * switches on. Each feature's enabled entry is wired to live Enable/Disable calls. The same list
 * is walked on every run start and run destroy to reset per-run state, and on destruction to
 * disable the features. Each load step is timed and summarized in one log line. A game-version
 * mismatch only logs a warning. RunInBackground switches from the thread pool to inline execution
 * once quitting begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using R2API.Utils;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    /// <summary>
    /// Under R2API's network compatibility, every client must carry this mod at the same version as
    /// the host.
    /// </summary>
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.elites", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.difficulty", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        private Cfg _cfg;
        /// <summary>
        /// List order is the order in which features are enabled, reset at run boundaries and
        /// disabled on destroy.
        /// </summary>
        private readonly List<Feature> _features = new List<Feature>();

        public static Plugin Instance { get; private set; }

        public static string GameVersion { get; private set; }

        public IReadOnlyList<Feature> Features
        {
            get { return _features; }
        }

        public Probe Probe { get; private set; }

        /// <summary>
        /// Set once in OnApplicationQuit and never cleared, so from then on RunInBackground runs
        /// work on the calling thread.
        /// </summary>
        internal static bool Quitting { get; private set; }

        private void Awake()
        {
            var sw = Stopwatch.StartNew();
            var slow = new List<string>();

            // Executa uma etapa da carga e anota as que levam 5 ms ou mais.
            void Step(string name, Action step)
            {
                // Times the step against the shared stopwatch, so nested timing costs nothing
                // extra. For example, a start of 120 ms and an end of 127 ms gives 7, which is
                // recorded as "name 7"; a 4 ms step is not recorded.
                var start = sw.ElapsedMilliseconds;
                step();
                var took = sw.ElapsedMilliseconds - start;
                if (took >= 5)
                {
                    slow.Add(string.Format("{0} {1}", name, took));
                }
            }

            Instance = this;
            var build = GetBuildString();
            // With a build string the version reads "<Application.version>#<build>". Without one
            // it is the bare application version, so the comparison below could never match and
            // the code warns about the missing build instead.
            var version = string.IsNullOrEmpty(build) ? Application.version : Application.version + "#" + build;
            GameVersion = version;
            Logger.LogInfo(ModInfo.Guid + " v" + ModInfo.Version + " carregado; jogo " + version);
            if (string.IsNullOrEmpty(build))
            {
                Logger.LogWarning("Build do jogo indisponível; versão não verificada. O plugin segue carregado.");
            }
            else if (version != ModInfo.ExpectedGameVersion)
            {
                Logger.LogWarning("Versão do jogo divergente: esperada " + ModInfo.ExpectedGameVersion + ", atual " + version + ". O plugin segue carregado.");
            }

            Step("UI", () =>
            {
                Overlay.Install(gameObject);
                DropMenu.Install(gameObject, Config.Bind("Drop", "MenuKey", "F7",
                    "Key (UnityEngine.KeyCode, e.g. F7, G, Insert) that opens the on-screen menu for dropping items."));
                StatsPanel.Install(gameObject, Config.Bind("Stats", "MenuKey", "F8",
                    "Key (UnityEngine.KeyCode) that cycles the stats screen: your bar above the skills, the table of every player's current stats (health, speed, damage, regen, armor, level, attack speed), then closed."));
            });
            Diag.Install(Logger);
            Step("TitheArtifact", () => TitheArtifact.Register(Logger));
            Step("TaxArtifact", () => TaxArtifact.Register(Logger));
            Step("SharingFeature", () => SharingFeature.Register(Logger));

            // Only the item and feature registrations from HordeItem to TempestHealthItem fall
            // inside this window. UI, Diag and the first three registrations are counted in the
            // "features e hooks" figure of the final log.
            var registerMs = sw.ElapsedMilliseconds;
            Step("HordeItem", () => HordeItem.Register(Logger));
            Step("CervoItem", () => CervoItem.Register(Logger));
            Step("CanoItem", () => CanoItem.Register(Logger));
            Step("GrimoireFeature", () => GrimoireFeature.Register(Logger));
            Step("ContractFeature", () => ContractFeature.Register(Logger));
            Step("ReviveFeature", () => ReviveFeature.Register(Logger));
            Step("TaxReliefItems", () => TaxReliefItems.Register(Logger));
            Step("SelfHealFeature", () => SelfHealFeature.Register(Logger));
            Step("AegisFeature", () => AegisFeature.Register(Logger));
            Step("HeavyHeartFeature", () => HeavyHeartFeature.Register(Logger));
            Step("VoidBountyFeature", () => VoidBountyFeature.Register(Logger));
            Step("PortalBatteryFeature", () => PortalBatteryFeature.Register(Logger));
            Step("BastionFeature", () => BastionFeature.Register(Logger));
            Step("RustyNailFeature", () => RustyNailFeature.Register(Logger));
            Step("ElitesFeature", () => ElitesFeature.Register(Logger));
            Step("TempestHealthItem", () => TempestHealthItem.Register(Logger));
            registerMs = sw.ElapsedMilliseconds - registerMs;

            var constructMs = sw.ElapsedMilliseconds;
            // Cfg must exist before TempestDifficulty and every feature constructor, because each
            // of them binds its own entries through it.
            _cfg = new Cfg(Config, Logger);
            TempestDifficulty.Register(Logger, _cfg);
            // Probe is kept both as a public property and as the first list entry, so it is
            // enabled and reset like any other feature.
            Probe = new Probe(_cfg, Logger);
            _features.Add(Probe);
            _features.Add(new LimitedCalcFeature(_cfg, Logger));
            _features.Add(new MultiplierFeature(_cfg, Logger));
            _features.Add(new SharingFeature(_cfg, Logger));
            _features.Add(new DifficultyFeature(_cfg, Logger));
            _features.Add(new GoldFeature(_cfg, Logger));
            _features.Add(new TaxFeature(_cfg, Logger));
            _features.Add(new SpendFeature(_cfg, Logger));
            _features.Add(new ParticlesFeature(_cfg, Logger));
            _features.Add(new ProgressionFeature(_cfg, Logger));
            _features.Add(new CervoFeature(_cfg, Logger));
            _features.Add(new CanoFeature(_cfg, Logger));
            _features.Add(new GrimoireFeature(_cfg, Logger));
            _features.Add(new ContractFeature(_cfg, Logger));
            _features.Add(new ReviveFeature(_cfg, Logger));
            _features.Add(new DropFeature(_cfg, Logger));
            _features.Add(new GhostBladeFeature(_cfg, Logger));
            _features.Add(new QoLFeature(_cfg, Logger));
            _features.Add(new SelfHealFeature(_cfg, Logger));
            _features.Add(new AegisFeature(_cfg, Logger));
            _features.Add(new HeavyHeartFeature(_cfg, Logger));
            _features.Add(new VoidBountyFeature(_cfg, Logger));
            _features.Add(new PortalBatteryFeature(_cfg, Logger));
            _features.Add(new BastionFeature(_cfg, Logger));
            _features.Add(new RustyNailFeature(_cfg, Logger));
            _features.Add(new ProjectileBudgetFeature(_cfg, Logger));
            _features.Add(new GameFixesFeature(_cfg, Logger));
            _features.Add(new BazaarFeature(_cfg, Logger));
            _features.Add(new ElitesFeature(_cfg, Logger));
            _features.Add(new TempestFeature(_cfg, Logger));
            constructMs = sw.ElapsedMilliseconds - constructMs;
            if (constructMs >= 5)
            {
                slow.Add(string.Format("config e construtores {0}", constructMs));
            }

            Step("LogIdentity", LogIdentity);

            // Enabling runs strictly in list order, and a disabled feature is still constructed so
            // that it can be switched on later from config.
            foreach (var feature in _features)
            {
                if (feature.ConfigEnabled)
                {
                    Step(feature.Name, feature.Enable);
                }
                else
                {
                    Logger.LogInfo(feature.Name + ": desligada por config");
                }

                // Each handler captures its own feature, so toggling one config entry calls Enable
                // or Disable only on that feature and logs its resulting state.
                var current = feature;
                if (current.EnabledEntry != null)
                {
                    current.EnabledEntry.SettingChanged += (sender, args) =>
                    {
                        if (current.ConfigEnabled)
                        {
                            current.Enable();
                        }
                        else
                        {
                            current.Disable();
                        }

                        Logger.LogInfo(current.Name + ": " + (current.Enabled ? "ligada" : "desligada") + " em jogo");
                    };
                }
            }

            // Risk of Options is a soft dependency, so its menu is registered only when that
            // plugin was actually loaded by the chainloader.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                Step("ModOptions", () => ModOptions.Register(_cfg, Logger));
            }

            // The same handler serves run start and run destroy, so per-run state is cleared both
            // entering and leaving a run.
            Run.onRunStartGlobal += OnRunBoundary;
            Run.onRunDestroyGlobal += OnRunBoundary;

            // The second figure is the total elapsed time minus the item/artifact window. When no
            // step took 5 ms or more, the list reads "nenhuma".
            Logger.LogInfo(string.Format("[Carga] Awake em {0} ms (registro de itens/artefatos {1} ms; features e hooks {2} ms); etapas >= 5 ms: {3}",
                sw.ElapsedMilliseconds, registerMs, sw.ElapsedMilliseconds - registerMs,
                slow.Count > 0 ? string.Join(", ", slow) : "nenhuma"));
        }

        /// <summary>
        /// Logs an identity line with the DLL's last write time in UTC, its path and the game
        /// version. It then logs one line per config section, with sections in sorted order and
        /// keys in the order Config.Keys yields them. Any exception is reduced to a warning so that
        /// startup continues.
        /// </summary>
        internal void LogIdentity()
        {
            try
            {
                var assembly = typeof(Plugin).Assembly;
                var built = File.GetLastWriteTimeUtc(assembly.Location);
                Logger.LogInfo(string.Format("[Identidade] " + ModInfo.Name + " v{0} | build da DLL {1:yyyy-MM-dd HH:mm:ss}Z | {2} | jogo {3}",
                    ModInfo.Version, built, assembly.Location, GameVersion));

                var sections = new SortedDictionary<string, List<string>>();
                foreach (ConfigDefinition key in Config.Keys)
                {
                    List<string> entries;
                    if (!sections.TryGetValue(key.Section, out entries))
                    {
                        sections[key.Section] = entries = new List<string>();
                    }

                    entries.Add(string.Format("{0}={1}", key.Key, Config[key].BoxedValue));
                }

                foreach (var section in sections)
                {
                    Logger.LogInfo("[Config] [" + section.Key + "] " + string.Join(", ", section.Value));
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("[Identidade] falha ao listar a config: " + e.Message);
            }
        }

        /// <summary>
        /// Queues work on the thread pool during normal play. After quitting has begun, work runs
        /// synchronously before this method returns instead of being left on the pool.
        /// </summary>
        internal static void RunInBackground(Action work)
        {
            if (Quitting)
            {
                work();
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => work());
        }

        private void OnApplicationQuit()
        {
            // Quitting is set before the reset, so any RunInBackground call made while resetting
            // the active run executes inline.
            Quitting = true;
            if (Run.instance)
            {
                OnRunBoundary(Run.instance);
            }

            Diag.MarkCleanExit();
        }

        private void OnDestroy()
        {
            Run.onRunStartGlobal -= OnRunBoundary;
            Run.onRunDestroyGlobal -= OnRunBoundary;
            foreach (var feature in _features)
            {
                // Disable is called on every feature in the list, including those never enabled
                // because config had them off.
                feature.Disable();
            }
        }

        private void OnRunBoundary(Run run)
        {
            if (_cfg.VerboseLogging)
            {
                Logger.LogDebug("ResetRunState de todas as features");
            }

            foreach (var feature in _features)
            {
                // The Safe variant is used per feature, so the whole list is still walked.
                feature.ResetRunStateSafe();
            }
        }

        /// <summary>
        /// Reads RoR2's AutomatedBuildVersion.buildVersionString by reflection. A const field is
        /// read through its raw constant value and a static field through GetValue. The method
        /// returns null if the type or field is absent, if the value is not a string, or if
        /// reflection throws.
        /// </summary>
        private static string GetBuildString()
        {
            try
            {
                var field = Type.GetType("AutomatedBuildVersion, RoR2")?.GetField("buildVersionString");
                return (field?.IsLiteral == true ? field.GetRawConstantValue() : field?.GetValue(null)) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
