// Stand-in for the game's directors (RoR2): spawn cards, placement rules, the director core that
// places spawns on the stage's node graph, and the combat director that earns credit in money waves
// (non-public field moneyWaves, each with a public multiplier) and spends it on monsters and elites.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Navigation;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's spawning chain. A combat director adds credit from its money waves on
    /// each server physics step. It then buys a random affordable monster card, adding the highest
    /// elite tier it can afford. It hands a spawn request to the director core, which picks a point
    /// on the scene's node graph by the placement rule and lets the spawn card create the object.
    /// Awake and Spawn(SpawnArgs) run through the On.RoR2.CombatDirector wrappers, so hooks on
    /// those methods see these calls. The waves exist only after Awake, and credit is taken only
    /// when a spawn succeeds.
    /// </summary>
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost = 10;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public bool sendOverNetwork = true;

        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        /// <summary>Creates the card's object at the position; onSpawnedServer of the request runs.</summary>
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            SpawnResult r = Spawn(position, rotation, spawnRequest);
            r.spawnRequest = spawnRequest; r.position = position; r.rotation = rotation; r.success = r.spawnedInstance;
            spawnRequest?.onSpawnedServer?.Invoke(r);
            return r;
        }
        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            if (!prefab) return default;
            GameObject go = Instantiate(prefab, position, rotation);
            if (sendOverNetwork) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go };
        }
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public bool skipSpawnWhenSacrificeArtifactEnabled;
        public int maxSpawnsPerStage = -1;
    }

    /// <summary>A character card: the prefab is a master prefab; the spawn is the master with its body.</summary>
    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            TeamIndex team = spawnRequest?.teamIndexOverride ?? TeamIndex.Monster;
            CharacterMaster m = CharacterMaster.Summon(prefab, position, team);
            if (m && spawnRequest != null && spawnRequest.summonerBodyObject)
            {
                CharacterBody summoner = spawnRequest.summonerBodyObject.GetComponent<CharacterBody>();
                MinionOwnership mo = m.minionOwnership;
                if (summoner && summoner.master && mo) mo.SetOwner(summoner.master);
            }
            return new SpawnResult { spawnedInstance = m ? m.gameObject : null };
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3 position;
        public float minDistance, maxDistance = 30f;
        public float minDistanceSwarms, maxDistanceSwarms;
        public bool preventOverhead;
        public Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng;
        }
    }

    /// <summary>Places spawn requests on the stage (ground nodes) and creates them.</summary>
    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        public enum MonsterSpawnDistance { Standard, Close, Far }
        public static DirectorCore EnsureInstance()
        {
            if (instance) return instance;
            var go = new GameObject("DirectorCore");
            DontDestroyOnLoad(go);
            return instance = go.AddComponent<DirectorCore>();
        }
        private void Awake() { instance = this; }

        /// <summary>Spawns the request's card at a place its rule allows; null when no place or over the team limit.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            if (request?.spawnCard == null) return null;
            if (request.spawnCard is CharacterSpawnCard && !request.ignoreTeamMemberLimit)
            {
                TeamIndex team = request.teamIndexOverride ?? TeamIndex.Monster;
                TeamDef def = TeamCatalog.GetTeamDef(team);
                if (def != null && TeamComponent.GetTeamMembers(team).Count >= def.softCharacterLimit) return null;
            }
            if (!Place(request, out Vector3 position)) return null;
            return request.spawnCard.DoSpawn(position, Quaternion.identity, request).spawnedInstance;
        }

        private static bool Place(DirectorSpawnRequest request, out Vector3 position)
        {
            DirectorPlacementRule rule = request.placementRule ?? new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
            Xoroshiro128Plus rng = request.rng ?? new Xoroshiro128Plus(0);
            NodeGraph g = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(request.spawnCard.nodeGraphType) : null;
            position = rule.targetPosition;
            switch (rule.placementMode)
            {
                case DirectorPlacementRule.PlacementMode.Direct:
                    return true;
                case DirectorPlacementRule.PlacementMode.Random:
                    if (!g || g.GetNodeCount() == 0) return true;
                    return g.GetNodePosition(new NodeGraph.NodeIndex(rng.RangeInt(0, g.GetNodeCount())), out position);
                default:
                {
                    float min = rule.minDistance, max = Mathf.Max(rule.maxDistance, min);
                    float angle = rng.nextNormalizedFloat * Mathf.PI * 2f, dist = rng.RangeFloat(min, max);
                    Vector3 want = rule.targetPosition + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                    if (!g) { position = want; return true; }
                    NodeGraph.NodeIndex n = g.FindClosestNode(want, request.spawnCard.hullSize);
                    return g.GetNodePosition(n, out position);
                }
            }
        }
    }

    /// <summary>Credit that arrives over time: each wave pays its multiplier times the difficulty every interval.</summary>
    public class DirectorMoneyWave
    {
        public float interval;
        public float timer;
        public float multiplier = 1f;
        public float accumulatedAward;
        public float Update(float deltaTime, float difficultyCoefficient)
        {
            timer += deltaTime;
            if (timer < interval) return 0f;
            timer -= interval;
            float award = (1f + 0.4f * difficultyCoefficient) * multiplier * interval;
            accumulatedAward += award;
            return award;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public int minimumStageCompletions;
        public bool preventOverhead;
        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
    }

    public class CombatDirector : NetworkBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new();

        public class EliteTierDef
        {
            public float costMultiplier = 1f;
            public EliteDef[] eliteTypes = Array.Empty<EliteDef>();
            public Func<bool> isAvailable;
            public bool canSelectWithoutAvailableEliteDef;
            public EliteDef GetRandomAvailableEliteDef(Xoroshiro128Plus rng)
            {
                var pool = eliteTypes.Where(e => e && e.IsAvailable()).ToList();
                return pool.Count > 0 ? rng.NextElementUniform(pool) : null;
            }
        }

        /// <summary>The game's elite tiers: [0] no elite, [1] tier 1, [2] tier 1 honor, [3] tier 2, [4] lunar.</summary>
        public static EliteTierDef[] eliteTiers = Array.Empty<EliteTierDef>();

        /// <summary>One spawn the director asks for (card, elite, where).</summary>
        public class SpawnArgs
        {
            public SpawnCard spawnCard;
            public EliteDef eliteDef;
            public Transform spawnTarget;
            public DirectorPlacementRule placementRule;
            public bool preventOverhead;
            public float valueMultiplier = 1f;
            public DirectorCore.MonsterSpawnDistance spawnDistance;
            public bool ignoreTeamMemberLimit;
        }

        public TeamIndex teamIndex = TeamIndex.Monster;
        public float monsterCredit;
        public float creditMultiplier = 1f;
        public float expRewardCoefficient = 0.2f;
        public float goldRewardCoefficient = 1f;
        public float eliteBias = 1f;
        public bool skipSpawnIfTooCheap = true;
        public int maximumNumberToSpawnBeforeSkipping = 6;
        public float minSeriesSpawnInterval = 0.1f, maxSeriesSpawnInterval = 1f;
        public float[] moneyWaveIntervals = { 1f, 1f };
        public bool isBossDirector;
        public readonly List<DirectorCard> monsterCards = new();
        private DirectorMoneyWave[] moneyWaves;
        private float _spawnTimer;
        private int _spawnsThisSeries;
        private Xoroshiro128Plus _rng;
        public int spawnCountInCurrentWave => _spawnsThisSeries;

        /// <summary>Hooked: On.RoR2.CombatDirector.Awake. The money waves are set up here.</summary>
        private void Awake() => On.RoR2.CombatDirector.W_Awake(s => s.AwakeBody())(this);
        private void AwakeBody()
        {
            moneyWaves = moneyWaveIntervals.Select(i => new DirectorMoneyWave { interval = Mathf.Max(0.1f, i), multiplier = creditMultiplier }).ToArray();
            _rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
        }
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        private void FixedUpdate()
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run) return;
            if (moneyWaves != null)
                foreach (DirectorMoneyWave w in moneyWaves) monsterCredit += w.Update(Time.fixedDeltaTime, run.compensatedDifficultyCoefficient);
            _spawnTimer -= Time.fixedDeltaTime;
            if (_spawnTimer > 0f) return;
            if (!AttemptSpawnOnTarget(null)) { _spawnTimer = _rng.RangeFloat(4.5f, 9f); _spawnsThisSeries = 0; }
            else _spawnTimer = _rng.RangeFloat(minSeriesSpawnInterval, maxSeriesSpawnInterval);
        }

        /// <summary>Buys the best affordable card (with an elite when the credit allows) and spawns it near a player.</summary>
        public bool AttemptSpawnOnTarget(Transform spawnTarget)
        {
            if (_spawnsThisSeries >= maximumNumberToSpawnBeforeSkipping) return false;
            var affordable = monsterCards.Where(c => c.spawnCard && c.cost <= monsterCredit && (!Run.instance || Run.instance.stageClearCount >= c.minimumStageCompletions)).ToList();
            if (affordable.Count == 0) return false;
            // Picks uniformly among the affordable cards and ignores selectionWeight, unlike the
            // game's CombatDirector, which draws its monster cards by weight.
            DirectorCard card = affordable[_rng.RangeInt(0, affordable.Count)];
            if (skipSpawnIfTooCheap && _spawnsThisSeries == 0 && card.cost * maximumNumberToSpawnBeforeSkipping < monsterCredit * 0.5f)
            {
                DirectorCard dearest = affordable.OrderByDescending(c => c.cost).First();
                if (dearest.cost * maximumNumberToSpawnBeforeSkipping < monsterCredit * 0.5f) return false;
                card = dearest;
            }
            EliteDef elite = null;
            float cost = card.cost;
            if (!(card.spawnCard is CharacterSpawnCard csc && csc.noElites))
                for (int t = eliteTiers.Length - 1; t >= 1; t--)
                {
                    EliteTierDef tier = eliteTiers[t];
                    float tierCost = card.cost * tier.costMultiplier * eliteBias;
                    if (tier.eliteTypes.Length == 0 || tierCost > monsterCredit || (tier.isAvailable != null && !tier.isAvailable())) continue;
                    elite = tier.GetRandomAvailableEliteDef(_rng);
                    if (elite) { cost = tierCost; break; }
                }
            Transform target = spawnTarget ? spawnTarget : PickPlayerTarget();
            var args = new SpawnArgs
            {
                spawnCard = card.spawnCard, eliteDef = elite, spawnTarget = target,
                placementRule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = target, minDistance = 15f, maxDistance = 40f },
            };
            if (!Spawn(args)) return false;
            monsterCredit -= cost;
            _spawnsThisSeries++;
            return true;
        }

        private Transform PickPlayerTarget()
        {
            var players = PlayerCharacterMasterController.instances.Select(p => p ? p.master : null).Where(m => m && m.GetBody()).ToList();
            return players.Count > 0 ? players[_rng.RangeInt(0, players.Count)].GetBody().transform : transform;
        }

        /// <summary>Spawns a card (with an elite) near a target.</summary>
        public bool Spawn(SpawnCard spawnCard, EliteDef eliteDef, Transform spawnTarget, DirectorCore.MonsterSpawnDistance spawnDistance = DirectorCore.MonsterSpawnDistance.Standard, bool preventOverhead = false, float valueMultiplier = 1f)
        {
            return Spawn(new SpawnArgs
            {
                spawnCard = spawnCard, eliteDef = eliteDef, spawnTarget = spawnTarget, spawnDistance = spawnDistance, preventOverhead = preventOverhead, valueMultiplier = valueMultiplier,
                placementRule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = spawnTarget, minDistance = 15f, maxDistance = 40f },
            });
        }

        /// <summary>Spawns one monster for the args (hooked: On.RoR2.CombatDirector.Spawn_SpawnArgs).</summary>
        public bool Spawn(SpawnArgs args) => On.RoR2.CombatDirector.W_Spawn((s, a) => s.SpawnBody(a))(this, args);
        private bool SpawnBody(SpawnArgs args)
        {
            if (args?.spawnCard == null) return false;
            var req = new DirectorSpawnRequest(args.spawnCard, args.placementRule, _rng ?? new Xoroshiro128Plus(0))
            {
                teamIndexOverride = teamIndex, ignoreTeamMemberLimit = args.ignoreTeamMemberLimit || isBossDirector,
            };
            GameObject go = DirectorCore.instance ? DirectorCore.instance.TrySpawnObject(req) : null;
            CharacterMaster m = go ? go.GetComponent<CharacterMaster>() : null;
            if (!m) return go;
            SetUpSpawn(m, args);
            RunArtifactManager ram = RunArtifactManager.instance;
            if (ram && ram.IsArtifactEnabled(RoR2Content.Artifacts.Swarms) && args.placementRule != null)
            {
                // Swarms: a second copy, placed by the swarm distances of the rule.
                DirectorPlacementRule r = args.placementRule;
                var copyRule = new DirectorPlacementRule { placementMode = r.placementMode, spawnOnTarget = r.spawnOnTarget, position = r.position, minDistance = r.minDistanceSwarms, maxDistance = r.maxDistanceSwarms, preventOverhead = r.preventOverhead };
                GameObject copy = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(args.spawnCard, copyRule, req.rng) { teamIndexOverride = teamIndex, ignoreTeamMemberLimit = req.ignoreTeamMemberLimit });
                CharacterMaster cm = copy ? copy.GetComponent<CharacterMaster>() : null;
                if (cm) SetUpSpawn(cm, args);
            }
            return true;
        }

        private void SetUpSpawn(CharacterMaster m, SpawnArgs args)
        {
            if (isBossDirector) m.isBoss = true;
            Inventory inv = m.inventory;
            EliteDef elite = args.eliteDef;
            if (elite && inv)
            {
                if (elite.eliteEquipmentDef) inv.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex);
                int hp = Mathf.RoundToInt((elite.healthBoostCoefficient - 1f) * 10f), dmg = Mathf.RoundToInt((elite.damageBoostCoefficient - 1f) * 10f);
                if (hp > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, hp);
                if (dmg > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmg);
            }
            CharacterBody body = m.GetBody();
            DeathRewards rewards = body ? body.GetComponent<DeathRewards>() : null;
            float coef = Run.instance ? Run.instance.compensatedDifficultyCoefficient : 1f;
            float value = args.spawnCard.directorCreditCost * args.valueMultiplier * (elite ? 2f : 1f);
            if (rewards)
            {
                rewards.goldReward = (uint)Mathf.Max(1f, value * goldRewardCoefficient * coef);
                rewards.expReward = (uint)Mathf.Max(1f, value * expRewardCoefficient * coef);
            }
        }

        /// <summary>The teleporter's boss wave: spends a large credit at once on the dearest card.</summary>
        public void SpawnBossWave()
        {
            DirectorCard card = monsterCards.Where(c => c.spawnCard).OrderByDescending(c => c.cost).FirstOrDefault();
            if (card == null) return;
            float coef = Run.instance ? Run.instance.compensatedDifficultyCoefficient : 1f;
            monsterCredit += 600f * Mathf.Pow(coef, 0.5f);
            int n = Mathf.Max(1, Mathf.FloorToInt(monsterCredit / Mathf.Max(1, card.cost)));
            for (int i = 0; i < Math.Min(n, 3); i++)
                if (Spawn(card.spawnCard, null, TeleporterInteraction.instance ? TeleporterInteraction.instance.transform : transform)) monsterCredit -= card.cost;
        }
    }
}
