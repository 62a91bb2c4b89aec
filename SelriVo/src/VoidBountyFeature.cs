/*
 * Adds an artifact at startup and applies its effects through a feature instance hooked to scene
 * population and to master start. Register fills the static definition, drop tables and spawn
 * card. The instance hooks only read these, and they act only on the server while the artifact is
 * on in the current run. Per stage, extra Void chests are placed with a run-seeded random
 * generator, and vanilla Void chest tables are swapped for the all-Void table. Enemy masters
 * receive health-boost items when they start.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Artefato do Vazio: com o artefato ativado no lobby, todo estágio ganha baús do Vazio adicionais e os baús do Vazio
    /// vanilla do estágio passam a sortear entre todos os itens do Vazio. Inimigos ganham +50% de vida base
    /// (5 BoostHp). Só no servidor do host.
    /// </summary>
    public sealed class VoidBountyFeature : Feature
    {
        public const string ArtifactName = "SelriVoVoidBounty";
        public const string Token = "SELRIVO_ARTIFACT_VOIDBOUNTY";

        private const int HealthBoostStacks = 5; // +50% de vida base

        /// <summary>
        /// Stays null when registration failed, which makes IsEnabled false and turns every hook
        /// into a no-op.
        /// </summary>
        private static ArtifactDef _def;
        /// <summary>
        /// With the normal tiers at zero, this table draws only from the Void tiers. The weights
        /// 0.60 + 0.30 + 0.08 + 0.02 add up to 1, so they read directly as shares.
        /// </summary>
        private static BasicPickupDropTable _allVoid;
        /// <summary>
        /// Used only for a reference comparison that identifies stage chests still using the
        /// vanilla Void table.
        /// </summary>
        private static PickupDropTable _vanillaVoid;
        /// <summary>
        /// If this is missing, OnPostPopulate returns early, so both the extra chests and the table
        /// swap are skipped and only the health boost remains.
        /// </summary>
        private static InteractableSpawnCard _voidChestCard;

        private readonly ConfigEntry<int> _extra;
        private Xoroshiro128Plus _rng; // null força re-seed pelo seed da run

        public static void Register(ManualLogSource log)
        {
            try
            {
                _def = ScriptableObject.CreateInstance<ArtifactDef>();
                _def.cachedName = ArtifactName;
                _def.nameToken = Token + "_NAME";
                _def.descriptionToken = Token + "_DESC";
                _def.smallIconSelectedSprite = TitheArtifact.LoadIcon("vazio_selecionado.png", new Color32(170, 70, 200, 255));
                _def.smallIconDeselectedSprite = TitheArtifact.LoadIcon("vazio_desmarcado.png", new Color32(90, 90, 90, 255));

                LanguageAPI.Add(_def.nameToken, "Artefato do Vazio");
                LanguageAPI.Add(_def.descriptionToken, "Mais baús do Vazio aparecem em cada estágio, e eles podem conter qualquer item do Vazio. Todos os inimigos têm 50% a mais de vida.");

                _allVoid = ScriptableObject.CreateInstance<BasicPickupDropTable>();
                _allVoid.name = "dtSelriVoAllVoid";
                // Keeps Unity's unused-asset unloading from destroying this runtime-created table,
                // which is referenced only from script and chest components.
                _allVoid.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _allVoid.tier1Weight = 0f;
                _allVoid.tier2Weight = 0f;
                _allVoid.tier3Weight = 0f;
                _allVoid.voidTier1Weight = 0.60f;
                _allVoid.voidTier2Weight = 0.30f;
                _allVoid.voidTier3Weight = 0.08f;
                _allVoid.voidBossWeight = 0.02f;

                // WaitForCompletion blocks Awake until each asset is loaded.
                _vanillaVoid = Addressables.LoadAssetAsync<PickupDropTable>("RoR2/Base/Common/dtVoidChest.asset").WaitForCompletion();
                _voidChestCard = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/DLC1/VoidChest/iscVoidChest.asset").WaitForCompletion();
                if (!_vanillaVoid || !_voidChestCard)
                {
                    log.LogWarning("VoidBounty: dtVoidChest/iscVoidChest indisponíveis; o artefato fica só com a vida extra.");
                }

                if (!ContentAddition.AddArtifactDef(_def))
                {
                    log.LogError("VoidBounty: ContentAddition recusou o artefato.");
                    _def = null;
                    return;
                }

                log.LogInfo($"VoidBounty: artefato '{ArtifactName}' registrado.");
            }
            catch (Exception e)
            {
                log.LogError(string.Format("VoidBounty: falha ao registrar o artefato (o plugin segue sem ele): {0}", e));
                _def = null;
            }
        }

        public static bool IsEnabled()
        {
            var rm = RunArtifactManager.instance;
            return _def && rm && rm.IsArtifactEnabled(_def);
        }

        public VoidBountyFeature(Cfg cfg, ManualLogSource log)
            : base("VoidBounty", cfg, log, "Void artifact: with it enabled in the lobby, +ExtraChests Void chests per stage, each rolling among all Void items; enemies get +50% health.", "Artefato do Vazio: com ele ativado no lobby, +ExtraChests baús do Vazio por estágio, todos sorteando entre todos os itens do Vazio; inimigos com +50% de vida.", true)
        {
            // A negative value spawns nothing, because the loop bound is clamped with Math.Max(0,
            // value).
            _extra = cfg.Bind("VoidBounty", "ExtraChests", 5,
                "Extra Void chests in each stage while the artifact is active.",
                "Baús do Vazio a mais em cada estágio com o artefato ativo.");
        }

        /// <summary>Fronteira de run: o próximo estágio re-semeia o sorteio pelo seed da run.</summary>
        public override void ResetRunState()
        {
            _rng = null;
        }

        protected override void OnEnable()
        {
            Track("SceneDirector.onPostPopulateSceneServer", () => SceneDirector.onPostPopulateSceneServer += OnPostPopulate);
            Track("CharacterMaster.onStartGlobal", () => CharacterMaster.onStartGlobal += OnMasterStart);
        }

        protected override void OnDisable()
        {
            // Unsubscribes without checking whether OnEnable ran; removing a handler that was
            // never added is a no-op for C# events.
            SceneDirector.onPostPopulateSceneServer -= OnPostPopulate;
            CharacterMaster.onStartGlobal -= OnMasterStart;
        }

        // Depois de o estágio ser populado, para que os baús do estágio já existam.
        private void OnPostPopulate(SceneDirector director)
        {
            try
            {
                var run = Run.instance;
                // Every stage goes through this gate, so clients, runs without the artifact, and
                // missing assets change nothing.
                if (!NetworkServer.active || !run || !IsEnabled() || !_voidChestCard || !DirectorCore.instance) return;

                if (_rng == null)
                {
                    // The generator is created on the first populated stage of a run and then
                    // carries on across stages. The same run seed therefore yields the same random
                    // sequence, until ResetRunState nulls it.
                    _rng = new Xoroshiro128Plus(run.seed ^ 6219270167941372243ul);
                }

                var spawned = 0;
                for (var i = 0; i < Math.Max(0, _extra.Value); i++)
                {
                    var req = new DirectorSpawnRequest(_voidChestCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, _rng);
                    // TrySpawnObject yields an object only on success, so spawned counts
                    // placements that worked. It can be lower than ExtraChests when the random
                    // placement fails.
                    if (DirectorCore.instance.TrySpawnObject(req)) spawned++;
                }

                var converted = 0;
                // The scan runs after the extra spawns, so those chests are converted too if they
                // carry the vanilla table. Chests already switched to _allVoid no longer match and
                // are not counted again.
                var instances = InstanceTracker.GetInstancesList<ChestBehavior>();
                for (var i = 0; i < instances.Count; i++)
                {
                    var chest = instances[i];
                    if (chest && chest.dropTable == _vanillaVoid)
                    {
                        chest.dropTable = _allVoid;
                        converted++;
                    }
                }

                Log.LogInfo(string.Format("[VoidBounty] estágio: +{0} baús do Vazio; {1} baú(s) sorteando entre todos os itens do Vazio.", spawned, converted));
            }
            catch (Exception e) { Fail(e); }
        }

        // +5 BoostHp permanente para inimigos (Monster, Lunar, Void) com o artefato ativo.
        private void OnMasterStart(CharacterMaster master)
        {
            try
            {
                if (!NetworkServer.active || !master) return;
                // Player masters are skipped first, and then only the Monster, Lunar and Void
                // teams qualify, so allies on the Player team are never boosted.
                if (master.playerCharacterMasterController) return;
                if (!IsEnabled()) return;
                var team = master.teamIndex;
                if (team != TeamIndex.Monster && team != TeamIndex.Lunar && team != TeamIndex.Void) return;

                var inv = master.inventory;
                // The items are given once per master start, so each enemy gets exactly five
                // stacks and respawned masters get theirs again.
                if (inv) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, HealthBoostStacks);
            }
            catch (Exception e) { Fail(e); }
        }
    }
}
