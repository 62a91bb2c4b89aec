/*
 * Runs the selrivo_drop command on the host. Execute checks that the caller is alive and has an
 * inventory, gathers the droppable items it holds permanently in acquisition order, and then does
 * one of four things: lists them, reports no match, reports several matches, or removes the chosen
 * amount and spawns one pickup droplet per unit in a ring around the caller. Match prefers exact
 * name matches over substring matches, and Describe formats any item list with current counts for
 * the replies. Every outcome, including a caught exception, comes back as a reply string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Helluva;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Manual: <c>selrivo_drop &lt;item&gt; [amount]</c> removes items the caller owns permanently
/// and drops them on the ground around the caller, so an ally can pick them up. Without a name it
/// lists the droppable items; the name is matched against the caller's own items, exact match first.
/// </summary>
public sealed class DropFeature : Feature
{
    /// <summary>
    /// Upper bound per command, passed to DropRules.ClampCount together with the requested and held
    /// counts.
    /// </summary>
    private readonly ConfigEntry<int> _max;

    public DropFeature(Cfg cfg, ManualLogSource log)
        : base("Drop", cfg, log, "Comando de console selrivo_drop: solta itens do próprio inventário no chão (para dar a um aliado). Sem hooks.", true)
    {
        _max = cfg.Bind("Drop", "MaxPerCommand", 10,
            "Máximo de unidades soltas por comando (evita inundar o chão e travar o jogo).");
    }

    /// <summary>
    /// Reads the config entry on each access, so a changed setting applies at once.
    /// </summary>
    internal int MaxPerCommand => _max.Value;

    /// <summary>
    /// Clears what DroppedGrants recorded, so a new run starts with no notes from the previous one.
    /// </summary>
    public override void ResetRunState() => DroppedGrants.Clear();
    protected override void OnEnable() { } // command-only feature
    protected override void OnDisable() { }

    // Hidden, NoTier and non-removable items are never dropped.
    internal static bool Droppable(ItemDef d) =>
        d && !d.hidden && d.tier != ItemTier.NoTier && d.canRemove;

    /// <summary>
    /// Uses the localized name, so matching and listings follow the current language as well as the
    /// internal name.
    /// </summary>
    private static string DisplayName(ItemDef d) => Language.GetString(d.nameToken);

    public string Execute(CharacterMaster master, string query, int requested)
    {
        try
        {
            // Removing items and spawning droplets happen only on the server; elsewhere the caller
            // just gets this reply.
            if (!NetworkServer.active)
                return "Só funciona no host.";
            var body = master ? master.GetBody() : null;
            // The body is needed alive because the droplets are launched from its core position.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                return "Você precisa estar vivo.";
            var inv = master.inventory;
            if (!inv)
                return "Sem inventário.";

            // Carried, droppable items in acquisition order.
            var carried = new List<ItemDef>();
            // An item whose permanent count is zero is left out, because only permanent stacks are
            // removed further down.
            foreach (var index in inv.itemAcquisitionOrder)
            {
                var d = ItemCatalog.GetItemDef(index);
                if (Droppable(d) && inv.GetItemCountPermanent(index) > 0)
                    carried.Add(d);
            }
            if (carried.Count == 0)
                return "Você não tem itens que possam ser soltos.";

            // An empty or whitespace query lists what can be dropped, along with usage.
            if (string.IsNullOrWhiteSpace(query))
                return "Itens que você pode soltar:\n" + Describe(carried, inv) +
                       "\nUso: selrivo_drop <nome> [quantidade]";

            // Zero or several matches answer with a list instead of guessing which item was meant.
            var matches = Match(carried, query.Trim());
            if (matches.Count == 0)
                return $"Nenhum item seu combina com '{query}'.\n" + Describe(carried, inv);
            if (matches.Count > 1)
                return $"'{query}' é ambíguo; seja mais específico:\n" + Describe(matches, inv);

            var def = matches[0];
            int have = inv.GetItemCountPermanent(def.itemIndex);
            // A result of zero or less drops nothing; the reply points at a MaxPerCommand of 0 as
            // one way this happens.
            int amount = DropRules.ClampCount(requested, have, _max.Value);
            if (amount <= 0)
                return "Nada para soltar (Drop.MaxPerCommand = 0?).";

            // The stacks are taken from the inventory and noted before any droplet exists.
            inv.RemoveItemPermanent(def.itemIndex, amount);
            DroppedGrants.Note(def.itemIndex, amount);
            var pickup = PickupCatalog.FindPickupIndex(def.itemIndex);
            var at = body.corePosition + Vector3.up * 1.5f;
            for (int i = 0; i < amount; i++)
            {
                // Each unit gets its own heading of 360*i/amount degrees around the vertical. For
                // amount 4 that is 0, 90, 180 and 270 degrees, each launched 6 outward and 15 up
                // from 1.5 above the core.
                var dir = Quaternion.AngleAxis(360f * i / amount, Vector3.up) * Vector3.forward;
                PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), at, dir * 6f + Vector3.up * 15f);
            }
            string by = Util.GetBestMasterName(master);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#98c379>Drop:</color> {by} largou {amount}x {DisplayName(def)} no chão."
            });
            Log.LogInfo($"[Drop] {by} soltou {amount}x {def.name} (tinha {have})");
            return $"Solto: {amount}x {DisplayName(def)}.";
        }
        catch (Exception e)
        {
            Fail(e);
            return "Falha ao soltar o item (veja o log).";
        }
    }

    private static List<ItemDef> Match(List<ItemDef> items, string q)
    {
        var exact = items.FindAll(d =>
            string.Equals(d.name, q, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(DisplayName(d), q, StringComparison.OrdinalIgnoreCase));
        if (exact.Count > 0)
            return exact;
        return items.FindAll(d =>
            d.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
            DisplayName(d).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string Describe(List<ItemDef> items, Inventory inv)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < items.Count; i++)
            sb.Append("  ").Append(DisplayName(items[i])).Append(" (").Append(items[i].name)
              .Append(") x").Append(inv.GetItemCountPermanent(items[i].itemIndex)).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }
}
