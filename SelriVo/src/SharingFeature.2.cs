/*
 * Shares each item a player picks up with the other players' masters, but only on the server and
 * only while the communism artifact is enabled in the run. OnAttemptGrant wraps the game's grant.
 * It classifies the pickup first, lets the original grant run for the picker, then builds one
 * Recipient per other player. It asks SharingPipeline.Resolve how many copies each one gets under
 * the configured MultiplierRules. Copies are given as rented, temporary or permanent items to
 * match the original pickup. The _granting flag and the two reusable lists are instance state
 * shared across calls and cleared by ResetRunState.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.Eligibility;
using SelriVo.Core.Pipeline;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Artefato "SelriVoCommunism": todo item que um jogador pega também vai para os
    /// outros jogadores, na quantidade dada pelo multiplicador configurado (lunares e void
    /// opcionais, teto por stack). Só o servidor distribui; item alugado ou temporário é
    /// repassado do mesmo jeito.
    /// </summary>
    public sealed class SharingFeature : Feature
    {
        public const string ArtifactName = "SelriVoCommunism";
        public const string Token = "SELRIVO_ARTIFACT_COMMUNISM";
        /// <summary>
        /// Stays null when registration fails, which makes ArtifactOn return false and leaves
        /// sharing inactive for the session.
        /// </summary>
        private static ArtifactDef _artifact;
        private readonly ConfigEntry<bool> _multiplierEnabled;
        private readonly ConfigEntry<int> _value;
        private readonly ConfigEntry<bool> _includeLunar;
        private readonly ConfigEntry<bool> _includeVoid;
        private readonly ConfigEntry<int> _stackCap;
        /// <summary>
        /// Set only while this class hands out copies; any AttemptGrant arriving meanwhile goes
        /// straight to the original, so the copies given here are not shared again.
        /// </summary>
        private bool _granting;
        /// <summary>
        /// Parallel with _recipients: entry i of both lists, and of the array Resolve returns,
        /// refers to the same player. Both lists are reused and cleared at the start of each share.
        /// </summary>
        private readonly System.Collections.Generic.List<CharacterMaster> _others = new System.Collections.Generic.List<CharacterMaster>();
        private readonly System.Collections.Generic.List<Recipient> _recipients = new System.Collections.Generic.List<Recipient>();

        public SharingFeature(Cfg cfg, ManualLogSource log)
            : base("Sharing", cfg, log, (ConfigEntry<bool>)null)
        {
            // Section switch for the multiplier, off by default; when off, OnAttemptGrant hands
            // the rules a value of 1 instead of Value.
            _multiplierEnabled = cfg.BindEnabled("Multiplier", null, false);
            _value = cfg.Bind("Multiplier", "Value",
                10,
                $"Quantas cópias no total cada item coletado rende (1 = normal, 2 = dobra, 10 = dez cópias). Menor que 1 volta para {10}.");
            _includeLunar = cfg.Bind("Multiplier", "IncludeLunar", true, "Também multiplica itens lunares (azuis). Desligado: lunares vêm em 1 cópia.");
            _includeVoid = cfg.Bind("Multiplier", "IncludeVoid", true, "Também multiplica itens void (roxos). Desligado: void vêm em 1 cópia.");
            _stackCap = cfg.Bind("Multiplier", "StackCap",
                150,
                "Teto de cópias de um mesmo item por jogador (qualquer item). A multiplicação e o compartilhamento param no teto; item pego com o stack já no teto some (aviso no chat). Impressora, caldeirão e give_item não passam por aqui. 0 = sem limite.");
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
                LanguageAPI.Add(_artifact.nameToken, "Artefato do Comunismo");
                LanguageAPI.Add(_artifact.descriptionToken, "Todo item pego por um jogador também vai para os outros jogadores vivos. Todos os tipos, de todas as expansões.");
                // A refused or throwing registration leaves _artifact null rather than half set
                // up, and the plugin keeps loading.
                if (!ContentAddition.AddArtifactDef(_artifact))
                {
                    log.LogError("Sharing: ContentAddition recusou o artefato.");
                    _artifact = null;
                }
                else
                {
                    log.LogInfo($"Sharing: artefato '{ArtifactName}' registrado.");
                }
            }
            catch (System.Exception e)
            {
                log.LogError($"Sharing: falha ao registrar o artefato (o plugin segue sem ele): {e}");
                _artifact = null;
            }
        }

        private static bool ArtifactOn()
        {
            var manager = RunArtifactManager.instance;
            // Needs a registered def, a live run manager and the artifact chosen for this run;
            // outside a run the manager check fails.
            return _artifact && manager && manager.IsArtifactEnabled(_artifact);
        }

        public override void ResetRunState()
        {
            _granting = false;
            _others.Clear();
            _recipients.Clear();
        }

        protected override void OnEnable() => Track("ItemDef.AttemptGrant", () => On.RoR2.ItemDef.AttemptGrant += OnAttemptGrant);

        protected override void OnDisable()
        {
            On.RoR2.ItemDef.AttemptGrant -= OnAttemptGrant;
            // Lowered here so sharing is not left blocked when the feature is enabled again.
            _granting = false;
        }

        private void OnAttemptGrant(On.RoR2.ItemDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
        {
            // Clients, runs without the artifact, and the grants this class makes itself skip all
            // sharing logic.
            if (_granting || !NetworkServer.active || !ArtifactOn())
            {
                orig(ref context);
                return;
            }
            CharacterBody body = null;
            ItemDef itemDef = null;
            ItemKind kind = ItemKind.Unknown;
            bool rental = false;
            float decayValue = 0f;
            // Everything needed for sharing is read before the original grant runs. Setting
            // itemDef to null is the signal to skip sharing, and an exception here also clears it,
            // so the picker still receives the item.
            try
            {
                body = context.body;
                UniquePickup pickup = context.pickup;
                rental = pickup.isRental;
                if (pickup.isTempItem)
                {
                    // Only temporary items carry a decay value; otherwise it stays 0, and the
                    // permanent or rental branch is used below.
                    decayValue = pickup.decayValue;
                }
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                itemDef = pickupDef != null ? ItemCatalog.GetItemDef(pickupDef.itemIndex) : null;
                if (body && body.master && itemDef)
                {
                    // Rented and temporary pickups are flagged to the classifier through its
                    // second argument.
                    kind = ItemClassifier.Classify(itemDef, pickup.isTempItem || pickup.isRental);
                }
                else
                {
                    itemDef = null;
                }
                // Items that DroppedGrants reports as dropped still go to the picker but are not
                // shared.
                if (itemDef && DroppedGrants.IsDropped(itemDef.itemIndex))
                {
                    itemDef = null;
                }
            }
            catch (System.Exception e)
            {
                itemDef = null;
                Fail(e);
            }
            orig(ref context);
            if (!itemDef)
            {
                return;
            }
            try
            {
                // Example: with the switch off, the rules get 1 whatever Value holds; with it on
                // and Value 10, they get 10, together with the lunar, void and StackCap settings.
                int value = _multiplierEnabled.Value ? _value.Value : 1;
                MultiplierRules rules = new MultiplierRules(value, _includeLunar.Value, _includeVoid.Value, _stackCap.Value);
                CharacterMaster origin = body.master;
                System.Collections.Generic.List<CharacterMaster> others = _others;
                System.Collections.Generic.List<Recipient> recipients = _recipients;
                others.Clear();
                recipients.Clear();
                // Null controllers, the picker's own master and masters without an inventory are
                // skipped; dead and disconnected players are still listed, with that state passed
                // to the pipeline.
                foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances)
                {
                    CharacterMaster master = controller ? controller.master : null;
                    if (!master || master == origin || !master.inventory)
                    {
                        continue;
                    }
                    CharacterBody recipientBody = master.GetBody();
                    others.Add(master);
                    // Each recipient carries its current permanent count of this item, whether its
                    // body is alive, and whether its controller is connected; a master with no
                    // body counts as not alive.
                    recipients.Add(new Recipient(
                        master.inventory.GetItemCountPermanent(itemDef.itemIndex),
                        recipientBody && recipientBody.healthComponent && recipientBody.healthComponent.alive,
                        controller.isConnected));
                }
                if (others.Count == 0)
                {
                    return;
                }
                // The pickup is described as one copy of this kind; Resolve returns one copy count
                // per recipient, in list order.
                int[] copies = SharingPipeline.Resolve(new PickupContext(kind, 1, 0, true, true, false), rules, true, false, recipients);
                // Raised before giving so nested grants bypass sharing; the finally lowers it even
                // if a give throws.
                _granting = true;
                try
                {
                    for (int i = 0; i < copies.Length; i++)
                    {
                        if (copies[i] > 0)
                        {
                            Inventory inventory = others[i].inventory;
                            // Rental takes precedence over temporary. A temporary grant multiplies
                            // the decay value by the count, e.g. decay 0.5 and 3 copies give 1.5.
                            if (rental)
                            {
                                inventory.GiveItemRented(itemDef.itemIndex, copies[i]);
                            }
                            else if (decayValue > 0f)
                            {
                                inventory.GiveItemTemp(itemDef.itemIndex, decayValue * copies[i]);
                            }
                            else
                            {
                                inventory.GiveItemPermanent(itemDef.itemIndex, copies[i]);
                            }
                        }
                    }
                }
                finally
                {
                    _granting = false;
                }
                // The per-player figure printed is the first recipient's count.
                Log.LogInfo(
                    $"[Sharing] {itemDef.name} ({kind}): {others.Count} jogador(es) de {origin.name}, +{(copies.Length > 0 ? copies[0] : 0)} cada");
            }
            catch (System.Exception e)
            {
                // Also lowered here in case the failure happened before the inner try was entered.
                _granting = false;
                Fail(e);
            }
        }
    }
}
