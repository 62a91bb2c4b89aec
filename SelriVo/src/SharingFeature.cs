/*
 * Shares every item a player collects with the other players, hooking the single point where item
 * grants happen. A grant is left untouched when it is nested inside this handler's own grants,
 * runs on a client, or happens while the artifact is off. Otherwise the pickup is read first and
 * the collector's own grant runs through orig. Next, the other player masters are gathered
 * alongside their current permanent count, alive state and connection state. SharingPipeline then
 * turns that into a copy count per recipient, and each count is given in the same form as the
 * pickup: rented, temporary or permanent.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using SelriVo.Core;
using SelriVo.Core.Eligibility;
using SelriVo.Core.Pipeline;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Artefato do Comunismo: todo item que um jogador ganha vai também para os
    /// outros jogadores. Um ponto só: o <c>ItemDef.AttemptGrant</c>; o jogador
    /// coletor é o dono do grant.
    /// <para>
    /// Quantas cópias cada um recebe é decidido pelo <see cref="SharingPipeline"/>,
    /// com o multiplicador (se ligado), os filtros de lunar/void e o teto por
    /// stack. Itens alugados continuam alugados e temporários continuam
    /// temporários.
    /// </para>
    /// </summary>
    public sealed class SharingFeature : Feature
    {
        public const string ArtifactName = "SelriVoCommunism";
        public const string Token = "SELRIVO_ARTIFACT_COMMUNISM";

        /// <summary>
        /// Set by Register. It stays null if registration is refused or throws, which makes
        /// ArtifactOn false, so every grant then passes through unshared.
        /// </summary>
        private static ArtifactDef _artifact;

        private readonly ConfigEntry<bool> _multiplierEnabled;
        private readonly ConfigEntry<int> _value;
        private readonly ConfigEntry<bool> _includeLunar;
        private readonly ConfigEntry<bool> _includeVoid;
        private readonly ConfigEntry<int> _stackCap;
        /// <summary>
        /// Reentrancy guard. It is true only while this handler is giving copies to other players,
        /// and any AttemptGrant reached then goes straight to orig, so shared copies are never
        /// shared a second time.
        /// </summary>
        private bool _granting;
        /// <summary>
        /// Filled in step with _recipients: entry i of each list describes the same player, and
        /// entry i of the array returned by SharingPipeline.Resolve is applied to _others[i].
        /// </summary>
        private readonly List<CharacterMaster> _others = new List<CharacterMaster>();
        private readonly List<Recipient> _recipients = new List<Recipient>();

        public SharingFeature(Cfg cfg, ManualLogSource log)
            : base("Sharing", cfg, log, null)
        {
            // The multiplier is off by default. When it is off, OnAttemptGrant uses 1 as the value
            // whatever _value holds.
            _multiplierEnabled = cfg.BindEnabled("Multiplier", null, null, false);
            _value = cfg.Bind("Multiplier", "Value", MultiplierRules.DefaultMultiplier, "How many copies in total each collected item yields (1 = normal, 2 = double, 10 = ten copies). Less than 1 falls back to 10.", "Quantas cópias no total cada item coletado rende (1 = normal, 2 = dobra, 10 = dez cópias). Menor que 1 volta para 10.");
            _includeLunar = cfg.Bind("Multiplier", "IncludeLunar", true, "Also multiplies lunar (blue) items. Off: lunar items come as 1 copy.", "Também multiplica itens lunares (azuis). Desligado: lunares vêm em 1 cópia.");
            _includeVoid = cfg.Bind("Multiplier", "IncludeVoid", true, "Also multiplies void (purple) items. Off: void items come as 1 copy.", "Também multiplica itens void (roxos). Desligado: void vêm em 1 cópia.");
            _stackCap = cfg.Bind("Multiplier", "StackCap", 150, "Cap on copies of the same item per player (any item). Multiplying and sharing stop at the cap; an item picked up with the stack already at the cap disappears (chat notice). Printer, cauldron and give_item don't go through here. 0 = no limit.", "Teto de cópias de um mesmo item por jogador (qualquer item). A multiplicação e o compartilhamento param no teto; item pego com o stack já no teto some (aviso no chat). Impressora, caldeirão e give_item não passam por aqui. 0 = sem limite.");
        }

        public static void Register(ManualLogSource log)
        {
            try
            {
                _artifact = ScriptableObject.CreateInstance<ArtifactDef>();
                _artifact.cachedName = ArtifactName;
                _artifact.nameToken = "SELRIVO_ARTIFACT_COMMUNISM_NAME";
                _artifact.descriptionToken = "SELRIVO_ARTIFACT_COMMUNISM_DESC";
                _artifact.smallIconSelectedSprite = TitheArtifact.LoadIcon("comunismo_selecionado.png", new Color32(200, 20, 20, 255));
                _artifact.smallIconDeselectedSprite = TitheArtifact.LoadIcon("comunismo_desmarcado.png", new Color32(90, 90, 90, 255));
                Loc.Add("SELRIVO_ARTIFACT_COMMUNISM_NAME", "Artifact of Communism", "Artefato do Comunismo");
                Loc.Add("SELRIVO_ARTIFACT_COMMUNISM_DESC", "Every item picked up by a player also goes to the other living players. All types, from all expansions.", "Todo item pego por um jogador também vai para os outros jogadores vivos. Todos os tipos, de todas as expansões.");
                if (!ContentAddition.AddArtifactDef(_artifact))
                {
                    log.LogError("Sharing: ContentAddition recusou o artefato.");
                    _artifact = null;
                }
                else log.LogInfo($"Sharing: artefato '{ArtifactName}' registrado.");
            }
            catch (Exception e)
            {
                log.LogError($"Sharing: falha ao registrar o artefato (o plugin segue sem ele): {e}");
                _artifact = null;
            }
        }

        /// <summary>
        /// False when the artifact was not registered or when no RunArtifactManager exists, for
        /// example outside a run.
        /// </summary>
        private static bool ArtifactOn()
        {
            RunArtifactManager m = RunArtifactManager.instance;
            return _artifact && m && m.IsArtifactEnabled(_artifact);
        }

        /// <summary>
        /// Both lists are refilled on every shared grant, so clearing them here only drops the
        /// previous run's masters.
        /// </summary>
        public override void ResetRunState()
        {
            _granting = false;
            _others.Clear();
            _recipients.Clear();
        }

        protected override void OnEnable()
        {
            Track("ItemDef.AttemptGrant", () => On.RoR2.ItemDef.AttemptGrant += OnAttemptGrant);
        }

        protected override void OnDisable()
        {
            On.RoR2.ItemDef.AttemptGrant -= OnAttemptGrant;
            // Reset here so that a later re-enable cannot start with the guard stuck on, which
            // would pass every grant through unshared.
            _granting = false;
        }

        private void OnAttemptGrant(On.RoR2.ItemDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
        {
            // Pass-through cases: a grant nested inside this handler's own giving, client side, or
            // artifact off.
            if (_granting || !NetworkServer.active || !ArtifactOn())
            {
                orig.Invoke(ref context);
                return;
            }

            // Leitura antes do grant.
            CharacterBody body = null;
            // These fields are captured before orig runs, so the share is based on the pickup as
            // it was offered. Any failure while reading leaves def null, which still lets the
            // normal grant happen but skips sharing.
            ItemDef def = null;
            ItemKind kind = ItemKind.Ineligible;
            bool rent = false;
            float decay = 0f;
            try
            {
                body = context.body;
                UniquePickup pickup = context.pickup;
                rent = pickup.isRental;
                if (pickup.isTempItem)
                {
                    decay = pickup.decayValue;
                }
                PickupDef pd = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                def = pd != null ? ItemCatalog.GetItemDef(pd.itemIndex) : null;
                if (def && body && body.master)
                {
                    // The classifier is told whether the pickup is temporary or rented. Without a
                    // body and master, def is nulled and kind stays Ineligible.
                    kind = ItemClassifier.Classify(def, pickup.isTempItem || pickup.isRental);
                }
                else def = null;
                // Items flagged in DroppedGrants and items of NoTier are not shared.
                if (def && DroppedGrants.IsDropped(def.itemIndex)) def = null;
                if (def && def.tier == ItemTier.NoTier) def = null;
            }
            catch (Exception e)
            {
                def = null;
                Fail(e);
            }

            // The collector always receives the original grant, whatever the sharing code below
            // does or throws.
            orig.Invoke(ref context);
            if (!def) return;

            try
            {
                int value = _multiplierEnabled.Value ? _value.Value : 1;
                MultiplierRules rules = new MultiplierRules(value, _includeLunar.Value, _includeVoid.Value, _stackCap.Value);
                CharacterMaster self = body.master;

                _others.Clear();
                _recipients.Clear();
                // Every other player master with an inventory is collected, including dead or
                // disconnected ones. Their alive and connected flags go to the pipeline together
                // with their permanent count of this item, and the pipeline decides how many
                // copies each one gets.
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    CharacterMaster m = pcmc ? pcmc.master : null;
                    if (!m || m == self || !m.inventory) continue;
                    CharacterBody recipientBody = m.GetBody();
                    _others.Add(m);
                    _recipients.Add(new Recipient(
                        m.inventory.GetItemCountPermanent(def.itemIndex),
                        recipientBody && recipientBody.healthComponent && recipientBody.healthComponent.alive,
                        pcmc.isConnected));
                }
                // No other players, for example in a solo run: there is nothing to share.
                if (_others.Count == 0) return;

                PickupContext ctx = new PickupContext(kind, 1, 0, true, true, false);
                int[] copies = SharingPipeline.Resolve(ctx, rules, true, false, _recipients);

                // Set before giving copies and reset in finally, so an exception in one give
                // cannot leave the guard on.
                _granting = true;
                try
                {
                    for (int i = 0; i < copies.Length; i++)
                    {
                        if (copies[i] <= 0) continue;
                        Inventory inv = _others[i].inventory;
                        // Rentals stay rentals. Temporary pickups give their decay value scaled by
                        // copies, so a decay of 1 with 3 copies becomes GiveItemTemp of 3.
                        // Anything else is given as permanent.
                        if (rent) inv.GiveItemRented(def.itemIndex, copies[i]);
                        else if (decay > 0f) inv.GiveItemTemp(def.itemIndex, decay * copies[i]);
                        else inv.GiveItemPermanent(def.itemIndex, copies[i]);
                    }
                }
                finally
                {
                    _granting = false;
                }
                Log.LogInfo($"[Sharing] {def.name} ({kind}): {_others.Count} jogador(es) de {self.name}, +{(copies.Length > 0 ? copies[0] : 0)} cada");
            }
            catch (Exception e)
            {
                // Also clears the guard when the step that threw came before the inner try.
                _granting = false;
                Fail(e);
            }
        }
    }
}
