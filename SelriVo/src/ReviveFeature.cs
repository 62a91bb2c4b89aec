using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Helluva;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Artefato da Ressurreição: se o artefato estiver ativo na run, todo jogador que morrer (sem vida extra pendente)
/// deixa uma LÁPIDE no chão (1 por jogador), marcada por pulsos de luz e pelo modelo da lápide, visíveis para todos.
/// Um aliado vivo que ficar perto da lápide pelo tempo configurado reanima o jogador na posição da lápide com
/// METADE da vida máxima, pagando metade da vida atual dele em dano não letal. O revivido fica 3 s invulnerável.
/// </summary>
public sealed class ReviveFeature : Feature
{
    public const string ArtifactName = "SelriVoRevive";
    public const string Token = "SELRIVO_ARTIFACT_REVIVE";

    private const float PulseSeconds = 1f;     // intervalo entre pulsos de uma lápide
    private const float PulseWindow = 2f;      // sem o clone silencioso, pulsos só nos primeiros 2 s
    private const float ReviverHealthFraction = 0.5f;
    private const float RevivedHealthFraction = 0.5f;

    private static ArtifactDef? _artifact;
    private static GameObject? _silentPulse;       // clone do ShrineUseEffect sem AkEvent/soundName
    private static GameObject? _tombModel;         // pickup hippo reaproveitado como modelo da lápide

    private const float ModelSeconds = 1.1f;       // tempo de vida do modelo (renova a cada pulso)
    private const float ModelHeight = 1.5f;        // altura do modelo acima da lápide

    /// <summary>Cria e registra o artefato, o pulso silencioso e o modelo da lápide; em falha, o plugin segue
    /// sem o artefato.</summary>
    public static void Register(ManualLogSource log)
    {
        try
        {
            _artifact = ScriptableObject.CreateInstance<ArtifactDef>();
            _artifact.cachedName = ArtifactName;
            _artifact.nameToken = Token + "_NAME";
            _artifact.descriptionToken = Token + "_DESC";
            _artifact.smallIconSelectedSprite = TitheArtifact.LoadIcon("ressurreicao_selecionado.png", new Color32(240, 220, 120, 255));
            _artifact.smallIconDeselectedSprite = TitheArtifact.LoadIcon("ressurreicao_desmarcado.png", new Color32(90, 90, 90, 255));
            LanguageAPI.Add(Token + "_NAME", "Artefato da Ressurreição");
            LanguageAPI.Add(Token + "_DESC", "Quem morre deixa uma lápide. Um aliado que fique perto dela por alguns segundos revive o jogador com metade da vida, pagando com metade da própria vida.");

            RegisterSilentPulse(log);
            RegisterTombModel(log);
            // The silent pulse and tomb model are registered before the artifact itself, so a
            // refused artifact still leaves both effects registered; they are only used while the
            // artifact is on.
            if (!ContentAddition.AddArtifactDef(_artifact!))
            {
                log.LogError("Revive: ContentAddition recusou o artefato.");
                // Clearing the field makes ArtifactOn return false for the whole session, so no
                // tombstone is ever created.
                _artifact = null;
                return;
            }
            log.LogInfo("Revive: artefato '" + ArtifactName + "' registrado.");
        }
        catch (Exception e)
        {
            log.LogError("Revive: falha ao registrar o artefato (o plugin segue sem ele): " + e);
            _artifact = null;
        }
    }

    private static void RegisterSilentPulse(ManualLogSource log)
    {
        try
        {
            var original = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ShrineUseEffect");
            if (!original)
            {
                log.LogWarning("Revive: ShrineUseEffect indisponível no registro; pulsos seguem com som (só nos 2 primeiros s).");
                return;
            }
            var holder = new GameObject("SelriVoReviveHolder");
            // The holder is inactive and hidden, so the cloned prefab under it never runs in the
            // scene but survives stage loads as an effect template.
            holder.hideFlags = HideFlags.HideAndDontSave; // fora do jogo; DontDestroyOnLoad de propósito
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            var pulse = UnityEngine.Object.Instantiate(original, holder.transform);
            pulse.name = "SelriVoRevivePulse";
            // o som sai tanto pelos AkEvent quanto pelo soundName do EffectComponent
            int removidos = 0;
            foreach (var evento in pulse.GetComponentsInChildren<AkEvent>(true))
            {
                // DestroyImmediate is needed here because the clone is registered as an effect in
                // the same call; a deferred Destroy would leave the AkEvents on the registered
                // prefab.
                UnityEngine.Object.DestroyImmediate(evento);
                removidos++;
            }
            var efeito = pulse.GetComponent<EffectComponent>();
            var somOriginal = efeito ? efeito.soundName : null;
            if (efeito)
            {
                // Clearing the sound name alone is not enough; the AkEvent components also play
                // sound, so both must go.
                efeito.soundName = "";
            }
            if (!ContentAddition.AddEffect(pulse))
            {
                log.LogWarning("Revive: ContentAddition recusou o pulso silencioso.");
                // On refusal _silentPulse stays null, and OnFixedUpdate then only pulses during
                // the first PulseWindow seconds of each tombstone.
                return;
            }
            _silentPulse = pulse;
            log.LogInfo($"Revive: pulso silencioso criado (AkEvent removidos: {removidos}; soundName original: '{somOriginal}').");
        }
        catch (Exception e)
        {
            log.LogWarning("Revive: falha ao criar o pulso silencioso (segue com o original): " + e.Message);
        }
    }

    /// <summary>Pickup do Dio's Best Friend reaproveitado como modelo da lápide: instanciado como filho de um
    /// efeito próprio, sem colliders, com VFXAttributes, DestroyOnTimer e o TombstoneBeacon.</summary>
    private static void RegisterTombModel(ManualLogSource log)
    {
        try
        {
            // WaitForCompletion blocks until the asset loads; this runs once at registration.
            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ExtraLife/PickupHippo.prefab").WaitForCompletion();
            if (!prefab)
            {
                log.LogWarning("Revive: modelo PickupHippo indisponível; lápide só com pulso e marcador do host.");
                return;
            }
            var holder = new GameObject("SelriVoTombHolder");
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            var tomb = new GameObject("SelriVoTombstone");
            tomb.transform.SetParent(holder.transform, false);
            var model = UnityEngine.Object.Instantiate(prefab, tomb.transform);
            // The model sits ModelHeight (1.5 m) above the effect origin, which is the tombstone
            // point on the ground.
            model.transform.localPosition = Vector3.up * ModelHeight;
            foreach (var col in model.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are removed so the spawned model never blocks players or raycasts near
                // the grave.
                UnityEngine.Object.DestroyImmediate(col);
            }
            tomb.AddComponent<EffectComponent>();
            var vfx = tomb.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            // Pooling is off, so every spawn is a fresh instance and TombstoneBeacon.Start runs
            // again, reading the new effectData.
            vfx.DoNotPool = true;
            var timer = tomb.AddComponent<DestroyOnTimer>();
            // The model lives 1.1 s while pulses come every 1 s, so each copy overlaps the next
            // and the model looks continuous.
            timer.duration = ModelSeconds;
            tomb.AddComponent<TombstoneBeacon>();
            if (!ContentAddition.AddEffect(tomb))
            {
                log.LogWarning("Revive: ContentAddition recusou o modelo da lápide.");
                return;
            }
            _tombModel = tomb;
            log.LogInfo("Revive: modelo da lápide (PickupHippo) registrado.");
        }
        catch (Exception e)
        {
            log.LogWarning("Revive: falha ao criar o modelo da lápide (segue sem ele): " + e.Message);
        }
    }

    private static bool ArtifactOn()
    {
        var m = RunArtifactManager.instance;
        // False when registration failed, outside a run, or when the artifact was not picked in
        // the lobby.
        return _artifact && m && m.IsArtifactEnabled(_artifact);
    }

    private sealed class Tombstone
    {
        public CharacterMaster Master = null!;
        public Vector3 Position;
        public float Progress;
        public float NextPulse;
        public float Created;
    }

    private readonly ConfigEntry<float> _radius;
    private readonly ConfigEntry<float> _seconds;
    private readonly List<Tombstone> _tombstones = new();
    private readonly HashSet<CharacterMaster> _halfHealthOnSpawn = new();
    private float _radiusSqr;
    private float _secondsValue;
    private bool _ticking;
    private bool _pulseWarned;
    private GameObject? _pulseEffect;
    private GameObject? _rezEffect;

    public ReviveFeature(Cfg cfg, ManualLogSource log)
        : base("Revive", cfg, log,
            "Resurrection artifact: with the artifact enabled in the lobby, whoever dies leaves a tombstone; an ally standing near it for a few seconds revives the player (half health), paying half of their own health. Only makes sense in multiplayer.",
            "Artefato da Ressurreição: com o artefato ativado no lobby, quem morre deixa uma lápide; um aliado perto dela por alguns segundos revive o jogador (metade da vida), pagando metade da própria vida. Só faz sentido em multiplayer.", true)
    {
        _radius = cfg.Bind("Revive", "Radius", 4f, "Distance (meters) from the tombstone within which the ally has to stay.", "Distância (metros) da lápide em que o aliado precisa ficar.");
        _seconds = cfg.Bind("Revive", "RequiredSeconds", 3f, "Seconds in a row near the tombstone to revive. Walking away resets the time.", "Segundos seguidos perto da lápide para reviver. Sair de perto zera o tempo.");
        Refresh();
        _radius.SettingChanged += (_, _) => Refresh();
        _seconds.SettingChanged += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // Floors guard against zero or negative config values: the radius is at least 0.5 m (0.25
        // squared) and the time at least 0.1 s.
        var r = Mathf.Max(0.5f, _radius.Value);
        // The radius is kept squared so distance checks can compare sqrMagnitude without a square
        // root.
        _radiusSqr = r * r;
        _secondsValue = Mathf.Max(0.1f, _seconds.Value);
    }

    public override void ResetRunState() => ClearAll();

    protected override void OnEnable()
    {
        Track("GlobalEventManager.onCharacterDeathServer", () => GlobalEventManager.onCharacterDeathServer += OnDeath);
        Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnBodyStart);
        Track("Stage.onServerStageBegin", () => Stage.onServerStageBegin += OnStageBegin);
    }

    protected override void OnDisable()
    {
        GlobalEventManager.onCharacterDeathServer -= OnDeath;
        CharacterBody.onBodyStartGlobal -= OnBodyStart;
        Stage.onServerStageBegin -= OnStageBegin;
        ClearAll();
    }

    private void ClearAll()
    {
        _tombstones.Clear();
        Diag.Tombstones = 0;
        _halfHealthOnSpawn.Clear();
        SetTicking(false);
    }

    private void SetTicking(bool on)
    {
        // Guard against subscribing twice, which would tick each tombstone twice per fixed frame.
        if (on == _ticking)
        {
            return;
        }
        if (on)
        {
            RoR2Application.onFixedUpdate += OnFixedUpdate;
        }
        else
        {
            RoR2Application.onFixedUpdate -= OnFixedUpdate;
        }
        _ticking = on;
    }

    private void OnStageBegin(Stage stage)
    {
        // Tombstones and pending half-health revives do not carry across stages.
        ClearAll();
        if (NetworkServer.active)
        {
            Log.LogInfo($"[Revive] estágio {stage.sceneDef?.cachedName}: artefato {(ArtifactOn() ? "ATIVO" : "desligado (ative no lobby)")}");
        }
    }

    private void OnDeath(DamageReport report)
    {
        try
        {
            if (!NetworkServer.active)
            {
                return;
            }
            var body = report.victimBody;
            var master = report.victimMaster;
            if (!body || !master || !master.playerCharacterMasterController)
            {
                return; // só jogadores; drones, aliados e qualquer NPC ficam fora
            }
            // Remote-operated bodies are skipped so their death does not leave a grave for the
            // player.
            if (body.isRemoteOp)
            {
                return;
            }
            // With an extra life the game revives the player by itself, so a tombstone would give
            // a second revive.
            if (WillReviveByExtraLife(master))
            {
                Log.LogInfo($"[Revive] {Util.GetBestMasterName(master)} morreu com vida extra (Dio's Best Friend): o jogo revive, sem lápide.");
                return;
            }
            if (!ArtifactOn())
            {
                Log.LogInfo($"[Revive] {Util.GetBestMasterName(master)} morreu, mas o artefato não está ativo nesta run.");
                return;
            }
            // A player dying again while their grave already exists keeps the original grave and
            // its progress.
            for (int i = 0; i < _tombstones.Count; i++)
            {
                if (_tombstones[i].Master == master)
                {
                    return; // uma lápide por jogador
                }
            }
            var tomb = new Tombstone
            {
                Master = master,
                Position = SafePosition(body.footPosition, master, out var how), // raio no chão
                Created = Time.time,
            };
            _tombstones.Add(tomb);
            Diag.Tombstones = _tombstones.Count;
            if (how != "original")
            {
                Log.LogInfo($"[Revive] posição da lápide ajustada ({how}); morte em {body.footPosition}, lápide em {tomb.Position}.");
            }
            string deadName = Util.GetBestMasterName(master);
            Overlay.Banner($"LÁPIDE: {deadName} caiu. Fique {_secondsValue:F0} s perto da lápide para reviver (custa metade da sua vida).", 8f);
            SetTicking(true);
            Log.LogInfo($"[Revive] lápide de {Util.GetBestMasterName(master)} criada (raio {Mathf.Sqrt(_radiusSqr):F1} m, {_secondsValue:F1} s).");
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#e5c07b>Lápide:</color> {deadName} caiu. Fique perto da lápide por {_secondsValue:F0} s para reviver (custa metade da sua vida).",
            });
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    private void OnBodyStart(CharacterBody body)
    {
        try
        {
            // The empty-set check comes first because this runs for every body that spawns.
            if (_halfHealthOnSpawn.Count == 0 || !NetworkServer.active || !body)
            {
                return;
            }
            var master = body.master;
            // Remove both tests and consumes the entry, so only the first body spawned for that
            // master gets half health.
            if (!master || !_halfHealthOnSpawn.Remove(master))
            {
                return;
            }
            // a reanimação começa com metade da vida máxima
            var hc = body.healthComponent;
            if (hc)
            {
                // Never below 1 so the revived body never starts dead; for example 300 full health
                // gives 150.
                hc.Networkhealth = Mathf.Max(1f, hc.fullHealth * RevivedHealthFraction);
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>Por lápide: pulso e modelo a cada segundo e presença de aliado vivo no raio (host, a cada fixed
    /// frame). A lápide sai quando o jogador volta a viver ou deixa a partida.</summary>
    private void OnFixedUpdate()
    {
        try
        {
            if (!NetworkServer.active || _tombstones.Count == 0)
            {
                // Unsubscribes when running as a client or when no graves remain; OnDeath
                // subscribes again on the next grave.
                SetTicking(false);
                return;
            }
            float dt = Time.fixedDeltaTime;
            float now = Time.time;
            // Iterates backwards because entries are removed inside the loop.
            for (var i = _tombstones.Count - 1; i >= 0; i--)
            {
                var t = _tombstones[i];
                var dead = t.Master ? t.Master.GetBody() : null;
                // A missing master means the player left; a living, non-remote body means they
                // came back some other way. Either case drops the grave.
                if (!t.Master || (dead && !dead.isRemoteOp && dead.healthComponent && dead.healthComponent.alive))
                {
                    Log.LogInfo($"[Revive] lápide removida após {now - t.Created:F0} s: {(t.Master ? Util.GetBestMasterName(t.Master) : "jogador saiu")} já está vivo ou saiu.");
                    _tombstones.RemoveAt(i);
                    continue;
                }
                if (now >= t.NextPulse)
                {
                    // NextPulse starts at 0, so the first check is always due and marks the first
                    // pulse, which plays sound.
                    bool first = t.NextPulse == 0f;   // o 1º pulso da lápide
                    t.NextPulse = now + PulseSeconds;  // renova mesmo parado (outro reviver pode estar a caminho)
                    // Without the silent clone every pulse would make sound, so pulses stop after
                    // PulseWindow seconds.
                    if (_silentPulse || now - t.Created < PulseWindow)
                    {
                        Pulse(t.Position, first);
                    }
                    // modelo sincronizado junto do pulso, com o netId do dono na GenericUInt (o cliente acha
                    // o jogador e nomeia a lápide)
                    if (_tombModel)
                    {
                        EffectManager.SpawnEffect(_tombModel, new EffectData
                        {
                            origin = t.Position,
                            rotation = Quaternion.identity,
                            genericUInt = t.Master.netId.Value,   // netId do dono
                        }, true);
                    }
                }
                var ally = AllyNear(t);
                // The ally is always passed, even when null; ReviveStep decides when progress
                // resets and when it is complete.
                if (HelluvaRules.ReviveStep(ref t.Progress, ally, dt, _secondsValue))
                {
                    Revive(t, ally!);
                    // The entry is removed right after Revive in the same pass, so a grave never
                    // revives twice.
                    _tombstones.RemoveAt(i);
                }
            }
            Diag.Tombstones = _tombstones.Count;
            if (_tombstones.Count == 0)
            {
                SetTicking(false);
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>Vida extra ativa: o Dio's Best Friend (normal ou void) revive o dono por conta própria, e
    /// IsExtraLifePendingServer cobre a vida extra já em andamento. Nesses casos não há lápide.</summary>
    private static bool WillReviveByExtraLife(CharacterMaster master)
    {
        var inv = master.inventory;
        // Items are counted from the effective count; a pending extra life that is already running
        // is checked separately below.
        if (inv && (inv.GetItemCountEffective(RoR2Content.Items.ExtraLife) > 0
            || inv.GetItemCountEffective(DLC1Content.Items.ExtraLifeVoid) > 0))
        {
            return true;
        }
        return master.IsExtraLifePendingServer();
    }

    /// <summary>Raio no chão: raio de 1 m acima do pé até 30 m para baixo contra o terreno; se achar, usa o
    /// ponto atingido. Se não, o jogador vivo mais perto; se ninguém, a posição original.</summary>
    private static Vector3 SafePosition(Vector3 death, CharacterMaster dead, out string how)
    {
        how = "chão";
        // Starting 1 m above the foot lets the ray find ground the body had sunk slightly into.
        var up = death + Vector3.up;   // 1 m acima do pé
        // Only world geometry is hit, with triggers ignored, so the grave lands on terrain and not
        // on characters or zones.
        if (Physics.Raycast(up, Vector3.down, out var hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        how = "sem chão: aliado mais próximo";
        var best = death;
        var bestDist = float.MaxValue;
        var instances = PlayerCharacterMasterController.instances;
        for (int i = 0; i < instances.Count; i++)
        {
            var master = instances[i] ? instances[i].master : null;
            if (!master || master == dead)
            {
                continue;
            }
            var b = master.GetBody();
            if (!b || b.isRemoteOp || !b.healthComponent || !b.healthComponent.alive)
            {
                continue;
            }
            var d = (b.footPosition - death).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = b.footPosition;
            }
        }
        // No living ally was found, so the death spot is used as it is.
        if (bestDist == float.MaxValue)
        {
            how = "original";
        }
        return best;
    }

    /// <summary>Aliado vivo, distância por footPosition até a lápide. Um reviver só por lápide: se mais de um
    /// estiver no raio, vence o primeiro da lista.</summary>
    private CharacterBody? AllyNear(Tombstone t)
    {
        var instances = PlayerCharacterMasterController.instances;
        for (int i = 0; i < instances.Count; i++)
        {
            var player = instances[i];
            var master = player ? player.master : null;
            if (!master || master == t.Master)
            {
                continue;
            }
            var body = master.GetBody();
            if (!body || body.isRemoteOp || !body.healthComponent || !body.healthComponent.alive)
            {
                continue;
            }
            // The first player in the list inside the radius wins, so only one player pays per
            // grave.
            if ((body.footPosition - t.Position).sqrMagnitude <= _radiusSqr)
            {
                return body;
            }
        }
        return null;
    }

    /// <summary>Pulso no estilo do altar: o 1º pulso usa o ShrineUseEffect original (com som), os demais o
    /// clone silencioso criado em Register(), quando existe.</summary>
    private void Pulse(Vector3 position, bool first)
    {
        if (!_pulseEffect)
        {
            _pulseEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ShrineUseEffect");
        }
        // The first pulse uses the original with sound; the rest use the silent clone when it
        // exists.
        var prefab = first || !_silentPulse ? _pulseEffect : _silentPulse;
        if (!prefab)
        {
            if (!_pulseWarned)
            {
                _pulseWarned = true;
                Log.LogWarning("[Revive] efeito ShrineUseEffect não carregou; lápide sem marcador visual.");
            }
            return;
        }
        var c = new Color32(240, 220, 120, 255); // dourado, mesma cor do ícone do artefato
        // Worked numbers: h is 0, 3, 6 and 9, so four effects are spawned per pulse.
        for (int h = 0; h <= 9; h += 3)          // coluna de luz: 4 pulsos de 0 a 9 m
        {
            EffectManager.SpawnEffect(prefab, new EffectData
            {
                origin = position + Vector3.up * h,
                rotation = Quaternion.identity,
                scale = 4f,
                color = c,
            }, true);
        }
    }

    private void Revive(Tombstone t, CharacterBody reviver)
    {
        // Added before Respawn so OnBodyStart, raised when the new body starts, finds the master
        // in the set.
        _halfHealthOnSpawn.Add(t.Master);
        var body = t.Master.Respawn(t.Position, Quaternion.identity, true);
        if (body)
        {
            // The revived player gets 3 s of immunity at the grave.
            body.AddTimedBuff(RoR2Content.Buffs.Immune, 3f);
        }
        if (!_rezEffect)
        {
            _rezEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
        }
        if (_rezEffect)
        {
            EffectManager.SpawnEffect(_rezEffect, new EffectData { origin = t.Position, rotation = Quaternion.identity }, true);
        }
        var hc = reviver ? reviver.healthComponent : null;
        // With no reviver health component the cost is 0, no damage is dealt, and the chat shows
        // 0.
        var cost = hc ? HelluvaRules.ReviverCost(hc.health, ReviverHealthFraction) : 0f;
        if (cost > 0f)
        {
            // custo não letal, sem armadura nem bloqueio
            BodyHooks.RawDamage = true;
            try
            {
                hc!.TakeDamage(new DamageInfo
                {
                    damage = cost,
                    position = reviver.corePosition,
                    damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection,
                    damageColorIndex = DamageColorIndex.Heal
                });
            }
            finally
            {
                BodyHooks.RawDamage = false;
            }
        }
        string deadName = Util.GetBestMasterName(t.Master);
        string revName = reviver ? Util.GetBestBodyName(reviver.gameObject) : "?";
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = $"<color=#e5c07b>Lápide:</color> {revName} reviveu {deadName}! (pagou {cost:F0} de vida)",
        });
        Diag.Revives++;
        Log.LogInfo($"[Revive] {revName} reviveu {deadName} após {Time.time - t.Created:F0} s; custo {cost:F0} de vida");
    }
}

/// <summary>Marca a lápide na interface com o nome do morto (achado pelo netId na GenericUInt do efeito) e ajusta
/// o modelo reaproveitado (filho 0) para a altura ModelTargetHeight.</summary>
internal sealed class TombstoneBeacon : MonoBehaviour
{
    private static readonly Color LabelColor = new(0.95f, 0.85f, 0.35f);
    private const int LabelSize = 30;
    private const float ModelTargetHeight = 2.5f;
    private static bool _logged;

    private void Start()
    {
        // Fitting runs before the label is placed, and the text returned goes into the log.
        var how = FitModel();                      // antes do Mark
        var efeito = GetComponent<EffectComponent>();
        // Zero means no owner was sent, so the label falls back to the plain name.
        var dataId = (efeito && efeito.effectData != null) ? efeito.effectData.genericUInt : 0;
        var ownerObj = dataId != 0 ? Util.FindNetworkObject(new NetworkInstanceId(dataId)) : null;
        var master = ownerObj ? ownerObj.GetComponent<CharacterMaster>() : null;
        var name = master ? "LÁPIDE de " + Util.GetBestMasterName(master) : "LÁPIDE";
        Overlay.Mark(this, transform.position + Vector3.up * 2f, name, LabelColor, LabelSize);
        // Only the first tombstone seen on this machine in a session is logged.
        if (!_logged)
        {
            _logged = true;
            Diag.Log?.LogInfo($"[Revive] lápide visível nesta máquina: '{name}' em {transform.position}, modelo {how} (1ª vez na sessão)");
        }
    }

    /// <summary>Força todos os renderers a enabled e escala o modelo pelos bounds dos renderers que não são de
    /// partículas.</summary>
    private string FitModel()
    {
        var filhos = GetComponentsInChildren<Renderer>(true);
        if (filhos.Length == 0)
        {
            return "sem renderer";
        }
        Bounds b = default;
        bool primeiro = false;
        foreach (var r in filhos)
        {
            r.enabled = true;
            // Particle renderers are still enabled but left out of the bounds so they do not
            // distort the height.
            if (r is ParticleSystemRenderer)
            {
                continue;
            }
            if (!primeiro)
            {
                b = r.bounds;
                primeiro = true;
            }
            else
            {
                b.Encapsulate(r.bounds);
            }
        }
        // No mesh bounds, or a height near zero, would divide by zero in the scale.
        if (!primeiro || b.size.y <= 0.0001f)
        {
            return $"{filhos.Length} renderer(s), altura 0";
        }
        var modelo = transform.childCount > 0 ? transform.GetChild(0) : null;
        if (modelo)
        {
            // Example: a 0.5 m tall model is scaled by 2.5 / 0.5 = 5. Only child 0 is scaled,
            // which is the model added in RegisterTombModel.
            modelo.localScale *= ModelTargetHeight / b.size.y;
        }
        return $"{filhos.Length} renderer(s), altura {b.size.y:F2} m -> {ModelTargetHeight:F1} m";
    }

    /// <summary>
    /// Removes the label when the effect ends after DestroyOnTimer.
    /// </summary>
    private void OnDestroy() => Overlay.Unmark(this);
}
