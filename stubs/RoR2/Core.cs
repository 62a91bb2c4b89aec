// Stand-in for the game's core services (RoR2): indices and enums, the language table, chat,
// Util helpers, the seeded RNG, the application loop events, the legacy resource table and the
// instance tracker. Everything is in memory; this machine is always the server and the local client.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The index enums carry only their None or Invalid value; no catalog here assigns other
    /// values.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum EliteIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy = 0, Normal = 1, Hard = 2, Count = 3 }
    public enum HullClassification { Human = 0, Golem = 1, BeetleQueen = 2, Count = 3 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, BrotherBlacklist, WorldUnique, InteractableRelated, CannotCopy, CannotSteal, Scrap, HoldoutZoneRelated }
    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery, LunarItemOrEquipment, BossItem, ArtifactShellKillerItem, TreasureCache, TreasureCacheVoid, VoidCoin, SoulCost, Count }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public enum DamageColorIndex : byte { Default, Bleed, Heal, Sniper, WeakPoint, Poison, Nearby, CritHeal, Item, Fragile, Void, Count }
    public enum ProcType { Behemoth, Missile, ChainLightning, Rings, BounceNearby, FractureCharge, Count = 64 }
    [Flags] public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4, Engine = 8 }

    /// <summary>The language table: tokens added per language; a missing token falls back to English, then to itself.</summary>
    public static class Language
    {
        public const string English = "en";
        private static readonly Dictionary<string, Dictionary<string, string>> s_tables = new(StringComparer.OrdinalIgnoreCase);
        public static string currentLanguageName { get; set; } = English;

        /// <summary>Adds or replaces a token in a language (null or empty: English).</summary>
        public static void SetString(string language, string token, string value)
        {
            language = string.IsNullOrEmpty(language) ? English : language;
            if (!s_tables.TryGetValue(language, out var t)) s_tables[language] = t = new Dictionary<string, string>();
            t[token] = value;
        }
        public static bool TokenExists(string token) => token != null && s_tables.Values.Any(t => t.ContainsKey(token));
        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language)
        {
            if (string.IsNullOrEmpty(token)) return token ?? "";
            if (s_tables.TryGetValue(language ?? English, out var t) && t.TryGetValue(token, out var v)) return v;
            if (s_tables.TryGetValue(English, out var e) && e.TryGetValue(token, out v)) return v;
            return token;
        }
        public static string GetStringFormatted(string token, params object[] args)
        {
            string f = GetString(token);
            try { return args == null || args.Length == 0 ? f : string.Format(f, args); } catch (FormatException) { return f; }
        }
    }

    /// <summary>Chat: broadcast messages go to every client; here the one local client prints them to stdout.</summary>
    public static class Chat
    {
        public abstract class ChatMessageBase { public abstract string ConstructChatString(); }
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString() =>
                Language.GetStringFormatted(baseToken, (paramTokens ?? Array.Empty<string>()).Select(p => (object)Language.GetString(p)).ToArray());
        }
        private static readonly List<string> s_log = new();
        public static IReadOnlyList<string> readOnlyLog => s_log;
        public static event Action onChatChanged;

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (message == null) return;
            AddMessage(message.ConstructChatString());
        }
        public static void AddMessage(string message)
        {
            s_log.Add(message);
            System.Console.WriteLine("[Chat] " + message);
            onChatChanged?.Invoke();
        }
    }

    /// <summary>The game's application loop events, raised by RoR2Application's behaviour each frame.</summary>
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;
        public static event Action onLoad;
        public static event Action onNextUpdate;
        public static bool loadFinished { get; private set; }
        /// <summary>
        /// This is fixed at true, whereas the game works it out from its network state.
        /// </summary>
        public static bool isInSinglePlayer => true;

        /// <summary>Creates the application object once and the game's own assets (the host calls this at start, before mods load).</summary>
        public static RoR2Application EnsureInstance()
        {
            if (instance) return instance;
            GameContent.EnsureBuilt();
            var go = new GameObject("RoR2Application");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RoR2Application>();
            return instance;
        }
        /// <summary>Content loading finished: onLoad runs once.</summary>
        public static void MarkLoaded()
        {
            if (loadFinished) return;
            loadFinished = true;
            onLoad?.Invoke();
        }
        private void Update()
        {
            Action next = System.Threading.Interlocked.Exchange(ref onNextUpdate, null);
            next?.Invoke();
            onUpdate?.Invoke();
        }
        private void FixedUpdate() => onFixedUpdate?.Invoke();
        private void LateUpdate() => onLateUpdate?.Invoke();
    }

    /// <summary>Keeps the live instances of tracked component types (they add themselves on enable).</summary>
    public static class InstanceTracker
    {
        private static class Store<T> { public static readonly List<T> list = new(); }
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { Store<T>.list.RemoveAll(x => !x); return Store<T>.list; }
        public static void Add<T>(T instance) where T : MonoBehaviour { if (!Store<T>.list.Contains(instance)) Store<T>.list.Add(instance); }
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
        public static bool Any<T>() where T : MonoBehaviour => GetInstancesList<T>().Count > 0;
    }

    /// <summary>Seeded xoroshiro128+ generator.</summary>
    public class Xoroshiro128Plus
    {
        private ulong _s0, _s1;
        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }
        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            _s0 = SplitMix(ref x); _s1 = SplitMix(ref x);
            if (_s0 == 0 && _s1 == 0) _s1 = 1;
        }
        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        public ulong Next()
        {
            ulong s0 = _s0, s1 = _s1, r = s0 + s1;
            s1 ^= s0;
            _s0 = ((s0 << 55) | (s0 >> 9)) ^ s1 ^ (s1 << 14);
            _s1 = (s1 << 36) | (s1 >> 28);
            return r;
        }
        public ulong nextUlong => Next();
        public uint nextUint => (uint)(Next() >> 32);
        public bool nextBool => (Next() >> 63) != 0;
        /// <summary>Uniform in [0, 1).</summary>
        public float nextNormalizedFloat => (float)((Next() >> 40) * (1.0 / (1UL << 24)));
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
        /// <summary>Uniform integer in [min, max).</summary>
        public int RangeInt(int min, int max) => max <= min ? min : min + (int)(Next() % (ulong)(max - min));
        public T NextElementUniform<T>(IList<T> list) => list[RangeInt(0, list.Count)];
        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
        public T NextElementUniform<T>(T[] array) => array[RangeInt(0, array.Length)];
    }

    /// <summary>The game's legacy path-addressed resource table (prefabs, spawn cards, ...). The game's
    /// content load puts its assets here; Load finds what was put.</summary>
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new(StringComparer.OrdinalIgnoreCase);
        public static void Register(string path, UnityEngine.Object asset) { if (asset) s_assets[path] = asset; }
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (path == null || !s_assets.TryGetValue(path, out var o)) return null;
            if (o is T t) return t;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent(typeof(T)) as T;
            return null;
        }
        /// <summary>
        /// The returned handle is already finished when this returns (Succeeded or Failed), whereas
        /// the game's load can complete on a later frame.
        /// </summary>
        public static UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAsync<T>(string path) where T : UnityEngine.Object
        {
            T r = Load<T>(path);
            return new UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(r,
                r ? UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded : UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Failed);
        }
        public static IEnumerable<string> Paths => s_assets.Keys;
    }

    /// <summary>Physics layers of the game.</summary>
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => (LayerMask)(1 << intVal);
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
    }

    public static class Util
    {
        private static Xoroshiro128Plus s_rng = new Xoroshiro128Plus((ulong)Environment.TickCount);
        /// <summary>Re-seeds the chance rolls (a run started with a seed plays the same).</summary>
        public static void SeedRolls(ulong seed) => s_rng = new Xoroshiro128Plus(seed ^ 0x5EEDUL);
        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);

        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject) return "???";
            var body = bodyObject.GetComponent<CharacterBody>();
            if (body && body.master && body.master.playerCharacterMasterController) return body.master.playerCharacterMasterController.GetDisplayName();
            return body ? body.GetDisplayName() : bodyObject.name;
        }
        public static string GetBestMasterName(CharacterMaster master)
        {
            if (!master) return "Null Master";
            if (master.playerCharacterMasterController) return master.playerCharacterMasterController.GetDisplayName();
            var body = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            return body ? body.GetDisplayName() : master.name;
        }

        /// <summary>Rolls a percent chance (0..100) with the master's luck.</summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            int rolls = Mathf.CeilToInt(Mathf.Abs(luck));
            float best = s_rng.nextNormalizedFloat * 100f;
            for (int i = 0; i < rolls; i++)
            {
                float r = s_rng.nextNormalizedFloat * 100f;
                best = luck > 0 ? Mathf.Min(best, r) : Mathf.Max(best, r);
            }
            return best < percentChance;
        }
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) =>
            CheckRoll(percentChance, effectOriginMaster ? effectOriginMaster.luck : 0f, effectOriginMaster);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);
        /// <summary>
        /// This stub counts any live object as under local authority; the game asks the object's
        /// network identity instead.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
        public static float OnHitProcDamage(float damageThatProccedIt, float damageStat, float damageCoefficient) =>
            Mathf.Max(1f, damageThatProccedIt * damageCoefficient);
        /// <summary>
        /// Both arguments are ignored: nothing plays and 0 comes back, whereas the game posts the
        /// named event to its audio engine and returns the playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;

        /// <summary>Stacks of the item over the team's masters (alive ones only, or all); permanent stacks only, or effective.</summary>
        public static int GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requireAlive, bool requirePermanent = true)
        {
            int n = 0;
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                if (!m || m.teamIndex != teamIndex || !m.inventory) continue;
                if (requireAlive && !m.hasBody) continue;
                n += requirePermanent ? m.inventory.GetItemCountPermanent(itemIndex) : m.inventory.GetItemCountEffective(itemIndex);
            }
            return n;
        }

        public struct GetTotalItemCountFromTeamArgs
        {
            public ItemIndex itemIndex;
            public TeamIndex requiredTeam;
            public bool requiresAlive, requiresConnected, onlyPlayerControlledCharacters;
            public GetTotalItemCountFromTeamArgs(ItemIndex itemIndex)
            {
                this.itemIndex = itemIndex; requiredTeam = TeamIndex.Player;
                requiresAlive = true; requiresConnected = true; onlyPlayerControlledCharacters = false;
            }
        }
        public static int GetTotalItemCountFromTeam(GetTotalItemCountFromTeamArgs args)
        {
            int n = 0;
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                if (!m || m.teamIndex != args.requiredTeam || !m.inventory) continue;
                if (args.requiresAlive && !m.hasBody) continue;
                var pc = m.playerCharacterMasterController;
                if (args.onlyPlayerControlledCharacters && !pc) continue;
                if (args.requiresConnected && pc && !pc.isConnected) continue;
                n += m.inventory.GetItemCountEffective(args.itemIndex);
            }
            return n;
        }
    }
}

namespace RoR2.AsyncManagement
{
    /// <summary>Named by a using directive of the plugin; loads here finish at once.</summary>
    public static class AsyncLoadState { public static bool allDone => true; }
}

namespace RoR2.Networking
{
    /// <summary>Named by a using directive of the plugin: this machine is the server and the only client.</summary>
    public static class NetworkSession { public static bool isHost => true; public static int connectedClients => 1; }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public bool enabledByDefault = true;
    }
}

/// <summary>The game's build identity (read by reflection: "AutomatedBuildVersion, RoR2").</summary>
public static class AutomatedBuildVersion
{
    public static string buildVersionString = "standin";
}

namespace HG
{
    /// <summary>The game's general helpers (named by using directives of the plugin).</summary>
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            int n = array?.Length ?? 0;
            Array.Resize(ref array, n + 1);
            array[n] = value;
        }
        public static T GetSafe<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length ? array[index] : default;
    }
}
