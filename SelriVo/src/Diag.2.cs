using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Debug = UnityEngine.Debug;
using LogType = UnityEngine.LogType;

namespace SelriVo
{
    // Ferramenta de diagnóstico. Conta os nossos eventos de ouro, separa os erros
    // novos (do jogo ou de outro mod) dos que já são conhecidos e sem dono, e vigia
    // o próprio jogo: se a thread principal parar por 3 s durante um estágio,
    // registra um aviso no log. Não mexe na simulação; o maior custo é uma
    // comparação de string por log, num path frio.
    internal static partial class Diag
    {
        // ---- nossos contadores: quanto dinheiro estamos colocando em jogo ----
        public static long GoldEvents;
        public static double CreditGiven;
        public static long CreditDropped;
        public static int Exceptions;
        public static int Revives;
        public static int GrimoireUses;
        public static long GhostBladesSkipped;
        public static double GrimoireTrimmed;
        public static int Tombstones;
        // Contagem de monstros do time Monster, amostrada a 2 Hz.
        public static int Monsters;
        /// <summary>
        /// WindowMaxMonsters, MonsterSum and MonsterSamples are never reset in this file. Any
        /// averaging window is expected to clear them elsewhere.
        /// </summary>
        public static int WindowMaxMonsters;
        public static double MonsterSum;
        public static long MonsterSamples;

        private static int _unknownCount;

        private const float StallSeconds = 3f;

        private static ManualLogSource _log;
        /// <summary>
        /// This value is written on the main thread and read by the watchdog thread, so it always
        /// goes through Interlocked.
        /// </summary>
        private static long _beat;       // Stopwatch ticks do último Update
        private static volatile bool _watch; // vigiar apenas em partida
        private static float _sampleAcc;   // acumulador de tempo p/ amostrar monstros
        private static volatile float _lastFrameMs;
        private const int HeartbeatSeconds = 5; // escreve o sinal de vida a cada 5 s

        // Sinal de vida gravado de 5 em 5 s em BepInEx/selrivo-heartbeat.txt e
        // apagado no fechamento limpo. Sobrevive a um travamento duro: se o arquivo
        // ficou, a sessão anterior não terminou de forma limpa, e o conteúdo mostra o
        // estágio, há quanto tempo o jogo não atualizava e os contadores do mod.
        private static string HeartbeatPath => Path.Combine(BepInEx.Paths.BepInExRootPath, "selrivo-heartbeat.txt");
        /// <summary>
        /// This lock orders WriteHeartbeat, which runs on the watchdog thread, against
        /// MarkCleanExit. Without it a late write could bring back the file that was just deleted.
        /// </summary>
        private static readonly object HeartbeatLock = new object();

        public static ManualLogSource Log => _log;

        public static void Install(ManualLogSource log)
        {
            _log = log;
            // The beat is primed before the watchdog starts, so the first gap is measured from
            // install time and not from zero ticks.
            Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());
            Stage.onServerStageBegin += OnStageBegin;
            Stage.onServerStageComplete += OnStageComplete;
            Run.onRunDestroyGlobal += OnRunDestroy;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
            RoR2Application.onUpdate += OnUpdate;
            Application.logMessageReceivedThreaded += OnUnityLog;
            // Se o arquivo de sinal de vida já existe, a sessão ANTERIOR não terminou
            // de forma limpa (o jogo travou ou foi encerrado à força).
            ReportPreviousSession();
            // The thread is a background thread, so it never keeps the process alive. Its loop
            // ends when Plugin.Quitting is set.
            new Thread(WatchLoop) { IsBackground = true, Name = "SelriVo.Watchdog" }.Start();
        }

        private static void ReportPreviousSession()
        {
            try
            {
                string path = HeartbeatPath;
                if (!File.Exists(path)) return;
                _log.LogWarning("[Vigia] a sessão anterior não fechou normalmente (travou ou foi encerrada à força). Último sinal: " +
                    File.ReadAllText(path).Trim());
                // The old file is deleted once it has been reported, so the same crash is not
                // reported again on the next start.
                File.Delete(path);
            }
            catch (Exception e) { _log.LogWarning($"[Vigia] falha ao ler o último sinal: {e.Message}"); }
        }

        // Fechamento limpo apaga o sinal.
        public static void MarkCleanExit()
        {
            lock (HeartbeatLock)
            {
                // A failed delete is ignored on purpose. If the file stays behind, the next start
                // reports an unclean exit.
                try { File.Delete(HeartbeatPath); } catch (Exception) { }
            }
        }

        // Escrito pela thread do watchdog (fundo), não pela main do Unity.
        private static void WriteHeartbeat(double gap)
        {
            lock (HeartbeatLock)
            {
                // Depois do encerramento, não recria o sinal que o fechamento limpo
                // apaga sob a mesma trava.
                if (Plugin.Quitting) return;
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | estágio {(_stageActive ? _stageName : "fora de estágio")} | " +
                    $"último frame há {gap:F1} s ({_lastFrameMs:F0} ms) | monstros {Monsters} | abates no estágio {_stageKills} | " +
                    $"eventos de ouro {GoldEvents} | lâminas puladas {GhostBladesSkipped} | exceções do mod {Exceptions} | " +
                    $"RAM gerenciada {GC.GetTotalMemory(false) / 1048576L} MB";
                File.WriteAllText(HeartbeatPath, line);
            }
        }

        // Medições por estágio: cada estágio registra no log tempo, pior frame,
        // abates, monstros pico, ouro, revives, exceções e erros novos do jogo.
        // Se um estágio começa sem o anterior ter fechado, o resumo sai antes do reset.
        private static bool _stageActive;
        private static string _stageName;
        private static float _stageStart;
        private static float _stageWorstMs;
        private static int _stageKills;
        private static int _stageMaxMonsters;
        private static int _unknownAtStage;
        private static long _gold0;
        private static double _credit0;
        private static long _dropped0;
        private static int _exc0;
        private static int _rev0;

        private static void OnStageBegin(Stage stage)
        {
            try
            {
                // A stage that began without completing still gets a summary line before its
                // counters are reset.
                if (_stageActive) LogStageSummary("(interrompido)");
                _stageActive = true;
                _stageName = stage && stage.sceneDef ? stage.sceneDef.cachedName : "?";
                _stageStart = Time.time;
                _stageWorstMs = 0f;
                _stageKills = 0;
                _stageMaxMonsters = 0;
                // These counters are snapshots. Each summary reports the difference from its own
                // stage start.
                _gold0 = GoldEvents;
                _credit0 = CreditGiven;
                _dropped0 = CreditDropped;
                _exc0 = Exceptions;
                _rev0 = Revives;
                _unknownAtStage = _unknownCount;
                // O aviso de enxurrada volta a ser possível a cada estágio.
                foreach (var w in Watches) w.ResetStage();
                // The beat is refreshed when the stage begins, so loading time before the first
                // Update is not reported as a stall.
                DroppedGrants.Clear();
                Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());
                _watch = true;
            }
            catch (Exception e) { _log?.LogWarning($"[Diag] falha no início do estágio: {e.Message}"); }
        }

        private static void OnStageComplete(Stage stage)
        {
            try { LogStageSummary("concluído"); }
            catch (Exception e) { _log?.LogWarning($"[Diag] falha no resumo do estágio: {e.Message}"); }
            _watch = false;
        }

        private static void OnRunDestroy(Run run)
        {
            try { if (_stageActive) LogStageSummary("run encerrada"); }
            catch (Exception e) { _log?.LogWarning($"[Diag] falha no resumo do estágio: {e.Message}"); }
            _watch = false;
        }

        private static void LogStageSummary(string how)
        {
            // The summary is logged once at most per stage. A run ending after the stage completed
            // adds no second line.
            if (!_stageActive) return;
            _stageActive = false;
            int unknownNow;
            // _unknownCount is changed under UnityLogLock by the threaded log callback, so it is
            // read under the same lock.
            lock (UnityLogLock) { unknownNow = _unknownCount - _unknownAtStage; }
            _log.LogInfo(
                $"[Estágio] {_stageName} {how}: {Time.time - _stageStart:F0} s | pior frame {_stageWorstMs:F0} ms | " +
                $"abates {_stageKills} | monstros pico {_stageMaxMonsters} | ouro {GoldEvents - _gold0} eventos, crédito +{CreditGiven - _credit0:F0} " +
                $"(cortados {CreditDropped - _dropped0}) | revives {Revives - _rev0} | exceções do mod {Exceptions - _exc0} | erros novos do jogo {unknownNow}");
        }

        private static void OnDeath(DamageReport report)
        {
            if (_stageActive && report != null && report.victimTeamIndex == TeamIndex.Monster) _stageKills++;
        }

        private static void OnUpdate()
        {
            Interlocked.Exchange(ref _beat, Stopwatch.GetTimestamp());
            // Medição de desempenho: pior frame do estágio e contagem de monstros a 2 Hz.
            float dt = Time.unscaledDeltaTime;
            float frameMs = dt * 1000f;
            _lastFrameMs = frameMs;
            if (frameMs > _stageWorstMs) _stageWorstMs = frameMs;
            _sampleAcc += dt;
            // Monsters are sampled twice per second, at 0.5 s of accumulated unscaled time. Any
            // leftover time past 0.5 s is dropped when the accumulator is reset.
            if (_sampleAcc < 0.5f) return;
            _sampleAcc = 0f;
            // Outside a run the count is 0, and that zero is still added to the sum and the sample
            // count.
            int n = Run.instance ? TeamComponent.GetTeamMembers(TeamIndex.Monster).Count : 0;
            Monsters = n;
            MonsterSum += n;
            MonsterSamples++;
            if (n > WindowMaxMonsters) WindowMaxMonsters = n;
            if (n > _stageMaxMonsters) _stageMaxMonsters = n;
        }

        // Quebra dos monstros VIVOS por prefab: nome limpo, ordem decrescente,
        // só os `top` primeiros.
        public static string MonsterBreakdown(int top)
        {
            var team = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            if (team == null || team.Count == 0) return "nenhum";
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < team.Count; i++)
            {
                var t = team[i];
                string n = t && t.body ? t.body.name : "?";
                // The Unity "(Clone)" suffix, 7 characters long, is removed so that every instance
                // of a prefab shares one key.
                if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
                counts.TryGetValue(n, out int c);
                counts[n] = c + 1;
            }
            var list = new List<KeyValuePair<string, int>>(counts);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < top; i++) sb.Append(i == 0 ? "" : ", ").Append(list[i].Key).Append('=').Append(list[i].Value);
            // For example, with top 3 and five prefabs, three pairs are listed and then " (+2
            // tipos)".
            if (list.Count > top) sb.Append($" (+{list.Count - top} tipos)");
            return sb.ToString();
        }

        private static void WatchLoop()
        {
            float nextStall = StallSeconds;
            bool warned = false;
            int beatTick = 0;
            // Loop de 1 s: vigia travamentos e grava o sinal de vida a cada
            // HeartbeatSeconds iterações.
            while (!Plugin.Quitting)
            {
                Thread.Sleep(1000);
                try
                {
                    // This is the time in seconds since the last Update. With the 1 s sleep, a
                    // stall is noticed up to 1 s late.
                    double gap = (double)(Stopwatch.GetTimestamp() - Interlocked.Read(ref _beat)) / Stopwatch.Frequency;
                    // Sinal de vida. Corre também fora de partida e entre estágios: o arquivo
                    // tem que refletir o que o jogo fazia pouco antes de morrer, inclusive na
                    // lobby e no menu principal.
                    if (++beatTick % HeartbeatSeconds == 0) WriteHeartbeat(gap);
                    // Outside a stage the warning state resets, so the first stall after a stage
                    // begins warns at 3 s.
                    if (!_watch)
                    {
                        warned = false;
                        nextStall = StallSeconds;
                        continue;
                    }
                    if (gap >= nextStall)
                    {
                        warned = true;
                        // Novo aviso a cada 10 s enquanto o jogo segue parado.
                        nextStall = (float)gap + 10f;
                        _log.LogWarning(
                            $"[Vigia] jogo sem atualizar há {gap:F0} s (monstros ~{Monsters}, eventos de ouro {GoldEvents}, lápides {Tombstones}).");
                    }
                    else if (gap < StallSeconds && warned)
                    {
                        warned = false;
                        nextStall = StallSeconds;
                        _log.LogInfo("[Vigia] jogo voltou a responder.");
                    }
                }
                catch (Exception) { }
            }
        }

        // ------------------------------------------------------------------
        // Log do Unity: os erros novos vão parar no log do mod com a 1ª linha da
        // stack; os já conhecidos e sem dono viram contador e só aparecem no relatório.
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Messages that contain "SelriVo" are left out here, because this mod's own errors
            // are counted separately.
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Warning) return;
            if (string.IsNullOrEmpty(condition) || condition.Contains("SelriVo")) return;

            // This callback can run on any thread, so the counters and the set are changed only
            // under UnityLogLock.
            lock (UnityLogLock)
            {
                for (int i = 0; i < KnownNoise.Length; i++)
                {
                    // The first pattern that matches in either the message or the stack counts the
                    // message, and then it stops.
                    if (condition.Contains(KnownNoise[i]) || (stackTrace != null && stackTrace.Contains(KnownNoise[i])))
                    {
                        KnownCounts[i]++;
                        return;
                    }
                }

                _unknownCount++;
                // Chave de dedup: 1ª linha da mensagem (até 140 caracteres) com os
                // dígitos trocados por '#', mais a 1ª linha da stack; no máximo 60 chaves.
                int nl = condition.IndexOf('\n');
                string msg = nl > 0 ? condition.Substring(0, nl) : condition;
                if (msg.Length > 140) msg = msg.Substring(0, 140);
                var key = new StringBuilder(msg.Length);
                // Digits become '#', so messages that differ only in ids or numbers collapse into
                // one key.
                foreach (char c in msg) key.Append(char.IsDigit(c) ? '#' : c);
                string frame = string.IsNullOrEmpty(stackTrace) ? "" : stackTrace.Split('\n')[0].Trim();
                // After 60 distinct keys, new errors are still counted but no longer logged.
                if (SeenUnknown.Count < 60 && SeenUnknown.Add(key + frame))
                    _log?.LogWarning($"[Diag] erro novo do jogo/outro mod (1ª vez): {msg}{(frame.Length > 0 ? " @ " + frame : "")}");
            }
        }

        // Erros conhecidos e sem dono: só contados.
        private static readonly string[] KnownNoise = new[]
        {
            "PushPickupNotification",
            "FrolicAway",
            "DroneCopycat",
            "has no NetworkIdentity",
            "Non-convex MeshCollider",
            "InvalidKeyException",
            "Could not find target object with netId",
            "Lobby.GetMemberIDs",
            "already a player at that playerControllerId",
            "A connection has already been set as ready",
            "ViewableTag.OnDisable",
            "SteamworksLobbyDataGenerator.RebuildLobbyData",
            "ReleasePools called on non-empty pool",
            "AssignClientAuthority can only be used",
            "CombatSquad has no living members",
            "Unable to set gate state for",
            "PickupDisplay bounds are zero",
            "invoked wrong io operation",
            "out of bound or host has been already removed",
            "SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance",
            "ExtractorUnit.ExtractLunge.OnEnter",
            "SolusAmalgamator.DetatchState.OnEnter",
            "InventorySafekeepController.OnCharacterMasterLost",
            "SetStateOnHurt.GetModifiedDuration",
            "ParticleSystemColorFromEffectData.ResetParticleSystems",
            "from prefab named 'GenericHugeFootstepDust'",
            "BaseAchievement: localUser is null",
            "MasterSuicideOnTimer.OnDestroy",
            "BrotherUltUtils.EvaluatePattern",
            "CaptainSupplyDropFinaleAchievement",
        };
        /// <summary>
        /// This array runs parallel to KnownNoise, index for index.
        /// </summary>
        private static readonly int[] KnownCounts = new int[KnownNoise.Length];
        private static readonly HashSet<string> SeenUnknown = new HashSet<string>();
        private static readonly object UnityLogLock = new object();

        public static string Report()
        {
            var sb = new StringBuilder("Diagnóstico:\n");
            sb.Append($"  ouro: {GoldEvents} eventos, crédito +{CreditGiven:F0}, cortado em {CreditDropped} eventos\n");
            sb.Append($"  monstros agora ~{Monsters}, pico do estágio {_stageMaxMonsters}, pior frame do estágio {_stageWorstMs:F0} ms\n");
            sb.Append($"  exceções do mod {Exceptions}, revives {Revives}, lápides {Tombstones}, usos do Grimório {GrimoireUses} (crédito cortado {GrimoireTrimmed:F0}), lâminas fantasmas puladas {GhostBladesSkipped}\n");
            sb.Append($"  MoneyHub: {MoneyHub.Calls} chamadas, custo do mod ~{MoneyHub.AverageMicros:F1} µs/chamada (amostrado)\n");
            lock (UnityLogLock)
            {
                sb.Append($"  erros do jogo: {_unknownCount} novos");
                for (int i = 0; i < KnownNoise.Length; i++)
                    if (KnownCounts[i] > 0) sb.Append($", {KnownNoise[i]}={KnownCounts[i]}");
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Rate-watch genérico: avisa uma vez por estágio quando um evento passa do
        // limiar dentro de uma janela de 1 s, com o stack trace da origem.
        // ------------------------------------------------------------------
        internal sealed class RateWatch
        {
            private readonly string _name;
            private readonly int _threshold;
            private float _start;
            private int _hits;
            private bool _logged;

            public RateWatch(string name, int threshold)
            {
                _name = name;
                _threshold = threshold;
                // Every instance registers itself for good, and OnStageBegin resets each one when
                // a stage begins.
                lock (Watches) Watches.Add(this);
            }

            // Libera um novo aviso no próximo estágio.
            public void ResetStage() { _logged = false; }

            // Limiar multiplicado por `scale` (mínimo 1); janela de 1 s.
            public bool Hit(int scale = 1)
            {
                float now = Time.time;
                // The window is fixed at 1 s of game time, starting at the first hit after the
                // previous window ended.
                if (now - _start >= 1f) { _start = now; _hits = 0; }
                // For example, a threshold of 20 with scale 3 returns true on the 60th hit inside
                // one window. After that it returns false until ResetStage.
                if (++_hits < _threshold * Math.Max(1, scale) || _logged) return false;
                _logged = true;
                return true;
            }

            // Aviso com a contagem da janela atual e a origem.
            public void Report(string detail = null)
            {
                _log?.LogWarning(
                    $"[Diag] enxurrada de {_name}: {_hits} em <1 s" +
                    $"{(detail != null ? " (" + detail + ")" : "")}; monstros ~{Monsters}. " +
                    $"Origem:\n{new StackTrace(1, false)}");
            }
        }

        private static readonly List<RateWatch> Watches = new List<RateWatch>();
    }
}
