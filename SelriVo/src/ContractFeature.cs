/*
 * Runs a per-stage bounty on the server. When an elite or champion body of the monster, lunar or
 * void team starts while a connected player carries the item, its master becomes the single
 * target, gets the DeathMark buff and is announced in chat. Killing that master pays the player
 * team capped extra gold and drops a random green item. After that, no new target is chosen until
 * the next stage begins. While a target lives, a fixed-update timer spawns a networked beacon
 * effect on it every second, which ContractBeacon on clients turns into a label and, for early
 * pulses, a banner. Register must run first to create the item and the beacon prefab the timer
 * needs.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static SelriVo.Core.Helluva.HelluvaRules;

namespace SelriVo
{
    /// <summary>
    /// Contrato da I.M.P. — item vermelho. O primeiro Elite ou Chefe de cada estágio vira o ALVO
    /// (marcado com Marca da Morte), desde que alguém do time carregue o item. Matá-lo
    /// paga ouro em dobro (+100%/cópia) e solta item verde.
    /// </summary>
    public sealed class ContractFeature : Feature
    {
        public const string ItemName = "SelriVoImpContract";
        public const string Token = "SELRIVO_ITEM_IMPCONTRACT";
        private const string NewToken = "SELRIVO_ITEM_IMPCONTRACT_CHAT_NEW";
        private const string DoneToken = "SELRIVO_ITEM_IMPCONTRACT_CHAT_DONE";

        private static RoR2.ItemDef _def;
        private static ItemIndex _index = ItemIndex.None;
        /// <summary>
        /// Reads the index from _def on first use and caches it. While _def is missing or still has
        /// no index, this returns None and TeamStacks reports zero.
        /// </summary>
        private static ItemIndex Index
        {
            get { if (_index == ItemIndex.None && _def) _index = _def.itemIndex; return _index; }
        }

        /// <summary>
        /// The master of the current contract target, or null when there is none; OnDeath compares
        /// it with report.victimMaster.
        /// </summary>
        private CharacterMaster _target;
        /// <summary>
        /// Set once the target dies and blocks picking a second target in the same stage; only
        /// OnStageBegin and ResetRunState clear it.
        /// </summary>
        private bool _doneThisStage;
        private float _targetSince;
        /// <summary>
        /// Created on the first payout from the run seed, so the same run seed gives the same
        /// sequence of contract drops; ResetRunState sets it back to null.
        /// </summary>
        private Xoroshiro128Plus _rng;

        public ContractFeature(Cfg cfg, ManualLogSource log)
            : base("ImpContract", cfg, log,
                "I.M.P. Contract item (red): the first elite or boss of the stage becomes a marked target; killing it pays extra gold and drops a green item. Off: the item exists but does nothing.",
                "Item Contrato da I.M.P. (vermelho): o primeiro elite ou chefe do estágio vira alvo marcado; matá-lo paga ouro extra e solta um item verde. Desligado: o item existe mas não faz nada.", true)
        {
            _maxGold = cfg.Bind("ImpContract", "MaxGold", 20000,
                "Cap on the extra gold paid per contract (the target's gold grows with difficulty and has gone past 80k). 0 = no cap.",
                "Teto do ouro extra pago por contrato (o ouro do alvo cresce com a dificuldade e já passou de 80 mil). 0 = sem teto.");
            // Negative values clamp to 0 before the cast, so -5 becomes 0 instead of wrapping to a
            // huge unsigned value.
            _maxGoldValue = (uint)System.Math.Max(0, _maxGold.Value);
            // Keeps the cached uint in step when the setting is edited at runtime.
            _maxGold.SettingChanged += delegate { _maxGoldValue = (uint)System.Math.Max(0, _maxGold.Value); };
        }

        public override void ResetRunState()
        {
            _target = null;
            _doneThisStage = false;
            _rng = null;
            SetTicking(false);
        }

        protected override void OnEnable()
        {
            Track("Stage.onServerStageBegin", () => Stage.onServerStageBegin += OnStageBegin);
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnBodyStart);
            Track("GlobalEventManager.onCharacterDeathServer", () => GlobalEventManager.onCharacterDeathServer += OnDeath);
        }

        protected override void OnDisable()
        {
            Stage.onServerStageBegin -= OnStageBegin;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            GlobalEventManager.onCharacterDeathServer -= OnDeath;

            // The done flag is left untouched here; OnStageBegin resets it when the next stage
            // starts.
            _target = null;
            SetTicking(false);
        }

        // ---------------- lógica ----------------

        private void OnStageBegin(Stage stage)
        {
            // A target still alive at stage change is only logged and pays nothing.
            if (_target)
                Log.LogInfo($"[ImpContract] alvo não eliminado no estágio anterior (vivo há {Time.time - _targetSince:F0} s).");
            // Clearing both fields reopens target selection for the new stage; the timer stays off
            // until a new target is marked.
            _target = null;
            _doneThisStage = false;
            SetTicking(false);
        }

        /// <summary>Quantas cópias do Contrato TODO o time tem (em jogo). 0 = ninguem carrega:
        /// nao marca, nao paga.</summary>
        private static int TeamStacks()
        {
            // Counts copies on connected, player-controlled masters of the player team, dead ones
            // included, so a dead carrier still keeps contracts running.
            ItemIndex idx = Index;
            return idx == ItemIndex.None ? 0 : Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(idx)
            {
                requiredTeam = TeamIndex.Player,
                requiresAlive = false,
                requiresConnected = true,
                onlyPlayerControlledCharacters = true
            });
        }

        private void OnBodyStart(CharacterBody body)
        {
            try
            {
                // Only the first qualifying body per stage is marked: this returns once a target
                // exists or the contract was fulfilled, and it does nothing on clients.
                if (_doneThisStage || _target || !NetworkServer.active || !body) return;
                if (!body.isElite && !body.isChampion) return;
                TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                // Only enemy teams qualify; player-team or neutral elites and bosses are ignored.
                if (team != TeamIndex.Monster && team != TeamIndex.Lunar && team != TeamIndex.Void) return;

                CharacterMaster master = body.master;
                // With no carrier nothing is marked, and a later elite in the same stage can still
                // become the target.
                if (!master || TeamStacks() <= 0) return;

                _target = master;
                _targetSince = Time.time;
                body.AddBuff(RoR2Content.Buffs.DeathMark);
                // A zero next-beacon time makes the first fixed update pulse at once. The first
                // three pulses carry the banner flag.
                _nextBeacon = 0f;
                _bannerSends = 3;
                SetTicking(true);

                // The announced sum uses the stack count at this moment, while OnDeath recomputes
                // with the count at death, so the paid amount can differ if carriers change. A
                // body without DeathRewards announces 0.
                uint gold = body.TryGetComponent(out DeathRewards r) ? ContractGoldCapped(r.goldReward, TeamStacks(), _maxGoldValue) : 0;
                Loc.Broadcast(NewToken, Util.GetBestBodyName(body.gameObject), gold.ToString());
                Log.LogInfo($"[ImpContract] alvo: {master.name} (ouro extra {gold})");
            }
            catch (System.Exception e) { Fail(e); }
        }

        private void OnDeath(DamageReport report)
        {
            try
            {
                // Any death other than the marked master returns early.
                if (!_target || report.victimMaster != _target) return;
                // State is cleared before paying, so the contract completes only once even if a
                // later step throws.
                _target = null;
                _doneThisStage = true;
                SetTicking(false);

                int stacks = TeamStacks();
                CharacterBody body = report.victimBody;
                uint gold = body && body.TryGetComponent(out DeathRewards r) ? ContractGoldCapped(r.goldReward, stacks, _maxGoldValue) : 0;
                // A zero amount (no DeathRewards, or a zero result) skips the payment, but the
                // green item still drops.
                if (gold > 0 && TeamManager.instance)
                    TeamManager.instance.GiveTeamMoney(TeamIndex.Player, gold);

                Run run = Run.instance;
                if (run && run.availableTier2DropList.Count > 0)
                {
                    // The run seed is XORed with a fixed constant.
                    if (_rng == null) _rng = new Xoroshiro128Plus(run.seed ^ 5281966187999024210UL);
                    PickupIndex drop = _rng.NextElementUniform(run.availableTier2DropList);
                    // Falls back to the damage position when the victim body is already gone.
                    Vector3 pos = body ? body.corePosition : report.damageInfo.position;
                    // Launches the droplet straight up from the kill point.
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(drop), pos, Vector3.up * 20f);
                }
                Loc.Broadcast(DoneToken, gold.ToString());
                Log.LogInfo($"[ImpContract] cumprido em {Time.time - _targetSince:F0} s: +{gold} ouro, item verde");
            }
            catch (System.Exception e) { Fail(e); }
        }

        private ConfigEntry<int> _maxGold;
        private uint _maxGoldValue;

        // ---------- marcação visual e aviso no jogo ----------
        private const float BeaconSeconds = 1f;   // intervalo entre os pulsos do marcador
        private static GameObject _beacon;
        private bool _ticking;
        private float _nextBeacon;
        private int _bannerSends;      // as próximas pulsações levam também o aviso no jogo

        private void SetTicking(bool on)
        {
            // Turning on and off is idempotent: a request matching the current state returns
            // early, so the handler is never subscribed twice.
            if (on) on &= _beacon != null;    // sem o Prefab (ContentAddition recusou), o timer não faz nada
            if (on == _ticking) return;
            if (on) RoR2Application.onFixedUpdate += OnFixedUpdate;
            else RoR2Application.onFixedUpdate -= OnFixedUpdate;
            _ticking = on;
        }

        // Pulso do marcador: um prefab vivo por alvo, pulsando acima dele e com o nome. Só server;
        // o cliente cria o marcador sozinho pelo rastreio de efeitos (ver ContractBeacon.Start).
        private void OnFixedUpdate()
        {
            try
            {
                // Stops its own timer when the target master is null or destroyed, or when not
                // running as server.
                if (!NetworkServer.active || !_target) { SetTicking(false); return; }
                float now = Time.time;
                // Throttles to one pulse per BeaconSeconds.
                if (now < _nextBeacon) return;
                CharacterBody body = _target.GetBody();
                // With no current body the timer keeps running and retries on the next tick,
                // because _nextBeacon is not advanced.
                if (!body) return;

                _nextBeacon = now + BeaconSeconds;
                // genericUInt 1 tells ContractBeacon to also show the banner; only the first three
                // pulses per target set it.
                var data = new EffectData { origin = body.corePosition, rotation = Quaternion.identity, genericUInt = _bannerSends > 0 ? 1u : 0u };
                // The networked reference is how clients find the target's GameObject in
                // ContractBeacon.Start.
                data.SetNetworkedObjectReference(body.gameObject);
                EffectManager.SpawnEffect(_beacon, data, transmit: true);
                if (_bannerSends > 0) _bannerSends--;
            }
            catch (System.Exception e) { Fail(e); }
        }

        /// <summary>Chame em ContentManager no Awake do plugin. Registra os textos e o item, cria o
        /// prefab do marcador e o registra para rede. Falha aqui só vira aviso — a marcação segue
        /// sendo anunciada no chat.</summary>
        public static void Register(ManualLogSource log)
        {
            Loc.Add(NewToken, "<color=#e06c75>I.M.P.:</color> new contract! Eliminate {0} (marked). Payment: ${1} extra and an item.",
                                "<color=#e06c75>I.M.P.:</color> novo contrato! Eliminem {0} (marcado). Pagamento: R$ {1} extra e um item.");
            Loc.Add(DoneToken, "<color=#e06c75>I.M.P.:</color> contract fulfilled! ${0} extra and an item for the head.",
                                "<color=#e06c75>I.M.P.:</color> contrato cumprido! R$ {0} extra e um item pela cabeça.");

            // Registers the item in the red tier; Index later reads the item index from this
            // definition.
            _def = ModItem.Register(ItemName, Token, ItemTier.Tier3, new[] { ItemTag.Utility, ItemTag.OnKillEffect },
                "contrato_imp.png", new Color32(200, 40, 60, 255),
                ("I.M.P. Contract", "One target per stage. Kill it and get paid.",
                 "At the start of each stage, the first <style=cIsDamage>elite or boss</style> becomes the contract target (<style=cDeath>marked for death</style>). Killing it pays <style=cShrine>double gold</style> <style=cStack>(+100% per stack)</style> and drops a <style=cIsHealing>green item</style>.",
                 "We kill people! And we're good at it!"),
                ("Contrato da I.M.P.", "Um alvo por estágio. Mate-o e receba o pagamento.",
                 "No início de cada estágio, o primeiro <style=cIsDamage>elite ou chefe</style> vira o alvo do contrato (<style=cDeath>marcado para morrer</style>). Matá-lo paga <style=cShrine>ouro em dobro</style> <style=cStack>(+100% por cópia)</style> e solta um <style=cIsHealing>item verde</style>.",
                 "Matamos pessoas! E fazemos isso bem!"),
                log, "RoR2/Base/DeathMark/PickupDeathMark.prefab");

            // Marcador: um EffectComponent de verdade no Prefab - é assim que o CLIENTE enxerga o
            // efeito e o rastreia pelo transform do alvo.
            try
            {
                var holder = new GameObject("SelriVoContractHolder");
                // The hidden, persistent, inactive holder keeps the template's components from
                // running and from being destroyed on scene load, while it can still be
                // instantiated.
                holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(holder);
                holder.SetActive(false);

                var go = new GameObject("SelriVoContractBeacon");
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<EffectComponent>();
                var attr = go.AddComponent<VFXAttributes>();
                attr.vfxPriority = VFXAttributes.VFXPriority.Always;
                attr.DoNotPool = true;
                // Each spawned marker lives 0.1 s longer than the pulse interval, so it stays up
                // while pulses continue and disappears about 1.1 s after the last one.
                go.AddComponent<DestroyOnTimer>().duration = BeaconSeconds + 0.1f;
                go.AddComponent<ContractBeacon>();

                // _beacon is set only when registration succeeds. Otherwise SetTicking never
                // starts the timer and the contract is announced only in chat.
                if (R2API.ContentAddition.AddEffect(go)) _beacon = go;
                else log.LogWarning("ImpContract: ContentAddition recusou o marcador; aviso só no chat.");
            }
            catch (System.Exception e)
            {
                log.LogWarning("ImpContract: falha ao criar o marcador (aviso só no chat): " + e.Message);
            }
        }
    }

    // ===== marcação visual no cliente =====

    /// <summary>Casca do marcador de contrato no cliente. Aparece acima do alvo e some sozinha
    /// pouco depois do último pulso (é por isso que os pulsos são contínuos).</summary>
    internal sealed class ContractBeacon : MonoBehaviour
    {
        private static readonly Color LabelColor = new Color(0.9f, 0.25f, 0.3f);

        private void Start()
        {
            EffectComponent comp = GetComponent<EffectComponent>();
            EffectData data = comp ? comp.effectData : null;
            GameObject target = data?.ResolveNetworkedObjectReference();
            // Leaves no mark when the reference cannot be resolved on this client.
            if (!target) return;

            Overlay.Mark(this, target.transform, Loc.T("CONTRACT TARGET", "ALVO DO CONTRATO"), LabelColor, 26);
            // Each pulse the server flagged calls Banner, so only the first three pulses of a
            // target carry the in-game notice.
            if (data.genericUInt == 1) // veio dos primeiros pulsos: aviso no jogo tambem
                Overlay.Banner(Loc.T("I.M.P.: new contract! Eliminate " + Util.GetBestBodyName(target) + " (marked in red).",
                                     "I.M.P.: novo contrato! Elimine " + Util.GetBestBodyName(target) + " (marcado em vermelho)."), 8f);
        }

        /// <summary>
        /// Removes the overlay mark tied to this instance when DestroyOnTimer ends it.
        /// </summary>
        private void OnDestroy() => Overlay.Unmark(this);
    }
}
