/*
 * Records, on the server only, each purchase made by a player's master and the gold it cost, keyed
 * by the master's instance ID in a SpendLedger. OnPurchase is attached to PurchaseHub while the
 * feature is enabled. Report formats a snapshot of the ledger. ResetRunState snapshots the ledger,
 * appends it to a CSV under the BepInEx root on a background task, and then clears it.
 */
using System;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SelriVo.Core.Spend;
using RoR2;
using RoR2.Networking;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Contabilidade só de leitura: quanto cada jogador gasta em ouro na run e quantas
    /// compras faz. No fim da run as linhas são acrescentadas em segundo plano em
    /// BepInEx/selrivo-spend.csv (acumulado entre runs). Não muda o jogo.
    /// </summary>
    public sealed class SpendFeature : Feature
    {
        private readonly ConfigEntry<bool> _logEach;
        /// <summary>
        /// Cached copy kept current through SettingChanged, so each purchase reads a plain field.
        /// </summary>
        private bool _logEachValue;
        private readonly SpendLedger _ledger = new SpendLedger();

        public SpendFeature(Cfg cfg, ManualLogSource log)
            : base("Spend", cfg, log, "Gasto por jogador: conta compras e ouro gasto de cada jogador na run (comando selrivo_spend) e grava BepInEx/selrivo-spend.csv no fim. Não muda o jogo.", enabledDefault: true)
        {
            _logEach = cfg.Bind("Spend", "LogEachPurchase", false, "Escreve no log uma linha por compra (jogador, objeto, custo). Gera muito texto; deixe desligado.");
            _logEach.SettingChanged += delegate { _logEachValue = _logEach.Value; };
            _logEachValue = _logEach.Value;
        }

        public string Report() => SpendLedger.Format(_ledger.Snapshot());

        public override void ResetRunState()
        {
            // Fim de run: grava no acumulado (em segundo plano) antes de zerar.
            if (_ledger.Players > 0)
            {
                // Rows, timestamp and path are captured here on the calling thread, so the
                // background write works from its own snapshot, which the Clear below does not
                // reach; every row from one run shares one timestamp.
                SpendRow[] rows = _ledger.Snapshot();
                DateTime utc = DateTime.UtcNow;
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "selrivo-spend.csv");
                ManualLogSource log = Log;
                Plugin.RunInBackground(delegate
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        CultureInfo inv = CultureInfo.InvariantCulture;
                        // Static lock: the existence check and the append happen together, so two
                        // overlapping writes cannot both add the header or interleave their rows.
                        lock (CsvLock)
                        {
                            if (!System.IO.File.Exists(path))
                            {
                                sb.Append("utc,player,purchases,gold_spent\n");
                            }
                            for (int i = 0; i < rows.Length; i++)
                            {
                                // Commas in player names become semicolons to keep four columns; a
                                // row holds the ISO round-trip timestamp, name, purchase count and
                                // gold.
                                sb.Append(utc.ToString("o", inv)).Append(',')
                                    .Append(rows[i].Name.Replace(',', ';')).Append(',')
                                    .Append(rows[i].Purchases.ToString(inv)).Append(',')
                                    .Append(rows[i].Gold.ToString(inv)).Append('\n');
                            }
                            System.IO.File.AppendAllText(path, sb.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        log.LogError("Spend: falha ao gravar o CSV: " + e.Message);
                    }
                });
            }
            // Cleared after the snapshot whether or not a write was queued.
            _ledger.Clear();
        }

        protected override void OnEnable()
        {
            Track("PurchaseInteraction.onPurchaseGlobalServer", () => PurchaseHub.SetSpend(OnPurchase));
        }

        protected override void OnDisable()
        {
            PurchaseHub.SetSpend(null);
        }

        /// <summary>
        /// Returns a deferred name lookup; OnPurchase passes it only for a key the ledger does not
        /// know yet, and null afterwards.
        /// </summary>
        private static System.Func<string> NameOf(CharacterMaster master)
        {
            // Lazy: só no primeiro gasto do jogador.
            return delegate { return Util.GetBestMasterName(master); };
        }

        private void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
        {
            try
            {
                if (!NetworkServer.active)
                {
                    return;
                }
                CharacterMaster buyerMaster = ctx.activatorMaster;
                // Only masters with a player controller are counted; other activators are ignored.
                if (!buyerMaster || !buyerMaster.playerCharacterMasterController)
                {
                    return;
                }
                PurchaseInteraction purchase = ctx.purchaseInteraction;
                // Only money costs count as gold, and negative costs are clamped to 0; purchases
                // of other cost types still reach the ledger, with 0 gold.
                int gold = purchase && purchase.costType == CostTypeIndex.Money ? System.Math.Max(0, ctx.cost) : 0;
                // Keyed by the master object's instance ID rather than by name.
                int key = buyerMaster.GetInstanceID();
                _ledger.Add(key, _ledger.Knows(key) ? null : NameOf(buyerMaster), gold);
                if (_logEachValue)
                {
                    Log.LogInfo($"[Spend] {Util.GetBestMasterName(buyerMaster)}: {(ctx.purchasedObject ? ctx.purchasedObject.name : "?")} por {gold} de ouro");
                }
            }
            catch (System.Exception e)
            {
                Fail(e);
            }
        }

        private static readonly object CsvLock = new object();
    }
}
