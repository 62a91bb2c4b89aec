/*
 * Registers two on-hit items, a white nail stack and its void counterpart, plus a timed debuff,
 * and runs their effects on the server. Each server damage event rolls a chance per item: the nail
 * branch deals an extra hit and a bleed, and the void branch deals a hit and records a pending
 * mark keyed by the victim's HealthComponent. Every frame, OnUpdate moves expired marks into a
 * reusable buffer and detonates each one, hitting the victim and then every enemy within 12 m,
 * which can be marked again for a later generation. Register must run before any hit is handled,
 * because item indices are read lazily from the defs it creates.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using SelriVo.Core.RustyNail;

namespace SelriVo;

// Pilha de Pregos Enferrujados + versão void. Ambos "stacking damage on hit":
// em cada golpe, chance de disparar UM prego associado.
// Branco: prego que aplica sangramento de 3 s. Void: prego que marca o alvo
// com uma "Estilhaço do Vazio" (buff que expira em 3 s); ao expirar, o inimigo
// sofre uma detonação e espinhos atingem os inimigos num raio de 12 m,
// que podem marcar outros (até `MaxChain` gerações).
// Só no host (AOE e dano de servidor).
public sealed class RustyNailFeature : Feature
{
    /// <summary>
    /// Internal item names and language tokens; each void name pairs with the white item of the
    /// same feature.
    /// </summary>
    public const string ItemName = "SelriVoRustyNailStack";
    public const string Token = "SELRIVO_ITEM_RUSTYNAILSTACK";
    public const string VoidName = "SelriVoVoidSpikeStack";
    public const string VoidToken = "SELRIVO_ITEM_VOIDSPIKESTACK";

    // Teto de efeitos visuais por frame (chuva de espinhos, vários players);
    // o dano é sempre aplicado, só o disparo de efeitos é capado.
    private const int MaxEffectsPerFrame = 16;

    /// <summary>
    /// Static because they are created once by Register and shared by every instance of the
    /// feature.
    /// </summary>
    private static ItemDef? _def;
    private static ItemDef? _voidDef;
    private static BuffDef? _shard;
    private static GameObject? _nailTracer, _voidTracer, _detonateFx, _burstFx;
    private static ItemIndex _index = ItemIndex.None;
    private static ItemIndex _voidIndex = ItemIndex.None;
    /// <summary>
    /// All candidate teams for the burst; the attacker's own team is skipped at detonation time.
    /// </summary>
    private static readonly TeamIndex[] EnemyTeams = { TeamIndex.Player, TeamIndex.Monster, TeamIndex.Void, TeamIndex.Lunar };

    /// <summary>
    /// Caches the def's index on first successful read. While the def still reports None, it is
    /// read again on each access, so an early read doesn't lock in None.
    /// </summary>
    private static ItemIndex Index => _index == ItemIndex.None && _def != null ? _index = _def.itemIndex : _index;
    private static ItemIndex VoidIndex => _voidIndex == ItemIndex.None && _voidDef != null ? _voidIndex = _voidDef.itemIndex : _voidIndex;

    /// <summary>
    /// The config entry stays live; the cached int below is what detonations read.
    /// </summary>
    private readonly ConfigEntry<int> _maxChain;
    private int _maxChainValue;
    /// <summary>
    /// Starts at -1 so the first Effect call always resets the per-frame counter.
    /// </summary>
    private int _frame = -1;
    private int _effectsThisFrame;
    /// <summary>
    /// Keyed by victim, so each victim holds at most one pending mark.
    /// </summary>
    private readonly Dictionary<HealthComponent, Mark> _marks = new();
    /// <summary>
    /// Scratch list reused every frame to avoid allocating; OnUpdate always clears it in its
    /// finally block.
    /// </summary>
    private readonly List<HealthComponent> _due = new();

    /// <summary>Estilhaço do Vazio pendente: quando a contagem chega a zero, detona.</summary>
    private struct Mark
    {
        /// <summary>
        /// Compared against Time.time in OnUpdate; a mark fires on the first frame at or after this
        /// value.
        /// </summary>
        public float Due;                 // Time.time da detonação
        public GameObject? Attacker;      // dono do golpe que marcou (pode ser null)
        public TeamIndex Team;            // time do atacante: quem é "inimigo" na detonação
        /// <summary>
        /// The attacker's plain damage stat at marking time, not the scaled spike damage;
        /// detonation and burst both multiply from it.
        /// </summary>
        public float BaseDamage;
        /// <summary>
        /// Copied unchanged into marks spread by the burst, so later generations keep the first
        /// bearer's stack count.
        /// </summary>
        public int Stacks;
        public int Generation;            // 0 no marcador; +1 em cada espinho da chuva
    }

    public static void Register(BepInEx.Logging.ManualLogSource log)
    {
        // pt-BR culture so the descriptions use a decimal comma, e.g. P(0.001f) gives "0,1%" and
        // P(2.5f) gives "250%".
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        string P(float f) => (f * 100f).ToString("0.##", br) + "%";
        string Num(float f, System.IFormatProvider c) => f.ToString("0.#", c);
        // Every stat in the text is formatted at registration; changing a rule value elsewhere
        // does not update these strings.
        string Chance(float perStack) => "Seus ataques têm <style=cIsDamage>" + Num(2, br) + "% de chance</style> <style=cStack>(+" + Num(perStack, br) + "% por acúmulo)</style> de disparar ";

        // Chance: 2 % + 0,1 % por acúmulo.
        var chance = Chance(0.1f);
        _def = ModItem.Register(
            itemName: ItemName,
            token: Token,
            tier: ItemTier.Tier1,
            tags: new[] { ItemTag.Damage },
            assetFile: "prego.png",
            color: new Color32(150, 80, 40, 255),
            name: "Pilha de Pregos Enferrujados",
            pickup: "Chance de disparar um prego que causa sangramento.",
            desc: chance + "um prego que causa <style=cIsDamage>" + P(0.1f) + " de dano base</style> <style=cStack>(+" + P(0.001f) + " por acúmulo)</style> e aplica <style=cIsDamage>sangramento</style>.",
            lore: "Ninguém sabe de onde vieram. Ninguém quer saber onde eles estiveram.",
            log: log,
            pickupModelAddress: "RoR2/Base/BleedOnHit/PickupTriTip.prefab");
        // Void: tier exclusivo (ItemTier.VoidTier1); 2 % + 0,5 % por acúmulo.
        _voidDef = ModItem.Register(
            itemName: VoidName,
            token: VoidToken,
            tier: ItemTier.VoidTier1,
            tags: new[] { ItemTag.Damage, ItemTag.OnKillEffect },
            assetFile: "prego_void.png",
            color: new Color32(150, 60, 200, 255),
            name: "Pilha de Espinhos do Vazio",
            pickup: "Espinhos que marcam e detonam inimigos. <style=cIsVoid>Corrompe todas as Pilhas de Pregos Enferrujados.</style>",
            desc: Chance(0.5f) + "um espinho do Vazio que causa <style=cIsDamage>" + P(0.1f) + " de dano base</style> <style=cStack>(+" + P(0.005f) + " por acúmulo)</style> e marca o alvo com <style=cIsVoid>Estilhaço do Vazio</style> por " + Num(3, br) + " s. Ao fim, o alvo sofre uma detonação de <style=cIsDamage>" + P(2.5f) + " de dano base</style> e dispara espinhos em todas as direções (raio de " + Num(12, br) + " m), causando <style=cIsDamage>" + P(1.5f) + "</style> <style=cStack>(+" + P(0.5f) + " por acúmulo)</style> e marcando os atingidos. <style=cIsVoid>Corrompe todas as Pilhas de Pregos Enferrujados.</style>",
            lore: "Os pregos não enferrujaram. Algo os comeu por dentro e deixou só a forma, faminta.",
            log: log,
            pickupModelAddress: "RoR2/DLC1/BleedOnHitVoid/PickupTriTipVoid.prefab");
        // Takes both defs, so it has to run after both registrations.
        ModItem.Corrupt(_def, _voidDef, log);

        // Modelo: pilha de pregos; o void ganha emissão roxa.
        if (_def) _def.pickupModelPrefab = NailModel.Build(ItemName,
            new Color32(95, 45, 20, 255), new Color32(175, 90, 40, 255), Color.black,
            log) ?? _def.pickupModelPrefab;
        // The `??` keeps the address-loaded prefab whenever the procedural model build returns
        // null.
        if (_voidDef) _voidDef.pickupModelPrefab = NailModel.Build(VoidName,
            new Color32(45, 15, 70, 255), new Color32(140, 60, 200, 255), new Color(0.50f, 0.15f, 0.80f),
            log) ?? _voidDef.pickupModelPrefab;

        // Buff visível na vítima (ícone emprestado do bdFracture).
        try
        {
            // canStack is false, so repeated marks refresh one icon instead of stacking it.
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = "SelriVoVoidShard";
            b.isDebuff = true;
            b.canStack = false;
            b.buffColor = new Color32(180, 90, 255, 255);
            // WaitForCompletion blocks until the vanilla asset loads; only its icon is borrowed.
            var src = Addressables.LoadAssetAsync<BuffDef>(
                "RoR2/DLC1/BleedOnHitVoid/bdFracture.asset").WaitForCompletion();
            if (src) b.iconSprite = src.iconSprite;
            // _shard stays null when the buff is refused, and TryMark then skips the icon while
            // still recording the mark.
            if (ContentAddition.AddBuffDef(b)) _shard = b;
            else log.LogWarning("RustyNail: ContentAddition recusou o buff; a marca fica invisível.");
        }
        catch (System.Exception e)
        {
            // The catch only affects the icon; the items and marks keep working without it.
            log.LogWarning($"RustyNail: buff do Estilhaço indisponível ({e.GetType().Name}); a marca fica invisível.");
        }

        // Efeitos visuais (opcionais: null -> sem efeito, a função segue).
        _nailTracer = Load("RoR2/Base/Toolbot/TracerToolbotNails.prefab", log);
        _voidTracer = Load("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab", log);
        _detonateFx = Load("RoR2/DLC1/BleedOnHitVoid/FractureImpactEffect.prefab", log);
        _burstFx = Load("RoR2/DLC1/ExplodeOnDeathVoid/ExplodeOnDeathVoidExplosionEffect.prefab", log);
    }

    /// <summary>
    /// Returns null on any load error; Effect treats a null prefab as "no visual" and returns.
    /// </summary>
    private static GameObject? Load(string key, BepInEx.Logging.ManualLogSource log)
    {
        try { return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
        catch (System.Exception e)
        {
            log.LogWarning($"RustyNail: efeito {key} indisponível ({e.GetType().Name}).");
            return null;
        }
    }

    public RustyNailFeature(Cfg cfg, BepInEx.Logging.ManualLogSource log)
        : base("RustyNail", cfg, log,
            "Itens Pilha de Pregos Enferrujados (branco) e Pilha de Espinhos do Vazio (void): " +
            "chance por golpe de disparar um prego com sangramento ou um espinho que marca e detona. " +
            "Só no host. Desligado: os itens existem mas não fazem nada.", true)
    {
        // Default 2. A value of 0 means the burst still damages but never marks.
        _maxChain = cfg.Bind("RustyNail", "MaxChain", 2,
            "Quantas vezes a chuva de espinhos do Vazio pode marcar de novo em cadeia " +
            "(marca -> detonação -> marca...). 0 = a chuva causa dano mas não marca.");
        // Cached so detonations read a plain int; the handler below keeps it in step with config
        // changes.
        _maxChainValue = _maxChain.Value;
        _maxChain.SettingChanged += (_, _) => _maxChainValue = _maxChain.Value;
    }

    /// <summary>
    /// Drops pending marks between runs so no HealthComponent from an old run detonates in a new
    /// one.
    /// </summary>
    public override void ResetRunState() => _marks.Clear();

    protected override void OnEnable()
    {
        Track("GlobalEventManager.onServerDamageDealt",
            () => GlobalEventManager.onServerDamageDealt += OnDamageDealt);
        Track("RoR2Application.onUpdate",
            () => RoR2Application.onUpdate += OnUpdate);
    }

    protected override void OnDisable()
    {
        GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
        RoR2Application.onUpdate -= OnUpdate;
        // Also means that re-enabling starts with no pending marks.
        _marks.Clear();                    // sem detonações pendentes fora da feature
    }

    // --- golpes ----------------------------------------------------------------

    private static int Count(Inventory? inv, ItemIndex idx)
        => inv != null && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;

    /// <summary>
    /// Server-side damage hook; the chance rolls and both branches run here.
    /// </summary>
    private void OnDamageDealt(DamageReport report)
    {
        try
        {
            var info = report.damageInfo;
            var attacker = report.attackerBody;
            // A proc coefficient of zero ends the handler here, and every hit from Hit uses zero,
            // so the feature's own damage never re-enters this method.
            if (info == null || info.procCoefficient <= 0f || !attacker
                || !report.victim || !report.victimBody)
                return;

            var inv = attacker.inventory;
            int nails = Count(inv, Index);
            int spikes = Count(inv, VoidIndex);
            // Holders with neither item leave before any roll is made.
            if (nails == 0 && spikes == 0) return;

            var hc = report.victim;
            // The attacker's master goes to CheckRoll along with the chance.
            var owner = report.attackerMaster;
            // Tracer do centro do atacante ao centro da vítima.
            Vector3 from = attacker.corePosition, to = report.victimBody.corePosition;

            // The chance percent is multiplied by the hit's proc coefficient, so a 0.5-coefficient
            // attack rolls at half the listed chance.
            if (nails > 0 && Util.CheckRoll(RustyNailRules.ChancePercent(nails, RustyNailRules.ChancePerStack) * info.procCoefficient, owner))
            {
                // Inherits the triggering hit's crit flag, unlike the detonation and burst.
                Hit(hc, attacker.gameObject, attacker.damage * RustyNailRules.NailCoefficient(nails, RustyNailRules.NailPerStack), info.crit, DamageColorIndex.Item);
                // Checked after the extra hit, because that hit may have killed the victim.
                if (hc.alive)   // sangramento de 3 s, escalado pelo coeficiente de proc
                    DotController.InflictDot(hc.gameObject, attacker.gameObject, info.inflictedHurtbox, default(ProcChainMask), DotController.DotIndex.Bleed, RustyNailRules.BleedDuration * info.procCoefficient);
                Tracer(_nailTracer, from, to);
                // The damage is computed again here only for the log text.
                if (Cfg.VerboseLogging)
                    Log.LogDebug($"RustyNail: prego em {report.victimBody.GetDisplayName()} ({nails} cópias, {attacker.damage * RustyNailRules.NailCoefficient(nails, RustyNailRules.NailPerStack):0.#} de dano + sangramento)");
            }

            // Rolled independently of the nail, so a single hit can fire both.
            if (spikes > 0 && Util.CheckRoll(RustyNailRules.ChancePercent(spikes, RustyNailRules.VoidChancePerStack) * info.procCoefficient, owner))
            {
                Hit(hc, attacker.gameObject, attacker.damage * RustyNailRules.NailCoefficient(spikes, RustyNailRules.VoidNailPerStack), info.crit, DamageColorIndex.Sniper);
                // Generation 0 marks the direct victim. If the victim is already marked, nothing
                // changes and its original timer keeps running.
                TryMark(hc, attacker.gameObject, report.attackerTeamIndex, attacker.damage, spikes, 0);
                Tracer(_voidTracer, from, to);
                // Logs the total of pending marks after this one.
                if (Cfg.VerboseLogging)
                    Log.LogDebug($"RustyNail: espinho do Vazio em {report.victimBody.GetDisplayName()} ({spikes} cópias, marcas ativas: {_marks.Count})");
            }
        }
        catch (System.Exception e) { Fail(e); }
    }

    private void TryMark(HealthComponent victim, GameObject? attacker, TeamIndex team, float baseDamage, int stacks, int generation)
    {
        // Also rejects a HealthComponent that Unity has already destroyed.
        if (!victim || !victim.alive) return;                 // sem body / morto: nada a marcar
        if (_marks.Count >= RustyNailRules.MaxActiveMarks || _marks.ContainsKey(victim)) return;   // teto de 200 marcas; já marcado não renova
        // Due is fixed at marking time, e.g. Time.time 40 plus MarkDuration 3 gives a detonation
        // at 43.
        _marks[victim] = new Mark { Due = Time.time + RustyNailRules.MarkDuration, Attacker = attacker, Team = team, BaseDamage = baseDamage, Stacks = stacks, Generation = generation };
        // Given the same duration as the mark, so the icon runs out at about the time the mark
        // fires.
        if (_shard && victim.body) victim.body.AddTimedBuff(_shard, RustyNailRules.MarkDuration);   // não empilha
    }

    // --- detonação -------------------------------------------------------------

    private void OnUpdate()
    {
        // Skipped on clients and whenever no mark is pending.
        if (_marks.Count == 0 || !NetworkServer.active) return;
        try
        {
            float now = Time.time;
            // Due keys are gathered first, because the dictionary cannot change while it is
            // enumerated and detonations add new marks through TryMark.
            foreach (var kv in _marks)
                if (now >= kv.Value.Due) _due.Add(kv.Key);
            if (_due.Count == 0) return;
            foreach (var hc in _due)
            {
                var m = _marks[hc];
                // Removed before Detonate, so the slot counts toward the cap no longer. Marks
                // added by this burst wait at least MarkDuration before firing.
                _marks.Remove(hc);
                Detonate(hc, m);
            }
        }
        catch (System.Exception e) { Fail(e); }
        finally { _due.Clear(); }
    }

    /// <summary>
    /// Runs once per expired mark, with the mark already removed from the dictionary.
    /// </summary>
    private void Detonate(HealthComponent hc, Mark mark)
    {
        // alvo destruído, sem corpo ou morto: nada a detonar
        if (!hc || !hc.alive || !hc.body) return;
        Vector3 pos = hc.body.corePosition;
        // The conditional turns a destroyed attacker object into a real null, so the DamageInfo
        // gets no stale reference.
        var attacker = mark.Attacker ? mark.Attacker : null;

        // 1) dano central: 2,5x o base, sem crit, cor sniper
        Hit(hc, attacker, mark.BaseDamage * RustyNailRules.DetonationCoefficient, false, DamageColorIndex.Sniper);
        // The visual goes through the per-frame cap; damage is never capped.
        Effect(_detonateFx, new EffectData { origin = pos, rotation = Quaternion.identity });
        if (Cfg.VerboseLogging)
            Log.LogDebug($"RustyNail: detonação em {hc.body.GetDisplayName()} (geração {mark.Generation})");

        // 2) espinhos em todos os inimigos num raio fixo, crit NÃO herda.
        //    Marcam de volta só se a geração permite.
        float burst = mark.BaseDamage * RustyNailRules.BurstCoefficient(mark.Stacks);
        // Decided once per detonation, from the mark's generation and the cached chain limit.
        bool canSpread = RustyNailRules.CanSpread(mark.Generation, _maxChainValue);
        const float radius = 12f;
        // 12 m squared is 144, so squared distances are compared and no square root is taken.
        const float radiusSq = radius * radius;
        foreach (var team in EnemyTeams)
        {
            // Teams are skipped by the stored team of the first attacker, so spread marks keep the
            // same idea of "enemy".
            if (team == mark.Team) continue;              // só inimigos do atacante
            var members = TeamComponent.GetTeamMembers(team);
            // Iterar em sentido inverso: o dano pode matar e tirar membros da coleção
            // durante a passada.
            for (int i = members.Count - 1; i >= 0; i--)
            {
                // Members may be destroyed or may lack a body, so each step of the chain is
                // null-checked.
                var tc = members[i];
                var body = tc ? tc.body : null;
                var target = body ? body.healthComponent : null;
                // The detonated victim is excluded because it has already taken the central hit.
                if (!target || target == hc || (body!.corePosition - pos).sqrMagnitude > radiusSq) continue;
                Hit(target, attacker, burst, false, DamageColorIndex.Sniper);
                // A target that is already marked keeps its older mark, and at the 200-mark cap no
                // new mark is added.
                if (canSpread) TryMark(target, attacker, mark.Team, mark.BaseDamage, mark.Stacks, mark.Generation + 1);
            }
        }
        // One burst visual per detonation, whatever the number of targets hit.
        Effect(_burstFx, new EffectData { origin = pos, scale = RustyNailRules.BurstRadius, rotation = Quaternion.identity });
    }

    // --- efeitos ----------------------------------------------------------------

    private static void Hit(HealthComponent target, GameObject? attacker, float damage, bool crit, DamageColorIndex color)
    {
        // dano <= 0 ou alvo morto: nada a fazer
        if (damage <= 0f || !target || !target.alive) return;
        // Hits to the detonated victim and to burst targets both pass through here, so dead or
        // zero-damage cases are filtered in one place.
        target.TakeDamage(new DamageInfo
        {
            damage = damage,
            attacker = attacker,
            inflictor = attacker,
            position = target.body ? target.body.corePosition : target.transform.position,
            procCoefficient = 0f,                         // proc único: não recursa OnDamageDealt de novo
            crit = crit,
            damageType = DamageType.Generic,
            damageColorIndex = color,
            procChainMask = default,
        });
    }

    /// <summary>
    /// The effect runs from the attacker's core (start) to the victim's core (origin).
    /// </summary>
    private void Tracer(GameObject? prefab, Vector3 from, Vector3 to)
        => Effect(prefab, new EffectData { origin = to, start = from });

    /// <summary>
    /// Effects are capped per frame. For example, 20 requests in one frame spawn the first 16 and
    /// drop the last 4.
    /// </summary>
    private void Effect(GameObject? prefab, EffectData data)
    {
        if (!prefab) return;
        int frame = Time.frameCount;
        // A new frame number resets the counter, so the cap applies per rendered frame and not
        // over time.
        if (frame != _frame) { _frame = frame; _effectsThisFrame = 0; }
        if (++_effectsThisFrame > MaxEffectsPerFrame) return;
        // The true argument sends the effect to clients; this code runs only on the server.
        EffectManager.SpawnEffect(prefab, data, true);
    }
}
