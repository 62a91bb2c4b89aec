/*
 * Caps, on the host, the stack count that three item behaviours compute with, following per-item
 * Mode and Limit settings. Each item is an Entry that holds its config, a policy built from that
 * config, and actions that add or remove its hook. A config change rebuilds the policy and
 * attaches or detaches the hook, so the hook is present only while the mode is not Off. Fungus and
 * Fireworks use On hooks that adjust fields around the game's FixedUpdate. Ghor's Tome patches the
 * IL of OnCharacterDeath so the count is capped before use and the spawned money pack is rescaled
 * afterwards, with _tomeFactor carrying the factor between the two inserted calls.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using SelriVo.Core.Limits;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SelriVo
{
    /// <summary>
    /// Reduz o peso de itens que calculam por rajada quando o jogador tem muitas cópias:
    /// Bustling Fungus (cura), Bundle of Fireworks (mísseis) e Ghor's Tome (pacotes de ouro).
    /// Configurável por item, sem dano perdido.
    /// </summary>
    public sealed class LimitedCalcFeature : Feature
    {
        private readonly Entry _fungus;
        private readonly Entry _fireworks;
        private readonly Entry _tome;
        private readonly Entry[] _entries;

        /// <summary>
        /// CapTomeStack writes this, and ScaleTomePack reads it and resets it within the same
        /// OnCharacterDeath call. CapTomeStack resets it first, so a factor left from a kill that
        /// spawned no pack never reaches the next kill.
        /// </summary>
        private float _tomeFactor = 1f; // fator do pacote sendo criado agora (thread principal); 1 = sem escala

        public LimitedCalcFeature(Cfg cfg, ManualLogSource log) : base(
            "LimitedCalc", cfg, log,
            "Limited calculation: lowers the FPS cost of items with many stacks (Bustling Fungus, Bundle of Fireworks and Ghor's Tome) without removing the effect. Pick each item's mode in the LimitedCalc.* sections.",
            "Cálculo limitado: reduz o peso no FPS de itens com muitas cópias (Bustling Fungus, Bundle of Fireworks" +
            " e Ghor's Tome) sem tirar o efeito. Escolha o modo de cada item nas seções LimitedCalc.*.", true)
        {
            // Defaults are Fungus Off, Fireworks Aggregate with Limit 20, and Tome Aggregate with
            // Limit 5. The item and the hook actions are lambdas, so the item catalog and the hook
            // events are only touched when those lambdas run.
            _fungus = NewEntry("BustlingFungus", StackMode.Off, 10, () => RoR2Content.Items.Mushroom,
                () => On.RoR2.Items.MushroomBodyBehavior.FixedUpdate += OnMushroomFixedUpdate,
                () => On.RoR2.Items.MushroomBodyBehavior.FixedUpdate -= OnMushroomFixedUpdate);
            _fireworks = NewEntry("BundleOfFireworks", StackMode.Aggregate, 20, () => RoR2Content.Items.Firework,
                () => On.RoR2.FireworkLauncher.FixedUpdate += OnFireworkFixedUpdate,
                () => On.RoR2.FireworkLauncher.FixedUpdate -= OnFireworkFixedUpdate);
            _tome = NewEntry("GhorsTome", StackMode.Aggregate, 5, () => RoR2Content.Items.BonusGoldPackOnKill,
                () => IL.RoR2.GlobalEventManager.OnCharacterDeath += ILTomeOnCharacterDeath,
                () => IL.RoR2.GlobalEventManager.OnCharacterDeath -= ILTomeOnCharacterDeath);
            _entries = new[] { _fungus, _fireworks, _tome };
        }

        /// <summary>
        /// Binds Mode and Limit under the section LimitedCalc.&lt;name&gt; and wires both to
        /// Refresh. It then runs Refresh once, so Policy matches the loaded config before any hook
        /// can read it.
        /// </summary>
        private Entry NewEntry(string name, StackMode defaultMode, int defaultLimit,
            Func<ItemDef> item, Action register, Action unregister)
        {
            string section = "LimitedCalc." + name;
            var e = new Entry
            {
                Name = name,
                Item = item,
                Register = register,
                Unregister = unregister,
                Mode = Cfg.Bind(section, "Mode", defaultMode,
                    "Off = as in the game. Clamp = the item works as if it had at most Limit stacks. Aggregate = Fireworks: fewer missiles, each stronger, same total damage; Ghor's Tome: fewer gold packs, each worth more, same expected gold; for the Fungus it is the same as Clamp.",
                    "Off = como no jogo. Clamp = o item funciona como se tivesse no máximo Limit cópias. " +
                    "Aggregate = Fireworks: menos mísseis, cada um mais forte, mesmo dano total; " +
                    "Ghor's Tome: menos pacotes de ouro, cada um vale mais, mesmo ouro esperado; " +
                    "no Fungus é igual a Clamp."),
                Limit = Cfg.Bind(section, "Limit", defaultLimit,
                    "Maximum stacks counted in the Clamp and Aggregate modes (minimum 1).",
                    "Máximo de cópias consideradas nos modos Clamp e Aggregate (mínimo 1)."),
            };
            e.Mode.SettingChanged += (_, __) => Refresh(e);
            e.Limit.SettingChanged += (_, __) => Refresh(e);
            Refresh(e);
            return e;
        }

        private void Refresh(Entry e)
        {
            // Policy is rebuilt even while the feature is disabled, so it is already current when
            // OnEnable adds hooks. The hook itself is only synced while Enabled, because OnEnable
            // handles the change from disabled to enabled.
            e.Policy = StackPolicy.Create(e.Mode.Value, e.Limit.Value);
            Log.LogInfo($"[LimitedCalc] {e.Name}: Mode={e.Mode.Value}, Limit={e.Limit.Value}");
            if (!Enabled) return;
            try { SyncHook(e); }
            catch (Exception ex) { Fail(ex); }
        }

        private void SyncHook(Entry e)
        {
            // Hooked records whether the hook is attached, so only a switch between Off and
            // another mode registers or unregisters. Going from Clamp to Aggregate, or changing
            // Limit, leaves the hook in place and only swaps the policy.
            bool need = e.Mode.Value != StackMode.Off;
            if (need == e.Hooked) return;
            if (need) e.Register();
            else e.Unregister();
            e.Hooked = need;
        }

        /// <summary>
        /// There is no per-run state to clear, because CapTomeStack resets _tomeFactor on every
        /// call.
        /// </summary>
        public override void ResetRunState() { }

        protected override void OnEnable()
        {
            // Only entries whose mode is not Off are registered, through Track. They are marked
            // Hooked so later SyncHook calls see the real state.
            foreach (var e in _entries)
                if (e.Mode.Value != StackMode.Off)
                {
                    Track(e.Name, e.Register);
                    e.Hooked = true;
                }
        }

        protected override void OnDisable()
        {
            // Every entry is unregistered and marked unhooked, whatever its mode, so a later
            // enable starts with all three flags false.
            foreach (var e in _entries) { e.Unregister(); e.Hooked = false; }
        }

        // --- Bustling Fungus: no host, o FixedUpdate usa a stack limitada; a original volta depois ---
        private void OnMushroomFixedUpdate(On.RoR2.Items.MushroomBodyBehavior.orig_FixedUpdate orig,
            MushroomBodyBehavior self)
        {
            // The real stack is saved first so the finally block can restore it after orig, even
            // if orig throws. For example, a stack of 25 that the policy turns into 10 reads as 10
            // during this FixedUpdate and is 25 again afterwards.
            int stack = self.stack;
            try
            {
                // Only the host rewrites the stack, so on clients orig runs with the real value.
                // If the policy throws, the stack is left untouched.
                if (NetworkServer.active)
                    self.stack = _fungus.Policy.Apply(stack);
            }
            catch (Exception ex) { Fail(ex); }
            try { orig(self); }
            finally { self.stack = stack; }
        }

        // --- Bundle of Fireworks: teto em remaining; Aggregate escala o dano dos mísseis ---
        private void OnFireworkFixedUpdate(On.RoR2.FireworkLauncher.orig_FixedUpdate orig, FireworkLauncher self)
        {
            try
            {
                var p = _fireworks.Policy;
                // A Limit of int.MaxValue is treated as no cap, and the launcher is left as it is.
                if (NetworkServer.active && p.Limit != int.MaxValue)
                {
                    // cap = 4 + 4 × Limit, which is 84 for Limit 20. A launcher holding 168
                    // missiles drops to 84. In Aggregate, each missile's damage coefficient is
                    // also multiplied by 168 / 84 = 2, so coefficient × missiles stays the same.
                    // In Clamp only the count drops.
                    int cap = 4 + 4 * p.Limit;
                    // A launcher is scaled only while remaining exceeds cap. Once it is set to cap
                    // it no longer exceeds it, so a later frame does not multiply the damage
                    // again.
                    if (self.remaining > cap)
                    {
                        int before = self.remaining;
                        // The old coefficient is kept only so the debug log can show the ratio
                        // applied.
                        float dmg = self.damageCoefficient;
                        if (_fireworks.Mode.Value == StackMode.Aggregate)
                            self.damageCoefficient *= (float)before / cap;
                        self.remaining = cap;
                        if (Cfg.VerboseLogging)
                            Log.LogDebug($"[LimitedCalc] BundleOfFireworks {_fireworks.Mode.Value}: mísseis {before} -> {cap}, " +
                                         $"dano por míssil x{self.damageCoefficient / dmg:F2}");
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
            // orig runs whether or not the adjustment above failed.
            orig(self);
        }

        // --- Ghor's Tome: troca a stack usada em OnCharacterDeath; Aggregate reescala o pacote ---
        private void ILTomeOnCharacterDeath(ILContext il)
        {
            var c = new ILCursor(il);
            // The first search leaves the cursor just after the inventory count call for
            // BonusGoldPackOnKill, where that count sits on the stack. A cloned cursor checks that
            // the BonusMoneyPack prefab path comes later without moving the main cursor. If either
            // match fails, OnCharacterDeath is left unpatched.
            if (!c.TryGotoNext(MoveType.After,
                    x => x.MatchLdsfld(typeof(RoR2Content.Items), nameof(RoR2Content.Items.BonusGoldPackOnKill)),
                    x => x.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective))) ||
                !c.Clone().TryGotoNext(x => x.MatchLdstr("Prefabs/NetworkedObjects/BonusMoneyPack")))
            {
                Log.LogError("[LimitedCalc] GhorsTome: trecho do OnCharacterDeath não encontrado; IL hook não aplicado.");
                return;
            }
            // The inserted delegate pops the count and pushes CapTomeStack's result, so the rest
            // of OnCharacterDeath works with the capped count.
            c.EmitDelegate<Func<int, int>>(CapTomeStack);
            c.GotoNext(x => x.MatchLdstr("Prefabs/NetworkedObjects/BonusMoneyPack"));
            // The first call named Instantiate after the prefab path is taken as the pack spawn.
            // If none is found, the count stays capped but packs keep their base value.
            if (!c.TryGotoNext(MoveType.After, x => x.MatchCall(out var m) && m.Name == "Instantiate"))
            {
                Log.LogError("[LimitedCalc] GhorsTome: Instantiate do pacote não encontrado; só a chance foi limitada.");
                return;
            }
            // ScaleTomePack takes the new pack and returns the same object, so the original code
            // continues with it on the stack.
            c.EmitDelegate<Func<GameObject, GameObject>>(ScaleTomePack);
        }

        private int CapTomeStack(int stack)
        {
            // Resetting first means that a client, an empty stack, a non-Aggregate mode or an
            // exception all leave the factor at 1, and ScaleTomePack then changes nothing. On
            // failure the real count is returned.
            _tomeFactor = 1f;
            try
            {
                if (!NetworkServer.active || stack <= 0) return stack;
                int capped = _tome.Policy.Apply(stack);
                if (_tome.Mode.Value == StackMode.Aggregate)
                    _tomeFactor = ChanceAggregate.Factor(stack, capped, 4f);
                return capped;
            }
            catch (Exception ex) { Fail(ex); return stack; }
        }

        private GameObject ScaleTomePack(GameObject pack)
        {
            try
            {
                // Only a factor above 1 rescales a pack. baseGoldReward is multiplied and rounded,
                // for example 25 × 1.6 = 40. The factor is then reset below, so it applies to this
                // one pack.
                if (_tomeFactor > 1f && pack)
                {
                    var money = pack.GetComponentInChildren<MoneyPickup>();
                    if (money)
                    {
                        int before = money.baseGoldReward;
                        money.baseGoldReward = (int)Math.Round(before * _tomeFactor);
                        if (Cfg.VerboseLogging)
                            Log.LogDebug($"[LimitedCalc] GhorsTome Aggregate: pacote {before} -> {money.baseGoldReward} (x{_tomeFactor:F2})");
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
            _tomeFactor = 1f;
            return pack;
        }

        /// <summary>
        /// Per-item state: the config entries, the hook actions, whether the hook is attached, and
        /// the current policy. Policy starts as StackPolicy.Off until Refresh replaces it, and it
        /// is volatile so a value written by a config callback is seen by the hooks that read it.
        /// </summary>
        private sealed class Entry
        {
            public string Name;
            public Func<ItemDef> Item;
            public ConfigEntry<StackMode> Mode;
            public ConfigEntry<int> Limit;
            public Action Register;
            public Action Unregister;
            public bool Hooked;
            public volatile IStackPolicy Policy = StackPolicy.Off;
        }
    }
}
