using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HG;
using R2API;
using RoR2;
using SelriVo.Core.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// "Fungo Egoísta" (verde) e "Fungo Egoísta do Vazio": itens que regeneram a
    /// vida de quem os tem e a de todos os minions dele (pelo
    /// <see cref="CharacterMaster.minionOwnership"/>), nunca a de outros jogadores.
    /// <para>
    /// O tick roda no servidor, quatro vezes por segundo, e só enquanto alguém
    /// tem um dos itens: sem holders, nenhum handler de frame fica ligado.
    /// Quem tem o Fungo Egoísta e está curando ganha o glow de cura
    /// (<c>MedkitHealEffect</c>) a cada 3 s.
    /// </para>
    /// <para>
    /// Do Vazio: corrompe o Fungo Egoísta e, enquanto o holder está curando,
    /// liga nele a buff <see cref="DLC1Content.Buffs.MushroomVoidActive"/>.
    /// </para>
    /// </summary>
    public sealed class SelfHealFeature : Feature
    {
        public const string ItemName = "SelriVoSelfishFungus";
        public const string Token = "SELRIVO_ITEM_SELFISHFUNGUS";
        public const string VoidName = "SelriVoSelfishFungusVoid";
        public const string VoidToken = "SELRIVO_ITEM_SELFISHFUNGUSVOID";

        private const float Interval = 0.25f; // quatro ticks por segundo: resposta rápida ao dano
        private const int GlowEveryTicks = 12; // glow a cada 3 s; a cura é a cada tick

        private static ItemDef _def;
        private static ItemDef _voidDef;
        private static ItemIndex _index = ItemIndex.None;
        private static ItemIndex _voidIndex = ItemIndex.None;

        /// <summary>
        /// The catalog assigns the item index after registration, so this stays None until then.
        /// The first resolved value is cached and never looked up again.
        /// </summary>
        private static ItemIndex Index
        {
            get
            {
                if (_index == ItemIndex.None && _def) _index = _def.itemIndex;
                return _index;
            }
        }

        private static ItemIndex VoidIndex
        {
            get
            {
                if (_voidIndex == ItemIndex.None && _voidDef) _voidIndex = _voidDef.itemIndex;
                return _voidIndex;
            }
        }

        /// <summary>
        /// Turns a fraction into percent text. For example, 0.20 gives "20%", 0.005 gives "0.5%",
        /// and 0.0001 gives "0.01%".
        /// </summary>
        internal static string Percent(float f, CultureInfo c) => (f * 100f).ToString("0.##", c) + "%";

        public static void Register(ManualLogSource log)
        {
            CultureInfo en = Loc.EnCulture;
            CultureInfo pt = Loc.PtCulture;

            string DescEn(float flat, float perStack) =>
                $"Regenerates <style=cIsHealing>{flat.ToString("0.#", en)} health</style> per second "
                + $"<style=cStack>(+{Percent(SelfHeal.LevelScaling, en)} per level)</style> plus "
                + $"<style=cIsHealing>{Percent(perStack, en)} of max health</style> per second "
                + "<style=cStack>per extra stack</style>, "
                + "<style=cIsUtility>always, moving or standing still</style>. Also heals <style=cIsUtility>your drones, turrets and other minions</style>, wherever they are. "
                + "<style=cDeath>Does not heal other players.</style>";

            string DescPt(float flat, float perStack) =>
                $"Regenera <style=cIsHealing>{flat.ToString("0.#", pt)} de vida</style> por segundo "
                + $"<style=cStack>(+{Percent(SelfHeal.LevelScaling, pt)} por nível)</style> e mais "
                + $"<style=cIsHealing>{Percent(perStack, pt)} da vida máxima</style> por segundo "
                + "<style=cStack>por acúmulo extra</style>, "
                + "<style=cIsUtility>sempre, andando ou parado</style>. Cura também <style=cIsUtility>seus drones, torretas e outros ajudantes</style>, onde estiverem. "
                + "<style=cDeath>Não cura outros jogadores.</style>";

            // The description builders take these flat values, so the tooltip numbers follow the
            // constants. The actual healing comes from SelfHeal.AmountPerTick.
            const float greenFlat = SelfHeal.SelfishFlat;
            const float voidFlat = SelfHeal.VoidFlat;

            _def = ModItem.Register(
                ItemName, Token, ItemTier.Tier2,
                new[] { ItemTag.Healing },
                "fungo_egoista.png",
                new Color32(120, 200, 90, 255),
                ("Selfish Fungus", $"Regenerates {greenFlat.ToString("0.#", en)} health/s, always, for you and your drones and turrets. Only you.", DescEn(greenFlat, SelfHeal.SelfishPerStack), "Sharing is for the weak."),
                ("Fungo Egoísta", $"Regenera {greenFlat.ToString("0.#", pt)} de vida/s, sempre, em você e nos seus drones e torretas. Só vocês.", DescPt(greenFlat, SelfHeal.SelfishPerStack), "Dividir é para os fracos."),
                log, "RoR2/Base/Mushroom/PickupMushroom.prefab");

            // Void: corrompe e é corrompido pelo Fungo Egoísta original.
            _voidDef = ModItem.Register(
                VoidName, VoidToken, ItemTier.VoidTier2,
                new[] { ItemTag.Healing },
                "fungo_egoista_vazio.png",
                new Color32(170, 70, 200, 255),
                ("Selfish Void Fungus", $"Regenerates {voidFlat.ToString("0.#", en)} health/s, always, for you and your drones and turrets. <style=cIsVoid>Corrupts all Selfish Fungi.</style>", DescEn(voidFlat, SelfHeal.VoidPerStack) + " <style=cIsVoid>Corrupts all Selfish Fungi.</style>", "Everything that is yours stays yours. Except now it belongs to the Void too."),
                ("Fungo Egoísta do Vazio", $"Regenera {voidFlat.ToString("0.#", pt)} de vida/s, sempre, em você e nos seus drones e torretas. <style=cIsVoid>Corrompe todos os Fungos Egoístas.</style>", DescPt(voidFlat, SelfHeal.VoidPerStack) + " <style=cIsVoid>Corrompe todos os Fungos Egoístas.</style>", "Tudo o que é seu continua seu. Só que agora é do Vazio também."),
                log, "RoR2/DLC1/MushroomVoid/PickupMushroomVoid.prefab");

            // Runs after both items are registered, because it needs both definitions.
            ModItem.Corrupt(_def, _voidDef, log);
        }

        // Corpos que ganham o tick (têm o item agora). Mantida por hooks de
        // inventário; o tick só percorre esta lista.
        private readonly List<CharacterBody> _holders = new List<CharacterBody>();

        // Corpos em que este feature ligou a buff MushroomVoidActive. Desligada
        // quando o corpo deixa de ser elegível e ao desligar/limpar o feature.
        private readonly HashSet<CharacterBody> _voidAura = new HashSet<CharacterBody>();
        /// <summary>
        /// _acc counts the seconds since the last tick. _tick counts ticks so the glow fires on
        /// every twelfth one.
        /// </summary>
        private bool _ticking;
        private float _acc;
        private int _tick;
        private GameObject _glow;

        public SelfHealFeature(Cfg cfg, ManualLogSource log)
            : base(
                "SelfishFungus",
                cfg, log,
                "Selfish Fungus (green, 5 health/s) and Selfish Void Fungus (void, 15/s) items, plus % of health per extra stack: "
                + "they always heal, only you and your minions. Off: the items exist but do nothing.",
                "Itens Fungo Egoísta (verde, 5 de vida/s) e Fungo Egoísta do Vazio (void, 15/s), mais % da vida por cópia extra: curam sempre, só você e seus minions. "
                + "Desligado: os itens existem mas não fazem nada.",
                true)
        {
        }

        /// <summary>
        /// A new run starts with no holders, no buffs and no frame handler.
        /// </summary>
        public override void ResetRunState() => ClearAll();

        protected override void OnEnable()
        {
            // o handler de frame só é ligado quando alguém tem o item: custo zero
            // enquanto ninguém o possui.
            Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
            // Covers bodies that spawn already holding the item, so they join the list without an
            // inventory change.
            Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
        }

        protected override void OnDisable()
        {
            // Unsubscribe first so no event can add holders back after ClearAll has emptied the
            // list.
            CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
            CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
            ClearAll();
        }

        private void ClearAll()
        {
            // limpar as buffs de void dos holders (o feature for desligado ou a
            // run acabar: nenhuma buff órfã fica no corpo).
            foreach (CharacterBody b in _voidAura)
            {
                // Buffs can only be removed on the server. On a client the set is just emptied.
                if (b && NetworkServer.active)
                {
                    b.RemoveBuff(DLC1Content.Buffs.MushroomVoidActive);
                }
            }
            _voidAura.Clear();
            _holders.Clear();
            SetTicking(false);
        }

        private void SetTicking(bool on)
        {
            // Does nothing when the state is unchanged, so the handler is never subscribed twice.
            // Resetting _acc makes the first tick wait a full interval.
            if (on == _ticking) return;
            if (on) RoR2Application.onFixedUpdate += OnFixedUpdate;
            else RoR2Application.onFixedUpdate -= OnFixedUpdate;
            _ticking = on;
            _acc = 0f;
        }

        // contagem efetiva de um item no inventário (0 sem inventário ou item).
        private static int Count(Inventory inv, ItemIndex idx) => !inv || idx == ItemIndex.None ? 0 : inv.GetItemCountEffective(idx);

        private void OnHolderMaybeChanged(CharacterBody body)
        {
            try
            {
                if (!NetworkServer.active || !body) return;
                Inventory inv = body.inventory;
                bool has = Count(inv, Index) > 0 || Count(inv, VoidIndex) > 0;
                // The IndexOf check keeps each body in the list at most once.
                int at = _holders.IndexOf(body);
                if (has && at < 0) _holders.Add(body);
                else if (!has && at >= 0)
                {
                    _holders.RemoveAt(at);
                    SetVoidAura(body, false);
                }
                // Runs on every event, so the frame handler is added or removed as soon as the
                // list changes size.
                SetTicking(_holders.Count > 0);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void OnFixedUpdate()
        {
            try
            {
                // The leftover time is thrown away when _acc resets, so the real period is a whole
                // number of fixed steps. With a 0.02 s step, 13 steps reach 0.26 s.
                _acc += Time.fixedDeltaTime;
                if (_acc < Interval) return;
                _acc = 0f;
                if (!NetworkServer.active)
                {
                    // deixou de ser o servidor no meio da run: larga a lista e o tick.
                    ClearAll();
                    return;
                }
                // _tick only counts passes that reach a tick. That gives 12 × 0.25 s = 3 s between
                // glows.
                bool showGlow = ++_tick % GlowEveryTicks == 0;
                // Walks backwards so RemoveAt on destroyed bodies does not skip the next entry.
                for (int i = _holders.Count - 1; i >= 0; i--)
                {
                    CharacterBody body = _holders[i];
                    if (!body)
                    {
                        _holders.RemoveAt(i);
                        continue;
                    }
                    Inventory inv = body.inventory;
                    int selfish = Count(inv, Index);
                    int vstacks = Count(inv, VoidIndex);

                    bool healed = Heal(body, selfish, vstacks);
                    // The compound |= always calls HealMinions, so minions are healed even when
                    // the holder is at full health. Healing only minions still counts as healed
                    // for the buff and the glow.
                    healed |= HealMinions(body.master, selfish, vstacks);

                    // buff do Fungo do Vazio: só com o item do Vazio e só enquanto há cura.
                    SetVoidAura(body, healed && vstacks > 0);
                    if (showGlow && healed && selfish > 0) Glow(body);
                }
                // Drops destroyed bodies that were still holding a void aura entry.
                _voidAura.RemoveWhere(b => !b);
                if (_holders.Count == 0) SetTicking(false);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        // Cura o corpo vivo que não está com a vida cheia. Retorna se curou.
        private static bool Heal(CharacterBody body, int selfish, int voidStacks)
        {
            HealthComponent hc = body ? body.healthComponent : null;
            // Dead bodies and bodies at full health get nothing and do not count as healed.
            if (!hc || !hc.alive || hc.health >= hc.fullHealth)
                return false;

            // Interval is passed in so that per-second rates are scaled to one tick.
            float amount = SelfHeal.AmountPerTick(selfish, voidStacks, hc.fullHealth, body.level, Interval);
            if (amount <= 0f) return false;
            hc.Heal(amount, default, true);
            return true;
        }

        // Minions do holder, pelo grupo de posse do dono.
        private static bool HealMinions(CharacterMaster owner, int selfish, int voidStacks)
        {
            if (!owner) return false;
            // Returns null when the owner has no minion group, which means no minions.
            MinionOwnership.MinionGroup group = MinionOwnership.MinionGroup.FindGroup(owner.netId);
            if (group == null) return false;
            bool healed = false;
            MinionOwnership[] members = group.members;
            // Loops up to memberCount, not members.Length, because only the first memberCount
            // slots are in use.
            for (int m = 0; m < group.memberCount; m++)
            {
                CharacterMaster minion = members[m] ? members[m].GetComponent<CharacterMaster>() : null;
                healed |= Heal(minion ? minion.GetBody() : null, selfish, voidStacks);
            }
            return healed;
        }

        /// <summary>
        /// Liga/desliga a buff <see cref="DLC1Content.Buffs.MushroomVoidActive"/>
        /// no corpo, registrada no <see cref="_voidAura"/> pra sumir com o item.
        /// </summary>
        private void SetVoidAura(CharacterBody body, bool on)
        {
            // AddBuff adds one stack per call, so this early return keeps the buff at a single
            // stack and keeps the set matching the body.
            if (on == _voidAura.Contains(body)) return;
            if (on)
            {
                body.AddBuff(DLC1Content.Buffs.MushroomVoidActive);
                _voidAura.Add(body);
            }
            else
            {
                // The body may already be destroyed. It is still removed from the set.
                if (body) body.RemoveBuff(DLC1Content.Buffs.MushroomVoidActive);
                _voidAura.Remove(body);
            }
        }

        private void Glow(CharacterBody body)
        {
            // Loaded once and cached. If loading fails, it is tried again on the next glow and
            // nothing spawns.
            if (!_glow) _glow = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MedkitHealEffect");
            if (!_glow) return;
            EffectData d = new EffectData { origin = body.transform.position };
            // Ties the effect to the body's networked object.
            d.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(_glow, d, true);
        }
    }
}
