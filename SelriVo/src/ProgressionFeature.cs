/*
 * Scores each finished run on the host and moves a saved director level that scales enemy spawn
 * budget in later runs. Server-side event handlers build per-run counters: the stage start time
 * and first teleporter charge of each stage, damage taken by player-controlled bodies in health
 * bars, kills of monster-side teams, and player deaths. At game over the counters and current
 * settings are copied into RunStats, ScorePars and LadderRules. Finish then runs through
 * Plugin.RunInBackground to score the run, update the level, write the state file and CSV, log a
 * line and queue a chat broadcast. The level is read from the state file at construction, and each
 * run's directors use the multiplier captured when the run state is reset.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Progression;
using RoR2;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    public sealed class ProgressionFeature : Feature
    {
        /// <summary>
        /// Step, MaxMultiplier and RaiseAt are read fresh by Rules() each time, so edits reach the
        /// next level change and the next multiplier snapshot.
        /// </summary>
        private readonly ConfigEntry<float> _step, _maxMultiplier, _raiseAt;
        private readonly ConfigEntry<float> _parCharge, _parDeaths, _parDamage, _parKills;
        private readonly ConfigEntry<bool> _showInChat;
        private int _level, _runs;
        /// <summary>
        /// Multiplier applied to this run's monster directors, captured in ResetRunState and
        /// OnEnable. A level change made by Finish or Reset during a run does not reach the
        /// directors until the next capture.
        /// </summary>
        private float _runMultiplier = 1f;
        /// <summary>
        /// Set by the first OnGameOver of a run so that a second game-over event cannot score the
        /// run twice or add a second run to the count.
        /// </summary>
        private bool _gameOver;
        private float _stageStart;
        /// <summary>
        /// Only the first teleporter charge after a stage begins is timed, and this flag blocks any
        /// later charge on the same stage.
        /// </summary>
        private bool _stageCharged;
        private int _chargedStages;
        private double _chargeSeconds;
        private int _deaths, _kills;
        /// <summary>
        /// Sum of damage taken by player-controlled bodies, with each hit counted as a fraction of
        /// the victim's full health.
        /// </summary>
        private double _healthBarsLost;
        private readonly string _statePath = Path.Combine(Paths.ConfigPath, "selrivo-progress.txt");
        private readonly string _csvPath = Path.Combine(Paths.BepInExRootPath, "selrivo-runs.csv");

        private const string SummaryToken = "SELRIVO_PROGRESSION_SUMMARY";
        /// <summary>
        /// Static lock shared by Finish and Reset, so level updates, state-file writes and CSV
        /// appends never overlap.
        /// </summary>
        private static readonly object FileLock = new object();

        public ProgressionFeature(Cfg cfg, ManualLogSource log)
            : base("Progression", cfg, log,
                "Progression between runs: at the end of each run the group gets a score (speed, deaths, damage taken, kills), the summary shows up in chat and the director gets stronger next run if you did well (a victory with a high score goes up one level; a defeat goes down one). Commands: selrivo_progress and selrivo_progress_reset.",
                "Progressão entre runs: no fim de cada run o grupo recebe uma nota (velocidade, mortes, dano sofrido, abates), o resumo aparece no chat e o diretor fica mais forte na próxima run se vocês foram bem (vitória com nota alta sobe um nível; derrota desce um). Comandos: selrivo_progress e selrivo_progress_reset.",
                defaultEnabled: true)
        {
            // Registers the chat summary template in two languages. The placeholders index into
            // the string array built by ProgressionLadder.SummaryArgs.
            Loc.Add(SummaryToken,
                "<color=#e5c07b>SelriVo</color> {1} in {2} min | score {3}/100\nspeed {4} · survival {5} · damage taken {6} · kills {7}\n{8} kills, {9} deaths, {10} health bars of damage taken\nDirector {12}: level {13} -> {14} (spawn budget x{15} next run)",
                "<color=#e5c07b>SelriVo</color> {0} em {2} min | nota {3}/100\nvelocidade {4} · sobrevivência {5} · dano sofrido {6} · abates {7}\n{8} abates, {9} mortes, {10} vidas de dano sofrido\nDiretor {11}: nível {13} -> {14} (orçamento de spawn x{15} na próxima run)");
            _step = cfg.Bind("Progression", "Step", 0.15f,
                "How much spawn budget the director gains per level (0.15 = +15% enemies per level).",
                "Quanto o diretor ganha de orçamento de spawn por nível (0.15 = +15% de inimigos por nível).");
            _maxMultiplier = cfg.Bind("Progression", "MaxMultiplier", 3f,
                "Cap on the strengthening (3 = at most 3x more spawn budget). Also sets the maximum level.",
                "Limite do fortalecimento (3 = no máximo 3x mais orçamento de spawn). Também define o nível máximo.");
            _raiseAt = cfg.Bind("Progression", "RaiseAt", 0.5f,
                "Minimum score (0 to 1) a victory needs to go up a level. 0.5 = average performance. A defeat always goes down one level.",
                "Nota mínima (0 a 1) que uma vitória precisa para subir de nível. 0.5 = desempenho médio. Derrota sempre desce um nível.");
            _parCharge = cfg.Bind("Progression", "ParChargeSeconds", 240f,
                "Speed reference: seconds from the start of the stage until charging the teleporter that count as normal. Faster than that raises the score.",
                "Referência de velocidade: segundos do início do estágio até carregar o teleportador considerados normais. Mais rápido que isso aumenta a nota.");
            _parDeaths = cfg.Bind("Progression", "ParDeathsPerPlayer", 1f,
                "Reference deaths per player in the run that count as normal. Fewer deaths raise the score.",
                "Referência de mortes por jogador na run consideradas normais. Menos mortes aumenta a nota.");
            _parDamage = cfg.Bind("Progression", "ParHealthBarsPerMinute", 0.5f,
                "Reference damage taken per player per minute, in whole health bars (0.5 = half a bar per minute). Less damage raises the score.",
                "Referência de dano sofrido por jogador por minuto, em barras de vida inteiras (0.5 = meia barra por minuto). Menos dano aumenta a nota.");
            _parKills = cfg.Bind("Progression", "ParKillsPerMinute", 20f,
                "Reference kills per minute for the whole team. More kills raise the score.",
                "Referência de abates por minuto do time todo. Mais abates aumenta a nota.");
            _showInChat = cfg.Bind("Progression", "ShowInChat", true,
                "Shows the run summary in chat for everyone. Off: only in the log.",
                "Mostra o resumo da run no chat para todos. Desligado: só no log.");
            // Restores the saved level and run count. If the state file is missing or unreadable,
            // both stay 0.
            LoadState();
        }

        /// <summary>
        /// Read with Volatile because Finish and Reset write these fields from work passed to
        /// Plugin.RunInBackground.
        /// </summary>
        public int Level => Volatile.Read(ref _level);
        public int Runs => Volatile.Read(ref _runs);
        public float CurrentMultiplier => ProgressionLadder.Multiplier(Level, Rules());

        private LadderRules Rules()
        {
            // Built from the current config values on every call, so each caller gets the settings
            // as they stand at that moment.
            return new LadderRules(_raiseAt.Value, _step.Value, _maxMultiplier.Value);
        }

        public override void ResetRunState()
        {
            _gameOver = false;
            _stageStart = 0f;
            _stageCharged = false;
            _chargedStages = 0;
            _chargeSeconds = 0;
            _deaths = 0;
            _kills = 0;
            _healthBarsLost = 0;
            // Captures the multiplier for the new run, so any level change from the last Finish
            // takes effect from this point on.
            _runMultiplier = CurrentMultiplier;
        }

        protected override void OnEnable()
        {
            // The multiplier is captured here as well, so a feature enabled in the middle of a run
            // still scales the directors it sees from then on.
            _runMultiplier = CurrentMultiplier;
            Track("CombatDirector.Awake", () => On.RoR2.CombatDirector.Awake += OnDirectorAwake);
            Track("Stage.onServerStageBegin", () => Stage.onServerStageBegin += OnStageBegin);
            Track("TeleporterInteraction.onTeleporterChargedGlobal", () => TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged);
            Track("GlobalEventManager.onServerDamageDealt", () => GlobalEventManager.onServerDamageDealt += OnDamageDealt);
            Track("GlobalEventManager.onCharacterDeathServer", () => GlobalEventManager.onCharacterDeathServer += OnCharacterDeath);
            Track("Run.onServerGameOver", () => Run.onServerGameOver += OnGameOver);
            Log.LogInfo(string.Format("[Progression] nível {0} ({1} runs) => orçamento de spawn x{2:F2}", Level, Runs, _runMultiplier));
        }

        protected override void OnDisable()
        {
            On.RoR2.CombatDirector.Awake -= OnDirectorAwake;
            Stage.onServerStageBegin -= OnStageBegin;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeath;
            Run.onServerGameOver -= OnGameOver;
        }

        private void OnDirectorAwake(On.RoR2.CombatDirector.orig_Awake orig, CombatDirector self)
        {
            try
            {
                // Only monster-team directors on the server are scaled, and the work is skipped at
                // exactly 1. The credit multiplier is multiplied, not replaced. For example, a
                // director at 1.0 with a run multiplier of 1.3 ends at 1.3.
                if (NetworkServer.active && _runMultiplier != 1f && self.teamIndex == TeamIndex.Monster)
                    self.creditMultiplier *= _runMultiplier;
            }
            catch (Exception e) { Fail(e); }
            // Called after the scaling so Awake already runs with the scaled credits. It is
            // outside the try, so the director still wakes if the scaling throws.
            orig(self);
        }

        private void OnStageBegin(Stage stage)
        {
            try
            {
                var run = Run.instance;
                if (!NetworkServer.active || run == null) return;
                // The run stopwatch at stage start is the baseline for the charge time measured in
                // OnTeleporterCharged.
                _stageStart = run.GetRunStopwatch();
                _stageCharged = false;
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnTeleporterCharged(TeleporterInteraction tp)
        {
            try
            {
                var run = Run.instance;
                if (!NetworkServer.active || _stageCharged || run == null) return;
                _stageCharged = true;
                _chargedStages++;
                // Adds the time from stage start to charge. For example, a start at 100 s and a
                // charge at 310 s adds 210 s. A negative difference is clamped to 0.
                _chargeSeconds += Math.Max(0f, run.GetRunStopwatch() - _stageStart);
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnDamageDealt(DamageReport report)
        {
            try
            {
                // Minions and other player-team bodies that are not player-controlled are skipped,
                // so only players' own damage is counted.
                if (report.victimTeamIndex != TeamIndex.Player) return;
                var body = report.victimBody;
                if (body == null || !body.isPlayerControlled) return;
                var maxHp = report.victim != null ? report.victim.fullHealth : 0f;
                // The damage is measured in health bars. For example, 300 damage to a body with
                // 600 full health adds 0.5. A hit larger than the bar adds more than 1. A zero
                // full health is skipped so nothing is divided by zero.
                if (maxHp > 0f) _healthBarsLost += report.damageDealt / maxHp;
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnCharacterDeath(DamageReport report)
        {
            try
            {
                if (!NetworkServer.active) return;
                var team = report.victimTeamIndex;
                // Every death on the Monster, Lunar or Void team counts as a kill, whoever the
                // attacker was. A death only counts as a player death when the body is
                // player-controlled and on the Player team.
                if (team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void) _kills++;
                else if (team == TeamIndex.Player && report.victimBody != null && report.victimBody.isPlayerControlled) _deaths++;
            }
            catch (Exception e) { Fail(e); }
        }

        private void OnGameOver(Run run, GameEndingDef ending)
        {
            try
            {
                if (!NetworkServer.active || _gameOver || run == null) return;
                _gameOver = true;

                // The counters are copied into RunStats here, so the background work does not read
                // fields that a new run could reset. A null ending counts as a loss.
                var stats = new RunStats(
                    run.participatingPlayerCount,
                    run.GetRunStopwatch(),
                    _chargedStages,
                    _chargeSeconds,
                    _deaths,
                    _kills,
                    _healthBarsLost,
                    ending != null && ending.isWin);
                // Config values are also captured now, so the scoring uses the settings that were
                // active when the run ended.
                var pars = new ScorePars(_parCharge.Value, _parDeaths.Value, _parDamage.Value, _parKills.Value);
                var rules = Rules();
                var chat = _showInChat.Value;

                Plugin.RunInBackground(() => Finish(stats, pars, rules, chat));
            }
            catch (Exception e) { Fail(e); }
        }

        private void Finish(RunStats stats, ScorePars pars, LadderRules rules, bool chat)
        {
            try
            {
                var score = RunScore.Compute(stats, pars);
                int old, now, runs;
                // The state file is written before the in-memory values. If that write throws,
                // Level and Runs keep their old values; a CSV that can't be written loses only its row.
                lock (FileLock)
                {
                    // Reading the old level and writing the new one inside the lock keeps a
                    // concurrent Reset or Finish from acting on a stale level.
                    old = Volatile.Read(ref _level);
                    // ProgressionLadder.Next turns the old level, total score, win flag and rules
                    // into the new level.
                    now = ProgressionLadder.Next(old, score.Total, stats.Won, rules);
                    runs = Volatile.Read(ref _runs) + 1;
                    WriteState(now, runs);
                    Volatile.Write(ref _level, now);
                    Volatile.Write(ref _runs, runs);
                    try { AppendCsv(stats, score, old, now); }
                    catch (Exception e) { Log.LogError("Progression: falha ao gravar o CSV: " + e.Message); }
                }
                // The multiplier shown in the summary is the one for the new level, which is the
                // value the next run will capture.
                var args = ProgressionLadder.SummaryArgs(stats, score, old, now, ProgressionLadder.Multiplier(now, rules));
                // The log uses the Portuguese template with the invariant culture, and line breaks
                // are turned into spaces so the summary fits on one log line.
                Log.LogInfo("[Progression] " + string.Format(CultureInfo.InvariantCulture,
                    "<color=#e5c07b>SelriVo</color> {0} em {2} min | nota {3}/100\nvelocidade {4} · sobrevivência {5} · dano sofrido {6} · abates {7}\n{8} abates, {9} mortes, {10} vidas de dano sofrido\nDiretor {11}: nível {13} -> {14} (orçamento de spawn x{15} na próxima run)",
                    args).Replace('\n', ' '));
                // The broadcast is handed to RoR2Application.onNextUpdate instead of being sent
                // from inside this background work.
                if (chat) RoR2Application.onNextUpdate += () => PostChat(args);
            }
            catch (Exception e) { Log.LogError(string.Format("Progression: falha ao fechar a run: {0}", e)); }
        }

        private void PostChat(string[] args)
        {
            try
            {
                // The server check is repeated because the server may have stopped between game
                // over and the next update.
                if (NetworkServer.active) Loc.Broadcast(SummaryToken, args);
            }
            catch (Exception e) { Log.LogError("Progression: falha ao postar no chat: " + e.Message); }
        }

        private void LoadState()
        {
            try
            {
                if (!File.Exists(_statePath)) return;
                int level, runs;
                // Values are assigned only after Parse returns, so a parse that throws leaves both
                // fields unchanged.
                ProgressionLadder.Parse(File.ReadAllText(_statePath), out level, out runs);
                _level = level;
                _runs = runs;
            }
            catch (Exception e) { Log.LogWarning("Progression: estado ilegível (" + e.Message + "); começando do nível 0."); }
        }

        /// <summary>Resets the director's progression (console command).</summary>
        public void Reset()
        {
            // Reset keeps the run count and only sets the level to 0. Like Finish, it writes the
            // file before memory. The current run keeps its captured multiplier until the next
            // ResetRunState.
            Plugin.RunInBackground(() =>
            {
                try
                {
                    lock (FileLock)
                    {
                        WriteState(0, Volatile.Read(ref _runs));
                        Volatile.Write(ref _level, 0);
                    }
                }
                catch (Exception e) { Log.LogError("Progression: falha ao zerar: " + e.Message); }
            });
        }

        private void WriteState(int level, int runs)
        {
            // The whole file is replaced with the serialized level and run count.
            File.WriteAllText(_statePath, ProgressionLadder.Serialize(level, runs));
        }

        private void AppendCsv(RunStats s, RunScoreResult score, int oldLevel, int newLevel)
        {
            // The invariant culture gives '.' as the decimal mark on every locale, so numbers
            // cannot be confused with the comma separators.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // The header is written only when the file does not exist yet, so later appends add
            // data rows alone.
            if (!File.Exists(_csvPath))
                sb.Append("utc,won,players,minutes,charged_stages,avg_charge_s,deaths,kills,health_bars_lost,score_speed,score_survival,score_damage,score_kills,score_total,level_before,level_after\n");
            sb.Append(DateTime.UtcNow.ToString("o", ci)).Append(',')
              .Append(s.Won ? "true" : "false").Append(',')
              .Append(s.Players.ToString(ci)).Append(',')
              .Append((s.Seconds / 60.0).ToString("F2", ci)).Append(',')
              .Append(s.ChargedStages.ToString(ci)).Append(',')
              .Append((s.ChargedStages > 0 ? s.ChargeSeconds / s.ChargedStages : 0).ToString("F1", ci)).Append(',')
              .Append(s.Deaths.ToString(ci)).Append(',')
              .Append(s.Kills.ToString(ci)).Append(',')
              .Append(s.HealthBarsLost.ToString("F2", ci)).Append(',')
              .Append(score.Speed.ToString("F3", ci)).Append(',')
              .Append(score.Survival.ToString("F3", ci)).Append(',')
              .Append(score.Damage.ToString("F3", ci)).Append(',')
              .Append(score.Kills.ToString("F3", ci)).Append(',')
              .Append(score.Total.ToString("F3", ci)).Append(',')
              .Append(oldLevel.ToString(ci)).Append(',')
              .Append(newLevel.ToString(ci)).Append('\n');
            File.AppendAllText(_csvPath, sb.ToString());
        }
    }
}
