using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    // Diag: counters for quietly harmful things. A mod that "works" can still dilute
    // the economy, make waves endless or turn a dead player cashless while everything
    // looks fine, so explicit evidence is needed, not just the absence of crashes.
    //
    // Also a watchdog. It notices when the game stops updating during a stage, logs a
    // sample of the main thread and repeats a status line while the stall lasts. A
    // heartbeat file refreshed from the watchdog thread shows, at the next start, that
    // a session never shut down normally and where it was when it stopped.
    internal static class Diag
    {
        public static long GoldEvents;       // how many times a gold message is processed
        public static double CreditGiven;    // gold actually added (after the clamps)
        public static long CreditDropped;    // gold that a clamp cut off
        public static int Exceptions;        // exceptions caught because of this mod
        public static int Revives;           // IntegratedSelfRevive runs
        public static int GrimoireUses;      // Grimoire deposit hook firings
        public static long GhostBladesSkipped; // reappearing Infusions that were not granted
        public static double GrimoireTrimmed; // gold the Grimoire deposit had to give back
        public static int Tombstones;        // graves placed for dead players
        public static int Monsters;          // living monsters seen at the last sample
        public static float FrameMsAvg;      // smoothed ms between frames (~event rate)

        public static BepInEx.Logging.ManualLogSource Log { get { return _log; } }

        // Living monsters, sampled every 0.5 s rather than hooked, so it costs nothing per hit.
        public static double MonsterSum;       // summed over the 0.5 s samples
        public static long MonsterSamples;     // (divide for the average number alive)
        public static int WindowMaxMonsters;   // running maximum of living monsters

        // Unity error lines that are not from this mod. Known cosmetic noise is matched into
        // per-message counters; everything else is counted, the distinct messages
        // (deduplicated with digits masked) are kept in a bounded set, and the first
        // occurrence of each is logged.
        private static readonly string[] KnownNoise = {
            "PushPickupNotification", "FrolicAway", "DroneCopycat", "has no NetworkIdentity",
            "Non-convex MeshCollider", "InvalidKeyException", "Could not find target object with netId",
            "Lobby.GetMemberIDs", "already a player at that playerControllerId", "A connection has already been set as ready",
            "ViewableTag.OnDisable", "SteamworksLobbyDataGenerator.RebuildLobbyData", "ReleasePools called on non-empty pool",
            "AssignClientAuthority can only be used", "CombatSquad has no living members", "Unable to set gate state for",
            "PickupDisplay bounds are zero", "invoked wrong io operation", "out of bound or host has been already removed",
            "SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance", "ExtractorUnit.ExtractLunge.OnEnter", "SolusAmalgamator.DetatchState.OnEnter", "InventorySafekeepController.OnCharacterMasterLost",
            "SetStateOnHurt.GetModifiedDuration", "ParticleSystemColorFromEffectData.ResetParticleSystems", "from prefab named 'GenericHugeFootstepDust'", "BaseAchievement: localUser is null",
            "MasterSuicideOnTimer.OnDestroy", "BrotherUltUtils.EvaluatePattern", "CaptainSupplyDropFinaleAchievement", "AcolyteBodySwapController+ProjectileSkillOverrideManager",
            "BurnEffectController.Start", "PlaySoundOnEvent.OnDestroy", "ActivityManager::CurrentSurvivor property unable to determine survivor", "Facepunch.Steamworks.Networking.SendP2PPacket",
            "HurtBox.SimpleColliderBlockFilter", "EnableCustomRenderTextureOnLight.OnDisable", "path \"GhostBladesProjectile", "TeleportOnLowHealthBehavior.OnDisable",
            "GlobalEventManager.OnCrit"
        };
        private static readonly int[] KnownCounts = new int[KnownNoise.Length];
        private static readonly HashSet<string> SeenUnknown = new HashSet<string>();
        private static int _unknownCount;
        private static int _unknownAtStage;     // snapshot per stage, reported by LogStageSummary
        private static readonly object UnityLogLock = new object();
        private static readonly object HeartbeatLock = new object();
        private static readonly List<RateWatch> Watches = new List<RateWatch>();

        private const float StallSeconds = 3f;
        private const float LongFrameSeconds = 1f;

        public static void Install(ManualLogSource log)
        {
            _log = log;
            // Set before the watchdog starts so its first gap is measured from install, not from
            // the zero timestamp.
            Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());
            Stage.onServerStageBegin += OnStageBegin;
            Stage.onServerStageComplete += OnStageComplete;
            Run.onRunDestroyGlobal += OnRunDestroy;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
            // Per-frame tallies of heals and damage, for the long-frame report.
            HealthComponent.onCharacterHealServer += delegate { _frameHeals++; };
            GlobalEventManager.onServerDamageDealt += delegate(DamageReport r) { _frameDamage++; };
            RoR2Application.onUpdate += OnUpdate;
            Application.logMessageReceivedThreaded += OnUnityLog;
            // Runs before the watchdog thread exists, so the file it reads is the previous
            // session's; the first new heartbeat comes about five seconds later.
            ReportPreviousSession();
            MainThreadSampler.Init();
            // Background thread, so it never keeps the process alive on exit.
            new Thread(WatchLoop) { IsBackground = true, Name = "SelriVo.Watchdog" }.Start();
        }

        // The file refreshed by the watchdog and removed by MarkCleanExit(). One still present when
        // the mod next loads belongs to a session that never shut down normally.
        private static string HeartbeatPath
        {
            get { return Path.Combine(Paths.BepInExRootPath, "selrivo-heartbeat.txt"); }
        }

        private static void ReportPreviousSession()
        {
            try
            {
                string p = HeartbeatPath;
                if (!File.Exists(p)) return;
                _log.LogWarning("[Vigia] a sessão anterior não fechou normalmente (travou ou foi encerrada à força). "
                    + "Último sinal: " + File.ReadAllText(p).Trim());
                File.Delete(p);
            }
            catch (Exception e) { _log.LogWarning("[Vigia] falha ao ler o último sinal: " + e.Message); }
        }

        // Removes the heartbeat file on a normal shutdown.
        public static void MarkCleanExit()
        {
            lock (HeartbeatLock)
            {
                try { File.Delete(HeartbeatPath); } catch (Exception) { }
            }
        }

        // One-line status refreshed about every five seconds from the watchdog thread,
        // to a file of its own. Written off the game thread (so a freeze cannot stop
        // it), and deleted at every clean exit, so a file that is still there at the
        // next session start belongs to a session that never shut down normally: the
        // last refresh then shows when it stopped and where it was.
        private static void WriteHeartbeat(double gap)
        {
            lock (HeartbeatLock)
            {
                // Checked under the lock MarkCleanExit also takes. If Quitting is set before
                // MarkCleanExit runs, no heartbeat can recreate the file after it is deleted.
                if (Plugin.Quitting) return;
                string s = string.Format("{0:yyyy-MM-dd HH:mm:ss} | estágio {1} | ",
                    DateTime.Now, _stageActive ? _stageName : "fora de estágio")
                    + string.Format("último frame há {0:F1} s ({1:F0} ms) | monstros {2} | abates no estágio {3} | ",
                        gap, _lastFrameMs, Monsters, _stageKills)
                    + string.Format("eventos de ouro {0} | lâminas puladas {1} | exceções do mod {2} | ",
                        GoldEvents, GhostBladesSkipped, Exceptions)
                    + string.Format("RAM gerenciada {0} MB",
                        GC.GetTotalMemory(false) / (1024 * 1024));

                File.WriteAllText(HeartbeatPath, s);
            }
        }

        // Managed-heap figures of the previous frame, compared in OnUpdate to report
        // what a long frame did to the heap.
        private static int _gcCount;        // gen 0 collections at the end of the previous frame
        private static long _gcMemory;      // GC.GetTotalMemory at the end of the previous frame
        // Per-frame tallies of heals and damage. A repeating event that does not log
        // anything itself may be what keeps a frame busy; these show that something did
        // happen. Each hook is a single increment.
        private static int _frameHeals;
        private static int _frameDamage;

        private static ManualLogSource _log;

        // Written by the game (main) thread on every frame, read by the watchdog.
        private static long _beat;
        private static volatile bool _watch;   // only true between stage begin and end

        private static float _sampleAcc;         // 0.5 s between monster samples

        // Frame timing, for the heartbeat line.
        private static volatile float _lastFrameMs;
        private const int HeartbeatSeconds = 5;

        // Per-stage figures, summarised in one line when the stage ends.
        private static bool _stageActive;
        private static string _stageName;
        private static float _stageStart;
        private static float _stageWorstMs;
        private static int _stageKills;        // monsters killed since the stage began
        private static int _stageMaxMonsters;
        private static long _gold0;
        private static double _credit0;
        private static long _dropped0;
        private static int _exc0, _rev0;

        private static void OnStageBegin(Stage stage)
        {
            try
            {
                // A new stage that begins before the previous one completed still gets its
                // summary, marked as interrupted.
                if (_stageActive) LogStageSummary("(interrompido)");
                _stageActive = true;
                // The Unity object checks also treat destroyed objects as missing.
                _stageName = stage && stage.sceneDef ? stage.sceneDef.cachedName : "?";
                _stageStart = Time.time;
                _stageWorstMs = 0f;
                _stageKills = 0;
                _stageMaxMonsters = 0;
                _gold0 = GoldEvents;
                _credit0 = CreditGiven;
                _dropped0 = CreditDropped;
                _exc0 = Exceptions;
                _rev0 = Revives;
                _unknownAtStage = _unknownCount;
                foreach (RateWatch w in Watches) w.ResetStage();
                DroppedGrants.Clear();
                // Reset before _watch turns on, so the loading time before the stage is not read
                // as a stall on the watchdog's next pass.
                Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());
                _watch = true;
            }
            catch (Exception e) { _log?.LogWarning("[Diag] falha no início do estágio: " + e.Message); }
        }

        /// <summary>
        /// _watch is cleared even if the summary throws.
        /// </summary>
        private static void OnStageComplete(Stage stage) { try { LogStageSummary("concluído"); } catch (Exception e) { _log?.LogWarning("[Diag] falha no resumo do estágio: " + e.Message); } _watch = false; }
        private static void OnRunDestroy(Run run)
        {
            try { if (_stageActive) LogStageSummary("run encerrada"); } catch (Exception e) { _log?.LogWarning("[Diag] falha no resumo do estágio: " + e.Message); }
            _watch = false;
        }

        private static void LogStageSummary(string how)
        {
            // Makes the summary once-only, so a run ending right after a completed stage does not
            // log it twice.
            if (!_stageActive) return;
            _stageActive = false;
            int newErrors;
            // _unknownCount is written under this lock from OnUnityLog, which may run on any
            // thread.
            lock (UnityLogLock) newErrors = _unknownCount - _unknownAtStage;
            _log.LogInfo(string.Format("[Estágio] {0} {1}: {2:F0} s | pior frame {3:F0} ms | ",
                _stageName, how, Time.time - _stageStart, _stageWorstMs)
                + string.Format("abates {0} | monstros pico {1} | ouro {2} eventos, crédito +{3:F0} ",
                    _stageKills, _stageMaxMonsters, GoldEvents - _gold0, CreditGiven - _credit0)
                + string.Format("(cortados {0}) | revives {1} | exceções do mod {2} | erros novos do jogo {3}",
                    CreditDropped - _dropped0, Revives - _rev0, Exceptions - _exc0, newErrors));
        }

        private static void OnDeath(DamageReport report)
        {
            // Kills are only counted while a stage is active.
            if (_stageActive && report != null && report.victimTeamIndex == TeamIndex.Monster) _stageKills++;
        }

        private static void OnUpdate()
        {
            // Interlocked keeps the 64-bit write whole for the watchdog thread's read.
            Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());

            float dt = Time.unscaledDeltaTime;
            float ms = dt * 1000f;
            _lastFrameMs = ms;
            // Exponential smoothing with weight 0.05. At an average of 16 ms, one 116 ms frame
            // moves it to 21 ms.
            FrameMsAvg += (ms - FrameMsAvg) * 0.05f;
            if (ms > _stageWorstMs) _stageWorstMs = ms;

            // Read before LogLongFrame, which compares these with the previous frame's figures
            // still held in _gcCount and _gcMemory.
            int gcCount = GC.CollectionCount(0);
            long memory = GC.GetTotalMemory(false);

            // Only during a stage: between stages the game is idle or loading, and a long frame
            // there is not a finding.
            if (dt >= LongFrameSeconds && _watch) LogLongFrame(dt, gcCount - _gcCount, memory);

            // Overwritten only after the long-frame report has used the old values.
            _gcCount = gcCount;
            _gcMemory = memory;
            // Reset after the report, so each tally covers the events between two updates.
            _frameHeals = _frameDamage = 0;

            // Living monsters, sampled twice a second.
            _sampleAcc += dt;
            if (_sampleAcc < 0.5f) return;
            // Set to zero rather than reduced by 0.5, so the time over 0.5 s is dropped and
            // samples are at least 0.5 s apart.
            _sampleAcc = 0f;

            // Outside a run the count is 0.
            int count = Run.instance ? TeamComponent.GetTeamMembers(TeamIndex.Monster).Count : 0;
            Monsters = count;
            MonsterSum += count;
            MonsterSamples++;
            if (count > WindowMaxMonsters) WindowMaxMonsters = count;
            if (count > _stageMaxMonsters) _stageMaxMonsters = count;
        }

        private static void LogLongFrame(float dt, int collections, long memory)
        {
            try
            {
                _log.LogWarning(string.Format("[Vigia] frame de {0:F1} s | coletas do GC no frame {1}, RAM gerenciada {2} -> {3} MB | ",
                    dt, collections, _gcMemory / (1024 * 1024), memory / (1024 * 1024))
                    + string.Format("curas no frame {0}, danos no frame {1} | monstros: {2}",
                        _frameHeals, _frameDamage, MonsterBreakdown(8)));
            }
            catch (Exception e) { _log?.LogWarning("[Vigia] falha no relatório do frame longo: " + e.Message); }
        }

        public static string MonsterBreakdown(int top)
        {
            var members = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            if (members == null || members.Count == 0) return "nenhum";
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < members.Count; i++)
            {
                TeamComponent tc = members[i];
                string n = tc && tc.body ? tc.body.name : "?";
                // Seven is the length of "(Clone)". Instances of one body prefab therefore share a
                // name.
                if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
                counts.TryGetValue(n, out var c);
                counts[n] = c + 1;
            }
            var list = new List<KeyValuePair<string, int>>(counts);
            // Sorted by count, highest first. The order of equal counts is not fixed.
            list.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < top; i++)
                sb.Append(i == 0 ? "" : ", ").Append(list[i].Key).Append('=').Append(list[i].Value);
            // For example, with 10 body types and top = 8 this appends " (+2 tipos)".
            if (list.Count > top) sb.Append(string.Format(" (+{0} tipos)", list.Count - top));
            return sb.ToString();
        }

        // Watchdog thread: wakes once per second, wrapped in a full exception handler so a
        // one-off error cannot kill it, and reports the first stall with a main-thread sample,
        // then every ten seconds until the game recovers.
        private static void WatchLoop()
        {
            // The gap in seconds that triggers the next stall report.
            float nextDump = StallSeconds;
            bool stalled = false;
            int heartbeatCount = 0;
            while (!Plugin.Quitting)
            {
                Thread.Sleep(1000);
                try
                {
                    // The time since the game thread last stamped _beat, converted to seconds.
                    double gap = (double)(Stopwatch.GetTimestamp() - Interlocked.Read(ref _beat))
                                 / Stopwatch.Frequency;
                    // About every five seconds, inside and outside stages and also during a stall,
                    // since this thread does not depend on the game updating.
                    if (++heartbeatCount % HeartbeatSeconds == 0) WriteHeartbeat(gap);
                    // Outside a stage any stall state is cleared and nothing is reported.
                    if (!_watch) { stalled = false; nextDump = StallSeconds; continue; }

                    if (gap >= nextDump)
                    {
                        // The main-thread sample is taken only on the first report of a stall.
                        if (!stalled) _log.LogWarning("[Vigia] " + MainThreadSampler.Sample());
                        stalled = true;
                        // Next report ten seconds on. A stall first seen at a 3.2 s gap is
                        // reported again at 13.2 s.
                        nextDump = (float)gap + 10f;
                        _log.LogWarning(string.Format(
                            "[Vigia] jogo sem atualizar há {0:F0} s (monstros ~{1}, eventos de ouro {2}, lápides {3}; "
                            , gap, Monsters, GoldEvents, Tombstones)
                            + string.Format("RAM gerenciada {0} MB, coletas do GC desde o último frame {1}).",
                                GC.GetTotalMemory(false) / (1024 * 1024), GC.CollectionCount(0) - _gcCount));
                    }
                    else if (gap < StallSeconds && stalled)
                    {
                        stalled = false; nextDump = StallSeconds;
                        _log.LogInfo("[Vigia] jogo voltou a responder.");
                    }
                }
                catch (Exception) { /* log is gone, keep the game running */ }
            }
        }

        // Errors that are not from this mod. Known cosmetic noise is counted per message;
        // everything else is counted and kept, deduplicated.
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Warnings and plain log lines are ignored.
            if (type != LogType.Error && type != LogType.Exception) return;
            if (string.IsNullOrEmpty(condition)) return;
            if (condition.Contains("SelriVo")) return;   // this mod's own lines
            // logMessageReceivedThreaded can call in from any thread, so the counters and the set
            // are only touched under this lock.
            lock (UnityLogLock)
            {
                for (int i = 0; i < KnownNoise.Length; i++)
                {
                    // The first match in the message or the stack trace wins, and each line goes
                    // to one counter only.
                    if (condition.Contains(KnownNoise[i]) || (stackTrace != null && stackTrace.Contains(KnownNoise[i])))
                    { KnownCounts[i]++; return; }
                }
                _unknownCount++;
                // The key is the first line of the message, cut to 140 characters with its digits
                // masked, plus the first stack line. "netId 12" and "netId 47" both become "netId
                // ##".
                int cut = condition.IndexOf('\n');
                string first = cut >= 0 ? condition.Substring(0, cut) : condition;
                if (first.Length > 140) first = first.Substring(0, 140);
                var key = new StringBuilder(first.Length);
                foreach (char c in first) key.Append(char.IsDigit(c) ? '#' : c);
                string top = string.IsNullOrEmpty(stackTrace) ? "" : stackTrace.Split('\n')[0].Trim();
                // After 60 distinct keys, new kinds of error are still counted but no longer
                // logged. Add returns false for a key already seen, so each key logs once.
                if (SeenUnknown.Count < 60 && SeenUnknown.Add(key + top))
                    _log?.LogWarning("[Diag] erro novo do jogo/outro mod (1ª vez): " + first + (top.Length > 0 ? " @ " + top : ""));
            }
        }

        public static string Report()
        {
            StringBuilder sb = new StringBuilder("Diagnóstico:\n");
            sb.Append(string.Format("  ouro: {0} eventos, crédito +{1:F0}, cortado em {2} eventos\n",
                GoldEvents, CreditGiven, CreditDropped));
            sb.Append(string.Format("  monstros agora ~{0}, pico do estágio {1}, pior frame do estágio {2:F0} ms\n",
                Monsters, _stageMaxMonsters, _stageWorstMs));
            sb.Append(string.Format("  exceções do mod {0}, revives {1}, lápides {2}, usos do Grimório {3} (crédito cortado {4:F0}), lâminas fantasmas puladas {5}\n",
                Exceptions, Revives, Tombstones, GrimoireUses, GrimoireTrimmed, GhostBladesSkipped));
            sb.Append(string.Format("  MoneyHub: {0} chamadas, custo do mod ~{1:F1} µs/chamada (amostrado)\n",
                MoneyHub.Calls, MoneyHub.AverageMicros));
            lock (UnityLogLock)
            {
                sb.Append(string.Format("  erros do jogo: {0} novos", _unknownCount));
                for (int i = 0; i < KnownNoise.Length; i++)
                    if (KnownCounts[i] > 0) sb.Append(string.Format(", {0}={1}", KnownNoise[i], KnownCounts[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Per-stage rate watch, for mod actions that can recur many times within a second.
        /// </summary>
        internal sealed class RateWatch
        {
            private readonly string _name;
            private readonly int _threshold;
            private float _start;
            private int _hits;
            private bool _logged;
            /// <summary>
            /// Every instance adds itself to Diag.Watches so OnStageBegin can reset it.
            /// </summary>
            public RateWatch(string name, int threshold) { _name = name; _threshold = threshold; lock (Diag.Watches) Diag.Watches.Add(this); }
            public void ResetStage() { _logged = false; }
            /// <summary>
            /// Counts one hit, and returns true the first time in a stage that the threshold
            /// within one second is reached.
            /// </summary>
            public bool Hit(int scale = 1)
            {
                float now = Time.time;
                // A fixed one-second window that restarts at the first hit after it expires. The
                // count is not a sliding rate.
                if (now - _start >= 1f) { _start = now; _hits = 0; }
                // The threshold is multiplied by scale, which is at least 1. With threshold 50 and
                // scale 3 it takes 150 hits in one window. After the first true, this returns
                // false until ResetStage.
                if (++_hits < _threshold * Math.Max(1, scale) || _logged) return false;
                _logged = true;
                return true;
            }

            public void Report(string detail = null)
            {
                // StackTrace(1, false) skips Report's own frame, so the trace starts at the
                // caller. _hits is the count in the current window.
                Diag._log?.LogWarning(string.Format("[Diag] enxurrada de {0}: {1} em <1 s{2}; monstros ~{3}. Origem:\n{4}",
                    _name, _hits, detail != null ? " (" + detail + ")" : "", Diag.Monsters, new StackTrace(1, false)));
            }
        }
    }
}
