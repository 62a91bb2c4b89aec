// Stand-in for the game's run and stage flow (RoR2, RoR2.Navigation): the run (seed, difficulty,
// artifacts, stage count, time, drop lists, game over), stages and their scenes (scene info with a
// ground node grid, scene director, combat directors, teleporter with its holdout zone and exit,
// portal spawners, the void locus batteries, out-of-bounds zones). A stage's objects belong to its
// scene; the run, the players' masters and the game managers stay across scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RoR2.Navigation;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;

        [Serializable]
        public struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);
            public float timeSince => (instance ? instance.fixedTime : 0f) - t;
            public float timeUntil => t - (instance ? instance.fixedTime : 0f);
        }

        public ulong seed;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public int loopClearCount => stageClearCount / 5;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float oneOverCompensatedDifficultyCoefficientSquared = 1f;
        public float ambientLevel = 1f;
        public int ambientLevelFloor => Mathf.FloorToInt(ambientLevel);
        public float fixedTime { get; private set; }
        public float time => fixedTime;
        public bool isRunStopwatchPaused;
        public bool isGameOverServer { get; private set; }
        public SceneDef nextStageScene;
        public Xoroshiro128Plus runRNG, stageRng, nextStageRng, treasureRng;
        private float _stopwatch;
        private int _playerCount = 1;

        public readonly List<PickupIndex> availableTier1DropList = new(), availableTier2DropList = new(), availableTier3DropList = new();
        public readonly List<PickupIndex> availableBossDropList = new(), availableLunarItemDropList = new(), availableLunarEquipmentDropList = new();
        public readonly List<PickupIndex> availableEquipmentDropList = new();
        public readonly List<PickupIndex> availableVoidTier1DropList = new(), availableVoidTier2DropList = new(), availableVoidTier3DropList = new(), availableVoidBossDropList = new();

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;
        public float GetRunStopwatch() => _stopwatch;
        public void SetRunStopwatch(float t) => _stopwatch = t;
        public DifficultyDef difficultyDef => DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));
        public GameObject GetTeleportEffectPrefab(GameObject objectToTeleport) => LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");

        /// <summary>Starts a run: managers, players (masters that persist across stages), then the first stage.</summary>
        public static Run Begin(DifficultyIndex difficulty, IEnumerable<ArtifactDef> artifacts, int players, ulong? seed = null)
        {
            if (instance) instance.EndRun(null);
            ContentManagement.ContentManager.LoadContent();
            RoR2Application.EnsureInstance();
            GlobalEventManager.EnsureInstance();
            DirectorCore.EnsureInstance();
            Projectile.ProjectileManager.EnsureInstance();
            TeamManager.EnsureInstance().Reset();
            var go = new GameObject("Run");
            DontDestroyOnLoad(go);
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            Run run = go.AddComponent<Run>();
            RunArtifactManager ram = go.AddComponent<RunArtifactManager>();
            run.seed = seed ?? (ulong)DateTime.UtcNow.Ticks;
            Util.SeedRolls(run.seed);
            run.selectedDifficulty = DifficultyCatalog.GetDifficultyDef(difficulty) != null ? difficulty : DifficultyIndex.Normal;
            run._playerCount = Math.Max(1, players);
            foreach (ArtifactDef a in artifacts ?? Array.Empty<ArtifactDef>()) ram.SetArtifactEnabled(a, true);
            go.SetActive(true);
            NetworkServer.Spawn(go);
            return run;
        }

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            treasureRng = new Xoroshiro128Plus(runRNG.nextUlong);
            BuildDropLists();
            for (int i = 0; i < _playerCount; i++) AddPlayer("Player " + (i + 1));
            RecalculateDifficultyCoefficent();
            onRunStartGlobal?.Invoke(this);
            AdvanceStage(PickStage(1));
        }

        private void OnDestroy()
        {
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances.ToArray())
                if (pc) DestroyImmediate(pc.gameObject);
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        /// <summary>Adds a player: a persistent master with the survivor body.</summary>
        public CharacterMaster AddPlayer(string displayName)
        {
            // Every player gets the CommandoMaster prefab here, whatever the display name. In the
            // game, each player's master and body follow the survivor that player picked.
            GameObject prefab = MasterCatalog.FindMasterPrefab("CommandoMaster");
            GameObject go = Instantiate(prefab);
            go.name = displayName;
            DontDestroyOnLoad(go);
            NetworkServer.Spawn(go);
            CharacterMaster m = go.GetComponent<CharacterMaster>();
            m.teamIndex = TeamIndex.Player;
            go.GetComponent<PlayerCharacterMasterController>().displayName = displayName;
            return m;
        }

        public void BuildDropLists()
        {
            foreach (var l in new[] { availableTier1DropList, availableTier2DropList, availableTier3DropList, availableBossDropList, availableLunarItemDropList, availableLunarEquipmentDropList, availableEquipmentDropList, availableVoidTier1DropList, availableVoidTier2DropList, availableVoidTier3DropList, availableVoidBossDropList }) l.Clear();
            foreach (ItemDef d in ItemCatalog.allItemDefs)
            {
                // Scrap is no drop: it comes only from scrapping.
                if (!d || d.hidden || d.ContainsTag(ItemTag.Scrap)) continue;
                PickupIndex p = PickupCatalog.FindPickupIndex(d.itemIndex);
                switch (d.tier)
                {
                    case ItemTier.Tier1: availableTier1DropList.Add(p); break;
                    case ItemTier.Tier2: availableTier2DropList.Add(p); break;
                    case ItemTier.Tier3: availableTier3DropList.Add(p); break;
                    case ItemTier.Boss: availableBossDropList.Add(p); break;
                    case ItemTier.Lunar: availableLunarItemDropList.Add(p); break;
                    case ItemTier.VoidTier1: availableVoidTier1DropList.Add(p); break;
                    case ItemTier.VoidTier2: availableVoidTier2DropList.Add(p); break;
                    case ItemTier.VoidTier3: availableVoidTier3DropList.Add(p); break;
                    case ItemTier.VoidBoss: availableVoidBossDropList.Add(p); break;
                }
            }
            foreach (EquipmentDef e in EquipmentCatalog.allEquipmentDefs)
            {
                if (!e || !e.canDrop) continue;
                (e.isLunar ? availableLunarEquipmentDropList : availableEquipmentDropList).Add(PickupCatalog.FindPickupIndex(e.equipmentIndex));
            }
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            fixedTime += dt;
            if (!isRunStopwatchPaused) _stopwatch += dt;
            RecalculateDifficultyCoefficent();
        }

        public void RecalculateDifficultyCoefficent() => RecalculateDifficultyCoefficentInternal();
        /// <summary>Difficulty grows with players, minutes and stages cleared (hooked: On.RoR2.Run.RecalculateDifficultyCoefficentInternal).</summary>
        private void RecalculateDifficultyCoefficentInternal() => On.RoR2.Run.W_Recalculate(s => s.RecalculateBody())(this);
        private void RecalculateBody()
        {
            float scaling = difficultyDef?.scalingValue ?? 2f;
            float players = Mathf.Max(1, participatingPlayerCount);
            float playerFactor = 1f + 0.3f * (players - 1f);
            float minutes = _stopwatch / 60f;
            // The time term uses 0.05 per minute, where the game uses 0.0506. The stub also falls
            // back to a scaling value of 2 when there is no difficulty def. For example, one
            // player on scaling 2 after 10 minutes with no stages cleared gets 1 + 10 × 0.1 = 2.0
            // here, against about 2.01 in the game.
            float timeFactor = 0.05f * scaling * Mathf.Pow(players, 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = (playerFactor + minutes * timeFactor) * stageFactor;
            difficultyCoefficient = compensatedDifficultyCoefficient;
            oneOverCompensatedDifficultyCoefficientSquared = 1f / (compensatedDifficultyCoefficient * compensatedDifficultyCoefficient);
            ambientLevel = Mathf.Min(99f, (difficultyCoefficient - playerFactor) / 0.33f + 1f);
            TeamManager tm = TeamManager.instance;
            if (tm)
                foreach (TeamIndex t in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
                    if (tm.GetTeamLevel(t) != ambientLevelFloor) tm.SetTeamLevel(t, ambientLevelFloor);
        }

        /// <summary>The stage scene for a stage number (1..5 of the loop).</summary>
        public SceneDef PickStage(int stageNumber)
        {
            int order = (stageNumber - 1) % 5 + 1;
            // Any stage scene with the matching stage order can be picked, chosen uniformly from
            // the whole scene catalog. In the game, the next stage comes from the current scene's
            // destinations instead.
            var pool = SceneCatalog.allSceneDefs.Where(d => d.sceneType == SceneType.Stage && d.stageOrder == order).ToList();
            return pool.Count > 0 ? (nextStageRng ?? new Xoroshiro128Plus(seed)).NextElementUniform(pool) : null;
        }

        /// <summary>Goes to the scene: the old scene is unloaded, the new one built; a stage left counts as cleared.</summary>
        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage) stageClearCount++;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
                if (pc && pc.master && pc.master.GetBodyObject()) Destroy(pc.master.GetBodyObject());
            SceneManager.LoadScene(nextScene.cachedName);
            SceneCatalog.mostRecentSceneDef = nextScene;
            nextStageScene = nextScene.sceneType == SceneType.Stage ? PickStage(stageClearCount + 2) : PickStage(stageClearCount + 1);
            stageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            GameContent.BuildScene(this, nextScene);
        }

        /// <summary>A player's body died: when no player is alive (or coming back), the run is lost.</summary>
        public void OnPlayerBodyDied(CharacterMaster master)
        {
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster m = pc ? pc.master : null;
                if (m && (m.hasBody || m.IsExtraLifePendingServer())) return;
            }
            BeginGameOver(GameContent.StandardLoss);
        }

        /// <summary>The run ends with the ending (win or loss): onServerGameOver runs.</summary>
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            isRunStopwatchPaused = true;
            onServerGameOver?.Invoke(this, gameEndingDef);
        }

        /// <summary>Game over (if not yet), then the run object is destroyed.</summary>
        public void EndRun(GameEndingDef ending)
        {
            if (!isGameOverServer && ending) BeginGameOver(ending);
            DestroyImmediate(gameObject);
            SceneManager.LoadScene("lobby");
            SceneCatalog.mostRecentSceneDef = null;
        }
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal;
        private readonly HashSet<ArtifactDef> _enabled = new();
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
        public bool IsArtifactEnabled(ArtifactDef def) => def && _enabled.Contains(def);
        public bool IsArtifactEnabled(ArtifactIndex i) => IsArtifactEnabled(ArtifactCatalog.GetArtifactDef(i));
        public void SetArtifactEnabled(ArtifactDef def, bool on)
        {
            if (!def) return;
            // Only enabling raises an event here. Disabling an artifact just removes it from the
            // set. The game also raises onArtifactDisabledGlobal when an artifact is turned off.
            if (on ? _enabled.Add(def) : _enabled.Remove(def)) if (on) onArtifactEnabledGlobal?.Invoke(this, def);
        }
        public void SetArtifactEnabledServer(ArtifactDef def, bool on) => SetArtifactEnabled(def, on);
        public IEnumerable<ArtifactDef> enabledArtifacts => _enabled;
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onServerStageComplete;
        public SceneDef sceneDef;
        public Run.FixedTimeStamp entryTime { get; private set; }
        public bool completed { get; private set; }
        private void Awake() { instance = this; entryTime = Run.FixedTimeStamp.now; }
        private void Start()
        {
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }
        private void OnDestroy() { if (instance == this) instance = null; }
        /// <summary>The stage is done (its exit began).</summary>
        public void CompleteServer()
        {
            if (completed) return;
            completed = true;
            onServerStageComplete?.Invoke(this);
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        public NodeGraph airNodes;
        public SceneDef sceneDef;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType type) => type == MapNodeGroup.GraphType.Air ? airNodes : groundNodes;
    }

    public static class MapNodeGroup { public enum GraphType { Ground, Air, Rail } }

    /// <summary>Spawns the stage's interactables at its start; onPostPopulateSceneServer follows.</summary>
    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public int interactableCredit = 100;
        public readonly List<(InteractableSpawnCard card, int weight)> interactables = new();
        private void Start()
        {
            if (!NetworkServer.active) return;
            onPrePopulateSceneServer?.Invoke(this);
            PopulateScene();
            onPostPopulateSceneServer?.Invoke(this);
        }
        private void PopulateScene()
        {
            Run run = Run.instance;
            Xoroshiro128Plus rng = run ? new Xoroshiro128Plus(run.stageRng.nextUlong) : new Xoroshiro128Plus(1);
            int credit = interactableCredit;
            var affordable = interactables.Where(i => i.card && i.weight > 0).ToList();
            for (int guard = 0; guard < 100 && affordable.Count > 0; guard++)
            {
                affordable.RemoveAll(i => i.card.directorCreditCost > credit);
                if (affordable.Count == 0) break;
                int total = affordable.Sum(i => i.weight), roll = rng.RangeInt(0, total);
                var pick = affordable.First(i => (roll -= i.weight) < 0);
                var req = new DirectorSpawnRequest(pick.card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng);
                if (DirectorCore.instance.TrySpawnObject(req)) credit -= Math.Max(1, pick.card.directorCreditCost);
                else break;
            }
        }
    }

    public class SceneExitController : NetworkBehaviour
    {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
        public static event Action<SceneExitController> onBeginExit;
        public static bool isRunning { get; private set; }
        public bool useRunNextStageScene = true;
        public SceneDef destinationScene;
        public ExitState exitState { get; private set; }

        /// <summary>The exit begins (teleporter used, portal entered): hooked: On.RoR2.SceneExitController.Begin.</summary>
        public void Begin() => On.RoR2.SceneExitController.W_Begin(s => s.BeginBody())(this);
        private void BeginBody()
        {
            if (!NetworkServer.active || exitState != ExitState.Idle) return;
            // The exit goes straight to TeleportOut, and the next Update leaves the stage with no
            // delay. The game can pass through ExtractExp first and waits out a teleport-out
            // duration before changing scenes.
            exitState = ExitState.TeleportOut;
            isRunning = true;
            onBeginExit?.Invoke(this);
        }

        private void Update()
        {
            if (exitState != ExitState.TeleportOut) return;
            exitState = ExitState.Finished;
            isRunning = false;
            Run run = Run.instance;
            if (!run) return;
            if (Stage.instance) Stage.instance.CompleteServer();
            SceneDef next = useRunNextStageScene || !destinationScene ? run.nextStageScene : destinationScene;
            run.AdvanceStage(next);
        }
    }

    public class HoldoutZoneController : NetworkBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);
        public delegate void CalcRadiusDelegate(ref float radius);
        public event CalcChargeRateDelegate calcChargeRate;
        public event CalcRadiusDelegate calcRadius;
        public float baseRadius = 60f;
        public float baseChargeDuration = 90f;
        public float charge { get; private set; }
        public float currentRadius { get; private set; }
        public bool isCharged => charge >= 1f;
        public event Action<HoldoutZoneController> onCharged;

        /// <summary>Hooked: On.RoR2.HoldoutZoneController.OnEnable.</summary>
        private void OnEnable() => On.RoR2.HoldoutZoneController.W_OnEnable(s => InstanceTracker.Add(s))(this);
        /// <summary>Hooked: On.RoR2.HoldoutZoneController.OnDisable.</summary>
        private void OnDisable() => On.RoR2.HoldoutZoneController.W_OnDisable(s => InstanceTracker.Remove(s))(this);

        private void FixedUpdate()
        {
            if (isCharged) return;
            float radius = baseRadius;
            calcRadius?.Invoke(ref radius);
            currentRadius = radius;
            int inZone = 0, alive = 0;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody b = tc ? tc.body : null;
                if (!b || !b.isPlayerControlled || !b.healthComponent || !b.healthComponent.alive) continue;
                alive++;
                if ((b.footPosition - transform.position).sqrMagnitude <= radius * radius) inZone++;
            }
            if (inZone == 0) return;
            float rate = 1f / Mathf.Max(0.01f, baseChargeDuration) * inZone / Mathf.Max(1, alive);
            calcChargeRate?.Invoke(ref rate);
            charge = Mathf.Min(1f, charge + rate * Time.fixedDeltaTime);
            if (isCharged) onCharged?.Invoke(this);
        }
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;
        public bool shouldAttemptToSpawnShopPortal;
        public bool shouldAttemptToSpawnGoldshoresPortal;
        public bool shouldAttemptToSpawnMSPortal;
        public CombatDirector bossDirector;
        public CombatDirector bonusDirector;
        public ActivationState activationState { get; private set; }
        public SceneExitController sceneExitController => GetComponent<SceneExitController>();
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState >= ActivationState.Charged;
        public bool isFinished => activationState == ActivationState.Finished;
        public float chargeFraction => holdoutZoneController ? holdoutZoneController.charge : 0f;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Hooked: On.RoR2.TeleporterInteraction.Start. The portal orbs are rolled here.</summary>
        private void Start() => On.RoR2.TeleporterInteraction.W_Start(s => s.StartBody())(this);
        private void StartBody()
        {
            instance = this;
            Run run = Run.instance;
            if (holdoutZoneController) holdoutZoneController.enabled = false;
            if (!run || !NetworkServer.active) return;
            Xoroshiro128Plus rng = new Xoroshiro128Plus(run.stageRng.nextUlong);
            shouldAttemptToSpawnShopPortal = run.stageClearCount >= 1 && rng.nextNormalizedFloat < 0.375f;
            shouldAttemptToSpawnGoldshoresPortal = false;
            shouldAttemptToSpawnMSPortal = run.loopClearCount >= 1 && (run.stageClearCount + 1) % 5 == 2 && rng.nextNormalizedFloat < 0.3f;
        }

        /// <summary>A player uses the teleporter: idle starts the charge (and the boss); finished leaves the stage.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (activationState == ActivationState.Idle)
            {
                activationState = ActivationState.Charging;
                if (holdoutZoneController) holdoutZoneController.enabled = true;
                if (bossDirector) { bossDirector.enabled = true; bossDirector.SpawnBossWave(); }
                onTeleporterBeginChargingGlobal?.Invoke(this);
            }
            else if (activationState == ActivationState.Finished && sceneExitController) sceneExitController.Begin();
        }

        private void FixedUpdate()
        {
            if (activationState != ActivationState.Charging || !holdoutZoneController || !holdoutZoneController.isCharged) return;
            activationState = ActivationState.Charged;
            if (bossDirector) bossDirector.enabled = false;
            onTeleporterChargedGlobal?.Invoke(this);
            SpawnPortals();
            activationState = ActivationState.Finished;
            onTeleporterFinishGlobal?.Invoke(this);
        }

        private void SpawnPortals()
        {
            foreach (PortalSpawner p in InstanceTracker.GetInstancesList<PortalSpawner>().ToArray()) if (p) p.AttemptSpawnPortalServer();
            if (shouldAttemptToSpawnShopPortal) SpawnPortal("iscShopPortal");
            if (shouldAttemptToSpawnGoldshoresPortal) SpawnPortal("iscGoldshoresPortal");
            if (shouldAttemptToSpawnMSPortal) SpawnPortal("iscMSPortal");
        }
        private void SpawnPortal(string card)
        {
            SpawnCard sc = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/" + card);
            if (!sc || !DirectorCore.instance) return;
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(sc, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = transform, minDistance = 10f, maxDistance = 40f }, Run.instance ? Run.instance.stageRng : new Xoroshiro128Plus(0)));
        }
    }

    /// <summary>Rolls at stage start whether its portal will appear, and spawns it when the teleporter is done.</summary>
    public class PortalSpawner : NetworkBehaviour
    {
        [SerializeField] private InteractableSpawnCard portalSpawnCard;
        [SerializeField] private float spawnChance = 1f;
        [SerializeField] private int minStagesCleared;
        [SerializeField] private ExpansionManagement.ExpansionDef requiredExpansion;
        [SerializeField] private string requiredEventFlag;
        [SerializeField] private string bannedEventFlag;
        [SerializeField] private string[] validStages = Array.Empty<string>();
        [SerializeField] private string[] invalidStages = Array.Empty<string>();
        [SerializeField] private int[] validStageTiers = Array.Empty<int>();
        [SerializeField] private bool registerSelfToPortalRemotelyOnActivation;
        public InteractableSpawnCard PortalSpawnCard => portalSpawnCard;
        public bool WillSpawn { get; set; }

        public void Configure(InteractableSpawnCard card, float chance, int minStages, int[] stageTiers = null)
        {
            portalSpawnCard = card; spawnChance = chance; minStagesCleared = minStages; validStageTiers = stageTiers ?? Array.Empty<int>();
        }
        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);

        /// <summary>Hooked: On.RoR2.PortalSpawner.Start. Rolls WillSpawn.</summary>
        private void Start() => On.RoR2.PortalSpawner.W_Start(s => s.StartBody())(this);
        private void StartBody()
        {
            Run run = Run.instance;
            if (!run || !NetworkServer.active || !portalSpawnCard) return;
            string scene = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";
            int tier = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.stageOrder : 0;
            bool valid = run.stageClearCount >= minStagesCleared
                && (validStages.Length == 0 || validStages.Contains(scene)) && !invalidStages.Contains(scene)
                && (validStageTiers.Length == 0 || validStageTiers.Contains(tier));
            WillSpawn = valid && new Xoroshiro128Plus(run.stageRng.nextUlong).nextNormalizedFloat < spawnChance;
        }

        /// <summary>Hooked: On.RoR2.PortalSpawner.AttemptSpawnPortalServer. Spawns the portal if it will.</summary>
        public bool AttemptSpawnPortalServer() => On.RoR2.PortalSpawner.W_Attempt(s => s.AttemptBody())(this);
        private bool AttemptBody()
        {
            if (!WillSpawn || !portalSpawnCard || !DirectorCore.instance) return false;
            WillSpawn = false;
            var req = new DirectorSpawnRequest(portalSpawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = transform, minDistance = 5f, maxDistance = 30f }, new Xoroshiro128Plus(1));
            return DirectorCore.instance.TrySpawnObject(req);
        }
    }

    /// <summary>The void locus: when every battery is activated, the way to the deep void opens.</summary>
    public class VoidStageMissionController : NetworkBehaviour
    {
        public static VoidStageMissionController instance { get; private set; }
        public int numBatteriesSpawned = 3;
        public int numBatteriesActivated { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>A battery was activated (hooked: On.RoR2.VoidStageMissionController.OnBatteryActivated).</summary>
        public void OnBatteryActivated() => On.RoR2.VoidStageMissionController.W_OnBatteryActivated(s => s.OnBatteryActivatedBody())(this);
        private void OnBatteryActivatedBody()
        {
            if (numBatteriesActivated >= numBatteriesSpawned) return;
            numBatteriesActivated++;
            if (numBatteriesActivated < numBatteriesSpawned) return;
            SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscDeepVoidPortal");
            if (card && DirectorCore.instance)
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = transform.position }, new Xoroshiro128Plus(2)));
        }
    }

    public class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public enum TriggerType { TriggerExit, TriggerEnter }
        public ZoneType zoneType;
        public TriggerType triggerType;
        public Bounds bounds;
        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
        public bool IsPointInsideMapZone(Vector3 point) => bounds.Contains(point - transform.position);
    }
}

namespace RoR2.Navigation
{
    /// <summary>A graph of walkable (or flyable) points of the stage.</summary>
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public readonly int nodeIndex;
            public NodeIndex(int i) { nodeIndex = i; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public bool Equals(NodeIndex o) => nodeIndex == o.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && Equals(n);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }
        public readonly List<Vector3> nodes = new();
        public readonly List<HullClassification> maxHull = new();

        public static NodeGraph Grid(string name, Vector3 center, int half, float spacing)
        {
            NodeGraph g = CreateInstance<NodeGraph>();
            g.name = name;
            for (int x = -half; x <= half; x++)
                for (int z = -half; z <= half; z++)
                {
                    g.nodes.Add(center + new Vector3(x * spacing, 0f, z * spacing));
                    g.maxHull.Add(HullClassification.BeetleQueen);
                }
            return g;
        }
        public int GetNodeCount() => nodes.Count;
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1;
            float bestD = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (maxHull[i] < hullClassification) continue;
                float d = (nodes[i] - position).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = i; }
            }
            return new NodeIndex(best);
        }
        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Count;
            position = ok ? nodes[nodeIndex.nodeIndex] : Vector3.zero;
            return ok;
        }
    }
}
