/*
 * Runs a shop in the Bazaar Between Time on the server, paid with money carried over from the
 * previous stage or with lunar coins. When a scene exit heads into the bazaar from another scene,
 * OnBeginExit moves each player's money into _stash and zeroes it. OnPostPopulate then pays the
 * stash back, and in the bazaar SetUpShop spawns chests of weighted tiers, each with a floating
 * item display, plus an optional pod. Purchases arrive through OnPurchase, registered with
 * PurchaseHub, which drops the item copies or pays out the pod's gold. Two On hooks are attached
 * only during a visit: one caps pod exchanges and one keeps shop objects out of the supply-drop
 * hacking targets. _coef is recorded on every non-bazaar stage, so prices are anchored to the
 * stage played just before the bazaar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.CaptainSupplyDrop;
using RoR2;
using SelriVo.Core.Bazaar;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Bazar Maior: no Bazar entre Tempos aparecem baús com itens à mostra
    /// (1-6, pesos por tier), comprados com o dinheiro que SOBROU do estágio
    /// ou com moedas lunares. Ao entrar no portal do bazar o ouro fica guardado
    /// (não vira XP). Um casulo lunar aceita moeda lunar e devolve ouro escalado
    /// com a dificuldade. Os baús e o casulo ficam fora do alvo do hack da
    /// CaptainSupplyDrop.
    /// </summary>
    public sealed class BazaarFeature : Feature
    {
        /// <summary>
        /// Shared config section for every key bound below, and also passed to the base feature.
        /// </summary>
        private const string Section = "Bazaar";

        // A praça do Bazar, de frente pra câmera.
        static readonly Vector3[] ChestPositions =
        {
            new Vector3(-99.1f, -26.0f, -54.6f), new Vector3(-95f, -26.2f, -57.7f), new Vector3(-90.9f, -26.0f, -60.7f),
            new Vector3(-86.5f, -26.2f, -63.8f), new Vector3(-82.3f, -25.0f, -67.0f), new Vector3(-78.0f, -24.7f, -70.3f),
        };
        /// <summary>
        /// Pairs by index with ChestPositions: slot i uses both arrays. Each array holds six
        /// entries, so the chest count must never exceed six.
        /// </summary>
        static readonly float[] ChestYaw = { 34.4f, 35.2f, 36.0f, 37.4f, 38.2f, 37.2f };

        // Posição do casulo do Newt.
        static readonly Vector3 PodPosition = new Vector3(-118.9f, -23.4f, -45.4f);

        // O visual do drop é o próprio item, mostrado acima e ao lado do baú.
        static readonly Vector3 DisplayOffset = new Vector3(-2f, 4f, -3f);

        /// <summary>
        /// The seven per-tier arrays are indexed by tier number, and SetUpShop casts that number to
        /// BazaarTier. The order here must therefore match the BazaarTier order that Pool maps to
        /// drop lists.
        /// </summary>
        static readonly string[] TierKeys = { "White", "Green", "Red", "Boss", "Lunar", "Equipment", "LunarEquipment" };
        static readonly string[] TierNames = { "brancos", "verdes", "vermelhos", "de chefe (amarelos)", "lunares", "equipamentos", "equipamentos lunares" };
        /// <summary>
        /// With these defaults only White, Green and Red chests can appear; the other tiers need a
        /// nonzero configured weight.
        /// </summary>
        static readonly float[] DefaultWeight = { 0.55f, 0.30f, 0.15f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// Gold prices in small-chest units, handed to BazaarRules.GoldCost together with the
        /// anchored coefficient; for example, Red at 16 is priced like a legendary chest.
        /// </summary>
        static readonly float[] DefaultCost = { 1f, 2f, 16f, 24f, 16f, 8f, 16f };
        static readonly int[] DefaultLunarCost = { 1, 2, 3, 5, 3, 3, 3 };
        static readonly int[] DefaultStock = { 10, 10, 10, 10, 10, 10, 10 };

        /// <summary>
        /// Coin-burst prefab, loaded on the first pod exchange and kept in a static, so later
        /// visits reuse it.
        /// </summary>
        static GameObject _coinEffect;

        /// <summary>
        /// Per-chest sale state: what drops, how many sales are allowed and made, copies per sale,
        /// and the floating display that is removed when stock runs out.
        /// </summary>
        sealed class Offer
        {
            public UniquePickup Pickup;
            public int Stock;
            public int Sold;
            public int Drops;
            public GameObject Display;
        }

        /// <summary>
        /// One entry per tier, filled by the constructor loop and read by tier index.
        /// </summary>
        readonly ConfigEntry<float>[] _weight = new ConfigEntry<float>[7];
        readonly ConfigEntry<float>[] _cost = new ConfigEntry<float>[7];
        readonly ConfigEntry<int>[] _lunarCost = new ConfigEntry<int>[7];
        readonly ConfigEntry<int>[] _stock = new ConfigEntry<int>[7];
        readonly ConfigEntry<bool> _lunarMode;
        readonly ConfigEntry<bool> _keepMoney;
        /// <summary>
        /// _maxExchanges of 0 skips the pod, and a negative value removes the per-player cap in
        /// OnGetInteractability.
        /// </summary>
        readonly ConfigEntry<int> _chests, _coinWorth, _maxExchanges, _tempChance, _tempAmount;
        readonly ConfigEntry<bool> _announce;

        /// <summary>
        /// Maps a chest object to its offer. It is filled only while a bazaar shop stands and,
        /// together with _pod, defines InVisit.
        /// </summary>
        readonly Dictionary<GameObject, Offer> _offers = new Dictionary<GameObject, Offer>();
        /// <summary>
        /// Money taken at the bazaar portal, held per master until RestoreMoney adds it back.
        /// </summary>
        readonly Dictionary<CharacterMaster, uint> _stash = new Dictionary<CharacterMaster, uint>();
        /// <summary>
        /// Pod exchanges per player in the current visit; cleared by ClearVisit.
        /// </summary>
        readonly Dictionary<CharacterMaster, int> _exchanges = new Dictionary<CharacterMaster, int>();
        GameObject _pod;
        PurchaseInteraction _podPi;
        /// <summary>
        /// Records whether the On hooks are attached, so SetHooks never adds or removes them twice.
        /// </summary>
        bool _hooked;
        /// <summary>
        /// Difficulty coefficient of the last non-bazaar stage; 0 means none has been recorded in
        /// this run.
        /// </summary>
        float _coef;
        /// <summary>
        /// Coefficient actually used for this visit's chest prices, pod payout and announcement.
        /// </summary>
        float _bazaarCoef;
        /// <summary>
        /// Built once per run from the run seed, so shop rolls repeat for the same seed;
        /// ResetRunState nulls it.
        /// </summary>
        Xoroshiro128Plus _rng;
        /// <summary>
        /// Effective weight per tier for the current shop, zeroed for tiers whose drop list is
        /// empty.
        /// </summary>
        readonly float[] _weights = new float[7];
        /// <summary>
        /// Reused scratch list of eligible pickups for one tier; it is emptied once the shop is
        /// built.
        /// </summary>
        readonly List<PickupIndex> _candidates = new List<PickupIndex>();

        /// <summary>
        /// Binds the general options first, then four entries per tier with keys built from
        /// TierKeys, such as "RedCost" or "GreenStock".
        /// </summary>
        public BazaarFeature(Cfg cfg, ManualLogSource log)
            : base(Section, cfg, log, "Bazar Maior: o Bazar entre Tempos ganha baús com itens à mostra, comprados com o ouro que sobrou do estágio (ou moedas lunares), e um casulo que troca moeda lunar por ouro.", true)
        {
            _lunarMode = cfg.Bind(Section, "PayWithLunarCoins", false, "Os baús do bazar custam moedas lunares (preços LunarCost de cada tier) em vez de ouro.");
            _keepMoney = cfg.Bind(Section, "KeepMoney", true, "Ao entrar no portal do bazar, o ouro NÃO vira XP: fica para gastar no bazar. O que sobrar vira XP ao sair. Desligado: o ouro vira XP como no jogo.");
            _chests = cfg.Bind(Section, "Chests", 6, "Quantos baús aparecem (1 a " + 6 + ").");
            _coinWorth = cfg.Bind(Section, "LunarCoinGold", 50, "Ouro por moeda lunar no casulo ao lado do Newt (escala com a dificuldade como os baús; 25 = um baú pequeno, 50 = um médio).");
            _maxExchanges = cfg.Bind(Section, "MaxExchangesPerPlayer", 3, "Quantas trocas de moeda lunar por ouro cada jogador pode fazer por visita. 0 = sem casulo; -1 = sem limite.");
            _tempChance = cfg.Bind(Section, "TemporaryChance", 10, "Chance (%) de um baú vender itens temporários: entrega TemporaryAmount cópias que somem com o tempo. Equipamentos nunca.");
            _tempAmount = cfg.Bind(Section, "TemporaryAmount", 5, "Cópias entregues por compra num baú de itens temporários.");
            _announce = cfg.Bind(Section, "Announce", true, "Avisa no chat, ao chegar no bazar, quantos baús estão à venda e quanto ouro o casulo dá por moeda lunar.");
            for (int i = 0; i < 7; i++)
            {
                string key = TierKeys[i];
                string name = TierNames[i];
                _weight[i] = cfg.Bind(Section, key + "Weight", DefaultWeight[i], "Peso relativo de um baú vender itens " + name + " (0 = nunca).");
                _cost[i] = cfg.Bind(Section, key + "Cost", DefaultCost[i], "Preço dos itens " + name + " em baús pequenos do estágio anterior (1 = um baú pequeno, 2 = um médio, 16 = um lendário).");
                _lunarCost[i] = cfg.Bind(Section, key + "LunarCost", DefaultLunarCost[i], "Preço dos itens " + name + " em moedas lunares (com PayWithLunarCoins).");
                _stock[i] = cfg.Bind(Section, key + "Stock", DefaultStock[i], "Quantas vezes um baú de itens " + name + " pode ser comprado. -1 = sem limite.");
            }
        }

        /// <summary>
        /// The purchase callback is registered through PurchaseHub rather than a direct event
        /// subscription; OnDisable clears it by passing null.
        /// </summary>
        protected override void OnEnable()
        {
            Track("SceneExitController.onBeginExit", () => SceneExitController.onBeginExit += OnBeginExit);
            Track("SceneDirector.onPostPopulateSceneServer", () => SceneDirector.onPostPopulateSceneServer += OnPostPopulate);
            // PayCost pagos pelo servidor: baú do bazar e casulo.
            Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetBazaar(OnPurchase));
        }

        protected override void OnDisable()
        {
            // Unsubscribes first so no new exit or purchase arrives while the shop is being torn
            // down.
            SceneExitController.onBeginExit -= OnBeginExit;
            SceneDirector.onPostPopulateSceneServer -= OnPostPopulate;
            PurchaseHub.SetBazaar(null);
            // Mod desligado vale na hora: ouro de volta e loja desarmada.
            RestoreMoney();
            if (NetworkServer.active)
            {
                foreach (GameObject go in _offers.Keys)
                    CloseShop(go);
                // CloseShop accepts a null _pod through its Unity null check.
                CloseShop(_pod);
            }
            // ClearVisit also detaches the On hooks.
            ClearVisit();
        }

        public override void ResetRunState()
        {
            // Run nova: esquece o ouro guardado e a visita.
            _stash.Clear();
            // The stash is cleared without paying it back, and _rng and _coef are reset, so the
            // next run reseeds and re-anchors its prices.
            ClearVisit();
            _rng = null;
            _coef = 0f;
        }

        static void CloseShop(GameObject go)
        {
            // Desliga a venda do baú ou do casulo.
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            if (pi) pi.SetAvailable(false);
        }

        static bool IsBazaar(SceneDef def)
        {
            // A null def yields false, so callers need no separate null check.
            return def && def.baseSceneName == "bazaar";
        }

        /// <summary>
        /// OnPurchase ignores every purchase while this is false.
        /// </summary>
        bool InVisit { get { return _offers.Count > 0 || _pod; } }

        void ClearVisit()
        {
            _offers.Clear();
            _exchanges.Clear();
            _pod = null;
            _podPi = null;
            SetHooks(false);
        }

        void SetHooks(bool on)
        {
            // Repeat calls with the same value do nothing, which lets ClearVisit call this
            // unconditionally.
            if (on == _hooked) return;
            if (on)
            {
                On.RoR2.PurchaseInteraction.GetInteractability += OnGetInteractability;
                On.EntityStates.CaptainSupplyDrop.HackingMainState.PurchaseInteractionIsValidTarget += OnHackTarget;
            }
            else
            {
                On.RoR2.PurchaseInteraction.GetInteractability -= OnGetInteractability;
                On.EntityStates.CaptainSupplyDrop.HackingMainState.PurchaseInteractionIsValidTarget -= OnHackTarget;
            }
            _hooked = on;
            if (Cfg.VerboseLogging) Log.LogDebug("[Bazaar] hooks da loja " + (on ? "ligados" : "desligados"));
        }

        // --- portal do bazar: o ouro não vira XP, vai pro stash -------------

        void OnBeginExit(SceneExitController exit)
        {
            try
            {
                if (!NetworkServer.active || !_keepMoney.Value || !exit) return;
                // Only exits heading into the bazaar from a different scene stash money; an exit
                // from the bazaar back into it would otherwise stash the money a second time.
                if (!IsBazaar(exit.destinationScene) || IsBazaar(SceneCatalog.mostRecentSceneDef)) return;

                // The stash is replaced, not merged, so any earlier leftover entry is dropped.
                _stash.Clear();
                ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
                for (int i = 0; i < players.Count; i++)
                {
                    CharacterMaster master = players[i] ? players[i].master : null;
                    if (!master) continue;
                    _stash[master] = master.money;
                    // Zeroing before the scene changes is what keeps the money from turning into
                    // experience; it returns when the bazaar populates.
                    master.money = 0u;
                }
                Log.LogInfo("[Bazaar] portal do bazar: ouro de " + _stash.Count + " jogador(es) guardado (não vira XP).");
            }
            catch (Exception e) { Fail(e); }
        }

        void RestoreMoney()
        {
            foreach (KeyValuePair<CharacterMaster, uint> kv in _stash)
                if (kv.Key) kv.Key.money = BazaarRules.AddMoney(kv.Key.money, kv.Value);
            _stash.Clear();
        }

        // --- montagem da loja na cena do bazar -------------------------------

        void OnPostPopulate(SceneDirector director)
        {
            try
            {
                Run run = Run.instance;
                if (!NetworkServer.active || !run) return;

                // Clears first, so offers from an earlier bazaar can never match objects in the
                // new scene.
                ClearVisit();
                if (!IsBazaar(SceneCatalog.mostRecentSceneDef))
                {
                    // Each ordinary stage overwrites the anchor. For example, a coefficient of 2.5
                    // on the stage just left prices the bazaar at 2.5, even if the run's own
                    // coefficient has grown by then.
                    _coef = run.difficultyCoefficient;  // âncora do preço na volta da loja
                    RestoreMoney();                     // fora do bazar: o ouro é do jogador de novo
                    return;
                }
                RestoreMoney();                         // chegou no bazar: o ouro guardado volta para gastar
                SetUpShop(run);
            }
            catch (Exception e) { Fail(e); }
        }

        void SetUpShop(Run run)
        {
            // XOR with a fixed constant gives a stream that differs from the raw run seed but is
            // still reproducible. Because it is created once per run, later bazaar visits continue
            // the same sequence.
            if (_rng == null) _rng = new Xoroshiro128Plus(run.seed ^ 0x42415A4141524D45UL);
            // O preço fica ancorado no coef do estágio anterior.
            _bazaarCoef = _coef > 0f ? _coef : run.difficultyCoefficient;
            bool lunar = _lunarMode.Value;
            // Tier sem itens disponíveis na run fica com peso 0.
            for (int i = 0; i < 7; i++)
                _weights[i] = Pool(run, (BazaarTier)i).Count > 0 ? _weight[i].Value : 0f;

            SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>(lunar
                ? "SpawnCards/InteractableSpawnCard/iscLunarChest"
                : "SpawnCards/InteractableSpawnCard/iscChest1");
            if (!card) { Log.LogWarning("[Bazaar] spawn card do baú indisponível; loja não montada."); return; }

            int chests = BazaarRules.ClampChests(_chests.Value);
            for (int i = 0; i < chests; i++)
            {
                // A negative result stops filling, leaving fewer chests. An empty candidate list
                // skips only that slot, which leaves its position empty.
                int tier = BazaarRules.PickWeighted(_weights, _rng.nextNormalizedFloat);
                if (tier < 0) break;
                FillCandidates(Pool(run, (BazaarTier)tier));
                if (_candidates.Count == 0) continue;
                SpawnOffer(card, i, tier, _rng.NextElementUniform(_candidates), lunar);
            }
            _candidates.Clear();

            // A value of 0 means no pod. Any other value spawns one, and the cap is then enforced
            // per interaction.
            if (_maxExchanges.Value != 0) SpawnPod();
            // The hooks are attached only if at least one chest or the pod actually spawned.
            if (InVisit) SetHooks(true);

            Log.LogInfo("[Bazaar] loja montada: " + _offers.Count + " baú(s), " + (lunar ? "moedas lunares" : "ouro (coef " + _bazaarCoef.ToString("F2") + ")") + ", casulo " + (_pod ? "sim" : "não") + ".");
            if (_announce.Value && Plugin.Instance)
                Plugin.Instance.StartCoroutine(Announce(BuildAnnouncement()));
        }

        /// <summary>
        /// The default branch covers LunarEquipment and any value outside the named ones.
        /// </summary>
        static List<PickupIndex> Pool(Run run, BazaarTier tier)
        {
            switch (tier)
            {
                case BazaarTier.White: return run.availableTier1DropList;
                case BazaarTier.Green: return run.availableTier2DropList;
                case BazaarTier.Red: return run.availableTier3DropList;
                case BazaarTier.Boss: return run.availableBossDropList;
                case BazaarTier.Lunar: return run.availableLunarItemDropList;
                case BazaarTier.Equipment: return run.availableEquipmentDropList;
                default: return run.availableLunarEquipmentDropList;
            }
        }

        void FillCandidates(List<PickupIndex> pool)
        {
            _candidates.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                // Entries with no pickup def, and those that ItemClassifier.IsUnique rejects, are
                // left out.
                PickupDef pd = PickupCatalog.GetPickupDef(pool[i]);
                // Itens únicos ficam de fora.
                if (pd != null && !ItemClassifier.IsUnique(pd.itemIndex)) _candidates.Add(pool[i]);
            }
        }

        void SpawnOffer(SpawnCard card, int slot, int tier, PickupIndex index, bool lunar)
        {
            GameObject go = Spawn(card, ChestPositions[slot], ChestYaw[slot]);
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            // A spawn without a PurchaseInteraction cannot be sold, so it is destroyed and the
            // slot stays empty.
            if (!pi)
            {
                if (go) UnityEngine.Object.Destroy(go);
                return;
            }
            if (lunar)
            {
                pi.NetworkcostType = CostTypeIndex.LunarCoin;
                // Negative configured lunar prices are clamped to 0.
                pi.Networkcost = Math.Max(0, _lunarCost[tier].Value);
            }
            else
            {
                pi.NetworkcostType = CostTypeIndex.Money;
                // The price is fixed at spawn, so config changes apply from the next visit.
                pi.Networkcost = BazaarRules.GoldCost(_bazaarCoef, _cost[tier].Value);  // REFERÊNCIA * coef, sem o piso dos cards
            }

            PickupDef def = PickupCatalog.GetPickupDef(index);
            // Equipment is never temporary, and because && short-circuits, the roll is consumed
            // only for non-equipment. For example, a roll of 0.07 gives 7, which is below a chance
            // of 10, so the chest sells temporary copies.
            bool temp = (def == null || def.equipmentIndex == EquipmentIndex.None)
                && _rng.nextNormalizedFloat * 100f < _tempChance.Value;

            // decayValue is 1 for temporary offers and 0 otherwise; this pickup is the one every
            // sale drops.
            UniquePickup pickup = new UniquePickup(index) { decayValue = temp ? 1f : 0f };
            UniquePickup display = pickup;
            display.ignoreArtifactBasedPickupReplacements = true;

            GenericPickupController.CreatePickupInfo cpi = new GenericPickupController.CreatePickupInfo
            {
                position = ChestPositions[slot] + DisplayOffset,
                rotation = Quaternion.identity,
                pickup = display,
                recycled = true,
            };
            GenericPickupController gpc = GenericPickupController.CreatePickup(ref cpi);
            if (gpc) gpc.waitDuration = float.PositiveInfinity;  // parado: sem piscar nem sumir

            // Drops is at least 1 for temporary offers, so a TemporaryAmount of 0 still drops one
            // copy per sale.
            _offers[go] = new Offer
            {
                Pickup = pickup,
                Stock = _stock[tier].Value,
                Drops = temp ? Math.Max(1, _tempAmount.Value) : 1,
                Display = gpc ? gpc.gameObject : null,
            };
        }

        void SpawnPod()
        {
            SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscLunarChest");
            GameObject go = card ? Spawn(card, PodPosition, 0f) : null;
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            if (!pi)
            {
                if (go) UnityEngine.Object.Destroy(go);
                return;
            }
            // Não abre após a compra: troca após troca.
            pi.disableSpawnOnInteraction = true;
            // The GameObject is kept for matching in OnPurchase, and the PurchaseInteraction for
            // the hook comparisons.
            _pod = go;
            _podPi = pi;
        }

        GameObject Spawn(SpawnCard card, Vector3 position, float yaw)
        {
            var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct };
            // Uses _rng, so SetUpShop must create it before any spawn.
            var spawn = card.DoSpawn(position, Quaternion.identity, new DirectorSpawnRequest(card, placement, _rng));
            GameObject go = spawn.spawnedInstance;
            if (!go) return null;
            // Only the yaw is applied; the spawn rotation itself is identity.
            go.transform.eulerAngles = new Vector3(0f, yaw, 0f);
            var pi = go.GetComponent<PurchaseInteraction>();
            if (pi)
            {
                pi.onPurchase = new PurchaseEvent();                       // sem os eventos
                pi.onDetailedPurchaseServer = new DetailedPurchaseEvent(); // originais do card
                pi.saleStarCompatible = false;  // fora da Sale Star
            }
            return go;
        }

        string BuildAnnouncement()
        {
            string text = "<color=#e5c962>Bazar Maior</color>: " + _offers.Count + " baú(s) à venda.";
            if (_pod)
            {
                // Uses the same ScaledCost call as OnPurchase, so the announced amount matches the
                // payout while _bazaarCoef is unchanged.
                int worth = BazaarRules.ScaledCost(_coinWorth.Value, _bazaarCoef, 1f);
                int max = _maxExchanges.Value;
                // A cap of -1 prints no limit, and a cap of 3 prints "(até 3x)".
                text += " Casulo lunar: 1 moeda = $" + worth + (max < 0 ? "." : " (até " + max + "x).");
            }
            return text;
        }

        static IEnumerator Announce(string text)
        {
            // Waits three seconds; the scene check after the wait prevents an announcement once
            // the run has left.
            yield return new WaitForSeconds(3f);
            // Se a run já saiu do bazar, não anuncia.
            if (!IsBazaar(SceneCatalog.mostRecentSceneDef)) yield break;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = text });
        }

        // --- compras -------------------------------------------------------

        void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            try
            {
                // Purchases outside a visit, and on any other interactable, fall through
                // untouched.
                if (!NetworkServer.active || !InVisit) return;
                GameObject go = ctx.purchasedObject;
                CharacterMaster master = ctx.activatorMaster;
                if (!go || !master) return;

                if (go == _pod)
                {
                    int gold = BazaarRules.ScaledCost(_coinWorth.Value, _bazaarCoef, 1f);
                    // Gold is credited through AddMoney, the same helper used for the stash, and
                    // the payout scales with _bazaarCoef.
                    master.money = BazaarRules.AddMoney(master.money, (long)gold);
                    // Counted after paying; OnGetInteractability reads this count on the player's
                    // next interaction.
                    Bump(_exchanges, master);
                    if (!_coinEffect) _coinEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/CoinEmitter");
                    // surto de moedas vindo do casulo
                    if (_coinEffect) EffectManager.SpawnEffect(_coinEffect, new EffectData { origin = go.transform.position, genericFloat = gold }, true);
                    Util.PlaySound("Play_UI_coin", go);
                    return;
                }

                Offer offer;
                if (!_offers.TryGetValue(go, out offer)) return;

                // O dinheiro já saiu na interação (igual ao casulo lunar).
                offer.Sold++;
                Vector3 origin = go.transform.position + Vector3.up * 1.5f;
                Vector3 direction = Vector3.up * 20f + go.transform.forward * 2f;
                // Spreads the copies evenly around the vertical axis. For example, 5 drops turn
                // the launch direction 72° each time, while a single drop uses a full 360° turn.
                Quaternion spin = Quaternion.AngleAxis(360f / offer.Drops, Vector3.up);
                for (int i = 0; i < offer.Drops; i++)
                {
                    PickupDropletController.CreatePickupDroplet(offer.Pickup, origin, direction, false);
                    direction = spin * direction;
                }
                // Once UnderLimit reports the stock used up, the chest stays in the scene but
                // becomes unavailable, and its display is removed.
                if (!BazaarRules.UnderLimit(offer.Sold, offer.Stock))
                {
                    if (ctx.purchaseInteraction) ctx.purchaseInteraction.SetAvailable(false);
                    if (offer.Display) UnityEngine.Object.Destroy(offer.Display);
                }
                if (Cfg.VerboseLogging) Log.LogDebug("[Bazaar] " + Util.GetBestMasterName(master) + " comprou " + go.name + " (" + offer.Sold + "/" + offer.Stock + ")");
            }
            catch (Exception e) { Fail(e); }
        }

        static void Bump(Dictionary<CharacterMaster, int> counts, CharacterMaster master)
        {
            int n;
            // A missing key leaves n at 0, so the first exchange stores 1.
            counts.TryGetValue(master, out n);
            counts[master] = n + 1;
        }

        static int Count(Dictionary<CharacterMaster, int> counts, CharacterMaster master)
        {
            int n;
            return counts.TryGetValue(master, out n) ? n : 0;
        }

        // --- limite de trocas do casulo e alvo do hack -----------------------

        Interactability OnGetInteractability(On.RoR2.PurchaseInteraction.orig_GetInteractability orig, PurchaseInteraction self, Interactor activator)
        {
            Interactability result = orig(self, activator);
            // Only an Available result on the pod is narrowed, and only when a cap is set; every
            // other interactable passes through unchanged.
            if (result != Interactability.Available || self != _podPi || _maxExchanges.Value < 0) return result;
            try
            {
                CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
                CharacterMaster master = body ? body.master : null;
                // An activator without a body or master keeps the original result.
                if (!master) return result;
                // Returns ConditionsNotMet once the player's count is no longer under the cap,
                // which blocks further exchanges until ClearVisit resets the counts.
                return BazaarRules.UnderLimit(Count(_exchanges, master), _maxExchanges.Value)
                    ? result : Interactability.ConditionsNotMet;
            }
            catch (Exception e) { Fail(e); return result; }
        }

        bool OnHackTarget(On.EntityStates.CaptainSupplyDrop.HackingMainState.orig_PurchaseInteractionIsValidTarget orig, PurchaseInteraction pi)
        {
            // Shop chests and the pod are never valid hack targets; a null pi gets whatever the
            // original method decides.
            return orig(pi) && (!pi || (pi != _podPi && !_offers.ContainsKey(pi.gameObject)));
        }
    }
}
