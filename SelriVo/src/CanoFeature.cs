using System;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using SelriVo.Core.Stats;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Efeito do item Cano: cada projétil de um portador sai de novo, uma vez por acúmulo (até
/// <see cref="MaxExtraShots"/>), em leque simétrico (<see cref="MultiShot"/>), com teto de extras por quadro.
/// Roda onde o tiro é disparado (a máquina com autoridade sobre o dono), então vale também para clientes.
/// </summary>
public sealed class CanoFeature : Feature
{
    /// <summary>Extra projectiles per shot at most, whatever the stack count.</summary>
    internal const int MaxExtraShots = 5;
    /// <summary>Degrees between neighbouring shots of the fan.</summary>
    internal const float FanStep = 5f;
    /// <summary>Extra projectiles per frame at most, over all holders.</summary>
    internal const int MaxPerFrame = 50;

    private bool _firing;
    private int _frame = -1;
    private int _used;

    public CanoFeature(Cfg cfg, ManualLogSource log)
        : base("Cano", cfg, log,
            "Extra Barrel red item: each projectile of the holder is fired again once per stack (up to 5) in a fan, at most 50 extra projectiles per frame. Off: the item exists but does nothing.",
            "Item vermelho Cano Extra: cada projétil do portador sai de novo uma vez por acúmulo (até 5) em leque, no máximo 50 projéteis extras por quadro. Desligado: o item existe mas não faz nada.",
            true)
    { }

    protected override void OnEnable()
    {
        Track("ProjectileManager.FireProjectile", () => On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectile);
    }

    protected override void OnDisable()
    {
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectile;
        _firing = false;
    }

    public override void ResetRunState()
    {
        _firing = false;
        _frame = -1;
        _used = 0;
    }

    private static int Stacks(GameObject owner)
    {
        var body = owner ? owner.GetComponent<CharacterBody>() : null;
        var inv = body ? body.inventory : null;
        var idx = CanoItem.Index;
        return inv && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;
    }

    private void OnFireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
    {
        orig(self, info);
        // The extras go through FireProjectile again (so the projectile budget still sees them);
        // the flag keeps them from being multiplied in turn.
        if (_firing) return;
        try
        {
            int stacks = Stacks(info.owner);
            if (stacks <= 0) return;
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                _used = 0;
            }

            int extra = MultiShot.Budget(MultiShot.ExtraShots(stacks, MaxExtraShots), _used, MaxPerFrame);
            if (extra <= 0) return;
            _used += extra;
            // The fan turns about the shot's own up axis, so it stays flat to the aim when looking
            // up or down. Index 0, 1, 2, 3... go +5, -5, +10, -10 degrees.
            Vector3 up = info.rotation * Vector3.up;
            Quaternion aim = info.rotation;
            _firing = true;
            try
            {
                for (int i = 0; i < extra; i++)
                {
                    FireProjectileInfo copy = info;
                    copy.rotation = Quaternion.AngleAxis(MultiShot.FanAngle(i, FanStep), up) * aim;
                    self.FireProjectile(copy);
                }
            }
            finally { _firing = false; }
        }
        catch (Exception e)
        {
            _firing = false;
            Fail(e);
        }
    }
}
