/*
 * Adds a green item that makes holdout zones such as the teleporter charge faster, and gives it a
 * procedural pickup model. While the feature is on, it keeps a server-side set of bodies whose
 * inventory holds the item. The zone hooks are attached only while that set is non-empty. When the
 * hooks come on, a charge-rate callback is added to every active zone and to each zone enabled
 * later. The callback multiplies the zone's rate using the copies held by the whole player team.
 * Disabling the feature or resetting the run clears the set and detaches everything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using SelriVo.Core;
using SelriVo.Core.Stats;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SelriVo;

/// <summary>
/// Item Bateria do Portal (verde): zonas de carga (teleportador etc.) carregam mais rápido por cópia do time.
/// A contagem é do time todo e só é lida enquanto alguém tem o item.
/// </summary>
public sealed class PortalBatteryFeature : Feature
{
    public const string ItemName = "SelriVoPortalBattery";
    public const string Token = "SELRIVO_ITEM_PORTALBATTERY";

    /// <summary>Índice resolvido a partir do ItemDef do item, na primeira leitura depois que ele existe.</summary>
    private static ItemIndex _index = ItemIndex.None;
    private static ItemDef? _def;

    /// <summary>
    /// Fills the cached index lazily from the ItemDef once the catalog has given it one. Until
    /// Register has set _def and the index exists, this returns None, and every handler that reads
    /// it returns early.
    /// </summary>
    private static ItemIndex Index
    {
        get
        {
            if (_index == ItemIndex.None && _def != null) _index = _def.itemIndex;
            return _index;
        }
    }
    /// <summary>
    /// One delegate is created in the constructor and reused for every zone's calcChargeRate
    /// subscription and removal.
    /// </summary>
    private readonly HoldoutZoneController.CalcChargeRateDelegate _applyRate;
    /// <summary>
    /// Mirrors whether the zone hooks are attached, so SetHook can ignore a request for the state
    /// it is already in.
    /// </summary>
    private bool _hooked;

    /// <summary>Coordenadas V das três faixas da textura.</summary>
    private const float Body = 0.17f;
    private const float Ring = 0.50f;
    private const float Glow = 0.83f;

    /// <summary>
    /// Perfil (raio, altura) girado em torno do eixo para formar a bateria.
    /// </summary>
    private static readonly Vector2[] BatteryProfile =
    {
        new(0.00f, -Ring), new(0.06f, -Ring), new(0.06f, -0.44f), new(0.20f, -0.44f),
        new(0.22f, -0.42f), new(0.22f, -0.34f), new(0.20f, -0.34f),
        new(0.20f, -0.080f), new(0.205f, -0.080f), new(0.205f, 0.080f), new(0.20f, 0.080f),
        new(0.20f, 0.34f), new(0.22f, 0.34f), new(0.22f, 0.42f), new(0.20f, 0.44f), new(0.00f, 0.44f),
    };
    /// <summary>
    /// Holds one V coordinate per profile point, in the same order, so both arrays have 16 entries.
    /// Each value picks the texture band used at that point of the lathe.
    /// </summary>
    private static readonly float[] BatteryV =
    {
        Glow, Glow, Glow, Ring, Ring, Ring,
        Body, Body,
        Glow, Glow, Body, Body, Ring, Ring, Ring, Ring,
    };

    /// <summary>
    /// Modelo procedural da bateria: torno de 24 lados deitado e textura em faixas de cor.
    /// </summary>
    private static GameObject BatteryModel(ManualLogSource log)
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        // The Z rotation is applied to the generated lathe geometry before it is built into the
        // model.
        ProcModel.AddLathe(BatteryProfile, BatteryV, sides: 24, transform: Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 90f)), vertices, uvs, triangles);
        var texture = ProcModel.Bands("SelriVoPortalBatteryTex", new (Color32 Body, Color32 Glow)[]
        {
            (new Color32(105, 95, 80, 255), new Color32(130, 85, 50, 255)),
            (new Color32(45, 45, 50, 255), new Color32(70, 70, 75, 255)),
            (new Color32(80, 230, 255, 255), new Color32(170, 250, 255, 255)),
        });
        // Build can yield null. Register then keeps the existing prefab through its ?? fallback.
        return ProcModel.Build(ItemName, vertices, uvs, triangles, texture, 0.3f, Color.black, log);
    }

    /// <summary>
    /// HashSet Add and Remove return whether membership actually changed. Those results drive
    /// SetHook only on real transitions.
    /// </summary>
    private readonly HashSet<GameObject> _holders = new(); // corpos cujo inventário tem o item

    public static void Register(ManualLogSource log)
    {
        // The same value is formatted with each language's culture. For example, a ChargePerStack
        // of 0.1 gives "10%", and "0.##" drops trailing zeros, so 0.125 becomes "12.5%" in the
        // English text.
        string en = (PortalBattery.ChargePerStack * 100f).ToString("0.##", Loc.EnCulture) + "%";
        string pt = (PortalBattery.ChargePerStack * 100f).ToString("0.##", Loc.PtCulture) + "%";
        _def = ModItem.Register(ItemName, Token, ItemTier.Tier2,
            new[] { ItemTag.Utility, ItemTag.HoldoutZoneRelated },
            "bateria_portal.png", new Color32(80, 230, 255, 255),
            ("Portal Battery",
                "Charge the teleporter faster.",
                "Holdout zones (teleporter and the like) charge <style=cIsUtility>" + en + " faster</style> <style=cStack>(+" + en + " per stack, counting the whole team)</style>.",
                "Someone always forgets to bring the batteries."),
            ("Bateria do Portal",
                "Carrega o teleportador mais rápido.",
                "Zonas de carga (teleportador etc.) carregam <style=cIsUtility>" + pt + " mais rápido</style> <style=cStack>(+" + pt + " por acúmulo, somando o time todo)</style>.",
                "Alguém sempre esquece de trazer as pilhas."),
            log);
        // The procedural battery replaces the placeholder model when it can be built.
        try
        {
            // Unity's bool conversion skips a null or destroyed def. Any exception from building
            // the model falls to the catch below, leaving the registered model in place.
            if (_def) _def.pickupModelPrefab = BatteryModel(log) ?? _def.pickupModelPrefab;
        }
        catch (Exception e) { log.LogWarning("PortalBattery: modelo da bateria indisponível (" + e.GetType().Name + "); fica o placeholder."); }
    }

    public PortalBatteryFeature(Cfg cfg, ManualLogSource log)
        : base("PortalBattery", cfg, log, "Portal Battery item (green): charge zones (teleporter etc.) charge 10% faster per stack on the team. Off: the item exists but does nothing.", "Item Bateria do Portal (verde): zonas de carga (teleportador etc.) carregam +10% mais rápido por cópia do time. Desligado: o item existe mas não faz nada.", defaultEnabled: true)
    {
        _applyRate = ApplyRate;
    }

    protected override void OnEnable()
    {
        // Both inventory changes and body start feed the same handler, so a body that spawns
        // already holding the item is counted. Body destruction is handled separately.
        Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
    }

    protected override void OnDisable()
    {
        CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
        // Clears the holders first, then SetHook(false) detaches the zone hooks and strips the
        // callback from zones that are already active.
        _holders.Clear();
        SetHook(false);
    }

    public override void ResetRunState()
    {
        // A new run starts with no known holders. The hooks stay off until a body with the item
        // shows up again.
        _holders.Clear();
        SetHook(false);
    }

    /// <summary>Liga os hooks das zonas só enquanto alguém tem o item; também aplica ou remove o cálculo nas zonas já ativas.</summary>
    private void SetHook(bool on)
    {
        // The early return keeps repeated calls cheap and stops the On hooks from being subscribed
        // twice.
        if (on == _hooked) return;
        if (on)
        {
            On.RoR2.HoldoutZoneController.OnEnable += OnZoneEnable;
            On.RoR2.HoldoutZoneController.OnDisable += OnZoneDisable;
        }
        else
        {
            On.RoR2.HoldoutZoneController.OnEnable -= OnZoneEnable;
            On.RoR2.HoldoutZoneController.OnDisable -= OnZoneDisable;
        }
        // Zones that were already enabled never passed through OnZoneEnable, so each tracked zone
        // is handled here. The callback is removed first and re-added only when turning on, which
        // leaves at most one copy per zone.
        foreach (var zone in InstanceTracker.GetInstancesList<HoldoutZoneController>())
            if (zone)
            {
                zone.calcChargeRate -= _applyRate;
                if (on) zone.calcChargeRate += _applyRate;
            }
        _hooked = on;
        Log.LogInfo("[PortalBattery] hooks de carga " + (on ? "ligados (há portador)" : "desligados (ninguém com o item)"));
    }

    private void OnHolderMaybeChanged(CharacterBody body)
    {
        try
        {
            var index = Index;
            // Holders are tracked only on the server and only after the item index has resolved.
            if (index == ItemIndex.None || !NetworkServer.active || !body) return;
            var inv = body.inventory;
            // A body counts while its effective item count is above zero. Adding a new holder
            // turns hooks on. When the count drops to zero, the body leaves the set, and hooks
            // stay on only if another holder remains.
            if (inv && inv.GetItemCountEffective(index) > 0)
            {
                if (_holders.Add(body.gameObject)) SetHook(true);
            }
            else if (_holders.Remove(body.gameObject)) SetHook(_holders.Count > 0);
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void OnBodyDestroy(CharacterBody body)
    {
        // The empty-set check skips work for the many bodies that never held the item. Removing
        // the last holder turns the hooks off.
        if (_holders.Count > 0 && body && _holders.Remove(body.gameObject)) SetHook(_holders.Count > 0);
    }

    private void OnZoneEnable(On.RoR2.HoldoutZoneController.orig_OnEnable orig, HoldoutZoneController self)
    {
        // The original OnEnable runs first. Remove-then-add keeps a single subscription even if
        // SetHook already attached the callback to this zone.
        orig(self);
        if (self) { self.calcChargeRate -= _applyRate; self.calcChargeRate += _applyRate; }
    }

    private void OnZoneDisable(On.RoR2.HoldoutZoneController.orig_OnDisable orig, HoldoutZoneController self)
    {
        // The callback is detached before the original OnDisable runs.
        if (self) self.calcChargeRate -= _applyRate;
        orig(self);
    }

    /// <summary>
    /// Serves as the calcChargeRate callback and scales the rate in place through the ref
    /// parameter.
    /// </summary>
    private void ApplyRate(ref float rate)
    {
        try
        {
            var index = Index;
            if (!NetworkServer.active || index == ItemIndex.None) return;
            // Cópias do time todo (vivos, itens permanentes).
            var count = Util.GetItemCountForTeam(TeamIndex.Player, index, requireAlive: true, requirePermanent: true);
            // With zero counted copies the rate is left unchanged. Otherwise it is multiplied by
            // ChargeRateMultiplier(count).
            if (count > 0) rate *= PortalBattery.ChargeRateMultiplier(count);
        }
        catch (Exception ex) { Fail(ex); }
    }
}
