/*
 * Adds two on-hit items, a white pile of nails and its void counterpart, and runs their effects on
 * the server. The static Register builds the item defs, the corruption pairing, the pickup models,
 * an optional debuff and the effect prefabs. Each damage event that has a proc coefficient rolls
 * each item's chance independently and deals extra damage through Hit. Nails add bleed. Spikes
 * store a timed Mark per victim in _marks. OnUpdate detonates marks once they are due, and each
 * detonation can mark nearby enemies again with a higher generation. Every visual passes through
 * Effect, which shares one per-frame cap.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.RustyNail;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SelriVo
{
    // Prego Enferrujado + Corromper. O motor roda no servidor e os efeitos nascem
    // como EffectData.
    //
    // Pilha de Pregos (branca): por golpe, chance de disparar um prego que causa
    // dano e aplica sangramento.
    // Pilha de Espinhos do Vazio (void): chance de disparar um espinho void que
    // causa dano e MARCA a vítima com Estilhaço do Vazio por 3 s. Ao fim da marca,
    // a vítima estoura (dano x 2,5) e dispara espinhos em todas as direções
    // (raio 12 m): cada um causa dano e marca o inimigo atingido, até MaxChain
    // gerações.
    public sealed class RustyNailFeature : Feature
    {
        public const string ItemName = "SelriVoRustyNailStack";
        public const string Token = "SELRIVO_ITEM_RUSTYNAILSTACK";
        public const string VoidName = "SelriVoVoidSpikeStack";
        public const string VoidToken = "SELRIVO_ITEM_VOIDSPIKESTACK";

        /// <summary>
        /// This cap is shared by every effect spawned through Effect in one frame, so tracers,
        /// detonations and bursts together count toward it.
        /// </summary>
        private const int MaxEffectsPerFrame = 16;

        /// <summary>
        /// These are static and shared by every instance, and only Register assigns them. While any
        /// of them is null, the code that uses it skips that part.
        /// </summary>
        private static ItemDef _def;
        private static ItemDef _voidDef;
        private static BuffDef _shard;
        private static GameObject _nailTracer;
        private static GameObject _voidTracer;
        private static GameObject _detonateFx;
        private static GameObject _burstFx;

        /// <summary>
        /// Each index stays ItemIndex.None until the matching getter first reads a def whose
        /// itemIndex has been assigned.
        /// </summary>
        private static ItemIndex _index = ItemIndex.None;
        private static ItemIndex _voidIndex = ItemIndex.None;

        /// <summary>
        /// Detonate scans only these four teams and skips the mark's own team. A burst from a
        /// Player mark hits Monster, Void and Lunar members, and bodies of any other team never
        /// take burst damage.
        /// </summary>
        private static readonly TeamIndex[] EnemyTeams = new TeamIndex[] { TeamIndex.Player, TeamIndex.Monster, TeamIndex.Void, TeamIndex.Lunar };

        /// <summary>
        /// While _def still reports ItemIndex.None, nothing is cached and every read retries. Count
        /// treats None as zero items, so until the index resolves, nails never fire.
        /// </summary>
        private static ItemIndex Index
        {
            get
            {
                if (_index == ItemIndex.None && _def)
                {
                    _index = _def.itemIndex;
                }

                return _index;
            }
        }

        /// <summary>
        /// This works the same way as Index. It resolves lazily, and it returns None until the void
        /// def has an index.
        /// </summary>
        private static ItemIndex VoidIndex
        {
            get
            {
                if (_voidIndex == ItemIndex.None && _voidDef)
                {
                    _voidIndex = _voidDef.itemIndex;
                }

                return _voidIndex;
            }
        }

        /// <summary>
        /// Register runs once per process because it fills static fields. The description strings
        /// are built from the same RustyNailRules constants that the runtime code uses, so the text
        /// and the behaviour stay in step.
        /// </summary>
        public static void Register(ManualLogSource log)
        {
            // P treats its input as a fraction. For example, 2.5 becomes "250%" and 0.333 becomes
            // "33.3%", because "0.##" keeps at most two decimals.
            string P(float f, CultureInfo c)
            {
                return (f * 100f).ToString("0.##", c) + "%";
            }

            // N prints a value as it stands with at most one decimal. For example, 12 prints as
            // "12" and 12.5 prints as "12.5".
            string N(float f, CultureInfo c)
            {
                return f.ToString("0.#", c);
            }

            // Each language's text formats its numbers with that language's culture, so decimal
            // separators follow the culture Loc provides.
            var en = Loc.EnCulture;
            var pt = Loc.PtCulture;

            // ChanceBase and the per-stack value are already in percent units, so they go through
            // N and not P. A base of 5 prints as "5%", not "500%".
            string ChanceEn(float perStack)
            {
                return "Your attacks have a <style=cIsDamage>" + N(RustyNailRules.ChanceBase, en) + "% chance</style> <style=cStack>(+" + N(perStack, en) + "% per stack)</style> to fire ";
            }

            string ChancePt(float perStack)
            {
                return "Seus ataques têm <style=cIsDamage>" + N(RustyNailRules.ChanceBase, pt) + "% de chance</style> <style=cStack>(+" + N(perStack, pt) + "% por acúmulo)</style> de disparar ";
            }

            // The numbers in these texts come from the same RustyNailRules constants that the code
            // further down uses.
            _def = ModItem.Register(ItemName, Token, ItemTier.Tier1, new[] { ItemTag.Damage },
                "prego.png",
                new Color32(150, 80, 40, 255),
                en: ("Pile of Rusty Nails", "Chance to fire a nail that causes bleeding.",
                     ChanceEn(RustyNailRules.ChancePerStack)
                     + "a nail that deals <style=cIsDamage>" + P(RustyNailRules.NailBase, en) + " base damage</style> <style=cStack>(+" + P(RustyNailRules.NailPerStack, en) + " per stack)</style> and inflicts <style=cIsDamage>bleed</style>.",
                     "No one knows where they came from. No one wants to know where they've been."),
                pt: ("Pilha de Pregos Enferrujados", "Chance de disparar um prego que causa sangramento.",
                     ChancePt(RustyNailRules.ChancePerStack)
                     + "um prego que causa <style=cIsDamage>" + P(RustyNailRules.NailBase, pt) + " de dano base</style> <style=cStack>(+" + P(RustyNailRules.NailPerStack, pt) + " por acúmulo)</style> e aplica <style=cIsDamage>sangramento</style>.",
                     "Ninguém sabe de onde vieram. Ninguém quer saber onde eles estiveram."),
                log,
                "RoR2/Base/BleedOnHit/PickupTriTip.prefab");

            // The void item uses the same base chance text but its own per-stack chance and damage
            // constants. It also describes the detonation and burst numbers used by Detonate.
            _voidDef = ModItem.Register(VoidName, VoidToken, ItemTier.VoidTier1,
                new[] { ItemTag.Damage, ItemTag.OnKillEffect },
                "prego_void.png",
                new Color32(150, 60, 200, 255),
                en: ("Pile of Void Spikes", "Spikes that mark and detonate enemies. <style=cIsVoid>Corrupts all Piles of Rusty Nails.</style>",
                     ChanceEn(RustyNailRules.VoidChancePerStack)
                     + "a Void spike that deals <style=cIsDamage>" + P(RustyNailRules.NailBase, en) + " base damage</style> <style=cStack>(+" + P(RustyNailRules.VoidNailPerStack, en) + " per stack)</style> and marks the target with <style=cIsVoid>Void Shard</style> for " + N(RustyNailRules.MarkDuration, en) + " s. When it ends, the target suffers a detonation of <style=cIsDamage>" + P(RustyNailRules.DetonationCoefficient, en) + " base damage</style> and fires spikes in all directions (" + N(RustyNailRules.BurstRadius, en) + " m radius), dealing <style=cIsDamage>" + P(RustyNailRules.BurstBase, en) + "</style> <style=cStack>(+" + P(RustyNailRules.BurstPerStack, en) + " per stack)</style> and marking those hit. <style=cIsVoid>Corrupts all Piles of Rusty Nails.</style>",
                     "The nails didn't rust. Something ate them from the inside and left only the shape, hungry."),
                pt: ("Pilha de Espinhos do Vazio", "Espinhos que marcam e detonam inimigos. <style=cIsVoid>Corrompe todas as Pilhas de Pregos Enferrujados.</style>",
                     ChancePt(RustyNailRules.VoidChancePerStack)
                     + "um espinho do Vazio que causa <style=cIsDamage>" + P(RustyNailRules.NailBase, pt) + " de dano base</style> <style=cStack>(+" + P(RustyNailRules.VoidNailPerStack, pt) + " por acúmulo)</style> e marca o alvo com <style=cIsVoid>Estilhaço do Vazio</style> por " + N(RustyNailRules.MarkDuration, pt) + " s. Ao fim, o alvo sofre uma detonação de <style=cIsDamage>" + P(RustyNailRules.DetonationCoefficient, pt) + " de dano base</style> e dispara espinhos em todas as direções (raio de " + N(RustyNailRules.BurstRadius, pt) + " m), causando <style=cIsDamage>" + P(RustyNailRules.BurstBase, pt) + "</style> <style=cStack>(+" + P(RustyNailRules.BurstPerStack, pt) + " por acúmulo)</style> e marcando os atingidos. <style=cIsVoid>Corrompe todas as Pilhas de Pregos Enferrujados.</style>",
                     "Os pregos não enferrujaram. Algo os comeu por dentro e deixou só a forma, faminta."),
                log,
                "RoR2/DLC1/BleedOnHitVoid/PickupTriTipVoid.prefab");

            // This pairs the two defs so that the void item corrupts the white one, as both
            // descriptions say.
            ModItem.Corrupt(_def, _voidDef, log);

            // O modelo procedural (NailModel) só substitui o pickupModelPrefab
            // quando consegue ser construído.
            if (_def)
            {
                // When Build returns null, the ?? keeps the pickup model that ModItem.Register
                // already set up.
                _def.pickupModelPrefab =
                    NailModel.Build(ItemName, new Color32(95, 45, 20, 255), new Color32(175, 90, 40, 255), Color.black, log)
                    ?? _def.pickupModelPrefab;
            }

            if (_voidDef)
            {
                _voidDef.pickupModelPrefab =
                    NailModel.Build(VoidName, new Color32(45, 15, 70, 255), new Color32(140, 60, 200, 255), new Color(0.5f, 0.15f, 0.8f), log)
                    ?? _voidDef.pickupModelPrefab;
            }

            // Sem o buff a marca continua funcionando, só fica invisível.
            try
            {
                // The buff is only a visible marker. Detonation timing comes from the _marks
                // dictionary, not from the buff.
                BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = "SelriVoVoidShard";
                buff.isDebuff = true;
                buff.canStack = false;
                buff.buffColor = new Color32(180, 90, 255, 255);
                // The icon is borrowed from the game's Fracture buff, and if that load yields
                // nothing the buff simply has no icon. WaitForCompletion blocks until the asset
                // loads.
                BuffDef fracture = Addressables.LoadAssetAsync<BuffDef>("RoR2/DLC1/BleedOnHitVoid/bdFracture.asset").WaitForCompletion();
                if (fracture)
                {
                    buff.iconSprite = fracture.iconSprite;
                }

                // _shard is set only when the buff is accepted. Otherwise it stays null, and
                // TryMark then skips adding it.
                if (ContentAddition.AddBuffDef(buff))
                {
                    _shard = buff;
                }
                else
                {
                    log.LogWarning("RustyNail: ContentAddition recusou o buff; a marca fica invisível.");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning($"RustyNail: buff do Estilhaço indisponível ({ex.GetType().Name}); a marca fica invisível.");
            }

            // Any of these may come back null. Effect ignores null prefabs, so a failed load only
            // drops that visual.
            _nailTracer = Load("RoR2/Base/Toolbot/TracerToolbotNails.prefab", log);
            _voidTracer = Load("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab", log);
            _detonateFx = Load("RoR2/DLC1/BleedOnHitVoid/FractureImpactEffect.prefab", log);
            _burstFx = Load("RoR2/DLC1/ExplodeOnDeathVoid/ExplodeOnDeathVoidExplosionEffect.prefab", log);
        }

        /// <summary>
        /// Load is a synchronous Addressables load. Any exception becomes a warning and a null
        /// result, so Register keeps going.
        /// </summary>
        private static GameObject Load(string key, ManualLogSource log)
        {
            try
            {
                return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            }
            catch (Exception ex)
            {
                log.LogWarning($"RustyNail: efeito {key} indisponível ({ex.GetType().Name}).");
                return null;
            }
        }

        /// <summary>
        /// The config value is copied into _maxChainValue, and the SettingChanged handler keeps the
        /// copy current. Detonate reads the plain int and never touches the entry.
        /// </summary>
        private readonly ConfigEntry<int> _maxChain;
        private int _maxChainValue;

        /// <summary>
        /// Mark is a snapshot taken when the mark is placed. Due is an absolute Time.time,
        /// BaseDamage is the attacker's damage stat at that moment, Stacks is the spike count, and
        /// Generation is 0 for a direct spike and goes up by one per burst step.
        /// </summary>
        private struct Mark
        {
            public float Due;
            public GameObject Attacker;
            public TeamIndex Team;
            public float BaseDamage;
            public int Stacks;
            public int Generation;
        }

        /// <summary>
        /// _marks holds at most one entry per victim, and key presence is how duplicates are
        /// refused. _due is a scratch list reused every frame, and it is always cleared in
        /// OnUpdate's finally.
        /// </summary>
        private readonly Dictionary<HealthComponent, Mark> _marks = new Dictionary<HealthComponent, Mark>();
        private readonly List<HealthComponent> _due = new List<HealthComponent>();

        /// <summary>
        /// _frame starts at -1 so the first Effect call always sees a new frame and resets the
        /// counter.
        /// </summary>
        private int _frame = -1;
        private int _effectsThisFrame;

        public RustyNailFeature(Cfg cfg, ManualLogSource log)
            : base("RustyNail", cfg, log,
                "Pile of Rusty Nails (white) and Pile of Void Spikes (void) items: per-hit chance to fire a bleeding nail or a spike that marks and detonates. Host only. Off: the items exist but do nothing.",
                "Itens Pilha de Pregos Enferrujados (branco) e Pilha de Espinhos do Vazio (void): chance por golpe de disparar um prego com sangramento ou um espinho que marca e detona. Só no host. Desligado: os itens existem mas não fazem nada.",
                true)
        {
            // The default chain depth is 2. The text says 0 keeps the burst damage but stops it
            // from marking.
            _maxChain = cfg.Bind("RustyNail", "MaxChain", 2,
                "How many times the Void spike burst can mark again in a chain (mark -> detonation -> mark...). 0 = the burst deals damage but doesn't mark.",
                "Quantas vezes a chuva de espinhos do Vazio pode marcar de novo em cadeia (marca -> detonação -> marca...). 0 = a chuva causa dano mas não marca.");
            _maxChainValue = _maxChain.Value;
            _maxChain.SettingChanged += (_, __) => _maxChainValue = _maxChain.Value;
        }

        /// <summary>
        /// Pending marks are dropped so no detonation carries over into a new run.
        /// </summary>
        public override void ResetRunState()
        {
            _marks.Clear();
        }

        protected override void OnEnable()
        {
            // OnDamageDealt creates marks and OnUpdate consumes them, so the feature needs both
            // subscriptions to work.
            Track("GlobalEventManager.onServerDamageDealt", () => GlobalEventManager.onServerDamageDealt += OnDamageDealt);
            // Sem marcas em jogo, o handler retorna de imediato.
            Track("RoR2Application.onUpdate", () => RoR2Application.onUpdate += OnUpdate);
        }

        /// <summary>
        /// Marks that are still pending are discarded, so those victims never detonate. Any buff
        /// already applied stays on them until its time runs out.
        /// </summary>
        protected override void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            RoR2Application.onUpdate -= OnUpdate;
            _marks.Clear();
        }

        /// <summary>
        /// An attacker with no inventory, or an index that has not resolved yet, counts as zero
        /// stacks.
        /// </summary>
        private static int Count(Inventory inv, ItemIndex idx)
        {
            if (!inv || idx == ItemIndex.None) return 0;
            return inv.GetItemCountEffective(idx);
        }

        /// <summary>
        /// Hits with procCoefficient &lt;= 0 are ignored. Hit always uses 0, so nails, detonations
        /// and bursts can never set off more nails or spikes. The nail roll and the spike roll are
        /// separate, so an attacker holding both items can fire both on one hit.
        /// </summary>
        private void OnDamageDealt(DamageReport report)
        {
            try
            {
                DamageInfo info = report.damageInfo;
                CharacterBody attacker = report.attackerBody;
                if (info == null || info.procCoefficient <= 0f || !attacker ||
                    !report.victim || !report.victimBody)
                {
                    return;
                }

                Inventory inv = attacker.inventory;
                int nails = Count(inv, Index);
                int spikes = Count(inv, VoidIndex);
                if (nails == 0 && spikes == 0) return;

                HealthComponent victim = report.victim;
                CharacterMaster cm = report.attackerMaster;
                Vector3 from = attacker.corePosition;
                Vector3 to = report.victimBody.corePosition;

                // Prego branco: dano direto + sangramento.
                if (nails > 0 && Util.CheckRoll(RustyNailRules.ChancePercent(nails, RustyNailRules.ChancePerStack) * info.procCoefficient, cm))
                {
                    // The roll chance is ChancePercent scaled by the hit's proc coefficient, so a
                    // 0.5-proc hit halves it. Damage is the attacker's damage stat times the stack
                    // coefficient, not a share of the triggering hit, and crit is copied from that
                    // hit.
                    float nailDmg = attacker.damage * RustyNailRules.NailCoefficient(nails, RustyNailRules.NailPerStack);
                    Hit(victim, attacker.gameObject, nailDmg, info.crit, DamageColorIndex.Poison);
                    // Bleed is applied only if the nail did not kill the victim. Its duration also
                    // scales with the proc coefficient.
                    if (victim.alive)
                    {
                        // sangramento de 3 s, escalado pelo proc do golpe.
                        DotController.InflictDot(victim.gameObject, attacker.gameObject, info.inflictedHurtbox, default, DotController.DotIndex.Bleed, RustyNailRules.BleedDuration * info.procCoefficient);
                    }
                    // The tracer runs from the attacker's core to the victim's core, and it is
                    // shown whether or not the nail killed.
                    Tracer(_nailTracer, from, to);
                    if (Cfg.VerboseLogging)
                    {
                        Log.LogDebug($"RustyNail: prego em {report.victimBody.GetDisplayName()} ({nails} cópias, {nailDmg:0.#} de dano + sangramento)");
                    }
                }

                // Espinho do Vazio: dano + marca que detona.
                if (spikes > 0 && Util.CheckRoll(RustyNailRules.ChancePercent(spikes, RustyNailRules.VoidChancePerStack) * info.procCoefficient, cm))
                {
                    // The spike has its own per-stack damage constant, but it still scales from
                    // the attacker's damage stat.
                    float spikeDmg = attacker.damage * RustyNailRules.NailCoefficient(spikes, RustyNailRules.VoidNailPerStack);
                    Hit(victim, attacker.gameObject, spikeDmg, info.crit, DamageColorIndex.Void);
                    // The mark starts at generation 0 and snapshots the attacker's current damage
                    // stat and spike count. If the victim is already marked or died from the
                    // spike, the spike still deals damage but nothing new is stored.
                    TryMark(victim, attacker.gameObject, report.attackerTeamIndex, attacker.damage, spikes, 0);
                    Tracer(_voidTracer, from, to);
                    if (Cfg.VerboseLogging)
                    {
                        Log.LogDebug($"RustyNail: espinho do Vazio em {report.victimBody.GetDisplayName()} ({spikes} cópias, marcas ativas: {_marks.Count})");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are passed to Fail, so they never propagate into the game's damage
                // event.
                Fail(ex);
            }
        }

        /// <summary>
        /// The checks run in a set order: a dead victim, the global mark cap, then an existing
        /// mark. Any one of them refuses the new mark without side effects.
        /// </summary>
        private void TryMark(HealthComponent victim, GameObject attacker, TeamIndex team, float baseDamage, int stacks, int generation)
        {
            if (!victim || !victim.alive) return;
            // Teto de 200 marcas vivas: a chuva de detonação (raio 12 m) pode
            // cascatear entre espinhos; sem esse teto uma parede de inimigos
            // poderia marcar-detonar sem fim (tracers/burst são limitados a 16
            // por frame, mas o *dano* da cadeia escalaria sem teto).
            if (_marks.Count >= RustyNailRules.MaxActiveMarks) return;
            // An existing mark is never refreshed or upgraded. A victim marked with 1 stack keeps
            // those values until it detonates, even if later spikes come from more stacks.
            if (_marks.ContainsKey(victim)) return;

            // If MarkDuration is 3 and the mark is placed at Time.time 10, Due is 13. The first
            // OnUpdate at or after 13 detonates it.
            _marks[victim] = new Mark
            {
                Due = Time.time + RustyNailRules.MarkDuration,
                Attacker = attacker,
                Team = team,
                BaseDamage = baseDamage,
                Stacks = stacks,
                Generation = generation,
            };

            // The buff lasts as long as the mark, so the icon disappears about when the detonation
            // fires.
            if (_shard && victim.body)
            {
                victim.body.AddTimedBuff(_shard, RustyNailRules.MarkDuration);
            }
        }

        /// <summary>
        /// RoR2Application.onUpdate fires everywhere, but marks are only ever created from server
        /// damage events. The NetworkServer check keeps clients out of this loop.
        /// </summary>
        private void OnUpdate()
        {
            if (_marks.Count == 0 || !NetworkServer.active) return;
            try
            {
                float now = Time.time;
                foreach (KeyValuePair<HealthComponent, Mark> kv in _marks)
                {
                    if (now >= kv.Value.Due) _due.Add(kv.Key);
                }
                // Iteração E mutação do mesmo dicionário lançam
                // InvalidOperationException — coleta num passe e detona depois.
                if (_due.Count == 0) return;
                // Each mark is removed before Detonate runs. Marks that Detonate adds get a Due in
                // the future, so they are never collected in the same frame.
                foreach (HealthComponent hc in _due)
                {
                    // If a detonation throws, the due marks later in the list stay in _marks and
                    // are collected again next frame. The mark that threw has already been
                    // removed.
                    Mark mark = _marks[hc];
                    _marks.Remove(hc);
                    Detonate(hc, mark);
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
            finally
            {
                // The finally clears the list on the early return and on exceptions too, so stale
                // keys never carry over to the next frame.
                _due.Clear();
            }
        }

        /// <summary>
        /// If the victim died or lost its body before the mark came due, the mark just vanishes
        /// with no detonation and no burst.
        /// </summary>
        private void Detonate(HealthComponent hc, Mark mark)
        {
            if (!hc || !hc.alive || !hc.body) return;
            Vector3 center = hc.body.corePosition;
            // The conditional turns a destroyed attacker object into a real null, so the damage is
            // dealt with no attacker.
            GameObject attacker = mark.Attacker ? mark.Attacker : null;

            // Detonação da vítima marcada: dano próprio, sem cadeia.
            Hit(hc, attacker, mark.BaseDamage * RustyNailRules.DetonationCoefficient, false, DamageColorIndex.Void);
            // The detonation effect appears at the victim's core position.
            Effect(_detonateFx, new EffectData { origin = center, rotation = Quaternion.identity });
            if (Cfg.VerboseLogging)
            {
                Log.LogDebug($"RustyNail: detonação em {hc.body.GetDisplayName()} (geração {mark.Generation})");
            }

            // Chuva de espinhos em todas as direções: todo mundo em 12 m do
            // inimigo detonado, nos times diferentes do atacante.
            float burstDmg = mark.BaseDamage * RustyNailRules.BurstCoefficient(mark.Stacks);
            // Whether the burst re-marks is decided once per detonation, from the mark's
            // generation and the current MaxChain value. Marks made by the burst carry Generation
            // + 1.
            bool spread = RustyNailRules.CanSpread(mark.Generation, _maxChainValue);
            // The burst radius squared, compared against sqrMagnitude.
            float r2 = RustyNailRules.BurstRadius * RustyNailRules.BurstRadius;
            // Bursts ignore the attacker's current team and use the team stored in the mark.
            for (int teamIdx = 0; teamIdx < EnemyTeams.Length; teamIdx++)
            {
                TeamIndex team = EnemyTeams[teamIdx];
                if (team == mark.Team) continue;
                ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(team);
                // The members are walked by index from the end, over the list that the game
                // provides.
                for (int i = members.Count - 1; i >= 0; i--)
                {
                    TeamComponent tc = members[i];
                    CharacterBody body = tc ? tc.body : null;
                    HealthComponent victim = body ? body.healthComponent : null;
                    // The detonated victim is skipped because it has already taken the detonation
                    // damage.
                    if (!victim || victim == hc) continue;
                    // Distance is measured core to core and compared squared. With a BurstRadius
                    // of 12, r2 is 144, so a body 10 m away (100) is hit and one 13 m away (169)
                    // is skipped.
                    if ((body.corePosition - center).sqrMagnitude > r2) continue;
                    // Burst hits never crit, and every body in range takes the same burstDmg.
                    Hit(victim, attacker, burstDmg, false, DamageColorIndex.Void);
                    if (spread)
                    {
                        // New marks reuse the original BaseDamage and Stacks, so damage per step
                        // does not grow along a chain. The mark cap and the one-mark-per-victim
                        // rule still apply.
                        TryMark(victim, attacker, mark.Team, mark.BaseDamage, mark.Stacks, mark.Generation + 1);
                    }
                }
            }
            // The burst effect is scaled to the radius and spawns even when no enemy was in range.
            Effect(_burstFx, new EffectData { origin = center, scale = RustyNailRules.BurstRadius, rotation = Quaternion.identity });
        }

        /// <summary>
        /// Hit skips damage that is zero or negative and targets that are already dead. When the
        /// target has no body, the damage position falls back to the target's transform.
        /// </summary>
        private static void Hit(HealthComponent target, GameObject attacker, float damage, bool crit, DamageColorIndex color)
        {
            if (damage <= 0f || !target || !target.alive) return;
            target.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker,
                inflictor = attacker,
                position = target.body ? target.body.corePosition : target.transform.position,
                procCoefficient = 0f, // não dispara proc-chain (on-kill, etc.)
                crit = crit,
                damageType = DamageType.Generic,
                damageColorIndex = color,
                procChainMask = default,
            });
        }

        /// <summary>
        /// The tracer's origin is the victim's position and its start is the attacker's.
        /// </summary>
        private void Tracer(GameObject prefab, Vector3 from, Vector3 to)
        {
            Effect(prefab, new EffectData { origin = to, start = from });
        }

        /// <summary>
        /// The counter resets when Time.frameCount changes. If 20 effects are requested in one
        /// frame, the first 16 spawn and the rest are dropped, since the 17th pushes the count to
        /// 17.
        /// </summary>
        private void Effect(GameObject prefab, EffectData data)
        {
            if (!prefab) return;
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                _effectsThisFrame = 0;
            }
            if (++_effectsThisFrame > MaxEffectsPerFrame) return;
            EffectManager.SpawnEffect(prefab, data, true);
        }
    }
}
