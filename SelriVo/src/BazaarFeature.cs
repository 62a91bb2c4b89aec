/*
 * Turns the Bazaar Between Time into a shop, and all of its work runs only on the server.
 * OnBeginExit takes each player's gold when a portal leads into the bazaar. OnPostPopulate runs on
 * every new scene: outside the bazaar it records the difficulty and gives any kept gold back, and
 * inside the bazaar it gives the gold back and then calls SetUpShop. SetUpShop draws a tier for
 * each chest slot, spawns chests whose own purchase events are emptied, and records each one as an
 * Offer, with an optional coin pod beside them. PurchaseHub sends purchases to OnPurchase, which
 * drops items or pays gold, and the two method hooks stay on only while a visit is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Bazaar;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    // ---- Greater Bazaar ----
    // The Bazaar Between Time gets a line of chests, each showing the item it sells. The tier of every chest is a
    // weighted draw (white, green, red, boss, lunar, equipment, lunar equipment). Chests cost gold, priced by the
    // difficulty of the stage before the bazaar, or lunar coins, and can be bought up to their stock.
    // Some chests sell temporary items, several copies per purchase.
    //
    // The gold of every player is kept when entering the bazaar portal and given back inside the bazaar.
    // An optional pod next to Newt sells gold for lunar coins (0 = no pod; -1 = no limit).
    public sealed class BazaarFeature : Feature
    {
        private const string Section = "Bazaar";
        /// <summary>
        /// Every per-tier array below is indexed by tier number, from 0 up to this count.
        /// </summary>
        private const int TierCount = BazaarRules.TierCount;

        /// <summary>
        /// Config entries are read through .Value at each use, so a changed setting applies to the
        /// next shop that is built or the next purchase.
        /// </summary>
        private readonly ConfigEntry<bool> _lunarMode, _keepMoney;
        private readonly ConfigEntry<int> _chests, _coinWorth, _maxExchanges, _tempChance, _tempAmount;
        private readonly ConfigEntry<bool> _announce;
        /// <summary>
        /// One config entry per tier, filled by the constructor loop under keys such as WhiteWeight
        /// or GreenCost.
        /// </summary>
        private readonly ConfigEntry<float>[] _weight = new ConfigEntry<float>[TierCount];
        private readonly ConfigEntry<float>[] _cost = new ConfigEntry<float>[TierCount];
        private readonly ConfigEntry<int>[] _lunarCost = new ConfigEntry<int>[TierCount];
        private readonly ConfigEntry<int>[] _stock = new ConfigEntry<int>[TierCount];

        /// <summary>
        /// The pod and its PurchaseInteraction are both set by SpawnPod, or both stay null when no
        /// pod spawns; ClearVisit resets them together.
        /// </summary>
        private GameObject _pod;
        private PurchaseInteraction _podPi;
        /// <summary>
        /// Maps each spawned shop chest to what it sells. A GameObject counts as a shop chest only
        /// while it is a key here.
        /// </summary>
        private readonly Dictionary<GameObject, Offer> _offers = new Dictionary<GameObject, Offer>();
        /// <summary>
        /// Gold taken from each player at the bazaar portal, keyed by their master. RestoreMoney
        /// adds it back and empties the dictionary.
        /// </summary>
        private readonly Dictionary<CharacterMaster, uint> _stash = new Dictionary<CharacterMaster, uint>();
        /// <summary>
        /// Pod trades per player during the current visit. ClearVisit empties it, so the limit
        /// starts again on every visit.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int> _exchanges = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Scratch weights for the tier draw, filled again on every SetUpShop; a tier with an empty
        /// drop list gets 0.
        /// </summary>
        private readonly float[] _weights = new float[TierCount];
        /// <summary>
        /// Reused buffer of the pickups that can go on one chest, cleared after the shop is built.
        /// </summary>
        private readonly List<PickupIndex> _candidates = new List<PickupIndex>();
        /// <summary>
        /// Tracks whether the hooks are attached, so SetHooks never adds or removes them twice.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// Static, so it is shared by every instance; it is loaded on the first pod trade and kept
        /// after that.
        /// </summary>
        private static GameObject _coinEffect;

        // difficulty of the last stage before the bazaar; the bazaar's own prices use it when known
        private float _coef;
        /// <summary>
        /// The coefficient that prices this visit. Gold costs and the announced pod rate both read
        /// it.
        /// </summary>
        private float _bazaarCoef;

        // seeded from the run, kept for the whole run
        private Xoroshiro128Plus _rng;

        /// <summary>
        /// Localization keys that RegisterTokens fills in; BuildAnnouncement picks one depending on
        /// the pod and its limit.
        /// </summary>
        private const string ChatToken = "SELRIVO_BAZAAR_CHAT";
        private const string PodToken = "SELRIVO_BAZAAR_CHAT_POD";
        private const string PodLimitToken = "SELRIVO_BAZAAR_CHAT_POD_LIMIT";

        // chests sit in a line
        private static readonly Vector3[] ChestPositions =
        {
            new Vector3(-99.1f, -26.0f, -54.6f),
            new Vector3(-95.0f, -26.2f, -57.7f),
            new Vector3(-90.9f, -26.0f, -60.7f),
            new Vector3(-86.5f, -26.2f, -63.8f),
            new Vector3(-82.3f, -25.0f, -67.0f),
            new Vector3(-78.0f, -24.7f, -70.3f),
        };

        // yaw of each chest
        private static readonly float[] ChestYaw = { 34.4f, 35.2f, 36.0f, 37.4f, 38.2f, 37.2f };

        // the pod next to Newt
        private static readonly Vector3 PodPosition = new Vector3(-118.9f, -23.4f, -45.4f);

        /// <summary>
        /// Added to a chest's position to place its item display above and beside it.
        /// </summary>
        private static readonly Vector3 DisplayOffset = new Vector3(-2f, 4.0f, -3f);

        // one entry per tier
        private static readonly string[] TierKeys = { "White", "Green", "Red", "Boss", "Lunar", "Equipment", "LunarEquipment" };
        /// <summary>
        /// English and Portuguese tier names are placed into the config descriptions for each tier.
        /// </summary>
        private static readonly string[] TierNamesEn =
        {
            "white", "green", "red", "boss (yellow)", "lunar", "equipment", "lunar equipment",
        };
        private static readonly string[] TierNames =
        {
            "brancos", "verdes", "vermelhos", "de chefe (amarelos)", "lunares", "equipamentos", "equipamentos lunares",
        };

        // boss, lunar and equipment chests are off by default
        private static readonly float[] DefaultWeight = { 0.55f, 0.30f, 0.15f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// Cost factors multiply the small-chest price of the previous stage: with the defaults, a
        /// red chest costs 16 times what a white one costs.
        /// </summary>
        private static readonly float[] DefaultCost = { 1f, 2f, 16f, 24f, 16f, 8f, 16f };
        /// <summary>
        /// Lunar prices are whole coins. SpawnOffer raises any negative configured value to 0.
        /// </summary>
        private static readonly int[] DefaultLunarCost = { 1, 2, 3, 5, 3, 3, 3 };
        private static readonly int[] DefaultStock = { 10, 10, 10, 10, 10, 10, 10 };

        /// <summary>
        /// Binds every setting and then registers the chat tokens. The tier loop reads index 0 to
        /// TierCount-1 of TierKeys, both name arrays and all default arrays, so each of them needs
        /// at least TierCount entries.
        /// </summary>
        public BazaarFeature(Cfg cfg, ManualLogSource log)
            : base(
                "Bazaar",
                cfg,
                log,
                "Greater Bazaar: the Bazaar Between Time gets chests with items on display, bought with the gold left over from the stage (or lunar coins), and a pod that trades lunar coins for gold.",
                "Bazar Maior: o Bazar entre Tempos ganha baús com itens à mostra, comprados com o ouro que sobrou do estágio (ou moedas lunares), e um casulo que troca moeda lunar por ouro.",
                true)
        {
            _lunarMode = cfg.Bind(Section, "PayWithLunarCoins", false, "Bazaar chests cost lunar coins (each tier's LunarCost prices) instead of gold.", "Os baús do bazar custam moedas lunares (preços LunarCost de cada tier) em vez de ouro.");
            _keepMoney = cfg.Bind(Section, "KeepMoney", true, "When entering the bazaar portal, gold does NOT become XP: it stays to spend in the bazaar. Whatever is left becomes XP when leaving. Off: gold becomes XP as in the game.", "Ao entrar no portal do bazar, o ouro NÃO vira XP: fica para gastar no bazar. O que sobrar vira XP ao sair. Desligado: o ouro vira XP como no jogo.");
            _chests = cfg.Bind(Section, "Chests", 6, $"How many chests appear (1 to {ChestPositions.Length}).", $"Quantos baús aparecem (1 a {ChestPositions.Length}).");
            _coinWorth = cfg.Bind(Section, "LunarCoinGold", 50, "Gold per lunar coin at the pod next to Newt (scales with difficulty like the chests; 25 = a small chest, 50 = a medium one).", "Ouro por moeda lunar no casulo ao lado do Newt (escala com a dificuldade como os baús; 25 = um baú pequeno, 50 = um médio).");
            _maxExchanges = cfg.Bind(Section, "MaxExchangesPerPlayer", 3, "How many lunar coin to gold trades each player can make per visit. 0 = no pod; -1 = no limit.", "Quantas trocas de moeda lunar por ouro cada jogador pode fazer por visita. 0 = sem casulo; -1 = sem limite.");
            _tempChance = cfg.Bind(Section, "TemporaryChance", 10, "Chance (%) of a chest selling temporary items: delivers TemporaryAmount copies that fade over time. Never equipment.", "Chance (%) de um baú vender itens temporários: entrega TemporaryAmount cópias que somem com o tempo. Equipamentos nunca.");
            _tempAmount = cfg.Bind(Section, "TemporaryAmount", 5, "Copies delivered per purchase from a temporary items chest.", "Cópias entregues por compra num baú de itens temporários.");
            _announce = cfg.Bind(Section, "Announce", true, "Announces in chat, on arriving at the bazaar, how many chests are for sale and how much gold the pod gives per lunar coin.", "Avisa no chat, ao chegar no bazar, quantos baús estão à venda e quanto ouro o casulo dá por moeda lunar.");
            RegisterTokens();

            for (int i = 0; i < TierCount; i++)
            {
                string key = TierKeys[i], pt = TierNames[i], en = TierNamesEn[i];
                _weight[i] = cfg.Bind(Section, key + "Weight", DefaultWeight[i], $"Relative weight of a chest selling {en} items (0 = never).", $"Peso relativo de um baú vender itens {pt} (0 = nunca).");
                _cost[i] = cfg.Bind(Section, key + "Cost", DefaultCost[i], $"Price of {en} items in small chests of the previous stage (1 = a small chest, 2 = a medium one, 16 = a legendary one).", $"Preço dos itens {pt} em baús pequenos do estágio anterior (1 = um baú pequeno, 2 = um médio, 16 = um lendário).");
                _lunarCost[i] = cfg.Bind(Section, key + "LunarCost", DefaultLunarCost[i], $"Price of {en} items in lunar coins (with PayWithLunarCoins).", $"Preço dos itens {pt} em moedas lunares (com PayWithLunarCoins).");
                _stock[i] = cfg.Bind(Section, key + "Stock", DefaultStock[i], $"How many times a chest of {en} items can be bought. -1 = no limit.", $"Quantas vezes um baú de itens {pt} pode ser comprado. -1 = sem limite.");
            }
        }

        /// <summary>
        /// Subscribes to the exit, post-populate and purchase events, each through Track with a
        /// label. The two method hooks are left off here, because SetHooks attaches them only
        /// during a visit.
        /// </summary>
        protected override void OnEnable()
        {
            Track("SceneExitController.onBeginExit", () => SceneExitController.onBeginExit += OnBeginExit);
            Track("SceneDirector.onPostPopulateSceneServer", () => SceneDirector.onPostPopulateSceneServer += OnPostPopulate);
            Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetBazaar(OnPurchase));
        }

        /// <summary>
        /// Undoes OnEnable, then gives back any gold that is still kept, so turning the feature off
        /// mid-visit does not lose it.
        /// </summary>
        protected override void OnDisable()
        {
            SceneExitController.onBeginExit -= OnBeginExit;
            SceneDirector.onPostPopulateSceneServer -= OnPostPopulate;
            PurchaseHub.SetBazaar(null);
            RestoreMoney();

            // Only the server may change availability, so it shuts down the existing chests and
            // the pod, making them unusable once the feature is off.
            if (NetworkServer.active)
            {
                foreach (GameObject go in _offers.Keys)
                    Close(go);
                Close(_pod);
            }
            // Drops all visit state and also takes the hooks off.
            ClearVisit();
        }

        /// <summary>
        /// Resets everything tied to one run. With _rng set to null, the next SetUpShop seeds a new
        /// generator from the new run's seed.
        /// </summary>
        public override void ResetRunState()
        {
            _stash.Clear();
            ClearVisit();
            _rng = null;
            _coef = 0f;
        }

        /// <summary>
        /// Accepts a null or destroyed object and does nothing in that case.
        /// </summary>
        private static void Close(GameObject go)
        {
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            if (pi)
                pi.SetAvailable(false);
        }

        /// <summary>
        /// Matches on the base scene name, so any variant of the bazaar scene built on that base
        /// also counts.
        /// </summary>
        private static bool IsBazaar(SceneDef def) => def && def.baseSceneName == "bazaar";

        /// <summary>
        /// Unity's bool conversion makes a destroyed pod count as absent.
        /// </summary>
        private bool InVisit => _offers.Count > 0 || _pod;

        /// <summary>
        /// Ends a visit. OnPostPopulate calls it on every scene before anything else, so offers and
        /// exchange counts never carry over into a later scene.
        /// </summary>
        private void ClearVisit()
        {
            _offers.Clear();
            _exchanges.Clear();
            _pod = null;
            _podPi = null;
            SetHooks(false);
        }

        // only hooked during a visit: the pod's exchange limit and keeping Captain's hack off the shop
        private void SetHooks(bool on)
        {
            // Returning early keeps the handlers from being added twice, which would make each one
            // run twice per call.
            if (on == _hooked)
                return;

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
            if (Cfg.VerboseLogging)
                Log.LogDebug("[Bazaar] hooks da loja " + (on ? "ligados" : "desligados"));
        }

        /// <summary>
        /// Runs when a scene exit starts and keeps gold from being turned into XP on the way into
        /// the bazaar.
        /// </summary>
        private void OnBeginExit(SceneExitController exit)
        {
            try
            {
                if (!NetworkServer.active || !_keepMoney.Value || !exit)
                    return;
                // Only a trip into the bazaar from somewhere else stashes gold; leaving the
                // bazaar, or a portal from the bazaar into it again, leaves the gold where it is.
                if (!IsBazaar(exit.destinationScene) || IsBazaar(SceneCatalog.mostRecentSceneDef))
                    return;
                // Clearing first makes the stash hold only the amounts from this portal.
                _stash.Clear();
                ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
                for (int i = 0; i < players.Count; i++)
                {
                    CharacterMaster master = players[i] ? players[i].master : null;
                    if (master)
                    {
                        // The gold is stored and then set to zero, so the game has nothing left to
                        // convert; RestoreMoney hands it back inside the bazaar.
                        _stash[master] = master.money;
                        master.money = 0;
                    }
                }
                Log.LogInfo($"[Bazaar] portal do bazar: ouro de {_stash.Count} jogador(es) guardado (não vira XP).");
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        // the kept gold goes back to its owners
        private void RestoreMoney()
        {
            // Masters that have been destroyed are skipped, and their kept gold is thrown away
            // when the stash is cleared.
            foreach (KeyValuePair<CharacterMaster, uint> entry in _stash)
                if (entry.Key)
                    entry.Key.money = BazaarRules.AddMoney(entry.Key.money, entry.Value);
            _stash.Clear();
        }

        /// <summary>
        /// Runs after each scene is populated on the server, and decides whether to build a shop.
        /// </summary>
        private void OnPostPopulate(SceneDirector director)
        {
            try
            {
                Run run = Run.instance;
                if (!NetworkServer.active || !run)
                    return;

                ClearVisit();
                // On any stage other than the bazaar, the coefficient read now, at population
                // time, is what the next bazaar visit will use for its prices.
                if (!IsBazaar(SceneCatalog.mostRecentSceneDef))
                {
                    _coef = run.difficultyCoefficient;
                    // Outside the bazaar the stash is normally already empty; this catches gold
                    // kept for a trip that ended somewhere else.
                    RestoreMoney();
                    return;
                }

                // Gold is given back before the shop is built, so players can spend it at once.
                RestoreMoney();
                SetUpShop(run);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        /// <summary>
        /// Builds one visit's shop: a weighted tier for each slot, one random pickup from that
        /// tier, then the pod, the hooks and the announcement.
        /// </summary>
        private void SetUpShop(Run run)
        {
            // XORing the run seed with a fixed constant gives this generator a sequence different
            // from one seeded with the run seed alone. It is created once per run, so later visits
            // continue the same sequence.
            if (_rng == null)
                _rng = new Xoroshiro128Plus(run.seed ^ 4774196316304723269UL);

            // prices follow the difficulty of the stage before the bazaar, else the current one
            _bazaarCoef = _coef > 0f ? _coef : run.difficultyCoefficient;
            bool lunar = _lunarMode.Value;
            // A tier whose drop list is empty gets weight 0, so it can never be drawn and leave a
            // slot with nothing to sell.
            for (int i = 0; i < TierCount; i++)
                _weights[i] = Pool(run, (BazaarTier)i).Count > 0 ? _weight[i].Value : 0f;

            // In lunar mode the chest model is the lunar pod, in gold mode the small chest; either
            // way the price is overwritten in SpawnOffer.
            var chestCard = LegacyResourcesAPI.Load<SpawnCard>(lunar
                ? "SpawnCards/InteractableSpawnCard/iscLunarChest"
                : "SpawnCards/InteractableSpawnCard/iscChest1");
            if (!chestCard)
            {
                Log.LogWarning("[Bazaar] spawn card do baú indisponível; loja não montada.");
                return;
            }

            // The slot index is used in both ChestPositions and ChestYaw, so the clamped count
            // must not go past the length of either array.
            int wanted = BazaarRules.ClampChests(_chests.Value);
            for (int i = 0; i < wanted; i++)
            {
                // A negative result means no tier could be picked, for example when every weight
                // is 0, so no later slot could be filled and the loop stops.
                int tier = BazaarRules.PickWeighted(_weights, _rng.nextNormalizedFloat);
                if (tier < 0)
                    break;
                // If every pickup in the drawn tier is filtered out, that slot stays empty and the
                // loop goes on, so fewer chests than asked for can appear.
                FillCandidates(Pool(run, (BazaarTier)tier));
                if (_candidates.Count == 0)
                    continue;
                SpawnOffer(chestCard, i, tier, _rng.NextElementUniform(_candidates), lunar);
            }
            _candidates.Clear();

            // A limit of 0 means no pod at all; any other value, including -1, spawns one.
            if (_maxExchanges.Value != 0)
                SpawnPod();

            // Hooks are attached only if at least one chest or the pod actually spawned.
            if (InVisit)
                SetHooks(true);

            Log.LogInfo($"[Bazaar] loja montada: {_offers.Count} baú(s), {(lunar ? "moedas lunares" : $"ouro (coef {_bazaarCoef:F2})")}, casulo {(_pod ? "sim" : "não")}.");
            if (_announce.Value && Plugin.Instance)
            {
                // The arguments are built now, so the message reports the counts from setup time
                // even though it is sent three seconds later.
                string[] args = BuildAnnouncement(out string token);
                Plugin.Instance.StartCoroutine(Announce(token, args));
            }
        }

        /// <summary>
        /// Maps a tier to the run's list of available drops. Any value not matched by a case falls
        /// to the lunar equipment list.
        /// </summary>
        private static List<PickupIndex> Pool(Run run, BazaarTier tier)
        {
            switch (tier)
            {
                case BazaarTier.Common:
                    return run.availableTier1DropList;
                case BazaarTier.Uncommon:
                    return run.availableTier2DropList;
                case BazaarTier.Legendary:
                    return run.availableTier3DropList;
                case BazaarTier.Boss:
                    return run.availableBossDropList;
                case BazaarTier.Lunar:
                    return run.availableLunarItemDropList;
                case BazaarTier.Equipment:
                    return run.availableEquipmentDropList;
                default:
                    return run.availableLunarEquipmentDropList;
            }
        }

        /// <summary>
        /// Fills _candidates from the pool, skipping entries with no pickup definition and those
        /// ItemClassifier marks as unique.
        /// </summary>
        private void FillCandidates(List<PickupIndex> pool)
        {
            _candidates.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                PickupDef def = PickupCatalog.GetPickupDef(pool[i]);
                if (def is null || ItemClassifier.IsUnique(def.itemIndex))
                    continue;
                _candidates.Add(pool[i]);
            }
        }

        /// <summary>
        /// Spawns one chest in the given slot, sets its price, picks whether it is temporary,
        /// creates its display and records the Offer. If the spawn yields no PurchaseInteraction,
        /// the object is destroyed and nothing is recorded.
        /// </summary>
        private void SpawnOffer(SpawnCard card, int slot, int tier, PickupIndex index, bool lunar)
        {
            GameObject go = Spawn(card, ChestPositions[slot], ChestYaw[slot]);
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            if (!pi)
            {
                if (go)
                    UnityEngine.Object.Destroy(go);
                return;
            }

            // Lunar mode charges the tier's LunarCost in coins; otherwise BazaarRules.GoldCost
            // sets the price from the bazaar coefficient and the tier's cost factor.
            if (lunar)
            {
                pi.NetworkcostType = CostTypeIndex.LunarCoin;
                pi.Networkcost = Math.Max(0, _lunarCost[tier].Value);
            }
            else
            {
                pi.NetworkcostType = CostTypeIndex.Money;
                pi.Networkcost = BazaarRules.GoldCost(_bazaarCoef, _cost[tier].Value);
            }

            // equipment is never sold as temporary
            PickupDef def = PickupCatalog.GetPickupDef(index);
            // && short-circuits, so equipment uses no random draw here. For other pickups, with
            // TemporaryChance 10, a draw below 0.10 makes the chest temporary.
            bool temporary = (def is null || def.equipmentIndex == EquipmentIndex.None) && _rng.nextNormalizedFloat * 100f < _tempChance.Value;
            var info = new UniquePickup(index)
            {
                decayValue = temporary ? 1f : 0f,
            };
            // Only the display is marked to ignore artifact-based replacements; the Offer keeps
            // info as built, and that is what purchases drop.
            UniquePickup displayInfo = info;
            displayInfo.ignoreArtifactBasedPickupReplacements = true;
            var pickupInfo = new GenericPickupController.CreatePickupInfo
            {
                position = ChestPositions[slot] + DisplayOffset,
                rotation = Quaternion.identity,
                pickup = displayInfo,
                recycled = true,
            };
            GenericPickupController display = GenericPickupController.CreatePickup(ref pickupInfo);
            if (display)
                display.waitDuration = float.PositiveInfinity;  // the display can never be picked up

            // Temporary chests drop at least one copy, even if TemporaryAmount is set to 0 or
            // below.
            _offers[go] = new Offer { Pickup = info, Stock = _stock[tier].Value, Drops = temporary ? Math.Max(1, _tempAmount.Value) : 1, Display = display ? display.gameObject : null };
        }

        /// <summary>
        /// Spawns the coin pod beside Newt using the lunar chest card. Its cost settings are left
        /// as the card makes them; only its purchase behaviour is changed.
        /// </summary>
        private void SpawnPod()
        {
            SpawnCard chestCard = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscLunarChest");
            GameObject go = chestCard ? Spawn(chestCard, PodPosition, 0f) : null;
            var pi = go ? go.GetComponent<PurchaseInteraction>() : null;
            if (!pi)
            {
                if (go)
                    UnityEngine.Object.Destroy(go);
                return;
            }

            pi.disableSpawnOnInteraction = true;  // the pod stays
            _pod = go;
            _podPi = pi;
        }

        /// <summary>
        /// Spawns a card at an exact position on the server, with no placement search, using the
        /// feature's own random generator, and then turns it to the given yaw.
        /// </summary>
        private GameObject Spawn(SpawnCard card, Vector3 position, float yaw)
        {
            var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct };
            GameObject go = card.DoSpawn(position, Quaternion.identity, new DirectorSpawnRequest(card, placement, _rng)).spawnedInstance;
            if (!go)
                return null;

            // Only the yaw is set, so any tilt from the spawn is replaced by an upright rotation.
            go.transform.eulerAngles = new Vector3(0f, yaw, 0f);
            var pi = go.GetComponent<PurchaseInteraction>();
            if (pi)
            {
                // the chest does not open by itself; the purchase is handled by the mod
                pi.onPurchase = new PurchaseEvent();
                // Fresh, empty events replace whatever listeners the prefab had, so buying runs
                // none of the chest's own behaviour and only OnPurchase reacts.
                pi.onDetailedPurchaseServer = new DetailedPurchaseEvent();
                pi.saleStarCompatible = false;
            }
            return go;
        }

        /// <summary>
        /// Each token has an English and a Portuguese text; {0} is the chest count, {1} the gold
        /// per coin, {2} the trade limit.
        /// </summary>
        private static void RegisterTokens()
        {
            Loc.Add(ChatToken,
                "<color=#e5c962>Greater Bazaar</color>: {0} chest(s) for sale.",
                "<color=#e5c962>Bazar Maior</color>: {0} baú(s) à venda.");
            Loc.Add(PodToken,
                "<color=#e5c962>Greater Bazaar</color>: {0} chest(s) for sale. Lunar pod: 1 coin = ${1}.",
                "<color=#e5c962>Bazar Maior</color>: {0} baú(s) à venda. Casulo lunar: 1 moeda = ${1}.");
            Loc.Add(PodLimitToken,
                "<color=#e5c962>Greater Bazaar</color>: {0} chest(s) for sale. Lunar pod: 1 coin = ${1} (up to {2}x).",
                "<color=#e5c962>Bazar Maior</color>: {0} baú(s) à venda. Casulo lunar: 1 moeda = ${1} (até {2}x).");
        }

        /// <summary>
        /// Picks the token from the pod state: no pod gives only the count, a negative limit gives
        /// count and rate, and any other limit adds the limit as well.
        /// </summary>
        private string[] BuildAnnouncement(out string token)
        {
            string chests = _offers.Count.ToString();
            if (!_pod)
            {
                token = ChatToken;
                return new[] { chests };
            }

            // Uses the same ScaledCost call as the pod payout in OnPurchase, so the announced rate
            // matches what a trade pays.
            string gold = BazaarRules.ScaledCost(_coinWorth.Value, _bazaarCoef, 1f).ToString();
            int limit = _maxExchanges.Value;
            if (limit < 0)
            {
                token = PodToken;
                return new[] { chests, gold };
            }

            token = PodLimitToken;
            return new[] { chests, gold, limit.ToString() };
        }

        /// <summary>
        /// Waits three seconds after setup and sends the message only if the current scene is still
        /// the bazaar.
        /// </summary>
        private static IEnumerator Announce(string token, string[] args)
        {
            yield return new WaitForSeconds(3f);
            if (IsBazaar(SceneCatalog.mostRecentSceneDef))
                Loc.Broadcast(token, args);
        }

        /// <summary>
        /// Handles every purchase that PurchaseHub passes on, but acts only on this visit's pod and
        /// chests; anything else is ignored.
        /// </summary>
        private void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            try
            {
                if (!NetworkServer.active || !InVisit)
                    return;

                GameObject purchased = ctx.purchasedObject;
                CharacterMaster master = ctx.activatorMaster;
                if (!purchased || !master)
                    return;

                // A pod trade adds the scaled gold, counts one exchange for the buyer, and shows
                // coins and a sound at the pod.
                if (purchased == _pod)
                {
                    int gold = BazaarRules.ScaledCost(_coinWorth.Value, _bazaarCoef, 1f);
                    master.money = BazaarRules.AddMoney(master.money, gold);
                    Bump(_exchanges, master);
                    if (!_coinEffect)
                        _coinEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/CoinEmitter");
                    if (_coinEffect)
                        EffectManager.SpawnEffect(_coinEffect, new EffectData { origin = purchased.transform.position, genericFloat = gold }, true);
                    Util.PlaySound("Play_UI_coin", purchased);
                    return;
                }

                if (!_offers.TryGetValue(purchased, out Offer offer))
                    return;

                // Sold is raised before the stock check, so the purchase that reaches the stock is
                // the one that closes the chest.
                offer.Sold++;
                Vector3 origin = purchased.transform.position + Vector3.up * 1.5f;
                Vector3 velocity = Vector3.up * 20f + purchased.transform.forward * 2f;
                // The launch velocity turns 360/Drops degrees around the up axis after each
                // droplet, spreading them evenly; 5 drops are 72 degrees apart, while a single
                // drop simply rises.
                Quaternion step = Quaternion.AngleAxis(360f / offer.Drops, Vector3.up);
                for (int i = 0; i < offer.Drops; i++)
                {
                    PickupDropletController.CreatePickupDroplet(offer.Pickup, origin, velocity, false);
                    velocity = step * velocity;
                }

                // Once the stock is used up, the chest can no longer be used and its display is
                // removed.
                if (!BazaarRules.UnderLimit(offer.Sold, offer.Stock))
                {
                    if (ctx.purchaseInteraction)
                        ctx.purchaseInteraction.SetAvailable(false);
                    if (offer.Display)
                        UnityEngine.Object.Destroy(offer.Display);
                }

                if (Cfg.VerboseLogging)
                    Log.LogDebug($"[Bazaar] {Util.GetBestMasterName(master)} comprou {purchased.name} ({offer.Sold}/{offer.Stock})");
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        /// <summary>
        /// Adds one to the master's count, starting from 0 if the master has no entry yet.
        /// </summary>
        private static void Bump(Dictionary<CharacterMaster, int> counts, CharacterMaster master)
        {
            counts.TryGetValue(master, out int count);
            counts[master] = count + 1;
        }

        /// <summary>
        /// Reads a count without adding an entry for a master who has none yet.
        /// </summary>
        private static int Count(Dictionary<CharacterMaster, int> counts, CharacterMaster master)
        {
            return counts.TryGetValue(master, out int count) ? count : 0;
        }

        /// <summary>
        /// Hook that can block the pod for a player who has used up their trades. Every other
        /// interactable, and the pod when the limit is negative, keeps the game's own result.
        /// </summary>
        private Interactability OnGetInteractability(On.RoR2.PurchaseInteraction.orig_GetInteractability orig, PurchaseInteraction self, Interactor activator)
        {
            Interactability result = orig(self, activator);
            // The limit is checked only when the game would otherwise allow the interaction, so a
            // pod that is unavailable for some other reason stays that way.
            if (result != Interactability.Available || !ReferenceEquals(self, _podPi) || _maxExchanges.Value < 0)
                return result;

            try
            {
                CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
                CharacterMaster master = body ? body.master : null;
                if (!master)
                    return result;
                // When BazaarRules.UnderLimit rejects the trade count, the pod shows as
                // ConditionsNotMet for that player only, since counts are kept per master.
                return BazaarRules.UnderLimit(Count(_exchanges, master), _maxExchanges.Value) ? result : Interactability.ConditionsNotMet;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return result;
            }
        }

        // Captain's hacking beacon leaves the pod and the shop chests alone
        private bool OnHackTarget(On.EntityStates.CaptainSupplyDrop.HackingMainState.orig_PurchaseInteractionIsValidTarget orig, PurchaseInteraction pi)
        {
            // A null target keeps the original result, while the pod and any recorded shop chest
            // are never valid targets.
            return orig(pi) && (!pi || (pi != _podPi && !_offers.ContainsKey(pi.gameObject)));
        }

        /// <summary>
        /// Per-chest sale state, shared by SpawnOffer and OnPurchase through _offers.
        /// </summary>
        private sealed class Offer
        {
            public UniquePickup Pickup;
            /// <summary>
            /// Stock comes from the tier's config entry and is checked against Sold by
            /// BazaarRules.UnderLimit.
            /// </summary>
            public int Stock;
            public int Sold;
            /// <summary>
            /// Copies dropped per purchase: 1 for a normal chest, TemporaryAmount (at least 1) for
            /// a temporary one.
            /// </summary>
            public int Drops;
            public GameObject Display;
        }
    }
}
