using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using SelriVo.Core.Stats;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Efeito do item Cervo: depois do RecalculateStats, a velocidade acima da neutra vira dano
/// (<see cref="SpeedToDamage.Convert"/>) e o corpo fica na velocidade neutra. Portadores rastreados em
/// todas as máquinas: a velocidade do jogador local é decidida no cliente dele.
/// </summary>
public sealed class CervoFeature : Feature, IHolderSet
{
    private static Action<CharacterBody, float>? Setter(string property)
    {
        var set = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
        return set == null ? null : (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), set);
    }

    private static readonly Action<CharacterBody, float>? SetMoveSpeed = Setter("moveSpeed");
    private static readonly Action<CharacterBody, float>? SetDamage = Setter("damage");

    private readonly Dictionary<GameObject, CharacterBody> _holders = new();

    public bool HasHolders => _holders.Count > 0;
    public bool Holds(GameObject body) => _holders.ContainsKey(body);

    public CervoFeature(Cfg cfg, ManualLogSource log)
        : base("Cervo", cfg, log,
            "Stag lunar item: movement speed above the base speed becomes damage (ratio 1, +0.5 per extra stack) and the body stays at the base speed. Off: the item exists but does nothing.",
            "Item lunar Cervo: a velocidade de movimento acima da base vira dano (razão 1, +0,5 por acúmulo extra) e o corpo fica na velocidade base. Desligado: o item existe mas não faz nada.",
            true)
    { }

    protected override void OnEnable()
    {
        if (SetMoveSpeed == null || SetDamage == null)
            throw new MissingMemberException("CharacterBody.moveSpeed/damage sem setter (versão do jogo mudou?)");
        Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
        BodyHooks.Cervo = this;
    }

    protected override void OnDisable()
    {
        CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
        // Former holders get their own speed and damage back on the next recalculation.
        foreach (var body in _holders.Values)
            if (body) body.MarkAllStatsDirty();
        _holders.Clear();
        BodyHooks.Sync();
    }

    public override void ResetRunState()
    {
        _holders.Clear();
        BodyHooks.Sync();
    }

    private static int Stacks(CharacterBody body)
    {
        var inv = body ? body.inventory : null;
        var idx = CervoItem.Index;
        return inv && idx != ItemIndex.None ? inv.GetItemCountEffective(idx) : 0;
    }

    private void OnHolderMaybeChanged(CharacterBody body)
    {
        try
        {
            if (!body) return;
            if (Stacks(body) > 0)
            {
                if (_holders.ContainsKey(body.gameObject)) return;
                _holders[body.gameObject] = body;
                BodyHooks.Sync();
                body.MarkAllStatsDirty();
            }
            else if (_holders.Remove(body.gameObject))
            {
                BodyHooks.Sync();
                body.MarkAllStatsDirty();
            }
        }
        catch (Exception e) { Fail(e); }
    }

    private void OnBodyDestroy(CharacterBody body)
    {
        if (_holders.Count > 0 && body && _holders.Remove(body.gameObject)) BodyHooks.Sync();
    }

    /// <summary>Depois do RecalculateStats: o excesso de velocidade sobre a neutra vira dano.</summary>
    internal void ApplyStats(CharacterBody self)
    {
        try
        {
            int stacks = Stacks(self);
            if (stacks <= 0) return;
            // Neutral = the body's own speed at its level with no bonuses, times the sprint factor
            // while sprinting, so sprinting itself is never converted.
            float neutral = (self.baseMoveSpeed + self.levelMoveSpeed * (self.level - 1f))
                            * (self.isSprinting ? self.sprintingSpeedMultiplier : 1f);
            if (SpeedToDamage.Convert(self.moveSpeed, neutral, self.damage, stacks, out float speed, out float damage))
            {
                SetMoveSpeed!(self, speed);
                SetDamage!(self, damage);
            }
        }
        catch (Exception e) { Fail(e); }
    }
}
