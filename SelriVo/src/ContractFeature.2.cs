using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.Helluva;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Contrato da I.M.P. (red). At the start of each stage, the first elite or champion
/// becomes THE target: it gets the vanilla <c>DeathMark</c> buff plus a floating label over it.
/// Killing the target pays the team extra gold (<see cref="HelluvaRules.ContractGoldCapped"/>,
/// capped by the MaxGold setting) and drops a Green item at the kill site. A target that
/// survives the stage pays nothing — no new target until the next stage.
/// </summary>
public sealed class ContractFeature : Feature
{
    public const string ItemName = "SelriVoImpContract";
    public const string Token = "SELRIVO_ITEM_IMPCONTRACT";
    private const float BeaconSeconds = 1f; // marker lifetime per cast

    private static ItemDef _def;
    private CharacterMaster _target;
    private bool _doneThisStage; // first elite/champion body of the stage wins the contract
    private float _targetSince;
    private readonly ConfigEntry<int> _maxGold;
    private uint _maxGoldValue;
    private Xoroshiro128Plus _rng;
    private static GameObject _beacon; // effect template, kept under an inactive holder
    private bool _ticking;             // OnFixedUpdate subscribed (only while there's a live target)
    private float _nextBeacon;         // next beacon effect
    private int _bannerSends;          // first casts carry the "new contract" name banner

    private static ItemIndex _index = ItemIndex.None;

    private static ItemIndex Index
    {
        get
        {
            if (_index == ItemIndex.None && _def)
                _index = _def.itemIndex;
            return _index;
        }
    }

    public static void Register(ManualLogSource log)
    {
        _def = ModItem.Register(
            ItemName,
            Token,
            ItemTier.Tier3,
            [ItemTag.Utility, ItemTag.OnKillEffect],
            "contrato_imp.png",
            new Color32(0xC8, 0x28, 0x3C, 0xFF),
            "Contrato da I.M.P.",
            "Um alvo por estágio. Mate-o e receba o pagamento.",
            "No início de cada estágio, o primeiro <style=cIsDamage>elite ou chefe</style> vira o alvo do contrato (<style=cDeath>marcado para morrer</style>). Matá-lo paga <style=cShrine>ouro em dobro</style> <style=cStack>(+100% por cópia)</style> e solta um <style=cIsHealing>item verde</style>.",
            "Matamos pessoas! E fazemos isso bem!",
            log,
            "RoR2/Base/DeathMark/PickupDeathMark.prefab");

        // Contract beacon: a short-lived effect spawned on the target body each cast,
        // its template kept under an inactive holder that survives scene loads.
        try
        {
            // HideAndDontSave and DontDestroyOnLoad keep the template across scene loads. The
            // inactive holder stops the template's own DestroyOnTimer and ContractBeacon from
            // running.
            var holder = new GameObject("SelriVoContractHolder") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            var best = new GameObject("SelriVoContractBeacon");
            best.transform.SetParent(holder.transform, false);
            best.AddComponent<EffectComponent>();
            var bva = best.AddComponent<VFXAttributes>();
            bva.vfxPriority = VFXAttributes.VFXPriority.Always;
            bva.DoNotPool = true;
            // Lives 1.1 s, longer than the 1 s cast interval, so the next beacon appears before
            // this one is destroyed.
            best.AddComponent<DestroyOnTimer>().duration = BeaconSeconds + 0.1f;
            best.AddComponent<ContractBeacon>();
            // _beacon stays null if the effect is refused. SetTicking then never turns on, and the
            // contract is announced only in chat.
            if (R2API.ContentAddition.AddEffect(best))
                _beacon = best;
            else
                log.LogWarning("ImpContract: ContentAddition recusou o marcador; aviso só no chat.");
        }
        catch (System.Exception e)
        {
            log.LogWarning($"ImpContract: falha ao criar o marcador (aviso só no chat): {e.Message}");
        }
    }
    public ContractFeature(Cfg cfg, ManualLogSource log)
        : base("ImpContract", cfg, log, "Item Contrato da I.M.P. (vermelho): o primeiro elite ou chefe do estágio vira alvo marcado; matá-lo paga ouro extra e solta um item verde. Desligado: o item existe mas não faz nada.", true)
    {
        _maxGold = cfg.Bind("ImpContract", "MaxGold", 20_000,
            "Teto do ouro extra pago por contrato (o ouro do alvo cresce com a dificuldade e já passou de 80 mil). 0 = sem teto.");
        // Negative settings clamp to 0, which the setting describes as no cap.
        _maxGoldValue = (uint)Math.Max(0, _maxGold.Value);
        _maxGold.SettingChanged += (_, _) => _maxGoldValue = (uint)Math.Max(0, _maxGold.Value);
    }

    public override void ResetRunState()
    {
        _target = null;
        _doneThisStage = false;
        _rng = null;
        SetTicking(false);
    }

    // Beacon ticking runs only while there's a live target and a beacon template.
    private void SetTicking(bool on)
    {
        // Without a template ticking can never start.
        on &= _beacon != null;
        // Makes repeated calls harmless, so the handler is never subscribed twice.
        if (on == _ticking) return;
        if (on) RoR2Application.onFixedUpdate += OnFixedUpdate;
        else RoR2Application.onFixedUpdate -= OnFixedUpdate;
        _ticking = on;
    }

    // One beacon per BeaconSeconds on the target body; the effect carries the body's
    // networked reference so clients can place the label on it.
    private void OnFixedUpdate()
    {
        try
        {
            // Unsubscribes itself once off the server or once the target is gone.
            if (!NetworkServer.active || !_target)
            {
                SetTicking(false);
                return;
            }
            float now = Time.time;
            if (now < _nextBeacon) return;

            var body = _target.GetBody();
            if (!body) return; // no body right now: no effect, no banner send consumed
            _nextBeacon = now + BeaconSeconds;
            var data = new EffectData
            {
                origin = body.corePosition,
                rotation = Quaternion.identity,
                genericUInt = _bannerSends > 0 ? 1u : 0u,
            };
            data.SetNetworkedObjectReference(body.gameObject);
            // true transmits the effect to clients so each one can place the label.
            EffectManager.SpawnEffect(_beacon, data, true);
            if (_bannerSends > 0) _bannerSends--;
        }
        catch (Exception e) { Fail(e); }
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
        _target = null;
        SetTicking(false);
    }

    private void OnStageBegin(Stage stage)
    {
        if (_target) // target outlived its stage: no payout, new target next stage
            Log.LogInfo($"[ImpContract] alvo não eliminado no estágio anterior (vivo há {Time.time - _targetSince:F0} s).");
        _target = null;
        _doneThisStage = false;
        SetTicking(false);
    }

    /// <summary>
    /// Counts only connected, player-controlled players; dead carriers still count.
    /// </summary>
    private static int TeamStacks()
    {
        var index = Index;
        return index == ItemIndex.None
            ? 0
            : Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(index)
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
            // Once a contract exists or finished this stage, later bodies are ignored.
            if (_doneThisStage || _target || !NetworkServer.active || !body)
                return;
            if (!body.isElite && !body.isChampion)
                return;
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            // only enemy teams can become the target
            if (team != TeamIndex.Monster && team != TeamIndex.Lunar && team != TeamIndex.Void)
                return;
            var master = body.master;
            // The team count is checked after the cheaper elite and team tests.
            if (!master || TeamStacks() <= 0)
                return; // no one carries Contrato this run

            _target = master;
            _targetSince = Time.time;
            body.AddBuff(RoR2Content.Buffs.DeathMark);
            _nextBeacon = 0f; // publish the marker immediately
            _bannerSends = 3; // fresh target: the first casts name it over the beacon
            SetTicking(true);

            // The announced gold uses stacks and cap at marking time. The payout is recomputed at
            // death, so the two can differ.
            uint gold = body.TryGetComponent<DeathRewards>(out var dr)
                ? HelluvaRules.ContractGoldCapped(dr.goldReward, TeamStacks(), _maxGoldValue)
                : 0u;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#e06c75>I.M.P.:</color> novo contrato! Eliminem {Util.GetBestBodyName(body.gameObject)} (marcado). " +
                            $"Pagamento: R$ {gold} extra e um item."
            });
            Log.LogInfo($"[ImpContract] alvo: {master.name} (ouro extra {gold})");
        }
        catch (Exception e) { Fail(e); }
    }

    private void OnDeath(DamageReport report)
    {
        try
        {
            // Only the marked master's death pays; every other death is ignored.
            if (!_target || report.victimMaster != _target)
                return;
            _target = null;
            _doneThisStage = true; // one contract per stage, win or lose
            SetTicking(false);     // beacon over for good

            var stacks = TeamStacks();
            var victim = report.victimBody;
            uint gold = victim && victim.TryGetComponent<DeathRewards>(out var dr)
                ? HelluvaRules.ContractGoldCapped(dr.goldReward, stacks, _maxGoldValue)
                : 0u;
            // No DeathRewards on the victim means zero gold and no money call.
            if (gold > 0 && TeamManager.instance)
                TeamManager.instance.GiveTeamMoney(TeamIndex.Player, gold);

            // Green item from the run's current Tier2 drop list.
            var run = Run.instance;
            if (run && run.availableTier2DropList.Count > 0)
            {
                // Created from the run seed on the first payout and kept until ResetRunState, so a
                // run's contract drops follow one sequence.
                _rng ??= new Xoroshiro128Plus(run.seed ^ 5281966187999024210ul);
                // Falls back to the hit position when the victim body is already gone.
                var at = victim ? victim.corePosition : report.damageInfo.position;
                PickupDropletController.CreatePickupDroplet(
                    new UniquePickup(_rng.NextElementUniform(run.availableTier2DropList)), at, Vector3.up * 20f);
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#e06c75>I.M.P.:</color> contrato cumprido! R$ {gold} extra e um item pela cabeça."
            });
            Log.LogInfo($"[ImpContract] cumprido em {Time.time - _targetSince:F0} s: +{gold} ouro, item verde");
        }
        catch (Exception e) { Fail(e); }
    }
}

/// <summary>
/// Contract beacon: floating "ALVO DO CONTRATO" label on the target, removed when the
/// effect is destroyed.
/// </summary>
internal sealed class ContractBeacon : UnityEngine.MonoBehaviour
{
    private static readonly Color LabelColor = new Color(0.9f, 0.25f, 0.3f);

    private void Start()
    {
        var effect = GetComponent<RoR2.EffectComponent>();
        var data = effect ? effect.effectData : null;
        // No label when the networked body can't be resolved on this client.
        var body = data?.ResolveNetworkedObjectReference();
        if (!body)
            return;
        Overlay.Mark(this, body.transform, "ALVO DO CONTRATO", LabelColor, 26);
        if (data.genericUInt == 1u) // first casts of a new contract: name banner over the beacon
            Overlay.Banner($"I.M.P.: novo contrato! Elimine {RoR2.Util.GetBestBodyName(body)} (marcado em vermelho).", 8f);
    }

    /// <summary>
    /// Pairs with Mark in Start. DestroyOnTimer ends each instance about 1.1 s after it spawns.
    /// </summary>
    private void OnDestroy() => Overlay.Unmark(this);
}
