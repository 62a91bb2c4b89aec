/*
 * Counts purchases and gold spent per player during a run. PurchaseHub calls OnPurchase for each
 * purchase, and it records into a ledger keyed by the master's instance ID. Report formats a
 * snapshot of that ledger on demand. At run reset, when anyone has spent, one CSV row per player
 * is appended in the background, and the ledger is then cleared for the next run.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using SelriVo.Core;
using SelriVo.Core.Spend;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Gasto do jogador: quantas compras e quanto ouro cada um gastou na run.
    /// Relatório por <see cref="Report"/> e uma linha por jogador no CSV ao fim
    /// da run. Só conta compras feitas por jogadores, registradas pelo
    /// <see cref="PurchaseHub"/>; o ouro conta só em compras pagas com dinheiro.
    /// </summary>
    public sealed class SpendFeature : Feature
    {
        private readonly ConfigEntry<bool> _logEach;

        /// <summary>
        /// Per-run totals. Only OnPurchase adds to them, and ResetRunState empties them.
        /// </summary>
        private readonly SpendLedger _ledger = new SpendLedger();
        /// <summary>
        /// A cached copy of _logEach.Value, kept current by SettingChanged, so each purchase reads
        /// a plain field.
        /// </summary>
        private bool _logEachValue;

        public SpendFeature(Cfg cfg, ManualLogSource log)
            : base("Spend", cfg, log,
                "Spending per player: counts purchases and gold spent by each player in the run (selrivo_spend command) and writes BepInEx/selrivo-spend.csv at the end. Does not change the game.",
                "Gasto por jogador: conta compras e ouro gasto de cada jogador na run (comando selrivo_spend) e grava BepInEx/selrivo-spend.csv no fim. Não muda o jogo.",
                true)
        {
            _logEach = cfg.Bind("Spend", "LogEachPurchase", false, "Writes one log line per purchase (player, object, cost). Produces a lot of text; keep it off.", "Escreve no log uma linha por compra (jogador, objeto, custo). Gera muito texto; deixe desligado.");
            _logEach.SettingChanged += (_, __) => _logEachValue = _logEach.Value;
            _logEachValue = _logEach.Value;
        }

        public string Report() => SpendLedger.Format(_ledger.Snapshot());

        public override void ResetRunState()
        {
            // uma linha por jogador, só se alguém gastou na run.
            if (_ledger.Players > 0)
            {
                // The rows, the timestamp and the path are taken on this thread before
                // _ledger.Clear runs below. The background job only uses these locals.
                SpendRow[] rows = _ledger.Snapshot();
                DateTime utc = DateTime.UtcNow;
                string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "selrivo-spend.csv");
                ManualLogSource log = Log;
                Plugin.RunInBackground(() =>
                {
                    try
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        CultureInfo inv = CultureInfo.InvariantCulture;
                        // The header check and the append happen under one static lock, so two
                        // run-end jobs cannot both write the header or interleave their rows.
                        lock (CsvLock)
                        {
                            // The header is written only when the file does not exist yet. Later
                            // runs append rows under the existing header.
                            if (!System.IO.File.Exists(path)) sb.Append("utc,player,purchases,gold_spent\n");
                            foreach (SpendRow r in rows)
                            {
                                // Commas in player names are replaced with semicolons to keep four
                                // columns, so "A,B" is written as "A;B".
                                sb.Append(utc.ToString("o", inv)).Append(',')
                                  .Append(r.Name.Replace(',', ';')).Append(',')
                                  .Append(r.Purchases.ToString(inv)).Append(',')
                                  .Append(r.Gold.ToString(inv)).Append('\n');
                            }
                            System.IO.File.AppendAllText(path, sb.ToString());
                        }
                    }
                    catch (Exception e) { log.LogError("Spend: falha ao gravar o CSV: " + e.Message); }
                });
            }
            // Cleared right away, even though the CSV is written later in the background.
            _ledger.Clear();
        }

        protected override void OnEnable()
        {
            // PurchaseHub holds a single spend callback. OnDisable unregisters it by setting it to
            // null.
            Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetSpend(OnPurchase));
        }

        protected override void OnDisable()
        {
            PurchaseHub.SetSpend(null);
        }

        // Nome do dono, pedido pelo ledger só na primeira compra de cada um.
        private static Func<string> NameOf(CharacterMaster master) => () => RoR2.Util.GetBestMasterName(master);

        private void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            try
            {
                if (!NetworkServer.active) return;
                CharacterMaster master = ctx.activatorMaster;
                if (!master || !master.playerCharacterMasterController) return; // companion/minion não é dono
                PurchaseInteraction pi = ctx.purchaseInteraction;
                // Only purchases paid with money count as gold, and a negative cost is clamped to
                // 0. Other purchases are still recorded, with 0 gold.
                int gold = pi && pi.costType == CostTypeIndex.Money ? Math.Max(0, ctx.cost) : 0;
                int key = master.GetInstanceID();
                // The name factory is passed only for a key the ledger has not seen, so the name
                // lookup is not repeated for later purchases.
                _ledger.Add(key, _ledger.Knows(key) ? null : NameOf(master), gold);
                if (_logEachValue) Log.LogInfo($"[Spend] {RoR2.Util.GetBestMasterName(master)}: {(ctx.purchasedObject ? ctx.purchasedObject.name : "?")} por {gold} de ouro");
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Static, so CSV writes from every instance and every background job go through the same
        /// lock.
        /// </summary>
        private static readonly object CsvLock = new object();
    }
}
