/*
 * Adds a lunar equipment that, when used on the server, moves its user next to the first living
 * player found or, failing that, next to the stage's teleporter, then adds spawn credit to the
 * running monster directors. Register builds the equipment once and keeps its definition in a
 * static field. The feature instance binds the config and, while enabled, hooks
 * EquipmentSlot.PerformEquipmentAction so only this equipment reaches Activate. Activate picks the
 * destination, plays an effect, moves the body, computes the guarded credit, charges the directors
 * and broadcasts a chat line.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SelriVo.Core.Helluva;

namespace SelriVo;

// Grimório do Stolas: equipamento LUNAR que te teleporta para perto do PRIMEIRO aliado vivo que achar;
// sem aliado, para perto do teleportador do estágio. Cada uso cobra um preço: injeta crédito de spawn em
// todo diretor de monstro ligado (escalado pela dificuldade, com teto por uso e trava por monstros vivos).
// "Todo contrato tem um preço".
//
// O equipamento é registrado no boot (best-effort): sem ele o plugin segue. Com o toggle desligado, o
// equipamento existe mas não faz nada. Com aliado, o destino seguro precisa ficar a até 10 m dele;
// senão, o ponto atrás do aliado.
public sealed class GrimoireFeature : Feature
{
    public const string EquipName = "SelriVoStolasGrimoire";
    public const string Token = "SELRIVO_EQUIP_GRIMOIRE";
    const string ChatToken = "SELRIVO_EQUIP_GRIMOIRE_CHAT";

    /// <summary>
    /// Set only by a successful Register; while null the hook passes every equipment through, so a
    /// failed registration leaves the grimoire inert.
    /// </summary>
    static EquipmentDef _def;
    /// <summary>
    /// Loaded on the first activation and reused; if loading fails it is retried on the next use.
    /// </summary>
    static GameObject _boom;

    readonly ConfigEntry<float> _waveCredit;
    /// <summary>
    /// Activate reads these cached copies, which the SettingChanged handlers below keep in step, so
    /// an edit during a run applies from the next activation.
    /// </summary>
    float _waveCreditValue;
    readonly ConfigEntry<float> _maxPerUse;
    readonly ConfigEntry<int> _maxMonsters;
    float _maxPerUseValue;
    int _maxMonstersValue;
    Xoroshiro128Plus _rng; // local ao run (ResetRunState zera)

    /// <summary>
    /// Largest accepted distance, in metres, between the ally's feet and a safe destination;
    /// Activate compares it squared (100).
    /// </summary>
    const float MaxNodeDistance = 10f;

    public static void Register(ManualLogSource log)
    {
        try
        {
            Sprite icon = TitheArtifact.LoadIcon("grimorio.png", new Color32(70, 120, 220, 255));
            // Display: livrinho.
            GameObject model = ModItem.Model("RoR2/Base/BonusGoldPackOnKill/PickupTome.prefab", "Grimório", log);
            var def = new CustomEquipment(EquipName,
                "SELRIVO_EQUIP_GRIMOIRE_NAME", "SELRIVO_EQUIP_GRIMOIRE_DESC", "SELRIVO_EQUIP_GRIMOIRE_LORE", "SELRIVO_EQUIP_GRIMOIRE_PICKUP",
                icon, model, 60f, true, false, false, true, null, null, ColorCatalog.ColorIndex.LunarItem, true, true, Array.Empty<ItemDisplayRule>());
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_NAME", "Stolas' Grimoire", "Grimório do Stolas");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_PICKUP", "Opens a portal to an ally. <style=cDeath>Every contract has a price.</style>", "Abre um portal até um aliado. <style=cDeath>Todo contrato tem um preço.</style>");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_DESC", "Teleports you near the <style=cIsUtility>first living ally</style> found; with no allies, to the stage's <style=cIsUtility>teleporter</style>. <style=cDeath>Each use gives credit to the director: a wave of enemies is on its way.</style>", "Teleporta você para perto do <style=cIsUtility>primeiro aliado vivo</style> que encontrar; sem aliados, para o <style=cIsUtility>teleportador</style> do estágio. <style=cDeath>Cada uso dá crédito ao diretor: uma onda de inimigos está a caminho.</style>");
            // Placeholders line up with the Broadcast calls at the end of Activate: {0} user, {1}
            // ally name, {2} amount; the TP texts move the amount to {1}.
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_CHAT_ALLY_PAID", "<color=#7aa2f7>Stolas:</color> {0} used the grimoire and went to {1}. The contract was charged: {2} credit for the director.", "<color=#7aa2f7>Stolas:</color> {0} usou o grimório e foi até {1}. O contrato foi cobrado: {2} de crédito para o diretor.");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_CHAT_ALLY_FREE", "<color=#7aa2f7>Stolas:</color> {0} used the grimoire and went to {1}. No active director: no wave this time.", "<color=#7aa2f7>Stolas:</color> {0} usou o grimório e foi até {1}. Sem diretor ativo: nenhuma onda desta vez.");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_CHAT_TP_PAID", "<color=#7aa2f7>Stolas:</color> {0} used the grimoire and went to the teleporter. The contract was charged: {1} credit for the director.", "<color=#7aa2f7>Stolas:</color> {0} usou o grimório e foi até o teleportador. O contrato foi cobrado: {1} de crédito para o diretor.");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_CHAT_TP_FREE", "<color=#7aa2f7>Stolas:</color> {0} used the grimoire and went to the teleporter. No active director: no wave this time.", "<color=#7aa2f7>Stolas:</color> {0} usou o grimório e foi até o teleportador. Sem diretor ativo: nenhuma onda desta vez.");
            Loc.Add("SELRIVO_EQUIP_GRIMOIRE_LORE", "Borrowed. Without asking. Again.", "Emprestado. Sem pedir. De novo.");
            // On refusal _def keeps its previous value, so the hook ignores this equipment.
            if (!ItemAPI.Add(def))
            {
                log.LogError("Grimório: ItemAPI.Add recusou o equipamento.");
                return;
            }
            _def = def.EquipmentDef;
            log.LogInfo($"Grimório: equipamento '{EquipName}' registrado.");
        }
        catch (Exception e)
        {
            log.LogError($"Grimório: falha ao registrar (o plugin segue sem ele): {e}");
            // Cleared so the hook treats the grimoire as absent after any exception here, even one
            // raised after _def was assigned.
            _def = null;
        }
    }

    public GrimoireFeature(Cfg cfg, ManualLogSource log)
        : base("Grimoire", cfg, log,
            "Stolas' Grimoire lunar equipment: teleports you near the first living ally (alone: to the stage's teleporter), but each use gives credit to the director (wave of enemies). Off: the equipment exists but does nothing.",
            "Equipamento lunar Grimório do Stolas: teleporta para perto do primeiro aliado vivo (sozinho: para o teleportador do estágio), mas cada uso dá crédito ao diretor (onda de inimigos). Desligado: o equipamento existe mas não faz nada.",
            true)
    {
        _waveCredit = cfg.Bind("Grimoire", "WaveCredit", 150f, "Spawn credit given to the director on each use, multiplied by the current difficulty (150 = an average wave). 0 = no price.", "Crédito de spawn dado ao diretor a cada uso, multiplicado pela dificuldade atual (150 = uma onda média). 0 = sem preço.");
        _waveCreditValue = _waveCredit.Value;
        _waveCredit.SettingChanged += (_, __) => _waveCreditValue = _waveCredit.Value;
        _maxPerUse = cfg.Bind("Grimoire", "MaxCreditPerUse", 600f, "Cap on credit per use (difficulty multiplies WaveCredit and, late in the run, it went past 1400 per use). 0 = no cap.", "Teto de crédito por uso (a dificuldade multiplica o WaveCredit e, no fim da run, passava de 1400 por uso). 0 = sem teto.");
        _maxPerUseValue = _maxPerUse.Value;
        _maxPerUse.SettingChanged += (_, __) => _maxPerUseValue = _maxPerUse.Value;
        _maxMonsters = cfg.Bind("Grimoire", "MaxMonsters", 80, "With this many monsters alive (or more), using it still teleports but gives no credit (there are already too many enemies). 0 = no lock.", "Com tantos monstros vivos (ou mais), o uso ainda teleporta mas não dá crédito (já há inimigos demais). 0 = sem trava.");
        _maxMonstersValue = _maxMonsters.Value;
        _maxMonsters.SettingChanged += (_, __) => _maxMonstersValue = _maxMonsters.Value;
    }

    public override void ResetRunState()
    {
        // The next Activate reseeds the generator from the new run's seed.
        _rng = null;
    }

    protected override void OnEnable()
    {
        // OnDisable removes the same handler, after which nothing here intercepts the grimoire.
        Track("EquipmentSlot.PerformEquipmentAction", () => On.RoR2.EquipmentSlot.PerformEquipmentAction += OnPerformEquipmentAction);
    }

    protected override void OnDisable()
    {
        On.RoR2.EquipmentSlot.PerformEquipmentAction -= OnPerformEquipmentAction;
    }

    bool OnPerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef)
    {
        // Any other equipment goes to the original method untouched; the grimoire never reaches
        // orig.
        if (!_def || equipmentDef != _def)
            return orig(self, equipmentDef);
        try
        {
            return Activate(self);
        }
        catch (Exception e)
        {
            // The exception is reported through Fail, and the result is false, the same as
            // Activate's early exits.
            Fail(e);
            return false;
        }
    }

    // Ponto ATRÁS do aliado: padrão quando o destino seguro falha ou fica longe demais.
    static Vector3 BehindAlly(CharacterBody ally)
    {
        Vector3 feet = ally.footPosition;
        // Example: an ally at the origin facing +Z gives a ray start at (0, 1.5, -2), searched 6 m
        // down to y = -4.5 against world geometry only, ignoring triggers.
        Vector3 origin = feet - ally.transform.forward * 2f + Vector3.up * 1.5f;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * 0.2f;
        return feet + Vector3.up;
    }

    // Primeiro aliado vivo: jogador (não remoto) que não sou eu, com corpo vivo no mapa.
    static CharacterBody FirstAlly(CharacterBody self)
    {
        // "First" follows the order of the instances list; null comes back when no entry
        // qualifies, as in single player, where the only body is the user's.
        var list = PlayerCharacterMasterController.instances;
        for (int i = 0; i < list.Count; i++)
        {
            CharacterMaster m = list[i] ? list[i].master : null;
            CharacterBody b = m ? m.GetBody() : null;
            if (b && b != self && !b.isRemoteOp && b.healthComponent && b.healthComponent.alive)
                return b;
        }
        return null;
    }

    bool Activate(EquipmentSlot slot)
    {
        // Only the server moves bodies and charges directors; clients get false here.
        if (!NetworkServer.active) return false;
        CharacterBody cb = slot.characterBody;
        Run run = Run.instance;
        if (!cb || !run) return false;

        CharacterBody ally = FirstAlly(cb);
        TeleporterInteraction tp = TeleporterInteraction.instance;
        if (!ally && !tp)
            return false; // sem aliado e sem teleportador: não gasta o uso do grimório

        // Created lazily from the run seed mixed with a constant, so the destination search is
        // repeatable within a run until ResetRunState clears it.
        _rng ??= new Xoroshiro128Plus(run.seed ^ 6004511392123781120ul);
        Vector3 from = ally ? ally.footPosition : tp.transform.position;
        Vector3? safe = TeleportHelper.FindSafeTeleportDestination(from, cb, _rng);
        // Com aliado: destino seguro... e, se faltar ou cair longe, ponto atrás do aliado.
        // Sem aliado: perto do teleportador — destino seguro, ou 2 m acima dele.
        Vector3 target = ally
            ? (safe.HasValue && (safe.Value - from).sqrMagnitude <= MaxNodeDistance * MaxNodeDistance ? safe.Value : BehindAlly(ally))
            : (safe ?? (from + Vector3.up * 2f));
        // The literal appears only in the log line; the TP chat texts take no destination.
        string destinationName = ally ? (ally.master ? Util.GetBestMasterName(ally.master) : Util.GetBestBodyName(ally.gameObject)) : "teleporter";

        if (!_boom)
            _boom = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");
        // Spawned at the user's position before the move, so it marks the departure point; a
        // missing prefab skips the effect but not the teleport.
        if (_boom)
            EffectManager.SpawnEffect(_boom, new EffectData { origin = cb.corePosition, rotation = Quaternion.identity }, true);
        TeleportHelper.TeleportBody(cb, target);

        // Counted after the teleport and before any credit is added; this count feeds the
        // live-monster lock.
        int monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count;
        // full is the unguarded figure, kept only for diagnostics; credit applies the per-use cap
        // and the monster lock, and any shortfall goes to Diag.GrimoireTrimmed.
        float full = HelluvaRules.GrimoireCredit(_waveCreditValue, run.difficultyCoefficient);
        float credit = HelluvaRules.GrimoireCreditGuarded(_waveCreditValue, run.difficultyCoefficient, _maxPerUseValue, monsters, _maxMonstersValue);
        Diag.GrimoireUses++;
        if (credit < full)
            Diag.GrimoireTrimmed += full - credit;
        int charged = 0;
        // Each qualifying director receives the whole credit, not a share: with credit 300 and two
        // enabled main monster directors, 600 is added in total and charged is 2.
        if (credit > 0f)
        {
            var list = CombatDirector.instancesList;
            for (int i = 0; i < list.Count; i++)
            {
                CombatDirector d = list[i];
                if (!d || !d.enabled || !Directors.IsMainMonster(d))
                    continue;
                d.monsterCredit += credit;
                charged++;
            }
        }
        // charged, not credit, picks PAID or FREE, so a positive credit with no qualifying
        // director still reports a free use.
        string me = cb.master ? Util.GetBestMasterName(cb.master) : Util.GetBestBodyName(cb.gameObject);
        // Builds keys like SELRIVO_EQUIP_GRIMOIRE_CHAT_ALLY_PAID, which must match the Loc.Add
        // keys; ALLY messages take three arguments and TP messages two.
        string token = ChatToken + (ally ? "_ALLY" : "_TP") + (charged > 0 ? "_PAID" : "_FREE");
        // F0 with the English culture rounds for display, so 149.6 shows as 150 whatever the
        // player's locale.
        string amount = credit.ToString("F0", Loc.EnCulture);
        if (ally)
            Loc.Broadcast(token, me, destinationName, amount);
        else
            Loc.Broadcast(token, me, amount);
        // The logged distance runs from the anchor (ally's feet or teleporter) to the chosen
        // target, not from the user's starting point.
        Log.LogInfo($"[Grimoire] {me} teleportado até {destinationName} (chegou a {Vector3.Distance(target, from):F1} m do destino); +{credit:F0} crédito em {charged} diretor(es) (cheio {full:F0}, monstros vivos {monsters})");
        return true;
    }
}
