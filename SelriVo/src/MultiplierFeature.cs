/*
 * Turns each eligible item pickup on the host into several copies by hooking ItemDef.AttemptGrant.
 * The game's grant runs once, then the bonus copies are given in one call. Config changes rebuild
 * a MultiplierRules object that the hook reads, while ItemClassifier, DroppedGrants and
 * MultiplierPipeline decide the item kind, the cap and the bonus. When a pickup arrives with its
 * stack already at the cap, it is destroyed with a chat notice instead of granted. ActiveValue
 * publishes the multiplier in force, and _granting stops the bonus grant itself from being
 * multiplied again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Eligibility;
using SelriVo.Core.Pipeline;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SelriVo
{
    /// <summary>Multiplica itens: cada item que um jogador pega vira várias cópias do mesmo item.</summary>
    public sealed class MultiplierFeature : Feature
    {
        private readonly ConfigEntry<int> _value;
        private readonly ConfigEntry<bool> _includeLunar;
        private readonly ConfigEntry<bool> _includeVoid;
        private readonly ConfigEntry<int> _stackCap;

        /// <summary>
        /// The rules are replaced as a whole on each Refresh, so the hook reads one consistent set
        /// of values.
        /// </summary>
        private MultiplierRules _rules;
        /// <summary>
        /// Counts the bonus grants made this run, for log throttling.
        /// </summary>
        private long _logged;
        /// <summary>
        /// Set while the bonus copies are being given, so any AttemptGrant reached during that time
        /// goes straight to orig without being multiplied.
        /// </summary>
        private bool _granting;

        /// <summary>
        /// Multiplicador em vigor para quem lê de fora (Tormenta): o Value enquanto a feature está ligada, 1 com ela
        /// desligada.
        /// </summary>
        internal static int ActiveValue { get; private set; } = 1;
        /// <summary>
        /// Items already reported as not multiplied. ResetRunState does not clear this set, so each
        /// item is reported once per session.
        /// </summary>
        private readonly HashSet<ItemIndex> _loggedSkips = new HashSet<ItemIndex>();

        public MultiplierFeature(Cfg cfg, ManualLogSource log) : base(
            "Multiplier", cfg, log,
            "Item multiplier: each item a player picks up yields several copies (see Value). Starting items, items from monsters, scrap and temporary items are not multiplied. Only the host needs to turn it on.",
            "Multiplicador de itens: cada item que um jogador pega rende várias cópias (veja Value). " +
            "Itens iniciais, de monstros, scrap e temporários não multiplicam. Só o host precisa ligar.", true)
        {
            _value = cfg.Bind("Multiplier", "Value", MultiplierRules.DefaultMultiplier,
                $"How many copies in total each collected item yields (1 = normal, 2 = double, 10 = ten copies). Below 1 falls back to {MultiplierRules.DefaultMultiplier}.",
                $"Quantas cópias no total cada item coletado rende (1 = normal, 2 = dobra, 10 = dez cópias). Menor que 1 volta para {MultiplierRules.DefaultMultiplier}.");
            _includeLunar = cfg.Bind("Multiplier", "IncludeLunar", true,
                "Also multiplies lunar (blue) items. Off: lunar items come as 1 copy.",
                "Também multiplica itens lunares (azuis). Desligado: lunares vêm em 1 cópia.");
            _includeVoid = cfg.Bind("Multiplier", "IncludeVoid", true,
                "Also multiplies void (purple) items. Off: void items come as 1 copy.",
                "Também multiplica itens void (roxos). Desligado: void vêm em 1 cópia.");
            _stackCap = cfg.Bind("Multiplier", "StackCap", 150,
                "Cap of copies of one item per player (any item). Multiplying and sharing stop at the cap; an item picked up with the stack already at the cap vanishes (chat notice). Printer, cauldron and give_item do not pass through here. 0 = no limit.",
                "Teto de cópias de um mesmo item por jogador (qualquer item). A multiplicação e o compartilhamento " +
                "param no teto; item pego com o stack já no teto some (aviso no chat). Impressora, caldeirão e " +
                "give_item não passam por aqui. 0 = sem limite.");
            _value.SettingChanged += (_, __) => Refresh();
            _includeLunar.SettingChanged += (_, __) => Refresh();
            _includeVoid.SettingChanged += (_, __) => Refresh();
            _stackCap.SettingChanged += (_, __) => Refresh();
            Refresh();
        }

        private void Refresh()
        {
            // A Value below 1 is written back as the default and nothing else is done here.
            // Writing the entry raises SettingChanged, which runs Refresh again with a valid value
            // and builds the rules then.
            if (_value.Value < 1)
            {
                Log.LogWarning($"Multiplier.Value={_value.Value} inválido (mínimo 1); usando {MultiplierRules.DefaultMultiplier}.");
                _value.Value = MultiplierRules.DefaultMultiplier;
                return;
            }
            _rules = new MultiplierRules(_value.Value, _includeLunar.Value, _includeVoid.Value, _stackCap.Value);
            // ActiveValue follows the rules only while enabled; while disabled it stays 1 until
            // OnEnable sets it.
            if (Enabled) ActiveValue = _rules.Multiplier;
            Log.LogInfo($"[Multiplier] Value={_rules.Multiplier}, IncludeLunar={_rules.IncludeLunar}, " +
                        $"IncludeVoid={_rules.IncludeVoid}, StackCap={_rules.StackCap}");
        }

        public override void ResetRunState()
        {
            // _loggedSkips is kept, so skipped items are not reported again in a new run.
            _granting = false;
            _logged = 0;
        }

        protected override void OnEnable()
        {
            Track("ItemDef.AttemptGrant", () => On.RoR2.ItemDef.AttemptGrant += OnAttemptGrant);
            // Enabled only turns true after OnEnable returns, so the value is set here.
            ActiveValue = _rules.Multiplier;
        }

        protected override void OnDisable()
        {
            On.RoR2.ItemDef.AttemptGrant -= OnAttemptGrant;
            _granting = false;
            ActiveValue = 1;
        }

        // Dispara o original 1x e concede o resto depois.
        private void OnAttemptGrant(On.RoR2.ItemDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
        {
            // When the multiplier is 1, when this grant is already inside a bonus grant, or when
            // running on a client, the game's grant runs untouched.
            if (_rules.Multiplier <= 1 || _granting || !NetworkServer.active)
            {
                orig(ref context);
                return;
            }

            // These defaults mean "not classified". If anything below throws, eligibilityChecked
            // stays false, and the pickup is granted once with no cap check and no bonus.
            CharacterBody body = null;
            ItemDef item = null;
            ItemKind kind = ItemKind.NoTier;
            int stackBefore = 0;
            bool eligibilityChecked = false;
            bool dropped = false;
            try
            {
                body = context.body;
                UniquePickup pickup = context.pickup;
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                item = pickupDef != null ? ItemCatalog.GetItemDef(pickupDef.itemIndex) : null;
                if (body && body.inventory && item)
                {
                    // Items listed in DroppedGrants still go through the cap check and are granted
                    // once, but they get no bonus.
                    dropped = DroppedGrants.IsDropped(item.itemIndex);
                    // Temporary and rental pickups are passed to the classifier as such.
                    kind = ItemClassifier.Classify(item, pickup.isTempItem || pickup.isRental);
                    // The permanent count before the grant serves as the base both for the cap
                    // check and for the bonus calculation.
                    stackBefore = body.inventory.GetItemCountPermanent(item.itemIndex);
                    eligibilityChecked = true;
                    // Log 1x por item que não multiplica.
                    if (kind is ItemKind.NoTier or ItemKind.Unique or ItemKind.Other or ItemKind.PreEquip)
                    {
                        // HashSet.Add returns false for an item already logged, so each skipped
                        // item is reported once.
                        if (_loggedSkips.Add(item.itemIndex))
                            Log.LogInfo(ItemClassifier.IsUnique(item.itemIndex)
                                ? $"[Multiplier] {item.name} NÃO multiplicado: item do mod que não multiplica"
                                : $"[Multiplier] {item.name} NÃO multiplicado: tipo {kind}, tier {item.tier} (sem regra de multiplicação)");
                    }
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }

            // Pre-equipment is never blocked by the cap. At the cap, the pickup is marked to be
            // destroyed without the game's notice, and orig is not called, so nothing is granted.
            // A broadcast then names the player and the item instead.
            if (eligibilityChecked && kind is not ItemKind.PreEquip &&
                MultiplierPipeline.AtHardCap(stackBefore, _rules))
            {
                context.shouldDestroy = true;
                context.shouldNotify = false;
                try
                {
                    string player = body.GetUserName();
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = $"<color=#e5c07b>{player}</color>: {Language.GetString(item.nameToken)} já está no teto ({_rules.StackCap}); o item sumiu.",
                    });
                    Log.LogInfo($"[Multiplier] {item.name}: {player} no teto ({stackBefore}/{_rules.StackCap}); pickup descartado.");
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
                return;
            }

            // The original grant gives the first copy and the bonus comes on top. For example,
            // stack 4 with a bonus of 2 ends at 4 + 1 + 2 = 7.
            orig(ref context);

            if (!eligibilityChecked | dropped)
                return;

            try
            {
                CharacterMaster master = body.master;
                PlayerCharacterMasterController pcmc = master ? master.playerCharacterMasterController : null;
                // The player's alive and connected state is passed with the kind and the stack to
                // MultiplierPipeline.Resolve, which applies the rules. A result of zero or less
                // means nothing extra is given.
                bool alive = body.healthComponent && body.healthComponent.alive;
                bool connected = pcmc && pcmc.isConnected;
                int bonus = MultiplierPipeline.Resolve(new PickupContext(kind, 1, stackBefore, alive, connected, false), _rules);
                if (bonus <= 0) return;

                // _granting is cleared in finally, so a failing GiveItemPermanent does not leave
                // later pickups passing straight through.
                _granting = true;
                try { body.inventory.GiveItemPermanent(item.itemIndex, bonus); }
                finally { _granting = false; }

                // Logs the first 10 bonus grants, then every 25th (25, 50, 75 and so on).
                if (++_logged <= 10 || _logged % 25 == 0)
                    Log.LogInfo($"[Multiplier] {item.name} ({kind}): +{bonus} (stack {stackBefore} -> {stackBefore + 1 + bonus}) (#{_logged})");
            }
            catch (Exception ex)
            {
                _granting = false;
                Fail(ex);
            }
        }
    }
}
