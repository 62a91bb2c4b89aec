/*
 * Collects run statistics on the server: when each stage started, the first teleporter charge of
 * each stage, damage to player-controlled bodies in health bars, kills, and player deaths. On game
 * over it snapshots these into RunStats and hands scoring to a background thread. Finish computes
 * the score, moves the ladder level through ProgressionLadder, writes the state file, appends a
 * CSV row, and queues a chat summary for the next application update. The level loaded at
 * construction sets a spawn multiplier that is captured per run and applied to monster
 * CombatDirectors as they awake. _level and _runs are shared with background work through Volatile
 * access and FileLock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using SelriVo.Core.Progression;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Progressão entre runs: no fim de cada run o grupo recebe uma nota; vitória com nota alta sobe um nível,
/// derrota desce um. O nível multiplica o orçamento de spawn dos diretores de monstros na run seguinte.
///
/// Estado em BepInEx/config/selrivo-progress.txt; uma linha por run em BepInEx/selrivo-runs.csv.
/// </summary>
public sealed class ProgressionFeature : Feature
{
    private readonly ConfigEntry<float> _step;
    private readonly ConfigEntry<float> _maxMultiplier;
    private readonly ConfigEntry<float> _raiseAt;
    private readonly ConfigEntry<float> _parCharge;
    private readonly ConfigEntry<float> _parDeaths;
    private readonly ConfigEntry<float> _parDamage;
    private readonly ConfigEntry<float> _parKills;
    private readonly ConfigEntry<bool> _showInChat;

    /// <summary>
    /// Read and written by both the main thread and background work, so access goes through
    /// Volatile outside the constructor.
    /// </summary>
    private int _level;
    private int _runs;
    /// <summary>
    /// Makes a second game-over event in the same run a no-op until ResetRunState clears it.
    /// </summary>
    private bool _gameOver;
    private float _stageStart;
    private bool _stageCharged;
    private int _chargedStages;
    /// <summary>
    /// Sum of first-charge times over charged stages; the CSV divides it by _chargedStages for the
    /// average.
    /// </summary>
    private double _chargeSeconds;
    private int _deaths;
    private int _kills;
    /// <summary>
    /// Damage is summed as a fraction of the victim's full health. For example, 300 damage to a
    /// body with 1200 full health adds 0.25.
    /// </summary>
    private double _healthBarsLost;
    /// <summary>
    /// Captured when the run resets or the feature enables, so a level change from Finish affects
    /// later directors only once this value is taken again.
    /// </summary>
    private float _runMultiplier = 1f;

    /// <summary>Nível atual da escada.</summary>
    public int Level { get => Volatile.Read(ref _level); }

    /// <summary>Runs concluídas.</summary>
    public int Runs { get => Volatile.Read(ref _runs); }

    /// <summary>Multiplicador do orçamento de spawn para o nível atual.</summary>
    public float CurrentMultiplier { get => ProgressionLadder.Multiplier(Level, Rules()); }

    private LadderRules Rules() => new(_raiseAt.Value, _step.Value, _maxMultiplier.Value);

    private readonly string _statePath = Path.Combine(Paths.ConfigPath, "selrivo-progress.txt");
    private readonly string _csvPath = Path.Combine(Paths.BepInExRootPath, "selrivo-runs.csv");
    /// <summary>
    /// Static lock that serializes state-file writes and level updates between Finish and Reset.
    /// </summary>
    private static readonly object FileLock = new();

    public ProgressionFeature(Cfg cfg, ManualLogSource log)
        : base("Progression", cfg, log, "Progressão entre runs: no fim de cada run o grupo recebe uma nota (velocidade, mortes, dano sofrido, abates), o resumo aparece no chat e o diretor fica mais forte na próxima run se vocês foram bem (vitória com nota alta sobe um nível; derrota desce um). Comandos: selrivo_progress e selrivo_progress_reset.", defaultEnabled: true)
    {
        _step = cfg.Bind("Progression", "Step", 0.15f, "Quanto o diretor ganha de orçamento de spawn por nível (0.15 = +15% de inimigos por nível).");
        _maxMultiplier = cfg.Bind("Progression", "MaxMultiplier", 3f, "Limite do fortalecimento (3 = no máximo 3x mais orçamento de spawn). Também define o nível máximo.");
        _raiseAt = cfg.Bind("Progression", "RaiseAt", 0.5f, "Nota mínima (0 a 1) que uma vitória precisa para subir de nível. 0.5 = desempenho médio. Derrota sempre desce um nível.");
        _parCharge = cfg.Bind("Progression", "ParChargeSeconds", 240f, "Referência de velocidade: segundos do início do estágio até carregar o teleportador considerados normais. Mais rápido que isso aumenta a nota.");
        _parDeaths = cfg.Bind("Progression", "ParDeathsPerPlayer", 1f, "Referência de mortes por jogador na run consideradas normais. Menos mortes aumenta a nota.");
        _parDamage = cfg.Bind("Progression", "ParHealthBarsPerMinute", 0.5f, "Referência de dano sofrido por jogador por minuto, em barras de vida inteiras (0.5 = meia barra por minuto). Menos dano aumenta a nota.");
        _parKills = cfg.Bind("Progression", "ParKillsPerMinute", 20f, "Referência de abates por minuto do time todo. Mais abates aumenta a nota.");
        _showInChat = cfg.Bind("Progression", "ShowInChat", true, "Mostra o resumo da run no chat para todos. Desligado: só no log.");
        LoadState();
    }

    public override void ResetRunState()
    {
        _gameOver = false;
        _stageStart = 0; _stageCharged = false; _chargedStages = 0; _chargeSeconds = 0;
        _deaths = 0; _kills = 0; _healthBarsLost = 0;
        // Takes the multiplier for the level as it stands at the moment the run state resets.
        _runMultiplier = CurrentMultiplier;
    }

    protected override void OnEnable()
    {
        _runMultiplier = CurrentMultiplier;
        Track("CombatDirector.Awake", () => On.RoR2.CombatDirector.Awake += OnDirectorAwake);
        Track("Stage.onServerStageBegin", () => Stage.onServerStageBegin += OnStageBegin);
        Track("TeleporterInteraction.onTeleporterChargedGlobal", () => TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged);
        Track("GlobalEventManager.onServerDamageDealt", () => GlobalEventManager.onServerDamageDealt += OnDamageDealt);
        Track("GlobalEventManager.onCharacterDeathServer", () => GlobalEventManager.onCharacterDeathServer += OnCharacterDeath);
        Track("Run.onServerGameOver", () => Run.onServerGameOver += OnGameOver);
        Log.LogInfo($"[Progression] nível {Level} ({Runs} runs) => orçamento de spawn x{_runMultiplier:F2}");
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
            // Só diretores do time dos monstros.
            if (NetworkServer.active && _runMultiplier != 1f && self.teamIndex == TeamIndex.Monster)
                self.creditMultiplier *= _runMultiplier;
        }
        catch (Exception ex) { Fail(ex); }
        // Sits outside the try, so the director still initializes if the adjustment throws.
        orig(self);
    }

    // --- Stats ---

    private void OnStageBegin(Stage stage)
    {
        try
        {
            var run = Run.instance;
            if (!NetworkServer.active || !run) return;
            // Stage start comes from the run stopwatch, so charge time is measured from the start
            // of each stage.
            _stageStart = run.GetRunStopwatch();
            _stageCharged = false;
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>Só a primeira carga de cada estágio conta.</summary>
    private void OnTeleporterCharged(TeleporterInteraction tp)
    {
        try
        {
            var run = Run.instance;
            // Only the first charge after a stage begin counts; later charges in the same stage
            // return here.
            if (!NetworkServer.active || _stageCharged || !run) return;
            _stageCharged = true;
            _chargedStages++;
            // Max clamps a negative difference to zero. For example, a stopwatch of 500 with a
            // stage start of 320 adds 180 seconds.
            _chargeSeconds += Math.Max(0f, run.GetRunStopwatch() - _stageStart);
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void OnDamageDealt(DamageReport report)
    {
        try
        {
            // Only damage to Player-team bodies that are player-controlled counts.
            if (report.victimTeamIndex != TeamIndex.Player) return;
            var body = report.victimBody;
            if (!body || !body.isPlayerControlled) return;
            // A missing victim gives 0 full health, and the check below then skips the division.
            float fullHealth = report.victim ? report.victim.fullHealth : 0f;
            if (fullHealth > 0) _healthBarsLost += report.damageDealt / fullHealth;
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void OnCharacterDeath(DamageReport report)
    {
        try
        {
            if (!NetworkServer.active) return;
            var team = report.victimTeamIndex;
            // A death on the Monster, Lunar or Void team counts as a kill whoever caused it. A
            // player-controlled Player-team death counts as a death. Any other death is ignored.
            if (team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void) _kills++;
            else if (team == TeamIndex.Player && report.victimBody && report.victimBody.isPlayerControlled) _deaths++;
        }
        catch (Exception ex) { Fail(ex); }
    }

    // --- Ladder ---

    /// <summary>Fecha a run: junta os dados e passa a nota, o estado, o CSV e o chat para uma thread de fundo.</summary>
    private void OnGameOver(Run run, GameEndingDef ending)
    {
        try
        {
            if (!NetworkServer.active || _gameOver || !run) return;
            _gameOver = true;
            bool won = ending && ending.isWin;
            // All stats and config values are copied here on the main thread, so the background
            // work reads only these values.
            var stats = new RunStats(run.participatingPlayerCount, run.GetRunStopwatch(), _chargedStages, _chargeSeconds, _deaths, _kills, _healthBarsLost, won);
            var pars = new ScorePars(_parCharge.Value, _parDeaths.Value, _parDamage.Value, _parKills.Value);
            var rules = Rules();
            bool chat = _showInChat.Value;
            Plugin.RunInBackground(() => Finish(stats, pars, rules, chat));
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void Finish(RunStats stats, ScorePars pars, LadderRules rules, bool chat)
    {
        try
        {
            // The score is computed outside the lock because it touches no shared state.
            var score = RunScore.Compute(stats, pars);
            int oldLevel, newLevel;
            lock (FileLock)
            {
                oldLevel = Volatile.Read(ref _level);
                newLevel = ProgressionLadder.Next(oldLevel, score.Total, stats.Won, rules);
                int runs = Volatile.Read(ref _runs) + 1;
                // The state file is written before the in-memory fields change, so if that write
                // throws, level and runs keep their old values; a CSV that can't be written loses only its row.
                WriteState(newLevel, runs);
                // Level and runs are published only after WriteState returns.
                Volatile.Write(ref _level, newLevel);
                Volatile.Write(ref _runs, runs);
                // The CSV append sits inside the lock, so rows keep the same order as level
                // changes.
                try { AppendCsv(stats, score, oldLevel, newLevel); }
                catch (Exception ex) { Log.LogError("Progression: falha ao gravar o CSV: " + ex.Message); }
            }
            // The summary uses the multiplier of the new level, which applies from the next
            // capture in ResetRunState.
            string summary = ProgressionLadder.Summary(stats, score, oldLevel, newLevel, ProgressionLadder.Multiplier(newLevel, rules));
            Log.LogInfo("[Progression] " + summary.Replace('\n', ' '));
            // Chat is deferred to the next application update instead of being sent from the
            // background thread.
            if (chat) RoR2Application.onNextUpdate += () => PostChat(summary);
        }
        catch (Exception ex) { Log.LogError($"Progression: falha ao fechar a run: {ex}"); }
    }

    private void PostChat(string summary)
    {
        // Server status is checked again because the session may have ended before the deferred
        // post runs.
        try { if (NetworkServer.active) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = summary }); }
        catch (Exception ex) { Log.LogError("Progression: falha ao postar no chat: " + ex.Message); }
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            // If parsing throws, the catch leaves level and runs at their default of 0.
            ProgressionLadder.Parse(File.ReadAllText(_statePath), out int level, out int runs);
            _level = level; _runs = runs;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Progression: estado ilegível ({ex.Message}); começando do nível 0.");
        }
    }

    /// <summary>Zera o nível (mantém o contador de runs), gravando em thread de fundo.</summary>
    public void Reset()
    {
        // The runs count is kept while the level goes to 0. The current run's _runMultiplier is
        // unchanged until it is captured again.
        Plugin.RunInBackground(() =>
        {
            try { lock (FileLock) { WriteState(0, Volatile.Read(ref _runs)); Volatile.Write(ref _level, 0); } }
            catch (Exception ex) { Log.LogError("Progression: falha ao zerar: " + ex.Message); }
        });
    }

    private void WriteState(int level, int runs)
    {
        File.WriteAllText(_statePath, ProgressionLadder.Serialize(level, runs));
    }

    /// <summary>Uma linha de CSV por run terminada; cria o cabeçalho se o arquivo não existe.</summary>
    private void AppendCsv(RunStats s, RunScoreResult score, int oldLevel, int newLevel)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Adds the header only when the file does not exist yet, checked before the append creates
        // it.
        if (!File.Exists(_csvPath))
            sb.Append("utc,won,players,minutes,charged_stages,avg_charge_s,deaths,kills,health_bars_lost,score_speed,score_survival,score_damage,score_kills,score_total,level_before,level_after\n");
        // Invariant culture keeps '.' as the decimal separator so numbers never clash with the
        // comma columns. The "o" format gives a round-trip ISO 8601 timestamp.
        sb.Append(DateTime.UtcNow.ToString("o", inv)).Append(',')
          .Append(s.Won ? "true" : "false").Append(',')
          .Append(s.Players.ToString(inv)).Append(',')
          .Append((s.Seconds / 60d).ToString("F2", inv)).Append(',')
          .Append(s.ChargedStages.ToString(inv)).Append(',')
          .Append((s.ChargedStages > 0 ? s.ChargeSeconds / s.ChargedStages : 0d).ToString("F1", inv)).Append(',')
          .Append(s.Deaths.ToString(inv)).Append(',')
          .Append(s.Kills.ToString(inv)).Append(',')
          .Append(s.HealthBarsLost.ToString("F2", inv)).Append(',')
          .Append(score.Speed.ToString("F3", inv)).Append(',')
          .Append(score.Survival.ToString("F3", inv)).Append(',')
          .Append(score.Damage.ToString("F3", inv)).Append(',')
          .Append(score.Kills.ToString("F3", inv)).Append(',')
          .Append(score.Total.ToString("F3", inv)).Append(',')
          .Append(oldLevel.ToString(inv)).Append(',')
          .Append(newLevel.ToString(inv)).Append('\n');
        File.AppendAllText(_csvPath, sb.ToString());
    }
}
