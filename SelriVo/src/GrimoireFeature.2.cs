/*
 * Implements a lunar equipment that moves its user to the first living player ally, or to the
 * stage teleporter when there is none, and then adds spawn credit to the main monster directors.
 * Register runs once and stores the validated definition in a static field. The instance binds
 * three config values and keeps plain copies of them that change along with the config. Its hook
 * on equipment activation hands every other equipment to the original method and sends only this
 * one to Activate. Activate runs the teleport, the credit step and the chat report on the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.Helluva;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>Equipamento lunar do Stolas: teleporta o usuário até um ALIADO (sozinho, até o
/// teleportador), mas cada uso dá crédito ao diretor (onda).</summary>
public sealed class GrimoireFeature : Feature
{
    public const string EquipName = "SelriVoStolasGrimoire";
    public const string Token = "SELRIVO_EQUIP_GRIMOIRE";

    /// <summary>Definição validada do equipamento (null = falhou o registro).</summary>
    private static EquipmentDef _def;

    /// <summary>
    /// Any failure here leaves _def null, and the hook then treats every activation as some other
    /// equipment's, so a failed registration does not stop the plugin.
    /// </summary>
    public static void Register(ManualLogSource log)
    {
        try
        {
            var icon = TitheArtifact.LoadIcon("grimorio.png", new Color32(70, 120, 220, 255));
            var model = ModItem.Model("RoR2/Base/BonusGoldPackOnKill/PickupTome.prefab", "Grimório", log);
            var def = new CustomEquipment(
                EquipName, Token + "_NAME", Token + "_DESC", Token + "_LORE", Token + "_PICKUP",
                icon, model, 60f, canDrop: true, enigmaCompatible: false, isBoss: false, isLunar: true,
                passiveBuffDef: null, unlockableDef: null, colorIndex: ColorCatalog.ColorIndex.LunarItem);

            LanguageAPI.Add(Token + "_NAME", "Grimório do Stolas");
            LanguageAPI.Add(Token + "_PICKUP", "Abre um portal até um aliado. <style=cDeath>Todo contrato tem um preço.</style>");
            LanguageAPI.Add(Token + "_DESC",
                "Teleporta você para perto do <style=cIsUtility>primeiro aliado vivo</style> que encontrar; sem aliados, para o <style=cIsUtility>teleportador</style> do estágio. <style=cDeath>Cada uso dá crédito ao diretor: uma onda de inimigos está a caminho.</style>");
            LanguageAPI.Add(Token + "_LORE", "Emprestado. Sem pedir. De novo.");

            if (!ItemAPI.Add(def))
            {
                log.LogError("Grimório: ItemAPI.Add recusou o equipamento.");
                // Returns without setting _def, so the equipment stays inert even though its
                // language tokens are added.
                return;
            }
            _def = def.EquipmentDef;
            log.LogInfo($"Grimório: equipamento '{EquipName}' registrado.");
        }
        catch (Exception e)
        {
            log.LogError($"Grimório: falha ao registrar (o plugin segue sem ele): {e}");
            _def = null;
        }
    }
    private static GameObject _boom;

    /// <summary>
    /// Each entry below has a cached copy that its SettingChanged handler rewrites, so Activate
    /// reads plain fields and picks up config edits made during a run.
    /// </summary>
    private readonly ConfigEntry<float> _waveCredit;
    private float _waveCreditValue;
    private readonly ConfigEntry<float> _maxPerUse;
    private readonly ConfigEntry<int> _maxMonsters;
    private float _maxPerUseValue;
    private int _maxMonstersValue;
    /// <summary>
    /// Created lazily on the first use in a run and cleared by ResetRunState, so each run gets a
    /// new stream.
    /// </summary>
    private Xoroshiro128Plus _rng;
    private const float MaxNodeDistance = 10f;

    public GrimoireFeature(Cfg cfg, ManualLogSource log) : base("Grimoire", cfg, log,
        "Equipamento lunar Grimório do Stolas: teleporta para perto do primeiro aliado vivo (sozinho: para o teleportador do estágio), mas cada uso dá crédito ao diretor (onda de inimigos). Desligado: o equipamento existe mas não faz nada.", true)
    {
        _waveCredit = cfg.Bind("Grimoire", "WaveCredit", 150f,
            "Crédito de spawn dado ao diretor a cada uso, multiplicado pela dificuldade atual (150 = uma onda média). 0 = sem preço.");
        _waveCreditValue = _waveCredit.Value;
        _waveCredit.SettingChanged += (_, _) => _waveCreditValue = _waveCredit.Value;

        _maxPerUse = cfg.Bind("Grimoire", "MaxCreditPerUse", 600f,
            "Teto de crédito por uso (a dificuldade multiplica o WaveCredit e, no fim da run, passava de 1400 por uso). 0 = sem teto.");
        _maxPerUseValue = _maxPerUse.Value;
        _maxPerUse.SettingChanged += (_, _) => _maxPerUseValue = _maxPerUse.Value;

        _maxMonsters = cfg.Bind("Grimoire", "MaxMonsters", 80,
            "Com tantos monstros vivos (ou mais), o uso ainda teleporta mas não dá crédito (já há inimigos demais). 0 = sem trava.");
        _maxMonstersValue = _maxMonsters.Value;
        _maxMonsters.SettingChanged += (_, _) => _maxMonstersValue = _maxMonsters.Value;
    }

    public override void ResetRunState() => _rng = null;

    protected override void OnEnable()
    {
        Track("EquipmentSlot.PerformEquipmentAction", () =>
            On.RoR2.EquipmentSlot.PerformEquipmentAction += OnPerformEquipmentAction);
    }

    protected override void OnDisable() =>
        On.RoR2.EquipmentSlot.PerformEquipmentAction -= OnPerformEquipmentAction;

    private bool OnPerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self,
        EquipmentDef equipmentDef)
    {
        // The !_def check means the hook only passes calls through until Register has succeeded.
        if (!_def || equipmentDef != _def)
        {
            return orig(self, equipmentDef);
        }
        // An exception goes to Fail and returns false, so the equipment is not consumed on an
        // error.
        try { return Activate(self); }
        catch (Exception e) { Fail(e); return false; }
    }

    /// <summary>Ponto no chão, pouco atrás do aliado — para não reaparecer em cima nem
    /// colado nele. Raycast contra o mundo; sem chão perto, fica um pouco acima dos pés dele.</summary>
    private static Vector3 BehindAlly(CharacterBody ally)
    {
        Vector3 foot = ally.footPosition;
        // Starts 2 units behind where the ally faces and 1.5 up, then casts down 6 units against
        // world geometry only. This reaches 4.5 units below the ally's feet.
        Vector3 origin = foot - ally.transform.forward * 2f + Vector3.up * 1.5f;
        return Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 6f, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * 0.2f
            : foot + Vector3.up;
    }

    /// <summary>
    /// Walks the player controllers in list order and returns the first body that exists, is not
    /// the user, is not isRemoteOp, and is alive. It returns null when none qualifies.
    /// </summary>
    private static CharacterBody FirstAlly(CharacterBody self)
    {
        ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
        for (int i = 0; i < players.Count; i++)
        {
            PlayerCharacterMasterController pm = players[i];
            CharacterMaster m = pm ? pm.master : null;
            CharacterBody b = m ? m.GetBody() : null;
            if (b && b != self && !b.isRemoteOp && b.healthComponent && b.healthComponent.alive) return b;
        }
        return null;
    }

    private bool Activate(EquipmentSlot slot)
    {
        // Clients return false at this point, so only the server moves the body and adds credit.
        if (!NetworkServer.active) return false;
        CharacterBody user = slot.characterBody;
        if (!user || !Run.instance) return false;
        CharacterBody ally = FirstAlly(user);
        TeleporterInteraction tele = TeleporterInteraction.instance;
        if (!ally && !tele) return false; // sozinho e sem teleportador: nada feito (e o equipamento não é gasto)
        if (_rng == null)
        {
            // The seed comes from the run seed, so safe-spot choices repeat for the same run seed.
            _rng = new Xoroshiro128Plus(Run.instance.seed ^ 0x53544F4C41530000UL);
        }

        // Sozinho: o grimório leva ao teleportador, num ponto seguro perto dele.
        Vector3 near = ally ? ally.footPosition : tele.transform.position;
        Vector3? safe = TeleportHelper.FindSafeTeleportDestination(near, user, _rng);
        // With an ally, the safe spot is used only within 10 units of the ally's feet, since the
        // squared distance must be at most 100. For example, a spot 8 units away gives 64 and is
        // used, while one 12 units away gives 144 and falls back to BehindAlly. With no ally, the
        // fallback is 2 units above the teleporter.
        Vector3 dest = ally
            ? (safe.HasValue && (safe.Value - near).sqrMagnitude <= 100f ? safe.Value : BehindAlly(ally))
            : safe ?? (near + Vector3.up * 2f);
        string who = ally ? (ally.master ? Util.GetBestMasterName(ally.master) : Util.GetBestBodyName(ally.gameObject)) : "o teleportador";

        // The effect prefab is loaded once and then kept in a static field. If loading fails, the
        // effect is skipped and the teleport still happens.
        if (!_boom) _boom = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");
        if (_boom) EffectManager.SpawnEffect(_boom, new EffectData { origin = user.corePosition, rotation = Quaternion.identity }, true);

        // The effect is spawned before this line, so it appears where the user was standing.
        TeleportHelper.TeleportBody(user, dest);

        // Crédito: só os diretores principais de monstros recebem. Com monstros demais
        // vivos, o uso sai de graça.
        int monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count;
        // full is the credit before the guard, and credit is the value after the per-use cap and
        // the live-monster limit are applied. Any gap between them is added to the trimmed
        // diagnostic total.
        float full = HelluvaRules.GrimoireCredit(_waveCreditValue, Run.instance.difficultyCoefficient);
        float credit = HelluvaRules.GrimoireCreditGuarded(_waveCreditValue, Run.instance.difficultyCoefficient,
            _maxPerUseValue, monsters, _maxMonstersValue);
        Diag.GrimoireUses++;
        if (credit < full) Diag.GrimoireTrimmed += full - credit;
        int directors = 0;
        // When credit is zero, no director is touched and directors stays 0, so the chat also
        // reports that no wave is coming.
        if (credit > 0f)
        {
            List<CombatDirector> all = CombatDirector.instancesList;
            for (int i = 0; i < all.Count; i++)
            {
                CombatDirector d = all[i];
                // Only directors that exist, are enabled and pass Directors.IsMainMonster get
                // credit. Each of them gets the full amount, so two qualifying directors add twice
                // the credit in total.
                if (d && d.enabled && Directors.IsMainMonster(d))
                {
                    d.monsterCredit += credit;
                    directors++;
                }
            }
        }

        string who2 = user.master ? Util.GetBestMasterName(user.master) : Util.GetBestBodyName(user.gameObject);
        string price = directors > 0
            ? $"O contrato foi cobrado: {credit:F0} de crédito para o diretor."
            : "Sem diretor ativo: nenhuma onda desta vez.";
        var msg = new Chat.SimpleChatMessage { baseToken = $"<color=#7aa2f7>Stolas:</color> {who2} usou o grimório e foi até {who}. {price}" };
        Chat.SendBroadcastChat(msg);
        // The logged distance is measured from the ally's feet or the teleporter position, not
        // from the user's starting point.
        Log.LogInfo($"[Grimoire] {who2} teleportado até {who} (chegou a {Vector3.Distance(dest, near):F1} m do destino); +{credit:F0} crédito em {directors} diretor(es) (cheio {full:F0}, monstros vivos {monsters})");
        // Returning true means the equipment use counts, whether or not any credit was given.
        return true;
    }
}
