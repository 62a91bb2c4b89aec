/*
 * Implements the server side of a drop command. Execute checks that it runs on the host and that
 * the caller is alive with an inventory. It then builds the owned droppable items in acquisition
 * order, resolves the query against them, removes the clamped count and throws that many pickup
 * droplets in a ring around the body. Every outcome comes back as a localized string for the
 * caller's chat, and successful drops are also broadcast and logged. Each removal is noted in
 * DroppedGrants, which ResetRunState clears.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static SelriVo.Core.Helluva.DropRules;

namespace SelriVo
{
    /// <summary>
    /// Command selrivo_drop &lt;item&gt; [amount]: derruba itens do PRÓPRIO inventário no chão (para dar
    /// a um aliado). O servidor confere o inventário do dono e SÓ solta o que ele mesmo tem — não há como
    /// criar ou multiplicar itens do nada.
    /// </summary>
    public sealed class DropFeature : Feature
    {
        private const string ChatToken = "SELRIVO_DROP_CHAT";
        /// <summary>
        /// Upper bound on units per command, read fresh on each Execute so config edits apply at
        /// once.
        /// </summary>
        private readonly ConfigEntry<int> _max;

        public DropFeature(Cfg cfg, ManualLogSource log)
            : base("Drop", cfg, log,
                "selrivo_drop console command: drops items from your own inventory on the ground (to give to an ally). No hooks.",
                "Comando de console selrivo_drop: solta itens do próprio inventário no chão (para dar a um aliado). Sem hooks.", true)
        {
            Loc.Add(ChatToken, "<color=#98c379>Drop:</color> {0} dropped {1}x {2} on the ground.",
                                "<color=#98c379>Drop:</color> {0} largou {1}x {2} no chão.");
            _max = cfg.Bind("Drop", "MaxPerCommand", 10,
                "Maximum units dropped per command (avoids flooding the ground and freezing the game).",
                "Máximo de unidades soltas por comando (evita inundar o chão e travar o jogo).");
        }

        internal int MaxPerCommand => _max.Value;

        public override void ResetRunState()
        {
            DroppedGrants.Clear(); // corrida nova
        }

        protected override void OnEnable() { }
        protected override void OnDisable() { }

        /// <summary>True se o item pode ser solto: existe, não é 'hidden', tem tier e pode ser removido.</summary>
        internal static bool Droppable(ItemDef d)
        {
            // A null definition fails the first test.
            return d && !d.hidden && d.tier != ItemTier.NoTier && d.canRemove;
        }

        private static string DisplayName(ItemDef d)
        {
            // The localized display name, used both for matching queries and for replies.
            return Language.GetString(d.nameToken);
        }

        /// <summary>Executa no SERVIDOR. Solta até <paramref name="requested"/> cópias do
        /// item que casa com <paramref name="query"/> (nome interno ou de exibição, case-insensitive;
        /// substring vale se for único) do inventário de <paramref name="master"/>. Devolve a resposta
        /// para o chat do cliente.</summary>
        public string Execute(CharacterMaster master, string query, int requested)
        {
            try
            {
                if (!NetworkServer.active) return Loc.T("Only works on the host.", "Só funciona no host.");

                CharacterBody body = master ? master.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                    return Loc.T("You need to be alive.", "Você precisa estar vivo.");

                Inventory inv = master.inventory;
                if (!inv) return Loc.T("No inventory.", "Sem inventário.");

                // o que ele tem de solto (por ordem de aquisição)
                var owned = new List<ItemDef>();
                // Walks acquisition order so listings follow pickup order; only items with a
                // positive permanent count are offered.
                foreach (ItemIndex i in inv.itemAcquisitionOrder)
                {
                    ItemDef d = ItemCatalog.GetItemDef(i);
                    if (Droppable(d) && inv.GetItemCountPermanent(i) > 0) owned.Add(d);
                }
                if (owned.Count == 0) return Loc.T("You have no items that can be dropped.", "Você não tem itens que possam ser soltos.");

                // An empty or blank query lists droppable items with usage instead of dropping
                // anything.
                if (string.IsNullOrWhiteSpace(query))
                    return Loc.T("Items you can drop:\n", "Itens que você pode soltar:\n") + Describe(owned, inv) + Loc.T("\nUsage: selrivo_drop <name> [amount]", "\nUso: selrivo_drop <nome> [quantidade]");

                // The query is trimmed for matching, but replies echo it as typed.
                var matches = Match(owned, query.Trim());
                if (matches.Count == 0)
                    return Loc.T("None of your items match '" + query + "'.\n", "Nenhum item seu combina com '" + query + "'.\n") + Describe(owned, inv);
                if (matches.Count > 1)
                    return Loc.T("'" + query + "' is ambiguous; be more specific:\n", "'" + query + "' é ambíguo; seja mais específico:\n") + Describe(matches, inv);

                ItemDef def = matches[0];
                int owns = inv.GetItemCountPermanent(def.itemIndex);
                // The amount comes from the shared ClampCount rule applied to request, owned count
                // and cap. A result of 0 or less drops nothing and removes nothing.
                int drop = ClampCount(requested, owns, _max.Value);
                if (drop <= 0) return Loc.T("Nothing to drop (Drop.MaxPerCommand = 0?).", "Nada para soltar (Drop.MaxPerCommand = 0?).");

                // Items leave the inventory before any droplet spawns, so each droplet stands in
                // for a removed unit.
                inv.RemoveItemPermanent(def.itemIndex, drop);
                DroppedGrants.Note(def.itemIndex, drop);
                PickupIndex pickup = PickupCatalog.FindPickupIndex(def.itemIndex);
                // Droplets start 1.5 units above the body centre.
                Vector3 pos = body.corePosition + Vector3.up * 1.5f;
                for (int i = 0; i < drop; i++)
                {
                    // Spreads droplets evenly around the vertical axis. With drop = 4 the angles
                    // are 0, 90, 180 and 270 degrees, each launched 6 outward and 15 up.
                    Vector3 dir = Quaternion.AngleAxis(360f * i / drop, Vector3.up) * Vector3.forward;
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), pos, dir * 6f + Vector3.up * 15f);
                }
                string who = Util.GetBestMasterName(master);
                Loc.Broadcast(ChatToken, who, drop.ToString(), DisplayName(def));
                Log.LogInfo($"[Drop] {who} soltou {drop}x {def.name} (tinha {owns})");
                return Loc.T($"Dropped: {drop}x {DisplayName(def)}.", $"Solto: {drop}x {DisplayName(def)}.");
            }
            catch (Exception e)
            {
                // Any exception goes to Fail and becomes a generic failure reply.
                Fail(e);
                return Loc.T("Failed to drop the item (see the log).", "Falha ao soltar o item (veja o log).");
            }
        }

        private static List<ItemDef> Match(List<ItemDef> items, string q)
        {
            // Exact matches on internal or display name win. Substring search runs only when none
            // exist, so a query equal to one item's name picks it even if it also appears inside
            // other names. Several exact matches still count as ambiguous.
            List<ItemDef> exact = items.FindAll(d =>
                string.Equals(d.name, q, StringComparison.OrdinalIgnoreCase)
                || string.Equals(DisplayName(d), q, StringComparison.OrdinalIgnoreCase));
            if (exact.Count > 0) return exact;
            return items.FindAll(d =>
                d.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || DisplayName(d).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string Describe(List<ItemDef> items, Inventory inv)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
                sb.Append("  ").Append(DisplayName(items[i])).Append(" (").Append(items[i].name).Append(") x")
                  .Append(inv.GetItemCountPermanent(items[i].itemIndex)).Append('\n');
            // The trailing newline is trimmed so callers can append their own text.
            return sb.ToString().TrimEnd('\n');
        }
    }
}
