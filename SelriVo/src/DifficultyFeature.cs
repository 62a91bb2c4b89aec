/*
 * Makes enemies tougher and more numerous, acting only while a network server is active. Refresh
 * turns the config entries into multipliers through DifficultyCurve and is rerun whenever any
 * entry changes; when the feature is enabled it also rewrites the existing directors. Once
 * enabled, four hooks use those values. Each monster director's credit waves are scaled by
 * creditMultiplier times the quantity and horde multipliers. The run's difficulty coefficients are
 * scaled by pace. Each newly started enemy master gets BoostHp and BoostDamage stacks. The horde
 * multiplier is recounted from the player team's item count when a director awakes or the horde
 * item is given, and is reset per run.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Difficulty;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Dificuldade: inimigos mais fortes e em maior numero.
    /// <list type="bullet">
    /// <item><description>As ondas de credito dos diretores de combate dos monstros recebem um
    /// multiplicador de quantidade, somado ao do item da horda (<see cref="Directors"/>).</description></item>
    /// <item><description>O coeficiente de dificuldade do Run e multiplicado pelo ritmo, entao a
    /// curva cresce mais rapido.</description></item>
    /// <item><description>Inimigos que nascem recebem stacks de BoostHp e BoostDamage (+10% cada)
    /// conforme o Factor e os bônus fixos.</description></item>
    /// </list>
    /// SERVIDOR APENAS.
    /// </summary>
    public sealed class DifficultyFeature : Feature
    {
        /// <summary>
        /// Cached field info for the "multiplier" field of the wave element type. It is static, so
        /// it is resolved on the first director that has waves and then shared by every instance.
        /// </summary>
        private static FieldInfo _waveMultiplierField;

        private readonly ConfigEntry<float> _factor;
        private readonly ConfigEntry<float> _healthGain;
        private readonly ConfigEntry<float> _damageGain;
        private readonly ConfigEntry<float> _quantityGain;
        private readonly ConfigEntry<float> _paceGain;
        private readonly ConfigEntry<float> _healthBonus;
        private readonly ConfigEntry<float> _damageBonus;
        private readonly ConfigEntry<float> _hordePerStack;
        private readonly ConfigEntry<float> _hordeMax;

        /// <summary>
        /// Starts as Identity and is replaced only by a Refresh whose Factor passes sanitizing.
        /// </summary>
        private DifficultyMultipliers _mult = DifficultyMultipliers.Identity;
        /// <summary>
        /// Counts enemy masters that passed every filter in OnMasterStart, even those given zero
        /// stacks. It only throttles logging and is cleared per run.
        /// </summary>
        private int _boostedCount;

        // Multiplicadores totais (Factor + bônus), aplicados em stacks de inventario de 10%.
        private float _healthTotal = 1f;
        /// <summary>
        /// Read only when a master starts, so a new value affects enemies spawned afterwards and
        /// never changes stacks already given.
        /// </summary>
        private float _damageTotal = 1f;

        // Horda: orcamento de spawn vindo so do item, em cima do Factor.
        private float _hordeMult = 1f;

        /// <summary>
        /// Binds every entry, wires all of them to Refresh, and runs Refresh once so the
        /// multipliers match the config before any hook fires.
        /// </summary>
        public DifficultyFeature(Cfg cfg, ManualLogSource log)
            : base(
                "Difficulty",
                cfg,
                log,
                "Difficulty: stronger and more numerous enemies (Factor and fixed health and damage bonuses). Also turns on the effect of the Call of the Horde item. Host only.",
                "Dificuldade: inimigos mais fortes e numerosos (Factor e bônus fixos de vida e dano). "
                + "Também ativa o efeito do item Chamado da Horda. Só o host.", true)
        {
            // Factor is checked in Refresh, and an invalid value is overwritten in the config with
            // DifficultyCurve.DefaultFactor.
            _factor = cfg.Bind("Difficulty", "Factor", 1f,
                "Overall difficulty multiplier. 1.0 = normal game; 2.0 = double, split among health, damage, quantity and pace by the gains below. Invalid falls back to 1.0.",
                "Multiplicador geral de dificuldade. 1.0 = jogo normal; 2.0 = o dobro, "
                + "repartido entre vida, dano, quantidade e ritmo pelos ganhos abaixo. Inválido volta para 1.0.");

            _healthGain = cfg.Bind("Difficulty", "HealthGain", 1f,
                "How much of the Factor goes to enemy health. 1 = Factor 2.0 gives +100% health; 0 = health does not change.",
                "Quanto do Factor vai para a vida dos inimigos. 1 = Factor 2.0 dá +100% de vida; "
                + "0 = a vida não muda.");

            _damageGain = cfg.Bind("Difficulty", "DamageGain", 0.5f,
                "How much of the Factor goes to enemy damage. 0.5 = Factor 2.0 gives +50% damage; 0 = damage does not change.",
                "Quanto do Factor vai para o dano dos inimigos. 0.5 = Factor 2.0 dá +50% de dano; "
                + "0 = o dano não muda.");

            _quantityGain = cfg.Bind("Difficulty", "QuantityGain", 2f,
                "How much of the Factor goes to the number of enemies. 2 = Factor 2.0 gives triple the spawns; 0 = the number does not change.",
                "Quanto do Factor vai para a quantidade de inimigos. 2 = Factor 2.0 dá o triplo de spawns; "
                + "0 = a quantidade não muda.");

            _paceGain = cfg.Bind("Difficulty", "PaceGain", 0.5f,
                "How much the Factor speeds up the rise of difficulty over time. 0.5 = Factor 2.0 scales 50% faster; 0 = normal pace.",
                "Quanto do Factor acelera a subida da dificuldade com o tempo. 0.5 = Factor 2.0 escala "
                + "50% mais rápido; 0 = ritmo normal.");

            _healthBonus = cfg.Bind("Difficulty", "MonsterHealthBonus", 75f,
                "Extra health for every enemy, in %, added to the Factor (75 = +75%). 0 = no bonus. Applies to enemies spawned afterwards, in 10% steps.",
                "Vida extra de todos os inimigos, em %, somada ao Factor (75 = +75%). 0 = sem bônus. "
                + "Vale para inimigos que nascerem depois, em passos de 10%.");

            _damageBonus = cfg.Bind("Difficulty", "MonsterDamageBonus", 50f,
                "Extra damage for every enemy, in %, added to the Factor (50 = +50%). 0 = no bonus. Applies to enemies spawned afterwards, in 10% steps.",
                "Dano extra de todos os inimigos, em %, somado ao Factor (50 = +50%). 0 = sem bônus. "
                + "Vale para inimigos que nascerem depois, em passos de 10%.");

            _hordePerStack = cfg.Bind("Horde", "QuantityPerStack", 0.5f,
                "Call of the Horde item: each stack the team has raises enemy spawns by this fraction (0.5 = +50%). Needs Difficulty on.",
                "Item Chamado da Horda: cada cópia que o time tiver aumenta os spawns de inimigos "
                + "nesta fração (0.5 = +50%). Precisa da Dificuldade ligada.");

            _hordeMax = cfg.Bind("Horde", "MaxMultiplier", 20f,
                "Call of the Horde item: cap of the spawn increase (20 = at most 20x).",
                "Item Chamado da Horda: teto do aumento de spawns (20 = no máximo 20x).");

            // Atualizar multiplicadores em runtime.
            EventHandler onChanged = (_, __) => Refresh();
            // Every entry shares one handler, so changing any single value rebuilds all
            // multipliers and totals together.
            _factor.SettingChanged += onChanged;
            _healthGain.SettingChanged += onChanged;
            _damageGain.SettingChanged += onChanged;
            _quantityGain.SettingChanged += onChanged;
            _paceGain.SettingChanged += onChanged;
            _healthBonus.SettingChanged += onChanged;
            _damageBonus.SettingChanged += onChanged;
            _hordePerStack.SettingChanged += onChanged;
            _hordeMax.SettingChanged += onChanged;

            Refresh();
        }

        private void Refresh()
        {
            // If sanitizing would change the value, the default is written back and the method
            // returns. Assigning a different Value raises SettingChanged, which runs Refresh again
            // with a valid factor, so continuing here would only repeat that work.
            if (DifficultyCurve.SanitizeFactor(_factor.Value) != _factor.Value)
            {
                Log.LogWarning($"Difficulty.Factor={_factor.Value} inválido; usando {DifficultyCurve.DefaultFactor}.");
                _factor.Value = DifficultyCurve.DefaultFactor;
                return;
            }

            // Health, damage, quantity and pace all derive from the same Factor, each shaped by
            // its own gain.
            _mult = DifficultyCurve.Evaluate(_factor.Value, new DifficultyGains(
                _healthGain.Value, _damageGain.Value, _quantityGain.Value, _paceGain.Value));

            // The fixed percentage bonuses are folded into the totals here. OnMasterStart turns
            // those totals into 10% stacks.
            _healthTotal = DifficultyCurve.WithBonus(_mult.Health, _healthBonus.Value);
            _damageTotal = DifficultyCurve.WithBonus(_mult.Damage, _damageBonus.Value);

            Log.LogInfo(
                $"[Difficulty] Factor={_factor.Value} => vida x{_healthTotal:F2} (bônus {_healthBonus.Value:F0}%), "
                + $"dano x{_damageTotal:F2} (bônus {_damageBonus.Value:F0}%), quantidade x{_mult.Quantity:F2}, "
                + $"ritmo x{_mult.Pace:F2}");

            // Only quantity can be pushed to live directors. Health and damage stay as given to
            // enemies that already spawned.
            if (Enabled)
            {
                // Corrige diretores que ja spawnaram nesta partida.
                ApplyQuantityToAll();
            }
        }

        /// <summary>
        /// Only per-run state is cleared. The multipliers and totals come from config and survive
        /// between runs.
        /// </summary>
        public override void ResetRunState()
        {
            _boostedCount = 0;
            _hordeMult = 1f;
        }

        /// <summary>
        /// Each subscription is registered through Track with a label. OnDisable removes the same
        /// four handlers.
        /// </summary>
        protected override void OnEnable()
        {
            Track("CombatDirector.Awake", () => { On.RoR2.CombatDirector.Awake += OnDirectorAwake; });
            Track("Run.RecalculateDifficultyCoefficentInternal", () => { On.RoR2.Run.RecalculateDifficultyCoefficentInternal += OnRecalculate; });
            Track("CharacterMaster.onStartGlobal", () => { CharacterMaster.onStartGlobal += OnMasterStart; });
            Track("Inventory.onServerItemGiven", () => { Inventory.onServerItemGiven += OnItemGiven; });
        }

        protected override void OnDisable()
        {
            On.RoR2.CombatDirector.Awake -= OnDirectorAwake;
            On.RoR2.Run.RecalculateDifficultyCoefficentInternal -= OnRecalculate;
            CharacterMaster.onStartGlobal -= OnMasterStart;
            Inventory.onServerItemGiven -= OnItemGiven;
        }

        /// <summary>
        /// The original Awake runs first. After that the horde count is refreshed and the waves are
        /// overwritten, so a new director starts with the current quantity and horde multipliers.
        /// </summary>
        private void OnDirectorAwake(On.RoR2.CombatDirector.orig_Awake orig, CombatDirector self)
        {
            orig(self);
            try
            {
                if (!NetworkServer.active) return;
                RecountHorde();
                if (ApplyQuantity(self))
                {
                    // The budget is logged only when something differs from the vanilla value.
                    if (_mult.Quantity != 1f || _hordeMult != 1f)
                    {
                        Log.LogInfo(
                            $"[Difficulty] novo diretor: orçamento de spawn x{self.creditMultiplier * _mult.Quantity * _hordeMult:F2}");
                    }
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // Horda: recalcula ao ganhar o item e reaplica nos diretores existentes.
        private void OnItemGiven(Inventory inventory, ItemIndex item, int count)
        {
            try
            {
                // Other items, an unresolved horde index and clients are ignored.
                if (item != HordeItem.Index || item == ItemIndex.None || !NetworkServer.active) return;
                float before = _hordeMult;
                RecountHorde();
                // All directors are rewritten only when the recount actually changed the
                // multiplier, so repeated pickups with no effect cost nothing.
                if (_hordeMult != before) ApplyQuantityToAll();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void RecountHorde()
        {
            ItemIndex hordeIndex = HordeItem.Index;
            int count = 0;
            if (hordeIndex != ItemIndex.None)
            {
                // Counts stacks across the Player team, including dead members, but only among
                // connected ones, and not only among player-controlled characters.
                count = Util.GetTotalItemCountFromTeam(
                    new Util.GetTotalItemCountFromTeamArgs(hordeIndex)
                    {
                        requiresAlive = false, requiredTeam = TeamIndex.Player,
                        requiresConnected = true, onlyPlayerControlledCharacters = false,
                    });
            }
            // An index of None leaves count at 0, which is passed to HordeCurve like any other
            // count.
            float next = HordeCurve.QuantityMultiplier(count, _hordePerStack.Value, _hordeMax.Value);
            if (next != _hordeMult) Log.LogInfo($"[Horde] stacks={count} => orçamento de spawn x{next:F2}");
            _hordeMult = next;
        }

        private void ApplyQuantityToAll()
        {
            if (!NetworkServer.active) return;
            int applied = 0;
            var instances = CombatDirector.instancesList;
            // Destroyed directors still in the list fail the Unity bool check and are skipped.
            for (int i = 0; i < instances.Count; i++)
            {
                var d = instances[i];
                if (d && ApplyQuantity(d)) applied++;
            }
            Log.LogInfo($"[Difficulty] quantidade aplicada a {applied} diretor(es): fator x{_mult.Quantity:F2} * horda x{_hordeMult:F2}");
        }

        // Orcamento de spawn do diretor: o multiplier de cada onda de credito recebe
        // creditMultiplier * quantidade do Factor * _hordeMult.
        // Retorna se algo foi aplicado (diretores fora do time Monster pulam).
        private bool ApplyQuantity(CombatDirector d)
        {
            // Player-team and other non-monster directors are left untouched, as they are when the
            // wave accessor in Directors is unavailable.
            if (d.teamIndex != TeamIndex.Monster || !Directors.Available) return false;
            Array waves = Directors.GetMoneyWaves(d);
            if (waves == null || waves.Length == 0) return false;

            // The element type comes from the wave array itself, so the field is looked up by
            // name, not by a compile-time type.
            FieldInfo multiplierField = _waveMultiplierField
                ?? (_waveMultiplierField = waves.GetType().GetElementType().GetField("multiplier", BindingFlags.Instance | BindingFlags.Public));
            if (multiplierField == null) return false;

            // Parte sempre do creditMultiplier do diretor, entao reaplicar nao acumula.
            float target = d.creditMultiplier * _mult.Quantity * _hordeMult;
            // Example: with creditMultiplier 1, quantity 3 and horde 1.5, every wave gets 4.5.
            // Calling this again with the same inputs writes 4.5 again, not 20.25.
            foreach (var wave in waves)
            {
                if (wave != null) multiplierField.SetValue(wave, target);
            }
            return true;
        }

        // Pace: escalada da dificuldade mais rapida que o jogo.
        // Multiplica difficultyCoefficient e compensatedDifficultyCoefficient e
        // recalcula o inverso do quadrado deste ultimo.
        private void OnRecalculate(On.RoR2.Run.orig_RecalculateDifficultyCoefficentInternal orig, Run self)
        {
            // The original computes the coefficients first. This code then scales its results, so
            // the game's own time-based growth is kept and multiplied.
            orig(self);
            try
            {
                float pace = _mult.Pace;
                // A pace of exactly 1 leaves the game's values untouched.
                if (!NetworkServer.active || pace == 1f) return;

                self.difficultyCoefficient *= pace;
                self.compensatedDifficultyCoefficient *= pace;
                // The derived inverse square is recomputed from the scaled value so the three
                // fields stay consistent. Example: pace 1.5 on a compensated coefficient of 2
                // gives 3, and the inverse square becomes 1/9.
                self.oneOverCompensatedDifficultyCoefficientSquared =
                    1f / (self.compensatedDifficultyCoefficient * self.compensatedDifficultyCoefficient);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void OnMasterStart(CharacterMaster master)
        {
            try
            {
                if (!NetworkServer.active || !master) return;

                // So inimigos: times Monster, Void e Lunar.
                var team = master.teamIndex;
                // Masters from the Player team and any other team are not boosted.
                if (team != TeamIndex.Monster && team != TeamIndex.Void && team != TeamIndex.Lunar) return;

                // Masters controlados por jogador ficam de fora.
                if (master.playerCharacterMasterController) return;

                // A alma de wisp tambem fica de fora.
                var wispSoul = GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent;
                // The comparison is by masterIndex, so every instance spawned from the wisp soul
                // prefab is excluded.
                if (wispSoul && master.masterIndex == wispSoul.masterIndex) return;

                Inventory inventory = master.inventory;
                // Masters without an inventory cannot carry boost items and are skipped before
                // they are counted.
                if (!inventory) return;

                // Each stack is worth 10%, so the excess over 1 is multiplied by 10 and rounded.
                // Example: a health total of 1.75 gives 7.5, which rounds to 8 stacks. A damage
                // total of 1.5 gives 5 stacks. Totals of 1 or below give zero or negative counts,
                // and no stacks are given.
                int healthToGive = Mathf.RoundToInt((_healthTotal - 1f) * 10f);
                int damageToGive = Mathf.RoundToInt((_damageTotal - 1f) * 10f);

                if (healthToGive > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, healthToGive);
                if (damageToGive > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damageToGive);

                // Counted even when no stacks were given, so the number reflects every enemy that
                // passed the filters.
                _boostedCount++;
                if (healthToGive > 0 || damageToGive > 0)
                {
                    // Logs the first five boosted enemies and then every fiftieth, to keep the log
                    // short.
                    if (_boostedCount <= 5 || _boostedCount % 50 == 0)
                    {
                        Log.LogInfo($"[Difficulty] inimigo #{_boostedCount} ({master.name}): "
                                    + $"+{healthToGive} vida, +{damageToGive} dano "
                                    + $"(stacks de Boost, +10% cada)");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught so they do not leave this handler through the global start
                // event; they are handed to Fail instead.
                Fail(e);
            }
        }
    }
}
