using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Cópias que o selrivo_drop devolveu ao mundo, por item: quem as pega de novo recebe só a cópia,
/// sem o bônus do Multiplicador e sem o compartilhamento.
/// </summary>
internal static class DroppedGrants
{
    /// <summary>Unidades soltas que ainda não foram pegas de novo, por item.</summary>
    private static readonly Dictionary<ItemIndex, int> Pending = new();
    private static bool _hooked;

    /// <summary>Anota <paramref name="count"/> cópias soltas de <paramref name="item"/>.</summary>
    public static void Note(ItemIndex item, int count)
    {
        if (item == ItemIndex.None || count <= 0) return;
        Pending.TryGetValue(item, out int n);
        Pending[item] = n + count;
        SetHook(true);
    }

    /// <summary>
    /// True while a dropped copy of the item is still waiting to be picked up. It only reads:
    /// Sharing and Multiplier both ask about the same pickup, so the unit is consumed once, after
    /// the whole grant (see <see cref="OnAttemptGrant"/>).
    /// </summary>
    public static bool IsDropped(ItemIndex item) =>
        item != ItemIndex.None && Pending.TryGetValue(item, out int n) && n > 0;

    /// <summary>Esquece tudo (corrida nova ou estágio novo: as cópias no chão sumiram).</summary>
    public static void Clear()
    {
        Pending.Clear();
        SetHook(false);
    }

    // O hook só fica ligado enquanto há cópias soltas pendentes.
    private static void SetHook(bool on)
    {
        if (on == _hooked) return;
        if (on) On.RoR2.ItemDef.AttemptGrant += OnAttemptGrant;
        else On.RoR2.ItemDef.AttemptGrant -= OnAttemptGrant;
        _hooked = on;
    }

    private static void OnAttemptGrant(On.RoR2.ItemDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
    {
        ItemIndex item = ItemIndex.None;
        try
        {
            PickupDef pd = NetworkServer.active ? PickupCatalog.GetPickupDef(context.pickup.pickupIndex) : null;
            if (pd != null) item = pd.itemIndex;
        }
        catch (System.Exception e)
        {
            Diag.Log?.LogWarning($"[Drop] leitura do pickup falhou: {e.Message}");
        }

        orig(ref context);

        // Consumed only after orig returns. Sharing and Multiplier read IsDropped before their own
        // orig, wherever this hook sits in the chain, so both see the same answer for this pickup.
        if (item == ItemIndex.None || !Pending.TryGetValue(item, out int n)) return;
        if (n > 1) Pending[item] = n - 1;
        else Pending.Remove(item);
        if (Pending.Count == 0) SetHook(false);
    }
}
