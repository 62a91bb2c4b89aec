// Stand-in for the game's effects, projectiles and item behaviours (RoR2, RoR2.Projectile, RoR2.Items,
// and the global-namespace TeleportOnLowHealthAuraController; AkEvent stands in for the sound engine's
// event component). Effects are objects created from catalog prefabs that time out; projectiles fly,
// hit the first enemy in reach and deal their damage; item behaviours do their item's job each step.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Projectile;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public Vector3 start;
        public uint genericUInt;
        public float genericFloat;
        public bool genericBool;
        public int modelChildIndex = -1;
        private GameObject _reference;
        private NetworkInstanceId _referenceId;

        /// <summary>Remembers an object (by its network id when it has one) for the effect to follow.</summary>
        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            _reference = networkedObject;
            NetworkIdentity id = networkedObject ? networkedObject.GetComponent<NetworkIdentity>() : null;
            _referenceId = id ? id.netId : NetworkInstanceId.Zero;
        }
        public GameObject ResolveNetworkedObjectReference()
        {
            if (!_referenceId.IsEmpty()) { GameObject g = Util.FindNetworkObject(_referenceId); if (g) return g; }
            return _reference ? _reference : null;
        }
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        /// <summary>
        /// The stub never plays soundName. In the game, EffectComponent plays this sound when the
        /// effect starts.
        /// </summary>
        public string soundName = "";
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public EffectIndex effectIndex = EffectIndex.Invalid;
        private void Start()
        {
            if (effectData == null) return;
            GameObject r = effectData.ResolveNetworkedObjectReference();
            if (r && positionAtReferencedTransform) transform.position = r.transform.position;
            if (r && parentToReferencedTransform) transform.SetParent(r.transform, true);
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        public bool resetAgeOnDisable;
        private float _age;
        private void FixedUpdate()
        {
            _age += Time.fixedDeltaTime;
            if (_age >= duration) Destroy(gameObject);
        }
        private void OnDisable() { if (resetAgeOnDisable) _age = 0f; }
    }

    public static class EffectManager
    {
        private static readonly List<string> s_unknownWarned = new();

        /// <summary>Spawns a catalog effect prefab (a prefab not in the effect catalog spawns nothing).</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            EffectIndex i = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (i == EffectIndex.Invalid)
            {
                string n = effectPrefab ? effectPrefab.name : "null";
                if (!s_unknownWarned.Contains(n)) { s_unknownWarned.Add(n); Debug.LogWarning("EffectManager: effect prefab " + n + " is not in the effect catalog."); }
                return;
            }
            SpawnEffect(i, effectData, transmit);
        }

        /// <summary>Spawns the effect (hooked: On.RoR2.EffectManager.SpawnEffect_EffectIndex_EffectData_bool).</summary>
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) =>
            On.RoR2.EffectManager.W_SpawnEffect(SpawnEffectBody)(effectIndex, effectData, transmit);
        /// <summary>
        /// The transmit argument is ignored here: the effect is only created on the local machine.
        /// In the game, transmitting sends the effect to the other connected clients as well.
        /// </summary>
        private static void SpawnEffectBody(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || !def.prefab || effectData == null) return;
            GameObject go = UnityEngine.Object.Instantiate(def.prefab, effectData.origin, effectData.rotation);
            EffectComponent ec = go.GetComponent<EffectComponent>();
            if (ec) { ec.effectData = effectData.Clone(); ec.effectIndex = effectIndex; }
            if (!go.GetComponent<DestroyOnTimer>()) UnityEngine.Object.Destroy(go, 2f);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = Util.QuaternionSafeLookRotation(normal) }, transmit);
    }

    // ------------------------------------------------------------------ item behaviours on bodies and launchers
    /// <summary>Launches its remaining fireworks one by one at the nearest enemies.</summary>
    public class FireworkLauncher : MonoBehaviour
    {
        public GameObject projectilePrefab;
        public float launchInterval = 0.1f;
        public float damageCoefficient = 3f;
        public float coneAngle = 10f;
        public float randomRadius;
        public GameObject owner;
        public TeamIndex team;
        public bool crit;
        public int remaining;
        private float _timer;

        /// <summary>Hooked: On.RoR2.FireworkLauncher.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.FireworkLauncher.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            if (!NetworkServer.active) return;
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f) return;
            _timer = launchInterval;
            if (remaining <= 0) { Destroy(gameObject); return; }
            remaining--;
            CharacterBody ob = owner ? owner.GetComponent<CharacterBody>() : null;
            if (!ob || !projectilePrefab) return;
            // In this stub, every firework leaves straight up from the launcher, and coneAngle and
            // randomRadius are never read. The game's launcher uses these to scatter launch points
            // and directions.
            ProjectileManager.instance.FireProjectile(projectilePrefab, transform.position, Quaternion.LookRotation(Vector3.up), owner, ob.damage * damageCoefficient, 0f, crit);
        }
    }

    /// <summary>Releases its remaining wights (haunted-kill projectiles) one per step.</summary>
    public class WightLauncher : MonoBehaviour
    {
        public GameObject projectilePrefab;
        public GameObject owner;
        public int remaining;
        [SerializeField] private float damageCoefficient = 1f;
        /// <summary>Hooked: On.RoR2.WightLauncher.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.WightLauncher.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            if (!NetworkServer.active) return;
            if (remaining <= 0) { Destroy(gameObject); return; }
            remaining--;
            CharacterBody ob = owner ? owner.GetComponent<CharacterBody>() : null;
            if (ob && projectilePrefab)
                ProjectileManager.instance.FireProjectile(projectilePrefab, transform.position, Quaternion.identity, owner, ob.damage * damageCoefficient, 0f, false);
        }
    }

    /// <summary>Runic lens: a stored hit comes down as a meteor at its impact time.</summary>
    public class MeteorAttackOnHighDamageBodyBehavior : MonoBehaviour
    {
        public float blastRadius = 8f;
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>Hooked: On.RoR2.MeteorAttackOnHighDamageBodyBehavior.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.MeteorAttackOnHighDamageBodyBehavior.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            CharacterBody b = body;
            if (!NetworkServer.active || !b || !b.runicLensMeteorReady || !Run.instance || Run.instance.time < b.runicLensImpactTime) return;
            b.runicLensMeteorReady = false;
            DamageInfo stored = b.runicLensDamageInfo;
            CharacterBody attacker = stored.attacker.GetComponent<CharacterBody>();
            new BlastAttack
            {
                attacker = stored.attacker, inflictor = stored.attacker, teamIndex = attacker.teamComponent.teamIndex, position = stored.position,
                radius = blastRadius, baseDamage = stored.damage, crit = stored.crit, procCoefficient = 1f, falloffModel = BlastAttack.FalloffModel.None,
            }.Fire();
        }
    }

    /// <summary>Unstable transmitter: the item's holder is sent away when low on health.</summary>
    public class TeleportOnLowHealthBehavior : MonoBehaviour
    {
        public ItemDef itemDef;
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>Hooked: On.RoR2.TeleportOnLowHealthBehavior.Update.</summary>
        private void Update() => On.RoR2.TeleportOnLowHealthBehavior.W_Update(s => s.UpdateBody())(this);
        private void UpdateBody()
        {
            CharacterBody b = body;
            if (!NetworkServer.active || !b) return;
            if (itemDef && b.inventory.GetItemCountEffective(itemDef) <= 0) { Destroy(this); return; }
            HealthComponent hc = b.healthComponent;
            if (!hc || !hc.alive || hc.combinedHealthFraction >= 0.25f || _cooldown > 0f) { _cooldown = Mathf.Max(0f, _cooldown - Time.deltaTime); return; }
            _cooldown = 10f;
            Vector3 from = b.footPosition;
            var orb = new GameObject("TeleportOnLowHealthAura");
            orb.transform.position = from;
            orb.AddComponent<TeleportOnLowHealthAuraController>().owner = b.gameObject;
            orb.AddComponent<DestroyOnTimer>().duration = 5f;
            b.TeleportAwayFrom(from, out _, 30f, 5f, null);
        }
        private float _cooldown;
    }

    /// <summary>War bonds: while the holder lives, bosses drop gold; leaving clears the holder's team buff.</summary>
    public class BarrageOnBossBehaviour : MonoBehaviour
    {
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>Hooked: On.RoR2.BarrageOnBossBehaviour.OnDisable.</summary>
        private void OnDisable() => On.RoR2.BarrageOnBossBehaviour.W_OnDisable(s => s.OnDisableBody())(this);
        private void OnDisableBody()
        {
            CharacterMaster m = body.master;
            m.inventory.MarkDirtyForOwner();
        }
    }

    /// <summary>Gilded (aurelionite) affix: hits drop gold nuggets; players' hits have a cooldown.</summary>
    public class AffixAurelioniteBehavior : MonoBehaviour
    {
        public bool isPlayer;
        public float nuggetCooldown = 1f;
        private float _cooldown;
        public CharacterBody body => GetComponent<CharacterBody>();
        private void OnEnable() { GlobalEventManager.onServerDamageDealt += OnServerDamageDealt; CharacterBody b = body; isPlayer = b && b.isPlayerControlled; }
        private void OnDisable() => GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        private void FixedUpdate() => _cooldown = Mathf.Max(0f, _cooldown - Time.fixedDeltaTime);
        /// <summary>IL.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt manipulators are kept, not applied.</summary>
        private void OnServerDamageDealt(DamageReport report)
        {
            if (report.attackerBody != body || !report.victimBody) return;
            if (isPlayer)
            {
                if (_cooldown > 0f) return;
                _cooldown = nuggetCooldown;
            }
            GameObject pack = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BonusMoneyPack");
            if (!pack) return;
            GameObject go = Instantiate(pack, report.victimBody.corePosition, Quaternion.identity);
            TeamFilter tf = go.GetComponent<TeamFilter>();
            if (tf) tf.teamIndex = TeamIndex.Player;
        }
    }

    public static class InventoryExtensions
    {
        /// <summary>Makes the owner's body recompute what depends on the inventory.</summary>
        public static void MarkDirtyForOwner(this Inventory inventory)
        {
            CharacterMaster m = inventory.GetComponent<CharacterMaster>();
            CharacterBody b = m ? m.GetBody() : null;
            if (b) b.OnInventoryChanged();
        }
    }
}

namespace RoR2.Items
{
    /// <summary>An item's behaviour on a body, with the body's stack of that item.</summary>
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public int stack;
        public CharacterBody body => GetComponent<CharacterBody>();
    }

    /// <summary>Bustling fungus: standing still grows a healing zone for the team.</summary>
    public class MushroomBodyBehavior : BaseItemBodyBehavior
    {
        private Vector3 _lastPosition;
        private float _stillTime;
        /// <summary>Hooked: On.RoR2.Items.MushroomBodyBehavior.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.Items.MushroomBodyBehavior.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        /// <summary>
        /// The stub heals allies in range directly on every fixed step once the body has stood
        /// still for a second. The game instead spawns a separate healing zone object around the
        /// body.
        /// </summary>
        private void FixedUpdateBody()
        {
            CharacterBody b = body;
            if (!NetworkServer.active || !b || stack <= 0) return;
            float dt = Time.fixedDeltaTime;
            if ((b.footPosition - _lastPosition).sqrMagnitude > 0.01f) { _stillTime = 0f; _lastPosition = b.footPosition; return; }
            _stillTime += dt;
            if (_stillTime < 1f) return;
            float radius = 1.5f + 1.5f * stack, fraction = 0.02f + 0.02f * stack;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(b.teamComponent.teamIndex))
            {
                CharacterBody ally = tc ? tc.body : null;
                if (ally && ally.healthComponent && (ally.footPosition - b.footPosition).sqrMagnitude <= radius * radius)
                    ally.healthComponent.Heal(ally.healthComponent.fullHealth * fraction * dt, default, false);
            }
        }
    }

    /// <summary>Ghost blades: keeps up to stack blades around the body, spawning new ones or renewing the oldest.</summary>
    public class GhostBladesBehavior : BaseItemBodyBehavior
    {
        public GameObject bladePrefab;
        public float interval = 1f;
        private readonly List<GameObject> _blades = new();
        private float _timer;
        private void FixedUpdate()
        {
            if (!NetworkServer.active || stack <= 0) return;
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f) return;
            _timer = interval;
            _blades.RemoveAll(x => !x);
            if (_blades.Count < stack) SpawnGhostBlade(); else RefreshOldestGhostBlade();
        }
        /// <summary>Hooked: On.RoR2.Items.GhostBladesBehavior.SpawnGhostBlade.</summary>
        public void SpawnGhostBlade() => On.RoR2.Items.GhostBladesBehavior.W_SpawnGhostBlade(s => s.SpawnBody())(this);
        private void SpawnBody()
        {
            CharacterBody b = body;
            if (!b || !bladePrefab) return;
            ProjectileManager.instance.FireProjectile(bladePrefab, b.corePosition, Quaternion.identity, b.gameObject, b.damage, 0f, false);
            GameObject last = ProjectileManager.instance.lastFired;
            if (last) _blades.Add(last);
        }
        /// <summary>Hooked: On.RoR2.Items.GhostBladesBehavior.RefreshOldestGhostBlade.</summary>
        public void RefreshOldestGhostBlade() => On.RoR2.Items.GhostBladesBehavior.W_RefreshOldestGhostBlade(s => s.RefreshBody())(this);
        private void RefreshBody()
        {
            if (_blades.Count == 0) return;
            GameObject oldest = _blades[0];
            _blades.RemoveAt(0);
            ProjectileController pc = oldest ? oldest.GetComponent<ProjectileController>() : null;
            if (pc) pc.ResetAge();
            _blades.Add(oldest);
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        public float speedOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
    }

    /// <summary>Fires projectiles on the server.</summary>
    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }
        /// <summary>The last projectile object created.</summary>
        public GameObject lastFired { get; private set; }
        public static ProjectileManager EnsureInstance()
        {
            if (instance) return instance;
            var go = new GameObject("ProjectileManager");
            DontDestroyOnLoad(go);
            return instance = go.AddComponent<ProjectileManager>();
        }
        private void Awake() { instance = this; }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit,
                damageColorIndex = damageColorIndex, target = target, useSpeedOverride = speedOverride >= 0f, speedOverride = speedOverride,
            });
        }

        /// <summary>Creates the projectile (hooked: On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo).</summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            lastFired = null; // a call that the hooks stop creates nothing
            On.RoR2.Projectile.ProjectileManager.W_FireProjectile((s, i) => s.FireServer(i))(this, fireProjectileInfo);
        }
        /// <summary>
        /// Unlike the game's manager, this stub never checks NetworkServer.active and never
        /// forwards the request to a server. It instantiates and spawns the projectile on whichever
        /// machine calls it.
        /// </summary>
        private void FireServer(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController pc = go.GetComponent<ProjectileController>() ?? go.AddComponent<ProjectileController>();
            pc.owner = info.owner;
            pc.procChainMask = info.procChainMask;
            TeamFilter tf = go.GetComponent<TeamFilter>() ?? go.AddComponent<TeamFilter>();
            tf.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            ProjectileDamage pd = go.GetComponent<ProjectileDamage>() ?? go.AddComponent<ProjectileDamage>();
            pd.damage = info.damage; pd.crit = info.crit; pd.force = info.force; pd.damageColorIndex = info.damageColorIndex;
            if (info.damageTypeOverride.HasValue) pd.damageType = info.damageTypeOverride.Value;
            if (info.target)
            {
                ProjectileTargetComponent t = go.GetComponent<ProjectileTargetComponent>() ?? go.AddComponent<ProjectileTargetComponent>();
                t.target = info.target.transform;
            }
            if (info.useSpeedOverride) pc.speed = info.speedOverride;
            NetworkServer.Spawn(go);
            lastFired = go;
        }
    }

    /// <summary>A projectile: flies (toward its target if it has one), hits the first enemy in reach, times out.</summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject ghostPrefabAddress;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public float speed = 40f;
        public float lifetime = 5f;
        public float hitRadius = 1.5f;
        private float _age;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public void ResetAge() => _age = 0f;

        /// <summary>
        /// Here one component does the flight, the hit test against enemy bodies, the damage and
        /// the timeout. In the game, the projectile controller leaves these jobs to separate
        /// projectile components.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            _age += dt;
            if (_age > lifetime) { Destroy(gameObject); return; }
            ProjectileTargetComponent t = GetComponent<ProjectileTargetComponent>();
            Vector3 dir = t && t.target ? (t.target.position - transform.position).normalized : transform.forward;
            if (dir.sqrMagnitude > 0f) transform.position += dir * speed * dt;
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            for (TeamIndex ti = 0; ti < TeamIndex.Count; ti++)
            {
                if (ti == team || ti == TeamIndex.Neutral) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(ti).ToArray())
                {
                    CharacterBody b = tc ? tc.body : null;
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    if ((b.corePosition - transform.position).sqrMagnitude > (hitRadius + b.radius) * (hitRadius + b.radius)) continue;
                    ProjectileDamage pd = GetComponent<ProjectileDamage>();
                    GlobalEventManager.DealDamage(new DamageInfo
                    {
                        attacker = owner, inflictor = gameObject, position = transform.position, damage = pd ? pd.damage : 0f, crit = pd && pd.crit,
                        force = dir * (pd ? pd.force : 0f), procCoefficient = procCoefficient, procChainMask = procChainMask,
                        damageColorIndex = pd ? pd.damageColorIndex : DamageColorIndex.Default, damageType = pd ? pd.damageType : DamageType.Generic,
                    }, b.healthComponent);
                    Destroy(gameObject);
                    return;
                }
            }
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileTargetComponent : MonoBehaviour { public Transform target; }

    /// <summary>Turns the projectile toward its target.</summary>
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public bool useAuthorityNotServer;
        public float rotationSpeed = 360f;
        /// <summary>Hooked: On.RoR2.Projectile.ProjectileSteerTowardTarget.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.Projectile.ProjectileSteerTowardTarget.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            ProjectileTargetComponent t = GetComponent<ProjectileTargetComponent>();
            if (!t || !t.target) return;
            Vector3 to = t.target.position - transform.position;
            // The stub snaps the rotation straight at the target on every step and ignores both
            // rotationSpeed and useAuthorityNotServer. The game's component turns gradually at a
            // limited rate.
            if (to.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(to);
        }
    }

    /// <summary>Picks the nearest enemy within range as the projectile's target.</summary>
    public class ProjectileSphereTargetFinder : MonoBehaviour
    {
        public float lookRange = 20f;
        /// <summary>Hooked: On.RoR2.Projectile.ProjectileSphereTargetFinder.FixedUpdate.</summary>
        private void FixedUpdate() => On.RoR2.Projectile.ProjectileSphereTargetFinder.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        /// <summary>
        /// This search runs on every fixed step, uses plain distance to body cores and has no
        /// line-of-sight or angle test. The game's target finder can throttle its searches and
        /// filter targets by sight.
        /// </summary>
        private void FixedUpdateBody()
        {
            TeamFilter tf = GetComponent<TeamFilter>();
            TeamIndex team = tf ? tf.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestD = lookRange * lookRange;
            for (TeamIndex ti = 0; ti < TeamIndex.Count; ti++)
            {
                if (ti == team || ti == TeamIndex.Neutral) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(ti))
                {
                    CharacterBody b = tc ? tc.body : null;
                    if (!b) continue;
                    float d = (b.corePosition - transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = b; }
                }
            }
            ProjectileTargetComponent t = GetComponent<ProjectileTargetComponent>() ?? gameObject.AddComponent<ProjectileTargetComponent>();
            t.target = best ? best.transform : null;
        }
    }
}

/// <summary>Stand-in for the game's unstable-transmitter orb (global namespace): bodies touching it are sent away from its owner.</summary>
public class TeleportOnLowHealthAuraController : UnityEngine.MonoBehaviour
{
    public UnityEngine.GameObject owner;
    public float radius = 8f;
    private readonly System.Collections.Generic.HashSet<UnityEngine.Collider> _inside = new();

    // Trigger contact: a character's collider coming within the radius enters the orb.
    private void FixedUpdate()
    {
        foreach (RoR2.CharacterBody b in System.Linq.Enumerable.ToArray(RoR2.CharacterBody.readOnlyInstancesList))
        {
            UnityEngine.Collider c = b ? b.GetComponent<UnityEngine.Collider>() : null;
            if (!c) continue;
            bool near = (b.corePosition - transform.position).sqrMagnitude <= radius * radius;
            if (near && _inside.Add(c)) OnTriggerEnter(c);
            else if (!near) _inside.Remove(c);
            if (!this) return;
        }
    }
    /// <summary>Hooked: On.TeleportOnLowHealthAuraController.OnTriggerEnter.</summary>
    private void OnTriggerEnter(UnityEngine.Collider other) => On.TeleportOnLowHealthAuraController.W_OnTriggerEnter((s, c) => s.OnTriggerEnterBody(c))(this, other);
    private void OnTriggerEnterBody(UnityEngine.Collider other)
    {
        RoR2.CharacterBody ownerBody = owner.GetComponent<RoR2.CharacterBody>();
        RoR2.CharacterBody body = other ? other.GetComponent<RoR2.CharacterBody>() : null;
        if (!body || body == ownerBody || !RoR2.FriendlyFireManager.ShouldAffect(ownerBody, body)) return;
        body.TeleportAwayFrom(owner.transform.position, out _, 30f, 5f, null);
    }
}

/// <summary>Stand-in for the sound engine's event component (AkEvent): plays nothing.</summary>
public class AkEvent : UnityEngine.MonoBehaviour
{
    public uint eventID;
}

namespace RoR2
{
    public static class FriendlyFireManager
    {
        /// <summary>Whether the first body's effects reach the second (only other teams).</summary>
        public static bool ShouldAffect(CharacterBody from, CharacterBody to) =>
            from && to && from.teamComponent && to.teamComponent && from.teamComponent.teamIndex != to.teamComponent.teamIndex;
    }
}
