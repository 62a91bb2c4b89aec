/*
 * On the server, while the Tithe artifact is enabled, each money grant to a player-controlled
 * master is turned into credit by GoldCredit.Compute and added to every enabled main monster
 * CombatDirector. Before it is added, credit passes a lock on the number of living monsters and a
 * per-second cap. Credit that is actually given, and its gold, accumulate until TitheThanks.Due
 * allows a localized chat thanks, or until the stage completes, and are then cleared. Config
 * values are copied into plain fields kept current by SettingChanged, so the money path reads
 * those fields rather than the ConfigEntry objects. ResetRunState and OnDisable both clear the
 * cache of director eligibility.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Gold;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    // Artifact of Tithe: a slice of all gold the players earn becomes Director credit, so the horde
    // tags along.
    public sealed class GoldFeature : Feature
    {
        // The Director thanks on chat for the gold of Tithe, bundling everything and speaking at most
        // once every few seconds.
        const string ThanksToken = "SELRIVO_TITHE_THANKS_";

        readonly ConfigEntry<float> _ratio;
        readonly ConfigEntry<float> _thankInterval;
        readonly ConfigEntry<float> _maxCredit;
        readonly ConfigEntry<int> _maxMonsters;
        /// <summary>
        /// Hit is given the current player count; when it returns true, Report records the amount
        /// and the master's name.
        /// </summary>
        readonly Diag.RateWatch _flood = new Diag.RateWatch("eventos de ouro", 40);
        /// <summary>
        /// Keyed by Unity instance id; the value says whether that director passed
        /// Directors.IsMainMonster.
        /// </summary>
        readonly Dictionary<int, bool> _eligible = new Dictionary<int, bool>();
        /// <summary>
        /// Counts events that reached at least one director; it only throttles logging.
        /// </summary>
        long _logged;
        float _ratioValue;
        float _thankIntervalValue;
        float _maxCreditValue;
        int _maxMonstersValue;

        // Rate limit state (seconds of the Time.time of the current run).
        float _winStart;
        /// <summary>
        /// Credit granted inside the window that opened at _winStart; the window is replaced once a
        /// full second has passed.
        /// </summary>
        float _winCredit;

        // Thanks accumulator: it stays here until the Director says thanks in chat.
        double _pendingCredit;
        ulong _pendingGold;
        float _lastThank;
        /// <summary>
        /// Advances on every thanks and is turned into a line suffix by TitheThanks.Line.
        /// </summary>
        int _thankIndex;

        public GoldFeature(Cfg cfg, ManualLogSource log)
            : base("Gold", cfg, log,
                   "Artifact of Tithe: with the artifact enabled in the lobby, part of all gold the players earn becomes credit for the director to spawn more enemies, and it thanks you in chat. Without the artifact, nothing changes.",
                   "Artefato do Dízimo: com o artefato ativado no lobby, parte de todo ouro que os jogadores ganham vira crédito para o diretor gerar mais inimigos, e ele agradece no chat. Sem o artefato, nada muda.",
                   defaultEnabled: true)
        {
            _ratio = cfg.Bind("Gold", "Ratio", 0.1f,
                "How much of the gold earned becomes director credit (0.1 = 10%). 0 turns it off.",
                "Quanto do ouro ganho vira crédito do diretor (0.1 = 10%). 0 desliga.");
            _ratioValue = _ratio.Value;
            // Keeps the mirrored field in step when the setting is edited at runtime.
            _ratio.SettingChanged += (_, _) => _ratioValue = _ratio.Value;

            _thankInterval = cfg.Bind("Gold", "ThankIntervalSeconds", 60f,
                "The director thanks you in chat for the gold received from the Tithe, bundling everything and speaking at most once every X seconds (and at the end of the stage). 0 = no messages.",
                "O diretor agradece no chat o ouro recebido do Dízimo, juntando tudo e falando no máximo 1 vez a cada X segundos (e no fim do estágio). 0 = sem mensagens.");
            _thankIntervalValue = _thankInterval.Value;
            _thankInterval.SettingChanged += (_, _) => _thankIntervalValue = _thankInterval.Value;

            _maxCredit = cfg.Bind("Gold", "MaxCreditPerSecond", 150f,
                "Cap on the credit the Tithe can give per second. Prevents a flood of gold (hundreds of events/s) from filling the director and freezing the game. 0 = no cap.",
                "Teto de crédito que o Dízimo pode dar por segundo. Evita que uma enxurrada de ouro (centenas de eventos/s) encha o diretor e trave o jogo. 0 = sem teto.");
            _maxCreditValue = _maxCredit.Value;
            _maxCredit.SettingChanged += (_, _) => _maxCreditValue = _maxCredit.Value;

            _maxMonsters = cfg.Bind("Gold", "MaxMonsters", 80,
                "With this many monsters alive (or more), the Tithe stops giving credit until the number drops. Prevents the snowball gold -> credit -> more enemies -> lag. 0 = no lock.",
                "Com tantos monstros vivos (ou mais), o Dízimo para de dar crédito até o número cair. Evita a bola de neve ouro -> crédito -> mais inimigos -> lag. 0 = sem trava.");
            _maxMonstersValue = _maxMonsters.Value;
            _maxMonsters.SettingChanged += (_, _) => _maxMonstersValue = _maxMonsters.Value;

            // The count comes from LinesPt, but the same index is read from LinesEn, so LinesEn
            // needs at least as many entries.
            for (var i = 0; i < TitheThanks.LinesPt.Length; i++)
            {
                Loc.Add(ThanksToken + i,
                    "<color=#c792ea>Director:</color> " + TitheThanks.LinesEn[i],
                    "<color=#c792ea>Diretor:</color> " + TitheThanks.LinesPt[i]);
            }
        }

        protected override void OnEnable()
        {
            // Each hook is registered through Track under a label; the money callback goes through
            // MoneyHub.SetAfter, not a direct event.
            Track("CharacterMaster.GiveMoney", () => MoneyHub.SetAfter(OnGiveMoney));
            Track("Stage.onServerStageComplete", () => Stage.onServerStageComplete += OnStageComplete);
        }

        protected override void OnDisable()
        {
            // Passing null removes the money callback installed in OnEnable.
            MoneyHub.SetAfter(null);
            Stage.onServerStageComplete -= OnStageComplete;
            _eligible.Clear();
        }

        void OnGiveMoney(CharacterMaster self, uint amount)
        {
            try
            {
                // Only on server (only there the money is official) and only for a player.
                if (!NetworkServer.active || !self || !self.playerCharacterMasterController) return;
                if (!TitheArtifact.IsEnabled()) return;

                var credit = GoldCredit.Compute(amount, 1, _ratioValue);
                // A non-positive credit ends the event before any counter, window or director is
                // touched.
                if (credit <= 0f) return;

                Diag.GoldEvents++;
                if (_flood.Hit(PlayerCharacterMasterController.instances.Count))
                    _flood.Report($"+{amount} de {self.name}");

                // Snowball anti-lag: too many monsters alive already, so it stops feeding credit.
                if (_maxMonstersValue > 0 && TeamComponent.GetTeamMembers(TeamIndex.Monster).Count >= _maxMonstersValue)
                {
                    Diag.CreditDropped++;
                    return;
                }

                var now = Time.time;
                // Example with the cap at 150: if the window already holds 140 and credit is 25,
                // room is 10, so credit is cut to 10 and the window reaches 150; any later event
                // in the same second finds no room and is dropped.
                if (now - _winStart >= 1f) { _winStart = now; _winCredit = 0f; }

                if (_maxCreditValue > 0f)
                {
                    var room = _maxCreditValue - _winCredit;
                    if (room <= 0f) { Diag.CreditDropped++; return; }
                    if (credit > room) { credit = room; Diag.CreditDropped++; }
                    _winCredit += credit;
                }

                // Each qualifying director receives the full credit; it is not split between them.
                var givenTo = 0;
                var directors = CombatDirector.instancesList;
                for (var i = 0; i < directors.Count; i++)
                {
                    var d = directors[i];
                    if (!d || !d.enabled || !IsMainMonsterDirector(d)) continue;
                    d.monsterCredit += credit;
                    givenTo++;
                }
                // With no director to receive credit, nothing is logged or queued for thanks, so
                // the thanks only report credit that was really given.
                if (givenTo == 0) return;

                // Logs the first three events and then every 200th.
                if (++_logged <= 3 || _logged % 200 == 0)
                    Log.LogInfo("[Gold] +" + amount + " ouro de " + self.name + " => +" + credit.ToString("F1") +
                                " crédito em " + givenTo + " diretor(es) (#" + _logged + ")");

                // Example: 5 credit given to 2 directors adds 10 to the pending total.
                _pendingCredit += (double)credit * givenTo;
                Diag.CreditGiven += (double)credit * givenTo;
                _pendingGold += amount;

                var now2 = Time.time;
                // Due weighs the time since the last thanks, the interval and the pending credit.
                if (TitheThanks.Due(now2, _lastThank, _thankIntervalValue, _pendingCredit))
                    Thank(now2);
            }
            catch (System.Exception e) { Fail(e); }
        }

        // End of the stage: says thanks for what has accumulated here and has not been thanked yet.
        void OnStageComplete(Stage stage)
        {
            try
            {
                // Flushes whatever is left at stage end, as long as messages are on and at least 1
                // credit is pending.
                if (NetworkServer.active && _thankIntervalValue > 0f && _pendingCredit >= 1d)
                    Thank(Time.time);
            }
            catch (System.Exception e) { Fail(e); }
        }

        void Thank(float now)
        {
            // The post-increment uses the current index first, so successive thanks move through
            // the lines.
            var token = ThanksToken + TitheThanks.Line(_thankIndex++);
            Loc.Broadcast(token, TitheThanks.Args(_pendingCredit, _pendingGold));
            Log.LogInfo("[Gold] agradecimento no chat: " + _pendingGold + " de ouro => " +
                        _pendingCredit.ToString("F0") + " de crédito");
            // Cleared only after the broadcast, so every event's gold and credit are reported
            // once.
            _pendingCredit = 0d;
            _pendingGold = 0ul;
            _lastThank = now;
        }

        // Simple cache per director instance; cleared on run reset and when the feature is disabled.
        bool IsMainMonsterDirector(CombatDirector d)
        {
            // The eligibility test runs once per director instance; later calls read the cached
            // answer.
            var id = d.GetInstanceID();
            if (_eligible.TryGetValue(id, out var ok)) return ok;
            ok = Directors.IsMainMonster(d);
            _eligible[id] = ok;
            return ok;
        }

        public override void ResetRunState()
        {
            _logged = 0;
            _winCredit = 0f;
            _eligible.Clear();
            _pendingCredit = 0d;
            _pendingGold = 0ul;
            // The interval for the first thanks of a run is measured from the reset; _winStart is
            // left as it is, and only the window's credit is zeroed.
            _lastThank = Time.time;
            _thankIndex = 0;
        }
    }
}
