/*
 * Limits how often each kind of effect may spawn per second by hooking EffectManager.SpawnEffect.
 * A spawn over its budget is dropped before the game sees it, and transmitted spawns are budgeted
 * apart from local ones. Per-effect caps are built lazily from MaxPerSecond, the Raised list and
 * the Exempt list once the effect catalog is ready. Config changes either mark those caps stale or
 * add and remove the hook. The same hook can count spawns per effect. At each stage start the
 * number of dropped spawns is logged and, when counting is on, the most frequent effects are
 * printed; DumpCounts returns that same ranking.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Limits;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelriVo
{
    /// <summary>
    /// Teto de partículas: limita quantas vezes por segundo cada efeito aparece e
    /// é enviado aos clientes, com exceções por nome.
    /// Configurável via `Particles.Exempt` e `Particles.Raised`.
    /// </summary>
    public sealed class ParticlesFeature : Feature
    {
        private readonly ConfigEntry<string> _exemptList;
        private readonly ConfigEntry<int> _max;
        private readonly ConfigEntry<string> _raisedList;
        private readonly ConfigEntry<int> _raisedMax;
        private readonly ConfigEntry<bool> _countSpawns;

        private int[] _cap;                 // índice do efeito -> máximo por segundo (0 = sem teto)
        private BudgetWindow[] _sentWin;    // contadores por efeito para os spawns enviados (host)
        private BudgetWindow[] _shownWin;   // contadores por efeito para os exibidos
        private int _maxPerSecond;          // snapshot thread-safe do Max
        /// <summary>
        /// Spawns dropped since the last stage start.
        /// </summary>
        private int _cut;
        private int[] _counts;              // contagem por efeito (opcional)
        /// <summary>
        /// False means _cap must be rebuilt on the next spawn.
        /// </summary>
        private bool _resolved;
        private bool _countOn;              // snapshots thread-safe
        /// <summary>
        /// Records whether OnSpawnEffect is attached, so SyncHook only acts on a change.
        /// </summary>
        private bool _hooked;

        public ParticlesFeature(Cfg cfg, ManualLogSource log) : base(
            "Particles", cfg, log,
            "Particle cap: limits how many times per second each kind of effect appears (all but those in the Exempt list). Applies to what you show and to what you send to others (host and clients with the mod). Does not change damage.",
            "Teto de partículas: limita quantas vezes por segundo cada tipo de efeito aparece (todos, menos os da lista Exempt). " +
            "Vale para o que você mostra e para o que você envia aos outros (host e clientes com o mod). Não muda dano.", true)
        {
            _exemptList = cfg.Bind("Particles", "Exempt", "BladeComboSwingEffect",
                "Effects that are NEVER limited, comma-separated (default: Mercenary's swings). All the others follow MaxPerSecond (or RaisedMaxPerSecond, if they are in Raised). To find the names, turn on CountSpawns and use the selrivo_effects command.",
                "Efeitos que NUNCA são limitados, separados por vírgula (padrão: golpes do Mercenary). Todos os outros seguem MaxPerSecond " +
                "(ou RaisedMaxPerSecond, se estiverem em Raised). Para descobrir os nomes, ligue CountSpawns e use o " +
                "comando selrivo_effects.");
            _max = cfg.Bind("Particles", "MaxPerSecond", 10,
                "Maximum times per second each kind of effect appears/is sent (each kind has its own count); the excess is neither shown nor sent. 0 = no cap.",
                "Máximo de vezes por segundo que cada tipo de efeito aparece/é enviado (cada tipo tem a sua conta); o excesso não é mostrado nem enviado. 0 = sem teto.");
            _raisedList = cfg.Bind("Particles", "Raised", "OmniExplosionVFXQuick",
                "Effects with their own, higher cap (RaisedMaxPerSecond), comma-separated (default: explosions). If the same name is in Exempt, Exempt wins.",
                "Efeitos com teto próprio, maior (RaisedMaxPerSecond), separados por vírgula (padrão: explosões). " +
                "Se o mesmo nome estiver em Exempt, vale Exempt.");
            _raisedMax = cfg.Bind("Particles", "RaisedMaxPerSecond", 60,
                "Maximum per second for each effect in the Raised list. 0 = no cap for them.",
                "Máximo por segundo para cada efeito da lista Raised. 0 = sem teto para eles.");
            _countSpawns = cfg.Bind("Particles", "CountSpawns", false,
                "Counts how many times each effect appears, to find which weigh the most (selrivo_effects command; the list also goes to the console/log at each new phase). Small cost; turn it off after choosing.",
                "Conta quantas vezes cada efeito aparece, para descobrir quais mais pesam (comando selrivo_effects; " +
                "a lista também sai no console/log a cada fase nova). Custo pequeno; desligue depois de escolher.");
            // The name lists and RaisedMaxPerSecond only mark the caps stale. Changing
            // MaxPerSecond or CountSpawns can change whether the hook is needed, so those two also
            // call SyncHook. Toggling counting discards earlier counts.
            _exemptList.SettingChanged += (_, __) => { _resolved = false; SyncHook(); };
            _raisedList.SettingChanged += (_, __) => _resolved = false;
            _raisedMax.SettingChanged += (_, __) => _resolved = false;
            _countSpawns.SettingChanged += (_, __) =>
            {
                _countOn = _countSpawns.Value;
                _counts = null;
                SyncHook();
            };
            _max.SettingChanged += (_, __) =>
            {
                _maxPerSecond = _max.Value;
                _resolved = false;
                SyncHook();
            };
            // Snapshots are taken here so the hook has values before any setting changes.
            _countOn = _countSpawns.Value;
            _maxPerSecond = _max.Value;
        }

        public override void ResetRunState()
        {
            // Counts and the dropped total start over each run, while caps and budget windows are
            // kept.
            _counts = null;
            _cut = 0;
        }

        protected override void OnEnable()
        {
            // Caps are rebuilt after enabling. The stage hook is always added, but the spawn hook
            // only when counting is on or MaxPerSecond is above 0.
            _resolved = false;
            Track("Stage.onStageStartGlobal", () => Stage.onStageStartGlobal += OnStageStart);
            if (HookNeeded())
            {
                Track("EffectManager.SpawnEffect", () => On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool += OnSpawnEffect);
                _hooked = true;
            }
        }

        protected override void OnDisable()
        {
            Stage.onStageStartGlobal -= OnStageStart;
            On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool -= OnSpawnEffect;
            _hooked = false;
        }

        private bool HookNeeded() => _countOn || _maxPerSecond > 0;

        private void SyncHook()
        {
            if (!Enabled) return;
            try
            {
                bool need = HookNeeded();
                if (need == _hooked) return;
                if (need) On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool += OnSpawnEffect;
                else On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool -= OnSpawnEffect;
                _hooked = need;
            }
            catch (Exception ex) { Fail(ex); }
        }

        private void OnSpawnEffect(On.RoR2.EffectManager.orig_SpawnEffect_EffectIndex_EffectData_bool orig,
            EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            float delay = 0f;
            try
            {
                // Resolve returns without marking the caps built while the catalog is not ready,
                // so later spawns try again.
                if (!_resolved) Resolve();
                int i = (int)effectIndex;
                if (_countOn)
                {
                    // The count array is created on the first counted spawn once the catalog is
                    // available. The uint cast rejects negative indices such as
                    // EffectIndex.Invalid, as well as indices that are too large.
                    if (_counts == null && EffectCatalog.availability.available) _counts = new int[EffectCatalog.effectCount];
                    if (_counts != null && (uint)i < (uint)_counts.Length) _counts[i]++;
                }
                // An effect is limited only when MaxPerSecond is above 0 and its own cap is above
                // 0. Exempt effects, whose cap is 0, always pass, and with MaxPerSecond at 0 the
                // Raised caps do not apply either.
                if (_maxPerSecond > 0 && _cap != null && (uint)i < (uint)_cap.Length && _cap[i] > 0)
                {
                    // Spawns that are transmitted and spawns that are only shown locally draw on
                    // separate windows, so each side gets the full cap.
                    var window = transmit ? _sentWin : _shownWin;
                    // Decide checks this effect's window against its cap using Unity's unscaled
                    // time, so changes to the time scale do not affect it. A refusal adds to _cut
                    // and returns without calling orig, so the effect is neither shown nor sent.
                    if (!ProjectileBudget.Decide(ref window[i], Time.unscaledTime, _cap[i], 0f, out delay))
                    {
                        _cut++;
                        return;
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
            // If any of the checks above throws, the effect still goes through.
            orig(effectIndex, effectData, transmit);
        }

        private void Resolve()
        {
            if (!EffectCatalog.availability.available) return;
            _resolved = true;
            int n = EffectCatalog.effectCount;
            // Every effect starts at MaxPerSecond. Raised names are then set to
            // RaisedMaxPerSecond, with a negative value read as 0 (no cap), and Exempt names are
            // set to 0 last, so a name in both lists ends up exempt. With Max 10 and Raised 60,
            // most effects get 10, OmniExplosionVFXQuick gets 60 and BladeComboSwingEffect gets 0.
            var cap = new int[n];
            for (int i = 0; i < n; i++) cap[i] = _maxPerSecond;

            int raised = Apply(cap, _raisedList.Value, Math.Max(0, _raisedMax.Value));
            int exempt = Apply(cap, _exemptList.Value, 0);
            // Windows are reallocated only when the effect count changes, so rebuilding the caps
            // keeps the running counts.
            if (_sentWin == null || _sentWin.Length != n)
            {
                _sentWin = new BudgetWindow[n];
                _shownWin = new BudgetWindow[n];
            }
            // The finished array is published in a single assignment, so a spawn sees either all
            // the old caps or all the new ones.
            _cap = cap;
            Log.LogInfo($"[Particles] teto de {_maxPerSecond}/s por tipo de efeito; {raised} com teto de {_raisedMax.Value}/s; {exempt} exceção(ões).");
        }

        /// <summary>
        /// Sets value for each comma-separated name found in the catalog and returns how many were
        /// set. Blank entries are skipped, unknown names are warned about and skipped, and a null
        /// list counts as empty.
        /// </summary>
        private int Apply(int[] cap, string list, int value)
        {
            int applied = 0;
            foreach (var raw in (list ?? "").Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                EffectIndex idx = EffectCatalog.FindEffectIndex(name);
                if (idx == EffectIndex.Invalid)
                {
                    Log.LogWarning($"[Particles] efeito '{name}' não encontrado; ignorado.");
                    continue;
                }
                cap[(int)idx] = value;
                applied++;
            }
            return applied;
        }

        private void OnStageStart(Stage stage)
        {
            // Reports what was dropped during the stage just finished and starts that count again.
            // The ranking is printed to Unity's log only when counting is on and has data.
            try
            {
                int stagesCleared = Run.instance ? Run.instance.stageClearCount : 0;
                if (_cut > 0) Log.LogInfo($"[Particles] teto de {_maxPerSecond}/s: {_cut} efeito(s) não mostrados/enviados na fase anterior.");
                _cut = 0;
                if (!_countOn || _counts == null) return;
                UnityEngine.Debug.Log($"[Particles] efeitos mais frequentes após {stagesCleared} fase(s):\n{DumpCounts(20)}");
            }
            catch (Exception ex) { Fail(ex); }
        }

        internal string DumpCounts(int top)
        {
            if (!_countOn || _counts == null) return "Particles.CountSpawns desligado ou sem dados (ligue, reinicie a run).";
            var b = new StringBuilder();
            var used = new bool[_counts.Length];
            // Builds the top list by repeated full scans, marking each chosen index in used. Ties
            // go to the lower index, because only a strictly greater count replaces the current
            // best. The loop stops early when no unused effect has a nonzero count.
            for (int k = 0; k < top; k++)
            {
                int best = -1;
                for (int i = 0; i < _counts.Length; i++)
                    if (!used[i] && _counts[i] > 0 && (best < 0 || _counts[i] > _counts[best])) best = i;
                if (best < 0) break;
                used[best] = true;
                var def = EffectCatalog.GetEffectDef((EffectIndex)best);
                // An index with no catalog definition is shown as #index.
                b.Append(_counts[best]).Append("  ").Append(def != null ? def.prefabName : "#" + best).Append('\n');
            }
            return b.Length == 0 ? "nenhum efeito contado ainda." : b.ToString().TrimEnd('\n');
        }
    }
}
