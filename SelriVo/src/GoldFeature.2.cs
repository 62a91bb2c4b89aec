using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SelriVo.Core.Gold;
using static SelriVo.Util;

namespace SelriVo
{
    /// <summary>
    /// Artefato do Dízimo: parte do ouro ganho pelos jogadores vira crédito para o
    /// Diretor gerar mais inimigos.
    /// </summary>
    public sealed class GoldFeature : Feature
    {
        private readonly ConfigEntry<float> _ratio; // proporção do ouro que vira crédito (0.1 = 10%)
        private readonly ConfigEntry<float> _thankInterval; // segundos entre mensagens de agradecimento no chat; 0 = nunca
        private readonly ConfigEntry<float> _maxCredit;   // teto de crédito por segundo; 0 = sem teto
        private readonly ConfigEntry<int> _maxMonsters;   // com tantos monstros vivos (ou mais), não dá crédito até o número cair; 0 = sem trava

        private long _logged;

        // Caches das configs: OnGiveMoney roda muitas vezes por segundo; atualizados por SettingChanged.
        private float _ratioValue;
        private float _thankIntervalValue;
        private float _maxCreditValue;
        private int _maxMonstersValue;

        // Teto de ritmo de crédito: janela de 1 s.
        private float _winStart;
        private float _winCredit;

        // Agradecimento no chat: em vez de uma mensagem por coleta de ouro, acumula o ouro
        // ganho pelo Dízimo desde a última mensagem e manda UMA mensagem — no máximo 1 a cada
        // `_thankIntervalValue` segundos, e também no fim do estágio.
        private double _pendingCredit;
        private ulong _pendingGold;
        private float _lastThank;
        private int _thankIndex;

        private readonly Diag.RateWatch _flood = new Diag.RateWatch("eventos de ouro", 40);

        // Elegibilidade dos diretores, cacheada por InstanceID.
        private readonly Dictionary<int, bool> _eligible = new Dictionary<int, bool>();

        public GoldFeature(Cfg cfg, ManualLogSource log)
            : base("Gold", cfg, log, "Artefato do Dízimo: com o artefato ativado no lobby, parte de todo ouro que os jogadores ganham vira crédito para o diretor gerar mais inimigos, e ele agradece no chat. Sem o artefato, nada muda.", true)
        {
            _ratio = cfg.Bind("Gold", "Ratio", 0.1f, "Quanto do ouro ganho vira crédito do diretor (0.1 = 10%). 0 desliga.");
            _ratioValue = _ratio.Value;
            _ratio.SettingChanged += delegate { _ratioValue = _ratio.Value; };

            _thankInterval = cfg.Bind("Gold", "ThankIntervalSeconds", 60f,
                "O diretor agradece no chat o ouro recebido do Dízimo, juntando tudo e falando no máximo 1 vez a cada X segundos " +
                "(e no fim do estágio). 0 = sem mensagens.");
            _thankIntervalValue = _thankInterval.Value;
            _thankInterval.SettingChanged += delegate { _thankIntervalValue = _thankInterval.Value; };

            _maxCredit = cfg.Bind("Gold", "MaxCreditPerSecond", 150f,
                "Teto de crédito que o Dízimo pode dar por segundo. Evita que uma enxurrada de ouro (centenas de " +
                "eventos/s) encha o diretor e trave o jogo. 0 = sem teto.");
            _maxCreditValue = _maxCredit.Value;
            _maxCredit.SettingChanged += delegate { _maxCreditValue = _maxCredit.Value; };

            _maxMonsters = cfg.Bind("Gold", "MaxMonsters", 80,
                "Com tantos monstros vivos (ou mais), o Dízimo para de dar crédito até o número cair. Evita a " +
                "bola de neve ouro -> crédito -> mais inimigos -> lag. 0 = sem trava.");
            _maxMonstersValue = _maxMonsters.Value;
            _maxMonsters.SettingChanged += delegate { _maxMonstersValue = _maxMonsters.Value; };
        }

        protected override void OnEnable()
        {
            // Todo ouro termina em CharacterMaster.GiveMoney; o gancho é compartilhado pelo MoneyHub.
            Track("CharacterMaster.GiveMoney", () =>
                MoneyHub.SetAfter(OnGiveMoney));
            // Fim de estágio: mensagem final do balanço acumulado
            Track("Stage.onServerStageComplete", () => Stage.onServerStageComplete += OnStageComplete);
        }

        protected override void OnDisable()
        {
            MoneyHub.SetAfter(null);
            Stage.onServerStageComplete -= OnStageComplete;
            _eligible.Clear();
        }

        private void OnGiveMoney(CharacterMaster self, uint amount)
        {
            try
            {
                // Only credits for player masters are counted, and only on the server, since
                // director credit exists only there.
                if (!NetworkServer.active || !self || !self.playerCharacterMasterController) return;  // só jogador
                if (!TitheArtifact.IsEnabled()) return;                          // só com o artefato ativado no lobby
                // With the default ratio of 0.1, 100 gold gives 10 credit; a ratio of 0 gives 0
                // and stops here.
                float credit = GoldCredit.Compute(amount, 1, _ratioValue);
                if (credit <= 0) return;

                Diag.GoldEvents++;
                if (_flood.Hit(PlayerCharacterMasterController.instances.Count))
                    _flood.Report($"+{amount} de {self.name}");

                // Trava de sobrecarga: com tantos inimigos (ou mais) vivos, não dá crédito até o número
                // baixar, cortando a bola de neve ouro -> crédito -> mais inimigos.
                if (_maxMonstersValue > 0 && TeamComponent.GetTeamMembers(TeamIndex.Monster).Count >= _maxMonstersValue)
                { Diag.CreditDropped++; return; }

                // Teto de ritmo: no máximo _maxCreditValue de crédito por segundo.
                float now = Time.time;
                // The window is fixed and resets on the first event one second or more after it
                // opened. Example: with a cap of 150, after 140 credit one event of 25 is trimmed
                // to 10 and later events that second are dropped.
                if (now - _winStart >= 1f) { _winStart = now; _winCredit = 0f; }
                if (_maxCreditValue > 0f)
                {
                    float room = _maxCreditValue - _winCredit;
                    if (room <= 0f) { Diag.CreditDropped++; return; }
                    if (credit > room) { credit = room; Diag.CreditDropped++; }
                    _winCredit += credit;
                }

                int distributed = 0;
                var dirs = CombatDirector.instancesList;
                for (int i = 0; i < dirs.Count; i++)
                {
                    var d = dirs[i];
                    if (d && d.enabled && IsMainMonsterDirector(d)) { d.monsterCredit += credit; distributed++; }
                }
                // With no eligible director nothing was spent, so nothing is logged and nothing is
                // added to the thanks total.
                if (distributed == 0) return;

                // Logs the first three events, then one in every 200.
                if (++_logged <= 3 || _logged % 200 == 0)
                    Log.LogInfo($"[Gold] +{amount} ouro de {self.name} => +{credit:F1} crédito em {distributed} diretor(es) (#{_logged})");

                // The same credit goes to every eligible director, so the total is credit times
                // directors.
                _pendingCredit += (double)credit * distributed;
                Diag.CreditGiven += (double)credit * distributed;
                _pendingGold += amount;

                // a mensagem do Diretor: acumulado desde a última, no máximo 1 a cada _thankIntervalValue segundos
                float t = Time.time;
                if (TitheThanks.Due(t, _lastThank, _thankIntervalValue, _pendingCredit))
                    Thank(t);
            }
            catch (Exception ex) { Fail(ex); }
        }

        // Servidor muda de estágio: fecha o balanço acumulado com uma mensagem final (se ainda sobrou algo).
        private void OnStageComplete(Stage stage)
        {
            try
            {
                // Only sends when at least 1 credit is pending, so a stage with nothing new stays
                // quiet.
                if (NetworkServer.active && _thankIntervalValue > 0f && _pendingCredit >= 1d) Thank(Time.time);
            }
            catch (Exception ex) { Fail(ex); }
        }

        // Manda a mensagem do Diretor e zera o acumulado. Chamado do gancho do ouro (no máximo 1x por intervalo)
        // e do fim do estágio.
        private void Thank(float now)
        {
            string token = TitheThanks.Format(_thankIndex++, _pendingCredit, _pendingGold);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token });
            Log.LogInfo($"[Gold] agradecimento no chat: {_pendingGold} de ouro => {_pendingCredit:F0} de crédito");
            // _lastThank moves to now even on a stage-end message, so the interval starts again
            // from there.
            _pendingCredit = 0; _pendingGold = 0; _lastThank = now;
        }

        private bool IsMainMonsterDirector(CombatDirector d)
        {
            // The cache is keyed by instance ID and cleared on reset and disable, so directors
            // from an earlier run are not reused.
            int id = d.GetInstanceID();
            if (_eligible.TryGetValue(id, out bool e)) return e;
            e = Directors.IsMainMonster(d);
            _eligible[id] = e;
            return e;
        }

        public override void ResetRunState()
        {
            _logged = 0;
            _winCredit = 0f;
            _eligible.Clear();
            // Setting _lastThank to the current time means the first thanks of a run waits a full
            // interval.
            _pendingCredit = 0; _pendingGold = 0; _lastThank = Time.time; _thankIndex = 0;   // recomeça o agradecimento do Dízimo
        }
    }
}
