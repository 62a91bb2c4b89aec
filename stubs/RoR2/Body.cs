// Stand-in for the game's characters (RoR2, RoR2.CharacterAI): bodies and their stats, health and
// damage, inventories, masters, players, teams, equipment slots, buffs, damage-over-time, blasts,
// minions and the global event manager (hit, damage dealt, death). A body is a game object with
// CharacterBody + HealthComponent + TeamComponent (+ EquipmentSlot, InputBankTest, ModelLocator);
// its master (CharacterMaster + Inventory) lives on its own object, as in play.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.CharacterAI;

namespace RoR2
{
    // ------------------------------------------------------------------ damage data
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, BypassBlock = 1u << 2, BypassOneShotProtection = 1u << 3,
        DoT = 1u << 4, Silent = 1u << 5, VoidDeath = 1u << 6, BleedOnHit = 1u << 7, IgniteOnHit = 1u << 8, SlowOnHit = 1u << 9,
        Stun1s = 1u << 10, ResetCooldownsOnKill = 1u << 11, WeakPointHit = 1u << 12, AOE = 1u << 13, FallDamage = 1u << 14,
    }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }

    /// <summary>The damage type flags of a hit (plain, extended and source).</summary>
    [Serializable]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageTypeExtended e, DamageSource s) { damageType = t; damageTypeExtended = e; damageSource = s; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static explicit operator ulong(DamageTypeCombo c) => (ulong)c.damageType | ((ulong)c.damageTypeExtended << 32);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType & b, DamageTypeExtended.Generic, a.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => (int)damageType ^ (int)damageSource << 24;
        public bool Has(DamageType t) => (damageType & t) != 0;
        public override string ToString() => damageType.ToString();
    }

    [Serializable]
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        private ulong _mask;
        public void AddProc(ProcType p) => _mask |= 1UL << (int)p;
        public void RemoveProc(ProcType p) => _mask &= ~(1UL << (int)p);
        public bool HasProc(ProcType p) => (_mask & (1UL << (int)p)) != 0;
        public bool Equals(ProcChainMask o) => _mask == o._mask;
        public override bool Equals(object o) => o is ProcChainMask m && Equals(m);
        public override int GetHashCode() => _mask.GetHashCode();
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly bool victimIsElite, victimIsBoss;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            victimIsElite = victimBody && victimBody.isElite;
            victimIsBoss = victimMaster && victimMaster.isBoss;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attacker ? TeamComponent.GetObjectTeam(attacker) : TeamIndex.None;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye = true;
    }

    // ------------------------------------------------------------------ body
    public class CharacterBody : NetworkBehaviour
    {
        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        private static readonly List<CharacterBody> s_instances = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new(s_instances);

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public bool isChampion;
        public bool isFlying;
        public float radius = 1f;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;

        // runtime state read by the game's item behaviours
        public bool isRemoteOp;
        public int fakeActorCounter;
        public bool requestEquipmentFire;
        public bool isSprinting;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool runicLensMeteorReady;
        public float runicLensImpactTime;
        public DamageInfo runicLensDamageInfo;

        private GameObject _masterObject;
        private int[] _buffs = Array.Empty<int>();
        private readonly List<(BuffIndex buff, float timer)> _timedBuffs = new();
        private BuffDef _equipmentBuff;
        private bool _statsDirty = true;

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float maxBarrier { get; private set; }
        public float maxHull { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float level { get; private set; } = 1f;

        public GameObject masterObject { get => _masterObject; set { _masterObject = value; _statsDirty = true; } }
        public CharacterMaster master => _masterObject ? _masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory { get { CharacterMaster m = master; return m ? m.inventory : null; } }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => transform.position + Vector3.up * radius;
        public Vector3 footPosition => transform.position;
        public bool isPlayerControlled { get { CharacterMaster m = master; return m && m.playerCharacterMasterController; } }
        public bool isElite => _buffs.Select((n, i) => (n, i)).Any(x => x.n > 0 && BuffCatalog.GetBuffDef((BuffIndex)x.i) is BuffDef d && d.isElite);
        public bool isBoss { get { CharacterMaster m = master; return m && m.isBoss; } }

        public string GetDisplayName() => Language.GetString(baseNameToken ?? name);
        public string GetUserName() { CharacterMaster m = master; return m ? Util.GetBestMasterName(m) : GetDisplayName(); }
        public string GetSubtitle() => Language.GetString(subtitleNameToken ?? "");

        private void Awake()
        {
            s_instances.Add(this);
            onBodyAwakeGlobal?.Invoke(this);
        }
        private void Start()
        {
            RecalculateStats();
            HealthComponent hc = healthComponent;
            if (hc && hc.health <= 0f && !hc.killed) { hc.Networkhealth = maxHealth; hc.Networkshield = maxShield; }
            onBodyStartGlobal?.Invoke(this);
        }
        private void OnDestroy()
        {
            s_instances.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timer) = _timedBuffs[i];
                timer -= dt;
                if (timer <= 0f) { _timedBuffs.RemoveAt(i); RemoveBuff(buff); }
                else _timedBuffs[i] = (buff, timer);
            }
            if (_statsDirty) RecalculateStats();
        }

        /// <summary>The master's inventory changed: equipment buffs follow, stats are recomputed.</summary>
        public void OnInventoryChanged()
        {
            Inventory inv = inventory;
            EquipmentDef eq = inv ? EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex) : null;
            BuffDef want = eq ? eq.passiveBuffDef : null;
            if (want != _equipmentBuff)
            {
                if (_equipmentBuff) RemoveBuff(_equipmentBuff);
                _equipmentBuff = want;
                if (want) AddBuff(want);
            }
            UpdateItemBehavior<Items.MushroomBodyBehavior>(RoR2Content.Items.Mushroom);
            Items.GhostBladesBehavior blades = UpdateItemBehavior<Items.GhostBladesBehavior>(GameContent.GhostBlades);
            if (blades) blades.bladePrefab = GameContent.GhostBladeProjectile;
            Keep<TeleportOnLowHealthBehavior>(RoR2Content.Items.UnstableTransmitter, t => t.itemDef = RoR2Content.Items.UnstableTransmitter);
            Keep<BarrageOnBossBehaviour>(RoR2Content.Items.WarBonds, null);
            Keep<MeteorAttackOnHighDamageBodyBehavior>(RoR2Content.Items.RunicLens, null);
            _statsDirty = true;
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        /// <summary>A component is on the body while the inventory holds the item.</summary>
        private void Keep<T>(ItemDef item, Action<T> setUp) where T : MonoBehaviour
        {
            Inventory inv = inventory;
            bool has = inv && item && inv.GetItemCountEffective(item) > 0;
            T c = GetComponent<T>();
            if (has && !c) { c = gameObject.AddComponent<T>(); setUp?.Invoke(c); }
            else if (!has && c) Destroy(c);
        }

        /// <summary>An item's behaviour is on the body while the inventory holds the item, with the stack count.</summary>
        public T UpdateItemBehavior<T>(ItemDef item) where T : Items.BaseItemBodyBehavior
        {
            Inventory inv = inventory;
            int stack = inv && item ? inv.GetItemCountEffective(item) : 0;
            T behavior = GetComponent<T>();
            if (stack > 0 && !behavior) behavior = gameObject.AddComponent<T>();
            if (behavior) { behavior.stack = stack; if (stack == 0) { Destroy(behavior); return null; } }
            return behavior;
        }

        public void MarkAllStatsDirty() => _statsDirty = true;

        /// <summary>Computes the stats from base values, level, items and buffs (hooked: On.RoR2.CharacterBody.RecalculateStats).</summary>
        public void RecalculateStats() => On.RoR2.CharacterBody.W_RecalculateStats(s => s.RecalculateStatsBody())(this);
        private void RecalculateStatsBody()
        {
            _statsDirty = false;
            CharacterMaster m = master;
            TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.Neutral;
            level = TeamManager.instance ? TeamManager.instance.GetTeamLevel(team) : 1f;
            float lv = level - 1f;
            Inventory inv = inventory;
            int Count(ItemDef d) => inv && d ? inv.GetItemCountEffective(d) : 0;
            float oldMax = maxHealth, oldShield = maxShield;

            maxHealth = (baseMaxHealth + levelMaxHealth * lv) * (1f + 0.1f * Count(RoR2Content.Items.BoostHp));
            maxShield = baseMaxShield + levelMaxShield * lv + maxHealth * 0.08f * Count(RoR2Content.Items.PersonalShield);
            // Here each HealWhileSafe stack multiplies regeneration by 1.5 at all times, unlike
            // the game, where it adds flat regeneration only while the body is out of danger.
            regen = (baseRegen + levelRegen * lv) * (1f + 0.5f * Count(RoR2Content.Items.HealWhileSafe));
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + 0.14f * Count(RoR2Content.Items.Hoof));
            damage = (baseDamage + levelDamage * lv) * (1f + 0.1f * Count(RoR2Content.Items.BoostDamage));
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + 0.15f * Count(RoR2Content.Items.Syringe));
            // Each CritGlasses stack adds 5 crit here, unlike the game, where each stack adds 10.
            crit = baseCrit + levelCrit * lv + 5f * Count(RoR2Content.Items.CritGlasses);
            armor = baseArmor + levelArmor * lv;
            if (HasBuff(RoR2Content.Buffs.Warbanner)) { attackSpeed *= 1.3f; moveSpeed *= 1.3f; }
            maxBarrier = maxHealth + maxShield;
            maxHull = maxHealth + maxShield;

            HealthComponent hc = healthComponent;
            if (hc && hc.alive)
            {
                if (maxHealth > oldMax && oldMax > 0f) hc.Networkhealth = Mathf.Min(maxHealth, hc.health + (maxHealth - oldMax));
                if (maxShield > oldShield) hc.Networkshield = Mathf.Min(maxShield, hc.shield + (maxShield - oldShield));
                if (hc.health > maxHealth) hc.Networkhealth = maxHealth;
                if (hc.shield > maxShield) hc.Networkshield = maxShield;
            }
        }

        // ---- buffs
        private void EnsureBuffArray() { if (_buffs.Length < BuffCatalog.buffCount) Array.Resize(ref _buffs, BuffCatalog.buffCount); }
        public int GetBuffCount(BuffIndex i) { EnsureBuffArray(); return i >= 0 && (int)i < _buffs.Length ? _buffs[(int)i] : 0; }
        public int GetBuffCount(BuffDef d) => d ? GetBuffCount(d.buffIndex) : 0;
        public bool HasBuff(BuffIndex i) => GetBuffCount(i) > 0;
        public bool HasBuff(BuffDef d) => d && HasBuff(d.buffIndex);
        public void AddBuff(BuffDef d) { if (d) AddBuff(d.buffIndex); }
        public void AddBuff(BuffIndex i)
        {
            EnsureBuffArray();
            BuffDef d = BuffCatalog.GetBuffDef(i);
            if (!d) return;
            if (!d.canStack && _buffs[(int)i] > 0) return;
            if (++_buffs[(int)i] == 1) OnBuffFirstStackGained(d);
            _statsDirty = true;
        }
        public void RemoveBuff(BuffDef d) { if (d) RemoveBuff(d.buffIndex); }
        public void RemoveBuff(BuffIndex i)
        {
            EnsureBuffArray();
            BuffDef d = BuffCatalog.GetBuffDef(i);
            if (!d || _buffs[(int)i] <= 0) return;
            if (--_buffs[(int)i] == 0) OnBuffFinalStackLost(d);
            _statsDirty = true;
        }
        /// <summary>Adds a buff that goes away after the duration (a non-stacking buff gets its timer refreshed).</summary>
        public void AddTimedBuff(BuffDef d, float duration)
        {
            if (!d) return;
            int known = _timedBuffs.FindIndex(t => t.buff == d.buffIndex);
            if (!d.canStack && known >= 0) { _timedBuffs[known] = (d.buffIndex, Mathf.Max(duration, _timedBuffs[known].timer)); return; }
            _timedBuffs.Add((d.buffIndex, duration));
            AddBuff(d);
        }
        public void AddTimedBuff(BuffIndex i, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(i), duration);

        /// <summary>A buff's first stack arrived (hooked: On.RoR2.CharacterBody.OnBuffFirstStackGained).</summary>
        private void OnBuffFirstStackGained(BuffDef buffDef) => On.RoR2.CharacterBody.W_OnBuffFirstStackGained((s, d) => s.MarkAllStatsDirty())(this, buffDef);
        /// <summary>A buff's last stack went away (hooked: On.RoR2.CharacterBody.OnBuffFinalStackLost).</summary>
        private void OnBuffFinalStackLost(BuffDef buffDef) => On.RoR2.CharacterBody.W_OnBuffFinalStackLost((s, d) => s.MarkAllStatsDirty())(this, buffDef);

        /// <summary>Finds a spot about targetDistance away from origin and moves there (hooked).</summary>
        public bool TeleportAwayFrom(Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward) =>
            On.RoR2.CharacterBody.W_TeleportAwayFrom(TeleportAwayFromBody)(this, origin, out destination, targetDistance, shellSize, favoredForward);
        private static bool TeleportAwayFromBody(CharacterBody self, Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward)
        {
            Transform model = self.modelLocator.modelTransform;
            Vector3 dir = favoredForward ?? (self.footPosition - origin);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = model.forward;
            destination = origin + dir.normalized * (targetDistance + shellSize * 0.5f);
            TeleportHelper.TeleportBody(self, destination);
            return true;
        }

        /// <summary>The body stands in lava: it takes a share of its full health (players' side 10%, others 2%).</summary>
        public void InflictLavaDamage()
        {
            HealthComponent hc = healthComponent;
            if (!hc || !hc.alive) return;
            TeamIndex team = teamComponent.teamIndex;
            float fraction = team == TeamIndex.Player ? 0.1f : 0.02f;
            hc.TakeDamage(new DamageInfo { damage = hc.fullCombinedHealth * fraction, position = footPosition, damageType = DamageType.IgniteOnHit, procCoefficient = 0f });
        }
    }

    // ------------------------------------------------------------------ health
    public class HealthComponent : NetworkBehaviour
    {
        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;
        private float _health, _shield, _barrier;
        private bool _forceShieldRegen;
        public float timeSinceLastHit { get; private set; } = float.PositiveInfinity;
        public bool godMode;
        public bool killed { get; private set; }

        public CharacterBody body => GetComponent<CharacterBody>();
        public float health => _health;
        public float shield => _shield;
        public float barrier => _barrier;
        public float Networkhealth { get => _health; set => _health = value; }
        public float Networkshield { get => _shield; set => _shield = Mathf.Max(0f, value); }
        public float Networkbarrier { get => _barrier; set => _barrier = Mathf.Max(0f, value); }
        public float fullHealth { get { CharacterBody b = body; return b ? b.maxHealth : 0f; } }
        public float fullShield { get { CharacterBody b = body; return b ? b.maxShield : 0f; } }
        public float fullBarrier { get { CharacterBody b = body; return b ? b.maxBarrier : 0f; } }
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => _health + _shield + _barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => _health > 0f && !killed;

        private void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            timeSinceLastHit += dt;
            CharacterBody b = body;
            if (!b) return;
            if (b.regen > 0f && _health < fullHealth) Heal(b.regen * dt, default, false);
            if (_shield < fullShield && (timeSinceLastHit >= 7f || _forceShieldRegen))
            {
                _shield = Mathf.Min(fullShield, _shield + fullShield * 0.5f * dt);
                if (_shield >= fullShield) _forceShieldRegen = false;
            }
            if (_barrier > 0f) _barrier = Mathf.Max(0f, _barrier - fullBarrier / 30f * dt);
        }

        /// <summary>The shield starts recharging now instead of after the delay since the last hit.</summary>
        public void ForceShieldRegen() => _forceShieldRegen = true;

        /// <summary>Heals; returns the health actually gained. Non-regen heals are reported to onCharacterHealServer.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = _health;
            _health = Mathf.Min(fullHealth, _health + amount);
            float gained = _health - before;
            if (nonRegen && gained > 0f) onCharacterHealServer?.Invoke(this, gained, procChainMask);
            return gained;
        }

        public void AddBarrier(float value) { if (alive) _barrier = Mathf.Min(fullBarrier, _barrier + value); }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode) return;
            TakeDamageProcess(damageInfo);
        }

        /// <summary>A hit is processed (hooked: On.RoR2.HealthComponent.TakeDamageProcess).</summary>
        private void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.W_TakeDamageProcess((s, d) => s.TakeDamageProcessBody(d))(this, damageInfo);
        private void TakeDamageProcessBody(DamageInfo damageInfo)
        {
            CharacterBody b = body;
            if (!alive || !b) return;
            if (b.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || b.HasBuff(RoR2Content.Buffs.Immune) || b.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage))
                damageInfo.rejected = true;
            if (!damageInfo.rejected && !damageInfo.damageType.Has(DamageType.BypassBlock) && b.inventory)
            {
                int bears = b.inventory.GetItemCountEffective(RoR2Content.Items.Bear);
                if (bears > 0 && Util.CheckRoll((1f - 1f / (0.15f * bears + 1f)) * 100f, 0f, null)) damageInfo.rejected = true;
            }
            if (damageInfo.rejected) return;

            float dmg = damageInfo.damage;
            // A crit doubles the damage here, unlike the game, which multiplies it by the attacker
            // body's crit multiplier.
            if (damageInfo.crit) dmg *= 2f;
            if (!damageInfo.damageType.Has(DamageType.BypassArmor))
            {
                float armor = b.armor;
                dmg *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (dmg <= 0f) return;
            // Lost Seer's Lenses: the attacker's hit may execute a non-boss enemy outright.
            // (IL.RoR2.HealthComponent.TakeDamageProcess manipulators are kept, not applied.)
            CharacterBody atk = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            int lenses = atk && atk.inventory ? atk.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid) : 0;
            if (lenses > 0 && !b.isChampion && !b.isBoss && Util.CheckRoll(0.5f * lenses * damageInfo.procCoefficient, atk.master))
            {
                dmg = Mathf.Max(dmg, combinedHealth);
                damageInfo.damageType = damageInfo.damageType | DamageType.VoidDeath | DamageType.BypassOneShotProtection;
            }
            float before = combinedHealth;
            float left = dmg;
            float fromBarrier = Mathf.Min(_barrier, left); _barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(_shield, left); _shield -= fromShield; left -= fromShield;
            _health -= left;
            if (damageInfo.damageType.Has(DamageType.NonLethal) && _health < 1f) _health = Mathf.Min(1f, before);
            timeSinceLastHit = 0f;
            _forceShieldRegen = false;
            float dealt = before - combinedHealth;

            var report = new DamageReport(damageInfo, this, dealt, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (_health <= 0f) Die(report);
        }

        private void Die(DamageReport report)
        {
            if (killed) return;
            _health = 0f;
            killed = true;
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnCharacterDeath(report);
            else GlobalEventManager.RaiseDeath(report);
            CharacterBody b = body;
            CharacterMaster m = b ? b.master : null;
            if (m) m.OnBodyDeath(b);
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (!death || !death.OnDeath()) Destroy(gameObject);
        }

        /// <summary>The character dies at once (the kill command, falling out of the world).</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                damage = combinedHealth * 10f + 1f, attacker = killerOverride, inflictor = inflictorOverride, position = transform.position,
                damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection, procCoefficient = 0f,
            };
            var report = new DamageReport(info, this, combinedHealth, combinedHealth);
            _shield = 0f; _barrier = 0f;
            Die(report);
        }
    }

    // ------------------------------------------------------------------ inventory
    public class Inventory : NetworkBehaviour
    {
        /// <summary>Server: an item was added (inventory, item, count added).</summary>
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;
        public event Action onInventoryChanged;
        private int[] _permanent = Array.Empty<int>();
        private float[] _temp = Array.Empty<float>();
        private int[] _rented = Array.Empty<int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        private void Ensure()
        {
            int n = ItemCatalog.itemCount;
            if (_permanent.Length < n) { Array.Resize(ref _permanent, n); Array.Resize(ref _temp, n); Array.Resize(ref _rented, n); }
        }
        private bool Valid(ItemIndex i) { Ensure(); return i >= 0 && (int)i < _permanent.Length; }

        public int GetItemCountPermanent(ItemIndex i) => Valid(i) ? _permanent[(int)i] : 0;
        public int GetItemCountPermanent(ItemDef d) => d ? GetItemCountPermanent(d.itemIndex) : 0;
        public int GetItemCountTemp(ItemIndex i) => Valid(i) ? Mathf.CeilToInt(_temp[(int)i]) : 0;
        /// <summary>What counts in play: permanent + temporary + rented stacks.</summary>
        public int GetItemCountEffective(ItemIndex i) => Valid(i) ? _permanent[(int)i] + Mathf.CeilToInt(_temp[(int)i]) + _rented[(int)i] : 0;
        public int GetItemCountEffective(ItemDef d) => d ? GetItemCountEffective(d.itemIndex) : 0;
        public int GetItemCount(ItemIndex i) => GetItemCountEffective(i);
        public int GetItemCount(ItemDef d) => GetItemCountEffective(d);
        public int GetTotalItemCountOfTier(ItemTier tier) =>
            itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i) is ItemDef d && d.tier == tier).Sum(GetItemCountEffective);

        public void GiveItemPermanent(ItemIndex i, int count = 1) { if (count > 0 && Valid(i)) { _permanent[(int)i] += count; Added(i, count); } }
        public void GiveItemPermanent(ItemDef d, int count = 1) { if (d) GiveItemPermanent(d.itemIndex, count); }
        public void GiveItem(ItemIndex i, int count = 1) => GiveItemPermanent(i, count);
        public void GiveItem(ItemDef d, int count = 1) => GiveItemPermanent(d, count);
        public void GiveItemTemp(ItemIndex i, float count) { if (count > 0f && Valid(i)) { _temp[(int)i] += count; Added(i, Mathf.CeilToInt(count)); } }
        public void GiveItemRented(ItemIndex i, int count = 1) { if (count > 0 && Valid(i)) { _rented[(int)i] += count; Added(i, count); } }

        public void RemoveItemPermanent(ItemIndex i, int count = 1)
        {
            if (count <= 0 || !Valid(i)) return;
            _permanent[(int)i] = Math.Max(0, _permanent[(int)i] - count);
            if (GetItemCountEffective(i) == 0) itemAcquisitionOrder.Remove(i);
            Changed();
        }
        public void RemoveItemPermanent(ItemDef d, int count = 1) { if (d) RemoveItemPermanent(d.itemIndex, count); }
        public void RemoveItem(ItemIndex i, int count = 1) => RemoveItemPermanent(i, count);
        public void RemoveItem(ItemDef d, int count = 1) => RemoveItemPermanent(d, count);

        public void SetEquipmentIndex(EquipmentIndex i) { currentEquipmentIndex = i; Changed(); }

        public void CopyItemsFrom(Inventory other)
        {
            if (!other) return;
            Ensure(); other.Ensure();
            Array.Copy(other._permanent, _permanent, Math.Min(_permanent.Length, other._permanent.Length));
            itemAcquisitionOrder.Clear(); itemAcquisitionOrder.AddRange(other.itemAcquisitionOrder);
            Changed();
        }

        private void Added(ItemIndex i, int count)
        {
            if (!itemAcquisitionOrder.Contains(i)) itemAcquisitionOrder.Add(i);
            Corrupt(i);
            Changed();
            if (NetworkServer.active) onServerItemGiven?.Invoke(this, i, count);
        }

        /// <summary>Void items turn the items they corrupt (contagious-item pairs) into themselves.</summary>
        private void Corrupt(ItemIndex given)
        {
            ItemRelationshipType contagion = GameContent.ContagiousItem;
            if (!contagion) return;
            foreach (ItemDef.Pair p in ItemCatalog.GetItemPairsForRelationship(contagion))
            {
                if (!p.itemDef1 || !p.itemDef2) continue;
                ItemIndex normal = p.itemDef1.itemIndex, voided = p.itemDef2.itemIndex;
                if ((given == voided || given == normal) && GetItemCountEffective(voided) > 0 && Valid(normal) && _permanent[(int)normal] > 0)
                {
                    int n = _permanent[(int)normal];
                    _permanent[(int)normal] = 0;
                    itemAcquisitionOrder.Remove(normal);
                    _permanent[(int)voided] += n;
                }
            }
        }

        private void Changed()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster m = GetComponent<CharacterMaster>();
            CharacterBody b = m ? m.GetBody() : null;
            if (b) b.OnInventoryChanged();
        }
    }

    // ------------------------------------------------------------------ master
    public class CharacterMaster : NetworkBehaviour
    {
        public static event Action<CharacterMaster> onStartGlobal;
        private static readonly List<CharacterMaster> s_instances = new();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new(s_instances);

        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true;
        public bool isBoss;
        public float luck;
        public uint money;
        private TeamIndex _teamIndex = TeamIndex.Neutral;
        private GameObject _bodyObject;
        private bool _extraLifePending;
        private float _extraLifeTimer;

        public MasterCatalog.MasterIndex masterIndex { get; internal set; } = MasterCatalog.MasterIndex.none;
        public TeamIndex teamIndex { get => _teamIndex; set { _teamIndex = value; CharacterBody b = GetBody(); if (b && b.teamComponent) b.teamComponent.teamIndex = value; } }
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public BaseAI[] AiComponents => GetComponents<BaseAI>();
        public bool hasBody => _bodyObject;
        public CharacterBody GetBody() => _bodyObject ? _bodyObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => _bodyObject ? _bodyObject : null;
        public bool IsExtraLifePendingServer() => _extraLifePending;

        private void Awake() { s_instances.Add(this); }
        private void Start() { onStartGlobal?.Invoke(this); }
        private void OnDestroy() { s_instances.Remove(this); }
        private void FixedUpdate()
        {
            if (!_extraLifePending) return;
            _extraLifeTimer -= Time.fixedDeltaTime;
            if (_extraLifeTimer <= 0f) { _extraLifePending = false; Respawn(_deathFoot, Quaternion.identity, true); }
        }

        /// <summary>Creates the body from bodyPrefab at the position and links it to this master.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            if (_bodyObject) Destroy(_bodyObject);
            GameObject go = Instantiate(bodyPrefab, position, rotation);
            CharacterBody b = go.GetComponent<CharacterBody>();
            b.masterObject = gameObject;
            if (b.teamComponent) b.teamComponent.teamIndex = _teamIndex;
            _bodyObject = go;
            NetworkServer.Spawn(go);
            b.OnInventoryChanged();
            b.RecalculateStats();
            HealthComponent hc = b.healthComponent;
            if (hc) { hc.Networkhealth = b.maxHealth; hc.Networkshield = b.maxShield; }
            return b;
        }

        /// <summary>Brings the master back with a new body (revive, extra life).</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false) => SpawnBody(footPosition, rotation);

        private Vector3 _deathFoot;
        /// <summary>The body died: an extra life brings it back after a moment; otherwise a monster's master goes away.</summary>
        public void OnBodyDeath(CharacterBody body)
        {
            _deathFoot = body ? body.footPosition : transform.position;
            _bodyObject = null;
            Inventory inv = inventory;
            if (inv && inv.GetItemCountPermanent(RoR2Content.Items.ExtraLife) > 0)
            {
                inv.RemoveItemPermanent(RoR2Content.Items.ExtraLife, 1);
                inv.GiveItemPermanent(RoR2Content.Items.ExtraLifeConsumed, 1);
                _extraLifePending = true; _extraLifeTimer = 2f;
                return;
            }
            if (inv && inv.GetItemCountPermanent(DLC1Content.Items.ExtraLifeVoid) > 0)
            {
                inv.RemoveItemPermanent(DLC1Content.Items.ExtraLifeVoid, 1);
                inv.GiveItemPermanent(DLC1Content.Items.ExtraLifeVoidConsumed, 1);
                _extraLifePending = true; _extraLifeTimer = 2f;
                return;
            }
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
            if (playerCharacterMasterController && Run.instance) Run.instance.OnPlayerBodyDied(this);
        }

        public void GiveMoney(uint amount) => GiveMoney(amount, false);
        /// <summary>Gold is earned (hooked: On.RoR2.CharacterMaster.GiveMoney_uint_bool).</summary>
        public void GiveMoney(uint amount, bool bypassStatManager) => On.RoR2.CharacterMaster.W_GiveMoney((s, a, p) => s.money += a)(this, amount, bypassStatManager);
        public void GiveExperience(ulong amount) { if (TeamManager.instance) TeamManager.instance.GiveTeamExperience(_teamIndex, amount); }

        /// <summary>Creates a master (and its body) from a master prefab for a team at a position.</summary>
        public static CharacterMaster Summon(GameObject masterPrefab, Vector3 position, TeamIndex team, bool spawnBody = true)
        {
            if (!masterPrefab) return null;
            GameObject go = Instantiate(masterPrefab, position, Quaternion.identity);
            NetworkServer.Spawn(go);
            CharacterMaster m = go.GetComponent<CharacterMaster>();
            m.teamIndex = team;
            if (spawnBody) m.SpawnBody(position, Quaternion.identity);
            return m;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> s_instances = new();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new(s_instances);
        public string displayName;
        public bool isConnected = true;
        public uint lunarCoins;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public string GetDisplayName() => string.IsNullOrEmpty(displayName) ? name : displayName;
        private void Awake() { if (!s_instances.Contains(this)) s_instances.Add(this); }
        private void OnDestroy() { s_instances.Remove(this); }
    }

    // ------------------------------------------------------------------ teams
    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] s_members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        private static readonly ReadOnlyCollection<TeamComponent>[] s_readOnly = s_members.Select(l => new ReadOnlyCollection<TeamComponent>(l)).ToArray();
        private static readonly ReadOnlyCollection<TeamComponent> s_empty = new(new List<TeamComponent>());
        private TeamIndex _team = TeamIndex.None;
        private bool _listed;

        public TeamIndex teamIndex { get => _team; set { Unlist(); _team = value; if (isActiveAndEnabled) List(); } }
        public CharacterBody body => GetComponent<CharacterBody>();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? s_readOnly[(int)team] : s_empty;
        public static TeamIndex GetObjectTeam(GameObject go)
        {
            if (!go) return TeamIndex.None;
            TeamComponent tc = go.GetComponent<TeamComponent>();
            if (tc) return tc.teamIndex;
            TeamFilter tf = go.GetComponent<TeamFilter>();
            return tf ? tf.teamIndex : TeamIndex.None;
        }
        private void List() { if (!_listed && _team >= 0 && _team < TeamIndex.Count) { s_members[(int)_team].Add(this); _listed = true; } }
        private void Unlist() { if (_listed) { s_members[(int)_team].Remove(this); _listed = false; } }
        private void OnEnable() => List();
        private void OnDisable() => Unlist();
        private void OnDestroy() => Unlist();
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public TeamIndex NetworkteamIndexInternal { get => teamIndex; set => teamIndex = value; }
    }

    /// <summary>Team experience, levels and team-wide gold.</summary>
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }
        private readonly ulong[] _experience = new ulong[(int)TeamIndex.Count];
        private readonly float[] _level = Enumerable.Repeat(1f, (int)TeamIndex.Count).ToArray();
        public static TeamManager EnsureInstance()
        {
            if (instance) return instance;
            var go = new GameObject("TeamManager");
            DontDestroyOnLoad(go);
            return instance = go.AddComponent<TeamManager>();
        }
        private void Awake() { instance = this; }
        /// <summary>Experience needed to reach a level (level 2 at 20, each next level 55% more).</summary>
        public static ulong ExperienceForLevel(float level) => level <= 1f ? 0UL : (ulong)(20.0 * (Math.Pow(1.55, level - 1f) - 1.0) / 0.55);
        public float GetTeamLevel(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? _level[(int)team] : 1f;
        public ulong GetTeamExperience(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? _experience[(int)team] : 0UL;
        public void SetTeamLevel(TeamIndex team, float level)
        {
            if (team < 0 || team >= TeamIndex.Count) return;
            _level[(int)team] = Mathf.Max(1f, level);
            _experience[(int)team] = Math.Max(_experience[(int)team], ExperienceForLevel(_level[(int)team]));
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team)) if (tc && tc.body) tc.body.MarkAllStatsDirty();
        }
        public void GiveTeamExperience(TeamIndex team, ulong amount)
        {
            if (team < 0 || team >= TeamIndex.Count) return;
            _experience[(int)team] += amount;
            float lv = _level[(int)team];
            while (_experience[(int)team] >= ExperienceForLevel(lv + 1f)) lv++;
            if (lv != _level[(int)team]) SetTeamLevel(team, lv);
        }
        /// <summary>Each player-side master of the team earns the gold.</summary>
        public void GiveTeamMoney(TeamIndex team, uint money)
        {
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances.ToArray())
            {
                CharacterMaster m = pc ? pc.master : null;
                if (m && m.teamIndex == team) m.GiveMoney(money);
            }
        }
        public void Reset() { Array.Clear(_experience, 0, _experience.Length); for (int i = 0; i < _level.Length; i++) _level[i] = 1f; }
    }

    // ------------------------------------------------------------------ body parts
    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 aimOrigin => transform.position + Vector3.up;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        /// <summary>Finds a named child transform anywhere under this object.</summary>
        public Transform FindChild(string childName) => Find(transform, childName);
        private static Transform Find(Transform t, string n)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == n) return c;
                Transform d = Find(c, n);
                if (d) return d;
            }
            return null;
        }
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        public float cooldownTimer;
        public int stock = 1;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EquipmentIndex equipmentIndex { get { Inventory inv = characterBody ? characterBody.inventory : null; return inv ? inv.currentEquipmentIndex : EquipmentIndex.None; } }

        /// <summary>Each step: a requested use fires the equipment when ready (hooked: On.RoR2.EquipmentSlot.FixedUpdate).</summary>
        private void FixedUpdate() => On.RoR2.EquipmentSlot.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            CharacterBody b = characterBody;
            if (cooldownTimer > 0f) cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.fixedDeltaTime);
            if (!b || !b.requestEquipmentFire) return;
            b.requestEquipmentFire = false;
            EquipmentIndex eq = b.inventory.currentEquipmentIndex;
            if (eq != EquipmentIndex.None) ExecuteIfReady();
        }

        /// <summary>Uses the equipment if it is off cooldown; returns whether it was used.</summary>
        public bool ExecuteIfReady()
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || cooldownTimer > 0f) return false;
            if (!PerformEquipmentAction(def)) return false;
            cooldownTimer = def.cooldown;
            return true;
        }

        /// <summary>Does what the equipment does (hooked: On.RoR2.EquipmentSlot.PerformEquipmentAction).</summary>
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => On.RoR2.EquipmentSlot.W_PerformEquipmentAction((s, d) => s.PerformEquipmentActionBody(d))(this, equipmentDef);
        private bool PerformEquipmentActionBody(EquipmentDef def)
        {
            CharacterBody b = characterBody;
            if (!def || !b) return false;
            if (def == RoR2Content.Equipment.Fruit) return b.healthComponent && b.healthComponent.Heal(b.healthComponent.fullHealth * 0.5f, default) >= 0f;
            if (def == RoR2Content.Equipment.CritOnUse) { b.AddTimedBuff(RoR2Content.Buffs.FullCrit, 8f); return true; }
            // Only Fruit and CritOnUse do anything here. Every other equipment returns false, so
            // ExecuteIfReady starts no cooldown for it, unlike the game, which performs each
            // equipment's effect.
            return false;
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
        /// <summary>The killer's team gets the gold and experience of this body.</summary>
        public void OnKilledServer(DamageReport report)
        {
            TeamIndex team = report.attackerTeamIndex;
            if (!TeamManager.instance || team == TeamIndex.None || team == report.victimTeamIndex) return;
            if (goldReward > 0) TeamManager.instance.GiveTeamMoney(team, goldReward);
            if (expReward > 0) TeamManager.instance.GiveTeamExperience(team, expReward);
        }
    }

    public class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer = 30f;
        private float _age;
        private void FixedUpdate()
        {
            _age += Time.fixedDeltaTime;
            if (_age < lifeTimer) return;
            CharacterMaster m = GetComponent<CharacterMaster>();
            CharacterBody b = m ? m.GetBody() : null;
            if (b && b.healthComponent) b.healthComponent.Suicide();
            enabled = false;
        }
    }

    // ------------------------------------------------------------------ minions
    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public MinionGroup group { get; private set; }
        public void SetOwner(CharacterMaster owner)
        {
            group?.Remove(this);
            ownerMaster = owner;
            group = owner ? MinionGroup.FindOrCreate(owner.netId) : null;
            group?.Add(this);
        }
        private void OnDestroy() => group?.Remove(this);

        public class MinionGroup
        {
            private static readonly List<MinionGroup> s_groups = new();
            public readonly NetworkInstanceId ownerId;
            public MinionOwnership[] members = new MinionOwnership[4];
            public int memberCount { get; private set; }
            private MinionGroup(NetworkInstanceId ownerId) { this.ownerId = ownerId; }
            public static MinionGroup FindGroup(NetworkInstanceId ownerId) => s_groups.FirstOrDefault(g => g.ownerId == ownerId && g.memberCount > 0);
            internal static MinionGroup FindOrCreate(NetworkInstanceId ownerId)
            {
                MinionGroup g = s_groups.FirstOrDefault(x => x.ownerId == ownerId);
                if (g == null) s_groups.Add(g = new MinionGroup(ownerId));
                return g;
            }
            internal void Add(MinionOwnership m)
            {
                if (memberCount == members.Length) Array.Resize(ref members, members.Length * 2);
                members[memberCount++] = m;
            }
            internal void Remove(MinionOwnership m)
            {
                int i = Array.IndexOf(members, m, 0, memberCount);
                if (i < 0) return;
                Array.Copy(members, i + 1, members, i, memberCount - i - 1);
                members[--memberCount] = null;
            }
        }
    }

    // ------------------------------------------------------------------ global events
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onClientDamageNotified;

        public static class CommonAssets
        {
            /// <summary>The master of the wisps that soul-bearing enemies release on death.</summary>
            public static CharacterMaster wispSoulMasterPrefabMasterComponent;
        }

        public static GlobalEventManager EnsureInstance()
        {
            if (instance) return instance;
            var go = new GameObject("GlobalEventManager");
            DontDestroyOnLoad(go);
            return instance = go.AddComponent<GlobalEventManager>();
        }
        private void Awake() { instance = this; }

        public static void ServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            onClientDamageNotified?.Invoke(report);
        }
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);

        /// <summary>A character died: rewards, on-kill items (Ghor's Tome gold packs) and the death event.
        /// IL.RoR2.GlobalEventManager.OnCharacterDeath manipulators are kept, not applied.</summary>
        public void OnCharacterDeath(DamageReport report)
        {
            if (report.victimBody && report.victimBody.TryGetComponent(out DeathRewards rewards)) rewards.OnKilledServer(report);
            CharacterBody killer = report.attackerBody;
            Inventory inv = killer ? killer.inventory : null;
            if (inv && report.victimBody)
            {
                int tome = inv.GetItemCountEffective(RoR2Content.Items.BonusGoldPackOnKill);
                if (tome > 0 && Util.CheckRoll(4f * tome, report.attackerMaster))
                {
                    GameObject pack = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BonusMoneyPack");
                    if (pack)
                    {
                        GameObject go = Instantiate(pack, report.victimBody.corePosition, Quaternion.identity);
                        TeamFilter tf = go.GetComponent<TeamFilter>();
                        if (tf) tf.teamIndex = report.attackerTeamIndex;
                        NetworkServer.Spawn(go);
                    }
                }
            }
            onCharacterDeathServer?.Invoke(report);
        }

        /// <summary>A body used an interactable (on-use item effects: fireworks).</summary>
        public void OnInteractionBegin(Interactor interactor, GameObject interactable)
        {
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            Inventory inv = body ? body.inventory : null;
            int fireworks = inv ? inv.GetItemCountEffective(RoR2Content.Items.Firework) : 0;
            if (fireworks <= 0 || !interactable) return;
            var go = new GameObject("FireworkLauncher");
            go.transform.position = interactable.transform.position + Vector3.up * 2f;
            FireworkLauncher fl = go.AddComponent<FireworkLauncher>();
            fl.owner = body.gameObject;
            fl.team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            fl.crit = Util.CheckRoll(body.crit, body.master);
            fl.remaining = 4 + 4 * fireworks;
            fl.projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FireworkProjectile");
        }

        /// <summary>A hit landed on an enemy (on-hit item effects).</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // Only RunicLens and BleedOnHit are handled here, unlike the game, whose OnHitEnemy
            // applies many more on-hit items.
            if (damageInfo.procCoefficient <= 0f || damageInfo.rejected || !damageInfo.attacker) return;
            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            Inventory inv = attacker ? attacker.inventory : null;
            if (!inv || !victim) return;
            int lens = inv.GetItemCountEffective(RoR2Content.Items.RunicLens);
            if (lens > 0 && !attacker.runicLensMeteorReady && damageInfo.damage >= 4f * attacker.damage && Run.instance)
            {
                // A heavy hit calls a meteor down on the spot a moment later.
                attacker.runicLensDamageInfo = new DamageInfo { attacker = damageInfo.attacker, damage = damageInfo.damage * (0.5f + 0.5f * lens), position = victim.transform.position, crit = damageInfo.crit };
                attacker.runicLensImpactTime = Run.instance.time + 1.5f;
                attacker.runicLensMeteorReady = true;
            }
            int bleed = inv.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
            if (bleed > 0 && Util.CheckRoll(10f * bleed * damageInfo.procCoefficient, attacker.master))
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox, damageInfo.procChainMask, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient);
        }

        /// <summary>Any hit landed (hooked: On.RoR2.GlobalEventManager.OnHitAll).</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) =>
            On.RoR2.GlobalEventManager.W_OnHitAll((s, d, g) => { })(this, damageInfo, hitObject);

        /// <summary>A hit as an attack lands it: damage, then on-hit and on-hit-all effects.</summary>
        public static void DealDamage(DamageInfo damageInfo, HealthComponent victim)
        {
            if (!victim) return;
            victim.TakeDamage(damageInfo);
            if (instance && !damageInfo.rejected)
            {
                instance.OnHitEnemy(damageInfo, victim.gameObject);
                instance.OnHitAll(damageInfo, victim.gameObject);
            }
        }
    }

    // ------------------------------------------------------------------ damage over time, blasts, missiles
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, Fracture, Count }
        private readonly List<(GameObject attacker, DotIndex dot, float timer, float tick, float damage)> _stacks = new();
        private const float TickInterval = 0.25f;

        /// <summary>Puts a damage-over-time stack on the victim from the attacker.</summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            if (!victimObject || !attackerObject || duration <= 0f) return;
            HealthComponent hc = victimObject.GetComponent<HealthComponent>();
            if (!hc || !hc.alive) return;
            DotController dc = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            CharacterBody a = attackerObject.GetComponent<CharacterBody>();
            // Every damage-over-time type deals 20% of the attacker's damage every 0.25 s here,
            // unlike the game, where each type has its own damage and tick interval.
            float perTick = (a ? a.damage : 1f) * 0.2f * damageMultiplier;
            dc._stacks.Add((attackerObject, dotIndex, duration, 0f, perTick));
        }
        public bool HasDotActive(DotIndex dot) => _stacks.Any(s => s.dot == dot);

        private void FixedUpdate()
        {
            HealthComponent hc = GetComponent<HealthComponent>();
            float dt = Time.fixedDeltaTime;
            for (int i = _stacks.Count - 1; i >= 0 && hc && hc.alive; i--)
            {
                var s = _stacks[i];
                s.timer -= dt; s.tick += dt;
                if (s.tick >= TickInterval)
                {
                    s.tick -= TickInterval;
                    hc.TakeDamage(new DamageInfo { damage = s.damage, attacker = s.attacker, inflictor = s.attacker, position = transform.position, damageType = DamageType.DoT, procCoefficient = 0f, damageColorIndex = DamageColorIndex.Bleed, dotIndex = s.dot });
                }
                if (!this) return;
                if (s.timer <= 0f) _stacks.RemoveAt(i); else _stacks[i] = s;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.Linear;

        /// <summary>Every character of another team within the radius takes the blast.</summary>
        public Result Fire()
        {
            // Targets are found by walking the team member lists and measuring to corePosition
            // here, unlike the game, which finds them through physics overlaps against hurtbox
            // colliders.
            var hit = new List<HealthComponent>();
            for (TeamIndex t = 0; t < TeamIndex.Count; t++)
            {
                if (t == teamIndex) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t).ToArray())
                {
                    CharacterBody b = tc ? tc.body : null;
                    HealthComponent hc = b ? b.healthComponent : null;
                    if (!hc || !hc.alive || hit.Contains(hc)) continue;
                    float d = Vector3.Distance(b.corePosition, position);
                    if (d > radius + b.radius) continue;
                    float fall = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(d / Mathf.Max(radius, 0.01f)) : (d < radius * 0.25f ? 1f : 0.25f);
                    hit.Add(hc);
                    GlobalEventManager.DealDamage(new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, position = b.corePosition, damage = baseDamage * fall, crit = crit,
                        procCoefficient = procCoefficient, procChainMask = procChainMask, damageColorIndex = damageColorIndex, damageType = damageType | DamageType.AOE,
                        force = (b.corePosition - position).normalized * baseForce,
                    }, hc);
                }
            }
            return new Result { hitCount = hit.Count };
        }
    }

    public static class MissileUtils
    {
        /// <summary>Fires a missile projectile from a body (through ProjectileManager.FireProjectile).</summary>
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, Vector3 initialDirection, float force, bool addMissileProc)
        {
            if (addMissileProc) procChainMask.AddProc(ProcType.Missile);
            Projectile.ProjectileManager.instance.FireProjectile(new Projectile.FireProjectileInfo
            {
                projectilePrefab = projectilePrefab, position = position, rotation = Util.QuaternionSafeLookRotation(initialDirection),
                owner = attackerBody ? attackerBody.gameObject : null, damage = missileDamage, crit = isCrit, force = force,
                damageColorIndex = damageColorIndex, procChainMask = procChainMask, target = victim,
            });
        }
    }

    // ------------------------------------------------------------------ wards and attachments
    public class BuffWard : NetworkBehaviour
    {
        public BuffDef buffDef;
        public float radius = 10f;
        public float interval = 1f;
        public float buffDuration = 1.5f;
        public bool invertTeamFilter;
        private float _timer;
        public float Networkradius { get => radius; set => radius = value; }
        private void FixedUpdate()
        {
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f || !buffDef) return;
            _timer = interval;
            TeamFilter tf = GetComponent<TeamFilter>();
            TeamIndex team = tf ? tf.teamIndex : TeamIndex.None;
            for (TeamIndex t = 0; t < TeamIndex.Count; t++)
            {
                if ((t == team) == invertTeamFilter) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t).ToArray())
                    if (tc && tc.body && (tc.body.corePosition - transform.position).sqrMagnitude <= radius * radius)
                        tc.body.AddTimedBuff(buffDef, buffDuration);
            }
        }
    }

    public class NetworkedBodyAttachment : NetworkBehaviour
    {
        public GameObject attachedBodyObject { get; private set; }
        public CharacterBody attachedBody { get; private set; }
        /// <summary>Attaches this object to a body (it follows and goes with it) and spawns it on the network.</summary>
        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject)
        {
            attachedBodyObject = newAttachedBodyObject;
            attachedBody = newAttachedBodyObject ? newAttachedBodyObject.GetComponent<CharacterBody>() : null;
            if (newAttachedBodyObject) transform.SetParent(newAttachedBodyObject.transform, false);
            if (GetComponent<NetworkIdentity>()) NetworkServer.Spawn(gameObject);
        }
    }

    /// <summary>Moves characters and objects.</summary>
    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            body.transform.position = targetFootPosition;
        }
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (gameObject) gameObject.transform.position = newPosition;
        }
        /// <summary>The ground node nearest the position that fits the body's hull (null without a node graph).</summary>
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng)
        {
            Navigation.NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!g) return null;
            var node = g.FindClosestNode(characterFootPosition, characterBodyOrPrefabComponent ? characterBodyOrPrefabComponent.hullClassification : HullClassification.Human);
            return node != Navigation.NodeGraph.NodeIndex.invalid && g.GetNodePosition(node, out Vector3 p) ? p : (Vector3?)null;
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>A monster's brain: keeps the nearest living enemy as its target.</summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HealthComponent healthComponent => characterBody ? characterBody.healthComponent : null;
        }
        public readonly Target currentEnemy = new Target();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body { get { CharacterMaster m = master; return m ? m.GetBody() : null; } }
        private float _retarget;

        /// <summary>
        /// Once a second (or at once when there is no target) this brain only picks the nearest
        /// living body of another non-neutral team; unlike the game's BaseAI, it has no skill
        /// drivers, movement or line-of-sight checks.
        /// </summary>
        private void FixedUpdate()
        {
            _retarget -= Time.fixedDeltaTime;
            if (_retarget > 0f && currentEnemy.characterBody) return;
            _retarget = 1f;
            CharacterBody me = body;
            if (!me) return;
            TeamIndex my = me.teamComponent ? me.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestD = float.MaxValue;
            for (TeamIndex t = 0; t < TeamIndex.Count; t++)
            {
                if (t == my || t == TeamIndex.Neutral) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t))
                {
                    CharacterBody b = tc ? tc.body : null;
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    float d = (b.corePosition - me.corePosition).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = b; }
                }
            }
            currentEnemy.characterBody = best;
            currentEnemy.gameObject = best ? best.gameObject : null;
        }
    }
}
