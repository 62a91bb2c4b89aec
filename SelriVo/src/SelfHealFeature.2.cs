using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SelriVo.Core.Stats;

namespace SelriVo;

// Fungo Egoísta (verde) + versão void: regeneração seletiva e sem recuo.
// Cura ao portador E aos minions dele (drones, torretas e outros ajudantes),
// onde quer que estejam. Não cura aliados (é "egoísta"). Só no host.
// Pipeline por tick (0,25 s) de cada portador:
// 1) cura o portador e os minions com SelfHeal.AmountPerTick (cópias verdes e void,
//    vida máxima, nível e intervalo do tick);
// 2) aura void: enquanto portar o void e alguma cura rolar no tick, o buff vanilla
//    MushroomVoidActive fica no portador; sai junto.
public sealed class SelfHealFeature : Feature
{
    public const string ItemName = "SelriVoSelfishFungus";
    public const string Token = "SELRIVO_ITEM_SELFISHFUNGUS";
    public const string VoidName = "SelriVoSelfishFungusVoid";
    public const string VoidToken = "SELRIVO_ITEM_SELFISHFUNGUSVOID";

    /// <summary>
    /// Healing runs every 0,25 s, so AmountPerTick is given this interval to turn a per-second rate
    /// into one tick.
    /// </summary>
    private const float Interval = 0.25f;      // s
    /// <summary>
    /// 12 ticks × 0,25 s = 3 s between glows.
    /// </summary>
    private const int GlowEveryTicks = 12;     // ~3 s: glow periódico enquanto o heal existir
    private static ItemDef? _def;
    private static ItemDef? _voidDef;
    private static ItemIndex _index = ItemIndex.None;
    private static ItemIndex _voidIndex = ItemIndex.None;

    private static ItemIndex Index => _index == ItemIndex.None && _def != null ? _index = _def.itemIndex : _index;
    private static ItemIndex VoidIndex => _voidIndex == ItemIndex.None && _voidDef != null ? _voidIndex = _voidDef.itemIndex : _voidIndex;

    public static void Register(BepInEx.Logging.ManualLogSource log)
    {
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // P is a local function, so it may be called here before its declaration.
        string lvl = P(0.2f);
        string P(float f) => (f * 100f).ToString("0.##", br) + "%";
        string N(float f) => f.ToString("0.#", br);           // número limpo
        string Desc(float flat, float perStack) =>
            "Regenera <style=cIsHealing>" + N(flat) + " de vida</style> por segundo <style=cStack>(+" + lvl + " por nível)</style> e mais <style=cIsHealing>" + P(perStack) + " da vida máxima</style> por segundo <style=cStack>por acúmulo extra</style>, " +
            "<style=cIsUtility>sempre, andando ou parado</style>. Cura também <style=cIsUtility>seus drones, torretas e outros ajudantes</style>, onde estiverem. " +
            "<style=cDeath>Não cura outros jogadores.</style>";
        _def = ModItem.Register(
            itemName: ItemName,
            token: Token,
            tier: ItemTier.Tier2,
            tags: new[] { ItemTag.Healing },
            assetFile: "fungo_egoista.png",
            color: new Color32(120, 200, 90, 255),
            name: "Fungo Egoísta",
            pickup: "Regenera " + N(5) + " de vida/s, sempre, em você e nos seus drones e torretas. Só vocês.",
            desc: Desc(5f, 0.0001f),
            lore: "Dividir é para os fracos.",
            log: log,
            pickupModelAddress: "RoR2/Base/Mushroom/PickupMushroom.prefab");
        // Void: tier exclusivo (ItemTier.VoidTier2); 3× a cura fixa (15)
        // e 0,5 % da vida máxima por acúmulo extra.
        _voidDef = ModItem.Register(
            itemName: VoidName,
            token: VoidToken,
            tier: ItemTier.VoidTier2,
            tags: new[] { ItemTag.Healing },
            assetFile: "fungo_egoista_vazio.png",
            color: new Color32(170, 70, 200, 255),
            name: "Fungo Egoísta do Vazio",
            pickup: "Regenera " + N(15) + " de vida/s, sempre, em você e nos seus drones e torretas. <style=cIsVoid>Corrompe todos os Fungos Egoístas.</style>",
            desc: Desc(15f, 0.005f) + " <style=cIsVoid>Corrompe todos os Fungos Egoístas.</style>",
            lore: "Tudo o que é seu continua seu. Só que agora é do Vazio também.",
            log: log,
            pickupModelAddress: "RoR2/DLC1/MushroomVoid/PickupMushroomVoid.prefab");
        ModItem.Corrupt(_def, _voidDef, log);
    }

    public SelfHealFeature(Cfg cfg, BepInEx.Logging.ManualLogSource log)
        : base("SelfishFungus", cfg, log,
            "Itens Fungo Egoísta (verde, 5 de vida/s) e Fungo Egoísta do Vazio (void, 15/s), " +
            "mais % da vida por cópia extra: curam sempre, só você e seus minions. " +
            "Desligado: os itens existem mas não fazem nada.", true)
    {
    }

    public override void ResetRunState()
        => ClearAll();

    protected override void OnEnable()
    {
        // Holders are found again on body start as well as on inventory change, so a body that
        // spawns holding the item is tracked.
        Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
    }

    protected override void OnDisable()
    {
        CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
        ClearAll();                           // tira aura e tick ao desligar
    }

    private readonly List<CharacterBody> _holders = new();
    /// <summary>
    /// Only buffs this feature added are removed later, so the vanilla item's own buff on a body is
    /// left alone.
    /// </summary>
    private readonly HashSet<CharacterBody> _voidAura = new();   // bodies com o buff void colocado por nós

    private void ClearAll()         // fim de run/disable: tira o buff que já colocamos
    {
        foreach (var b in _voidAura)            // buff já colocado: tira independente do inventário atual
            if (b && NetworkServer.active)
                b.RemoveBuff(DLC1Content.Buffs.MushroomVoidActive);
        _voidAura.Clear();
        _holders.Clear();
        SetTicking(false);
    }

    private void SetTicking(bool on)
    {
        if (on == _ticking) return;
        // The fixed-update handler is attached only while there is at least one holder; _ticking
        // prevents adding it twice.
        if (on) RoR2Application.onFixedUpdate += OnFixedUpdate;
        else RoR2Application.onFixedUpdate -= OnFixedUpdate;
        _ticking = on;
        _acc = 0f;
    }

    private static int Count(Inventory? inv, ItemIndex idx)
        => inv != null && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;

    // Callback de inventário/start: mantém lista + tick.
    private void OnHolderMaybeChanged(CharacterBody body)
    {
        try
        {
            if (!NetworkServer.active || !body) return;
            var inv = body.inventory;
            // Either item makes the body a holder.
            bool has = Count(inv, Index) > 0 || Count(inv, VoidIndex) > 0;
            int i = _holders.IndexOf(body);
            if (has && i < 0) _holders.Add(body);
            else if (!has && i >= 0)
            {
                _holders.RemoveAt(i);
                // sem nenhum Fungo no inventário: tira a aura void do personagem
                SetVoidAura(body, false);
            }
            SetTicking(_holders.Count > 0);
        }
        catch (System.Exception e) { Fail(e); }
    }

    private bool _ticking;
    private float _acc;
    private int _tick;
    private GameObject? _glow;

    private void OnFixedUpdate()
    {
        try
        {
            _acc += Time.fixedDeltaTime;
            // Leftover time past the interval is discarded, not carried over, so ticks run
            // slightly under four per second.
            if (_acc < Interval) return;
            _acc = 0f;
            // If the server role is lost, all state is cleared and this handler detaches itself.
            if (!NetworkServer.active) { ClearAll(); return; }
            bool periodic = ++_tick % GlowEveryTicks == 0;
            // Loops backwards so destroyed bodies can be removed during the loop.
            for (int i = _holders.Count - 1; i >= 0; i--)   // destruído: remove
            {
                var body = _holders[i];
                if (!body) { _holders.RemoveAt(i); continue; }
                var inv = body.inventory;
                int selfish = Count(inv, Index);
                int voidStacks = Count(inv, VoidIndex);
                bool healed = Heal(body, selfish, voidStacks);
                healed |= HealMinions(body.master, selfish, voidStacks);
                // The void buff stays only while there is some void stack and something was healed
                // this tick; a full holder with full minions loses it.
                SetVoidAura(body, healed && voidStacks > 0);   // void ativa, portador void + alguma cura rolou
                if (periodic && healed && selfish > 0) Glow(body);   // verde periódico só pro Fungo verde
            }
            // Destroyed bodies are dropped from the set, since RemoveBuff can't be called on them.
            _voidAura.RemoveWhere(b => !b);              // bodies destruídos: saem sozinhos
            if (_holders.Count == 0) SetTicking(false);  // ninguém mais: desliga o tick
        }
        catch (System.Exception e) { Fail(e); }
    }

    // Cura o personagem: cura <= 0 ou personagem cheio/morto = sem heal, sem efeito.
    private static bool Heal(CharacterBody body, int selfish, int voidStacks)
    {
        var hc = body ? body.healthComponent : null;
        // Full health or dead means no heal is applied and the tick does not count as healing.
        if (!hc || !hc.alive || hc.health >= hc.fullHealth) return false;
        float amount = SelfHeal.AmountPerTick(selfish, voidStacks, hc.fullHealth, body.level, Interval);
        if (amount <= 0f) return false;
        hc.Heal(amount, default(ProcChainMask), true);
        return true;
    }

    private static bool HealMinions(CharacterMaster? owner, int selfish, int voidStacks)
    {
        if (!owner) return false;
        // A master with no minion group gives null, which means no minions.
        var group = MinionOwnership.MinionGroup.FindGroup(owner.netId);  // grupo do dono: null = sem minions
        if (group == null) return false;
        bool healed = false;
        var members = group.members;
        // Loops up to memberCount, not the array length; empty slots and masters without a body
        // are skipped as not healed.
        for (int i = 0; i < group.memberCount; i++)
        {
            var master = members[i] ? members[i].GetComponent<CharacterMaster>() : null;
            healed |= Heal(master ? master.GetBody() : null, selfish, voidStacks);
        }
        return healed;
    }

    // Aura void = buff vanilla MushroomVoidActive. Liga/desliga no corpo.
    private void SetVoidAura(CharacterBody body, bool on)
    {
        // Does nothing when the state already matches, so the buff is added at most once per body
        // and never removed unless this feature added it.
        if (on == _voidAura.Contains(body)) return;
        if (on)
        {
            body.AddBuff(DLC1Content.Buffs.MushroomVoidActive);
            _voidAura.Add(body);
        }
        else
        {
            if (body) body.RemoveBuff(DLC1Content.Buffs.MushroomVoidActive);
            _voidAura.Remove(body);
        }
    }

    // Glow visual: efeito de cura do Medkit.
    private void Glow(CharacterBody body)
    {
        // The prefab is loaded the first time and cached; if it can't be found, no glow is shown.
        if (!_glow) _glow = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MedkitHealEffect");
        if (!_glow) return;
        var data = new EffectData { origin = body.transform.position };
        // Ties the effect to the body's network object, so clients show it on that body.
        data.SetNetworkedObjectReference(body.gameObject);
        EffectManager.SpawnEffect(_glow, data, true);
    }
}
