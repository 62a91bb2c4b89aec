/*
 * Records per-frame timing and gameplay counters over named measurement windows, then writes one
 * CSV row and a log summary for each window. Begin resets the counters and takes baselines of
 * Diag's cumulative totals. Hooks installed in OnEnable count projectiles, damage and healing only
 * while a phase is set, and OnUpdate appends each unscaled frame time to a fixed buffer. End
 * copies everything into a Snapshot, and Finish computes statistics, evaluates alerts and appends
 * to selrivo-probe.csv, either inline or on a background task. When automatic windows are
 * configured, OnUpdate opens a phase whenever none is active and a run exists, and closes it after
 * the configured number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using Measure = SelriVo.Core.Measurement.FrameStats;

namespace SelriVo
{
    public sealed class Probe : Feature
    {
        /// <summary>
        /// Upper bound on frames stored per window; at 60 frames per second it fills after 1200
        /// seconds, after which further frames only add to the duration and set _truncated.
        /// </summary>
        private const int Capacity = 72000;
        /// <summary>
        /// Column order must match the string.Join in Finish; changing this text makes
        /// RotateIfOldHeader move the existing CSV aside on the next write, since its first line no
        /// longer matches.
        /// </summary>
        private const string Header = "utc,game_version,mod_version,phase,duration_s,frames,mean_ms,p95_ms,"
            + "ram_managed_mb,ram_unity_alloc_mb,projectiles,damage_events,damage_total,heal_total,"
            + "empty_hook,truncated,monsters_mean,monsters_max,gold_events,credit_given,credit_dropped,"
            + "unity_delta_mb,worst_frame_ms,heal_events,minions,player_items,alert";

        /// <summary>
        /// Static, so every Probe instance shares it; it guards the CSV append and _baseMean, which
        /// Evaluate may touch from a background task while ResetRunState touches it on the game
        /// thread.
        /// </summary>
        private static readonly object CsvLock = new object();

        /// <summary>Nome dado às janelas automáticas. Mudar entre execuções separa os resultados.</summary>
        public string Label { get; set; } = "auto";

        /// <summary>
        /// Frame times in milliseconds, allocated once in OnEnable and reused by every window; only
        /// the first _count entries belong to the current window.
        /// </summary>
        private float[] _frames;
        private int _count;
        private double _duration;
        private bool _truncated;

        private string _phase; // fase ativa (ou da janela automática corrente)
        /// <summary>
        /// True when OnUpdate opened the current phase; an automatic phase can be replaced by a
        /// manual Begin and closes itself by duration, while a manual one closes only through End.
        /// </summary>
        private bool _phaseIsAuto;
        private int _autoIndex;
        /// <summary>
        /// Keeps the frame-cap warning in End to at most once per instance.
        /// </summary>
        private bool _warnedCap;

        // Baselines of the window.
        private int _projectiles;
        private int _damageEvents;
        private double _damageTotal;
        private double _healTotal;
        private int _healEvents;
        /// <summary>
        /// Keyed by prefab instance ID; _prefabs keeps the GameObject from the first hit so
        /// TopProjectilesText can print its name.
        /// </summary>
        private readonly Dictionary<int, int> _projByPrefab = new Dictionary<int, int>();
        private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
        /// <summary>
        /// This and the following values from Diag are captured by Begin, and End subtracts them to
        /// get per-window figures from cumulative counters.
        /// </summary>
        private long _gold0;
        private long _dropped0;
        private long _monN0;
        /// <summary>
        /// Unity allocation at the previous End; -1 means there is none yet in this run, so the
        /// first window reports a delta of 0.
        /// </summary>
        private double _lastUnityMb = -1.0;
        private double _credit0;
        private double _monSum0;

        /// <summary>
        /// Lowest mean frame time among qualifying windows this run; float.MaxValue means no
        /// baseline yet and disables the mean alert.
        /// </summary>
        private float _baseMean = float.MaxValue;

        public Probe(Cfg cfg, ManualLogSource log) : base("Probe", cfg, log, cfg.ProbeEnabledEntry) { }

        public string ActivePhase => _phase;

        /// <summary>
        /// Refused when the probe is disabled or a manual phase is active; an active automatic
        /// phase is simply replaced, and its collected frames are dropped without a row. This
        /// method clears _phaseIsAuto, so OnUpdate sets it afterwards for automatic windows.
        /// </summary>
        public string Begin(string phase)
        {
            if (!Enabled) return "Probe desligado (General.ProbeEnabled=false).";
            if (_phase != null && !_phaseIsAuto) return "Fase '" + _phase + "' já está ativa; encerre com selrivo_probe_end.";

            _phaseIsAuto = false;
            _count = 0;
            _duration = 0.0;
            _truncated = false;
            _projectiles = 0;
            _projByPrefab.Clear();
            _prefabs.Clear();
            _damageEvents = 0;
            _damageTotal = 0.0;
            _healTotal = 0.0;
            _healEvents = 0;
            _gold0 = Diag.GoldEvents;
            _credit0 = Diag.CreditGiven;
            _dropped0 = Diag.CreditDropped;
            _monSum0 = Diag.MonsterSum;
            _monN0 = Diag.MonsterSamples;
            // Resets Diag's peak so MonstersMax covers only this window.
            Diag.WindowMaxMonsters = 0;
            _phase = phase;

            Log.LogInfo("[Probe] Fase '" + phase + "' iniciada.");
            return "Fase '" + phase + "' iniciada.";
        }

        /// <summary>
        /// With async true and the plugin not quitting, analysis and the file write run on a
        /// background task and a short message returns at once; otherwise Finish runs inline and
        /// its full summary is returned.
        /// </summary>
        public string End(bool async = false)
        {
            if (_phase == null) return "Nenhuma fase ativa.";

            // Everything Finish needs is captured here on the calling thread, so later work does
            // not depend on the per-window fields the next window resets. MonstersMean averages
            // only samples taken since Begin, and with no new samples it is 0 instead of a
            // division by zero.
            var snap = new Snapshot
            {
                Phase = _phase,
                Duration = _duration,
                Count = _count,
                Frames = new float[_count],
                ManagedMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                UnityMb = Profiler.GetTotalAllocatedMemoryLong() / (1024.0 * 1024.0),
                Projectiles = _projectiles,
                DamageEvents = _damageEvents,
                DamageTotal = _damageTotal,
                HealTotal = _healTotal,
                HealEvents = _healEvents,
                Truncated = _truncated,
                EmptyHook = Cfg.ProbeEmptyHook,
                FpsMax = Application.targetFrameRate,
                VSync = QualitySettings.vSyncCount,
                TopProjectiles = TopProjectilesText(),
                MonstersMean = Diag.MonsterSamples > _monN0
                    ? (Diag.MonsterSum - _monSum0) / (Diag.MonsterSamples - _monN0) : 0.0,
                MonstersMax = Diag.WindowMaxMonsters,
                GoldEvents = Diag.GoldEvents - _gold0,
                CreditGiven = Diag.CreditGiven - _credit0,
                CreditDropped = Diag.CreditDropped - _dropped0,
                Tombstones = Diag.Tombstones,
                Breakdown = Diag.MonsterBreakdown(6)
            };
            CountPlayers(out snap.Minions, out snap.PlayerItems);
            // Example: 900 MB at the previous End and 1250 MB now gives +350; the first window
            // after construction or ResetRunState gives 0.
            snap.UnityDeltaMb = _lastUnityMb < 0.0 ? 0.0 : snap.UnityMb - _lastUnityMb;
            _lastUnityMb = snap.UnityMb;
            // The copy lets _frames be refilled by the next window while Finish still works on
            // this one.
            Array.Copy(_frames, snap.Frames, _count);
            // Clearing the phase lets OnUpdate open the next automatic window on the following
            // frame.
            _phase = null;
            _phaseIsAuto = false;

            // A positive target frame rate or vSync count means frame times reflect the cap rather
            // than game cost.
            if ((snap.FpsMax > 0 || snap.VSync > 0) && !_warnedCap)
            {
                _warnedCap = true;
                Log.LogWarning("[Probe] FPS limitado (fps_max/vsync): o frame time reflete o limite, não o custo do jogo. No console: fps_max -1 e vsync_count 0.");
            }

            var path = Path.Combine(Paths.BepInExRootPath, "selrivo-probe.csv");
            // While quitting, the synchronous path is taken so the row is written before shutdown.
            if (async && !Plugin.Quitting)
            {
                Plugin.RunInBackground(() =>
                {
                    // Exceptions are caught and logged here because nothing else observes the
                    // background task.
                    try { Finish(snap, path); }
                    catch (Exception ex) { Log.LogError("Probe: falha ao fechar a janela '" + snap.Phase + "': " + ex.Message); }
                });
                return "Fase '" + snap.Phase + "' encerrada (resultado no log e no CSV).";
            }
            return Finish(snap, path);
        }

        /// <summary>Conta os ajudantes e os itens dos jogadores ao fim da janela.</summary>
        private static void CountPlayers(out int minions, out long items)
        {
            minions = 0;
            items = 0;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var master = pc ? pc.master : null;
                if (!master) continue;

                var group = MinionOwnership.MinionGroup.FindGroup(master.netId);
                if (group != null) minions += group.memberCount;

                var inv = master.inventory;
                if (!inv) continue;
                // Iterating acquisition order counts each item type once, adding its permanent
                // stack count.
                foreach (var item in inv.itemAcquisitionOrder) items += inv.GetItemCountPermanent(item);
            }
        }

        /// <summary>
        /// Works from the snapshot and may run on a background task; shared state it touches
        /// (_baseMean, the file) is taken under CsvLock.
        /// </summary>
        private string Finish(Snapshot s, string path)
        {
            // A scratch array sized to the frame count is passed with the frames; mean and p95
            // come back as out values.
            Measure.Compute(s.Frames, s.Count, new float[s.Count], out var mean, out var p95);

            var ci = CultureInfo.InvariantCulture;
            float worst = 0f;
            // Worst frame in milliseconds; it stays 0 for an empty window.
            for (int i = 0; i < s.Count; i++) if (s.Frames[i] > worst) worst = s.Frames[i];
            var alert = Evaluate(s, mean, worst);

            // Commas in the phase name and alert become semicolons so they cannot split a CSV
            // field.
            var csv = string.Join(",", new[]
            {
                DateTime.UtcNow.ToString("o", ci),
                Plugin.GameVersion,
                ModInfo.Version,
                s.Phase.Replace(',', ';'),
                s.Duration.ToString("F1", ci),
                s.Count.ToString(ci),
                mean.ToString("F3", ci),
                p95.ToString("F3", ci),
                s.ManagedMb.ToString("F1", ci),
                s.UnityMb.ToString("F1", ci),
                s.Projectiles.ToString(ci),
                s.DamageEvents.ToString(ci),
                s.DamageTotal.ToString("F0", ci),
                s.HealTotal.ToString("F0", ci),
                s.EmptyHook ? "true" : "false",
                s.Truncated ? "true" : "false",
                s.MonstersMean.ToString("F1", ci),
                s.MonstersMax.ToString(ci),
                s.GoldEvents.ToString(ci),
                s.CreditGiven.ToString("F0", ci),
                s.CreditDropped.ToString(ci),
                s.UnityDeltaMb.ToString("F0", ci),
                worst.ToString("F0", ci),
                s.HealEvents.ToString(ci),
                s.Minions.ToString(ci),
                s.PlayerItems.ToString(ci),
                alert == null ? "" : alert.Replace(',', ';')
            });

            // Rotation, the existence check and the append happen as one step under the lock, so
            // two finishes cannot both see a missing file and write the header twice.
            lock (CsvLock)
            {
                RotateIfOldHeader(path);
                // A file that was just rotated away counts as fresh, so the new file starts with
                // the current header.
                var fresh = !File.Exists(path);
                File.AppendAllText(path, (fresh ? Header + "\n" : "") + csv + "\n");
            }

            var text = string.Format("Fase '{0}': {1:F1}s, {2} frames, média {3:F2} ms, p95 {4:F2} ms | ",
                    s.Phase, s.Duration, s.Count, mean, p95)
                + string.Format("RAM gerenciada {0:F0} MB, Unity alocada {1:F0} MB | projéteis {2}, ",
                    s.ManagedMb, s.UnityMb, s.Projectiles)
                + string.Format("eventos de dano {0}, dano total {1:F0}, cura total {2:F0} | ",
                    s.DamageEvents, s.DamageTotal, s.HealTotal)
                + "hook vazio " + (s.EmptyHook ? "sim" : "não")
                + (s.Truncated ? " | TRUNCADA (buffer cheio)" : "")
                + string.Format(" | fps_max {0}, vsync {1}", s.FpsMax, s.VSync)
                + string.Format(" | monstros média {0:F0} pico {1}, ouro {2} eventos (+{3:F0} crédito, cortados {4}), ",
                    s.MonstersMean, s.MonstersMax, s.GoldEvents, s.CreditGiven, s.CreditDropped)
                + string.Format("Unity {0:+0;-0;0} MB, pior frame {1:F0} ms, lápides {2}",
                    s.UnityDeltaMb, worst, s.Tombstones)
                + string.Format(" | eventos de cura {0}, ajudantes {1}, itens dos jogadores {2}",
                    s.HealEvents, s.Minions, s.PlayerItems);
            Log.LogInfo("[Probe] " + text);
            if (alert != null)
            {
                Log.LogWarning("[Probe] ALERTA na fase '" + s.Phase + "': " + alert);
                // The monster breakdown is logged only with an alert, as context for it.
                Log.LogWarning("[Probe] monstros vivos ao fim da janela: " + s.Breakdown);
            }
            if (s.TopProjectiles != null) Log.LogInfo(s.TopProjectiles);
            return text + " -> " + path;
        }

        /// <summary>Sinaliza a janela para revisão: explica, não corta.</summary>
        private string Evaluate(Snapshot s, float mean, float worst)
        {
            // _baseMean is read and lowered here, possibly by several background finishes, and
            // reset by ResetRunState, hence the lock.
            lock (CsvLock)
            {
                string alert = null;
                void Add(string t) { alert = alert == null ? t : alert + " | " + t; }

                if (s.Count > 0 && _baseMean < float.MaxValue && mean > Math.Max(_baseMean * 3f, 25f))
                    Add(string.Format("frame médio {0:F1} ms (linha de base {1:F1} ms)", mean, _baseMean));
                if (s.UnityDeltaMb > 300.0)
                    Add(string.Format("memória Unity +{0:F0} MB na janela", s.UnityDeltaMb));
                if (worst > 1000f)
                    Add(string.Format("frame de {0:F0} ms (travada)", worst));

                // Só janelas longas o bastante para a média não ser ruído entram na linha de base,
                // e mesmo quando a janela está alertada: o alerta é pela linha de base anterior.
                if (s.Duration >= 20.0 && s.Count > 0 && mean < _baseMean) _baseMean = mean;

                return alert;
            }
        }

        /// <summary>
        /// Reads only the first line; if it differs from Header the file is moved aside, so rows
        /// with different column layouts do not share one file. An empty file yields a null first
        /// line and is moved too.
        /// </summary>
        private static void RotateIfOldHeader(string path)
        {
            if (!File.Exists(path)) return;
            string first;
            using (var sr = new StreamReader(path)) first = sr.ReadLine();
            if (first == Header) return;

            // The old file is renamed with a UTC timestamp suffix, for example
            // selrivo-probe.antigo-20240101120000.csv. Two rotations in the same second would
            // collide on the name.
            var backup = Path.ChangeExtension(path, null)
                       + ".antigo-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".csv";
            File.Move(path, backup);
        }

        /// <summary>
        /// Returns null when no projectile with a prefab was counted; otherwise up to five prefabs
        /// in descending count as "name=count", with "?" when the stored prefab object no longer
        /// exists.
        /// </summary>
        private string TopProjectilesText()
        {
            if (_projByPrefab.Count == 0) return null;

            var list = new List<KeyValuePair<int, int>>(_projByPrefab);
            // List.Sort is not stable, so prefabs with equal counts appear in no defined order.
            list.Sort((a, b) => b.Value.CompareTo(a.Value));

            var sb = new StringBuilder("[Probe] projéteis por tipo:");
            for (int i = 0; i < list.Count && i < 5; i++)
            {
                _prefabs.TryGetValue(list[i].Key, out var go);
                sb.Append(i == 0 ? " " : ", ").Append(go ? go.name : "?").Append('=').Append(list[i].Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clears the memory delta and alert baseline for the new run. An automatic window with
        /// frames is closed asynchronously so its data is kept; a manual window, or an automatic
        /// one with no frames, is dropped with a warning.
        /// </summary>
        public override void ResetRunState()
        {
            _lastUnityMb = -1.0;
            lock (CsvLock) _baseMean = float.MaxValue;

            if (_phase == null) return;
            if (_phaseIsAuto && _count > 0) End(true);
            else
            {
                Log.LogWarning("Probe: fase '" + _phase + "' descartada na troca de run.");
                _phase = null;
                _phaseIsAuto = false;
            }
        }

        /// <summary>
        /// The buffer is created once and kept across disable and enable. The empty hook only
        /// forwards to the original method, so its cost appears in frame times without any
        /// counting, and the row's empty_hook column records that it was on.
        /// </summary>
        protected override void OnEnable()
        {
            if (_frames == null) _frames = new float[Capacity];

            Track("ProjectileManager.FireProjectile(FireProjectileInfo) [contador]",
                () => On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectile);
            if (Cfg.ProbeEmptyHook)
            {
                Track("ProjectileManager.FireProjectile(FireProjectileInfo) [vazio]",
                    () => On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectileEmpty);
            }
            Track("GlobalEventManager.onServerDamageDealt",
                () => GlobalEventManager.onServerDamageDealt += OnDamageDealt);
            Track("HealthComponent.onCharacterHealServer",
                () => HealthComponent.onCharacterHealServer += OnHealed);
            Track("RoR2Application.onUpdate",
                () => RoR2Application.onUpdate += OnUpdate);
        }

        /// <summary>
        /// Both projectile hooks are removed regardless of config, and any active phase is dropped
        /// without writing a row.
        /// </summary>
        protected override void OnDisable()
        {
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectile;
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectileEmpty;
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            HealthComponent.onCharacterHealServer -= OnHealed;
            RoR2Application.onUpdate -= OnUpdate;
            _phase = null;
        }

        /// <summary>
        /// Counts only while a phase is active, and always calls orig so firing goes ahead; a
        /// projectile with no prefab counts toward the total but not per type.
        /// </summary>
        private void OnFireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig,
            ProjectileManager self, FireProjectileInfo info)
        {
            if (_phase != null)
            {
                _projectiles++;
                var go = info.projectilePrefab;
                if (go)
                {
                    int id = go.GetInstanceID();
                    _projByPrefab.TryGetValue(id, out int n);
                    _projByPrefab[id] = n + 1;
                    // The first hit for an ID stores the prefab for the later name lookup.
                    if (n == 0) _prefabs[id] = go;
                }
            }
            orig(self, info);
        }

        private void OnFireProjectileEmpty(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig,
            ProjectileManager self, FireProjectileInfo info)
        {
            orig(self, info);
        }

        private readonly Diag.RateWatch _damageFlood = new Diag.RateWatch("eventos de dano", 800);

        private void OnDamageDealt(DamageReport report)
        {
            // Every damage event feeds the rate watch, whether or not a phase is active; only the
            // counters below depend on the phase.
            if (_damageFlood.Hit(1)) _damageFlood.Report();
            if (_phase == null) return;
            _damageEvents++;
            _damageTotal += report.damageDealt;
        }

        private void OnHealed(HealthComponent target, float amount, ProcChainMask mask)
        {
            if (_phase != null)
            {
                _healTotal += amount;
                _healEvents++;
            }
        }

        /// <summary>
        /// With no phase, it may open an automatic one and records nothing this frame. Otherwise it
        /// adds the unscaled delta, so time scale changes do not shrink durations; exceptions go to
        /// Fail.
        /// </summary>
        private void OnUpdate()
        {
            try
            {
                if (_phase == null)
                {
                    // Janela automática: abre uma nova fase enquanto há uma run em andamento.
                    if (Cfg.ProbeAutoWindowSeconds > 0 && Run.instance)
                    {
                        // Phases are named label-1, label-2 and so on; _autoIndex is not reset
                        // between runs.
                        Begin(Label + "-" + (++_autoIndex).ToString(CultureInfo.InvariantCulture));
                        // Set after Begin because Begin clears the flag.
                        _phaseIsAuto = true;
                    }
                    return;
                }

                float dt = Time.unscaledDeltaTime;
                _duration += dt;

                if (_count < Capacity) _frames[_count++] = dt * 1000f;
                else _truncated = true;

                // An automatic window ends on the first frame whose accumulated duration reaches
                // the configured seconds; for example, 30 seconds at 60 frames per second closes
                // after about 1800 frames.
                if (_phaseIsAuto && _duration >= Cfg.ProbeAutoWindowSeconds) End(true);
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Holds the values End fixes for one window, so Finish can run later on another thread
        /// without reading the live fields.
        /// </summary>
        private sealed class Snapshot
        {
            public string Phase;
            public double Duration;
            public int Count;
            public float[] Frames;
            public double ManagedMb, UnityMb;
            public double DamageTotal, HealTotal;
            public int Projectiles, DamageEvents;
            public int FpsMax, VSync;
            public bool Truncated, EmptyHook;
            public string TopProjectiles;
            public double MonstersMean;
            public int MonstersMax;
            public long GoldEvents, CreditDropped;
            public double CreditGiven;
            public int Tombstones;
            public double UnityDeltaMb;
            public int HealEvents, Minions;
            public long PlayerItems;
            public string Breakdown;
        }
    }
}
