/*
 * Registers the mod's console commands and routes each one to the plugin or to one of its
 * features, writing the result to the Unity log. Most commands scan Plugin.Instance.Features for
 * the first feature of a given type and report when none is found. The drop commands rebuild a
 * multi-word item name from the console arguments, and selrivo_drop also splits off a trailing
 * quantity. BuildStatus writes one report covering the version, each feature's state, failure
 * count and hook results, and the Diag summary.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SelriVo
{
    /// <summary>
    /// Each private static method marked ConCommand becomes a console command under its
    /// commandName, and it reports back through Debug.Log instead of returning a value.
    /// </summary>
    internal static class Commands
    {
        [ConCommand(commandName = "selrivo_status", flags = ConVarFlags.None,
            helpText = "Lista features, falhas e hooks do mod.")]
        private static void CcStatus(ConCommandArgs args)
        {
            // BuildStatus is internal, so other code can build the same report without going
            // through the console.
            Debug.Log(BuildStatus(Plugin.Instance));
        }

        /// <summary>
        /// ExecuteOnServer makes the command run on the server, so args.senderMaster is the master
        /// of the player who typed it, not the host's own.
        /// </summary>
        [ConCommand(commandName = "selrivo_drop", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Solta itens do seu inventário no chão: selrivo_drop [nome] [quantidade]. Sem argumentos, lista o que dá para soltar.")]
        private static void CcDrop(ConCommandArgs args)
        {
            // Linear scan that keeps the first DropFeature found; any later instance of the type
            // is ignored.
            DropFeature drop = null;
            foreach (Feature f in Plugin.Instance.Features)
                if (f is DropFeature d) { drop = d; break; }
            // A missing feature and a disabled one give the same message.
            if (drop == null || !drop.Enabled) { Debug.Log("Drop desligado (Drop.Enabled=false)."); return; }

            var words = new System.Collections.Generic.List<string>();
            // The console splits input on spaces, so an item name with spaces arrives as several
            // arguments and is rejoined with single spaces below.
            for (int i = 0; i < args.Count; i++) words.Add(args[i]);
            // One item is dropped when no quantity is given.
            int amount = 1;
            // The last word only counts as a quantity when there is a name before it;
            // "selrivo_drop 5" looks up an item named "5".
            if (words.Count > 1 && int.TryParse(words[words.Count - 1], out int parsed))
            {
                // Example: "selrivo_drop Soldier Syringe 3" gives words [Soldier, Syringe, 3], so
                // amount is 3 and the name is "Soldier Syringe". Zero or negative numbers are
                // passed to Execute unchanged.
                amount = parsed;
                words.RemoveAt(words.Count - 1);
            }

            // Execute gets the sender's master, the rebuilt name and the amount, and returns the
            // text that is logged.
            Debug.Log(drop.Execute(args.senderMaster, string.Join(" ", words), amount));
        }

        // Abre a tela de soltar itens já com o item informado.
        [ConCommand(commandName = "selrivo_drop_menu", flags = ConVarFlags.None,
            helpText = "Abre a tela de soltar itens, já com o item escolhido: selrivo_drop_menu [nome]")]
        private static void CcDropMenu(ConCommandArgs args)
        {
            // Unlike selrivo_drop, no trailing number is split off here, so every word becomes
            // part of the name, and the command runs locally because it has no server flag.
            var words = new List<string>();
            for (int i = 0; i < args.Count; i++) words.Add(args[i]);
            Debug.Log(DropMenu.OpenWith(string.Join(" ", words)));
        }

        [ConCommand(commandName = "selrivo_demo", flags = ConVarFlags.None,
            helpText = "Mostra por 15 s um aviso e marcadores de teste (lápide e alvo) à frente do jogador.")]
        private static void CcDemo(ConCommandArgs args)
        {
            // senderBody is null outside a run or while the player is dead, and the command stops
            // there.
            CharacterBody body = args.senderBody;
            if (!body) { Debug.Log("SelriVo: entre em uma run primeiro."); return; }

            // Uses the feet position 15 units ahead along the body's facing, so the marker sits on
            // the ground in front of the player.
            Vector3 front = body.footPosition + body.transform.forward * 15f;
            // These marker keys have to match the ones ClearDemo removes, or the markers stay on
            // screen.
            Overlay.Mark("demo-tomb", front, "LÁPIDE de Teste", new Color(0.95f, 0.85f, 0.35f), 18);
            // The second marker goes 20 units behind the player, so the two points are easy to
            // tell apart.
            Overlay.Mark("demo-target", body.footPosition - body.transform.forward * 20f, "ALVO DO CONTRATO",
                new Color(0.9f, 0.25f, 0.3f), 18);
            Overlay.Banner("DEMO: assim aparecem a lápide (amarela) e o alvo do contrato (vermelho).", 15f);
            Chat.AddMessage("<color=#e5c07b>SelriVo:</color> demonstração na tela por 15 s.");
            // The coroutine runs on the plugin's MonoBehaviour, so it keeps going after this
            // static method returns. Running the command twice starts two timers.
            Plugin.Instance.StartCoroutine(ClearDemo());
        }

        private static System.Collections.IEnumerator ClearDemo()
        {
            // Realtime waiting means pausing or a changed time scale does not stretch the 15
            // seconds that the banner also lasts.
            yield return new WaitForSecondsRealtime(15f);
            Overlay.Unmark("demo-tomb");
            Overlay.Unmark("demo-target");
        }

        // Relê o .cfg. Enabled já passa a valer na hora; limite, fator e os bônus entre runs, entre partidas.
        [ConCommand(commandName = "selrivo_reload", flags = ConVarFlags.None,
            helpText = "Relê o .cfg do mod (Mode, Limit, Factor, bônus...). Enabled já vale na hora, entre partidas.")]
        private static void CcReload(ConCommandArgs args)
        {
            // Reload re-reads the .cfg file into the existing entries. LogIdentity then writes the
            // plugin's identity lines to the log.
            Plugin.Instance.Config.Reload();
            Plugin.Instance.LogIdentity();
            Debug.Log("SelriVo: config recarregada. As linhas [LimitedCalc]/[Multiplier]/[Difficulty] no log mostram o que mudou.");
        }

        // Quais efeitos estão sendo instanciados mais vezes nesta run.
        // Precisa de Particles.CountSpawns ligado.
        [ConCommand(commandName = "selrivo_effects", flags = ConVarFlags.None,
            helpText = "Efeitos mais frequentes (precisa de Particles.CountSpawns): selrivo_effects [top]")]
        private static void CcEffects(ConCommandArgs args)
        {
            // Example: no argument, "abc" or "0" all give 20, and "5" gives 5.
            int top = args.Count > 0 && int.TryParse(args[0], out int t) && t > 0 ? t : 20;
            foreach (Feature f in Plugin.Instance.Features)
                if (f is ParticlesFeature p) { Debug.Log(p.DumpCounts(top)); return; }
            Debug.Log("ParticlesFeature indisponível.");
        }

        [ConCommand(commandName = "selrivo_spend", flags = ConVarFlags.None,
            helpText = "Compras e ouro gasto por jogador nesta run (precisa de Spend.Enabled).")]
        private static void CcSpend(ConCommandArgs args)
        {
            foreach (Feature f in Plugin.Instance.Features)
                if (f is SpendFeature s) { Debug.Log(f.Enabled ? s.Report() : "Spend desligada (Spend.Enabled=false)."); return; }
            Debug.Log("SpendFeature indisponível.");
        }

        [ConCommand(commandName = "selrivo_progress", flags = ConVarFlags.None,
            helpText = "Nível de dificuldade entre runs e multiplicador da próxima run (Progression).")]
        private static void CcProgress(ConCommandArgs args)
        {
            foreach (Feature f in Plugin.Instance.Features)
                if (f is ProgressionFeature p)
                {
                    // Prints the multiplier with two decimals, for example x1.25.
                    Debug.Log($"Progression {(f.Enabled ? "ligada" : "desligada")}: nível {p.Level}, {p.Runs} runs, orçamento de spawn x{p.CurrentMultiplier:F2}");
                    return;
                }
            Debug.Log("ProgressionFeature indisponível.");
        }

        [ConCommand(commandName = "selrivo_progress_reset", flags = ConVarFlags.None,
            helpText = "Zera o nível de dificuldade entre runs (vale a partir da próxima run).")]
        private static void CcProgressReset(ConCommandArgs args)
        {
            foreach (Feature f in Plugin.Instance.Features)
                if (f is ProgressionFeature p)
                {
                    // Reset is called whether or not the feature is enabled.
                    p.Reset();
                    Debug.Log("Progression: nível zerado (vale na próxima run).");
                    return;
                }
            Debug.Log("ProgressionFeature indisponível.");
        }

        [ConCommand(commandName = "selrivo_probe_begin", flags = ConVarFlags.None,
            helpText = "Inicia uma fase de medição: selrivo_probe_begin <nome>")]
        private static void CcProbeBegin(ConCommandArgs args)
        {
            // CheckArgumentCount ends the command with a console error when no phase name is
            // given, so args[0] is safe to read.
            args.CheckArgumentCount(1);
            Debug.Log(Plugin.Instance.Probe.Begin(args[0]));
        }

        [ConCommand(commandName = "selrivo_probe_label", flags = ConVarFlags.None,
            helpText = "Rotula as janelas automáticas seguintes (ex.: base, c3): selrivo_probe_label <nome>")]
        private static void CcProbeLabel(ConCommandArgs args)
        {
            args.CheckArgumentCount(1);
            // Commas become semicolons before the label is stored, so the stored label never
            // contains a comma.
            Plugin.Instance.Probe.Label = args[0].Replace(',', ';');
            Debug.Log($"Janelas automáticas rotuladas como '{Plugin.Instance.Probe.Label}'.");
        }

        [ConCommand(commandName = "selrivo_probe_end", flags = ConVarFlags.None,
            helpText = "Encerra a fase e grava o CSV.")]
        private static void CcProbeEnd(ConCommandArgs args)
        {
            // End is called with false. Its returned text, including where the CSV went, is
            // logged.
            Debug.Log(Plugin.Instance.Probe.End(false));
        }

        internal static string BuildStatus(Plugin plugin)
        {
            var sb = new System.Text.StringBuilder();
            // The header pairs the mod version with the game version.
            sb.Append("SelriVo v").Append(ModInfo.Version).Append(" | jogo ").Append(Plugin.GameVersion).Append('\n');
            IReadOnlyList<Feature> features = plugin.Features;
            if (features.Count == 0) sb.Append("(nenhuma feature)\n");
            foreach (Feature f in features)
            {
                // Priority order: a shutdown caused by failures comes first, then the live Enabled
                // flag. ConfigEnabled is only consulted for disabled features, to tell a feature
                // turned off in the config from one the config wants on but whose hooks are not
                // registered.
                string state = f.ShutdownByFailures ? "DESLIGADA POR FALHA"
                    : (f.Enabled ? "ligada" : (f.ConfigEnabled ? "desligada (hooks não registrados)" : "desligada por config"));
                sb.Append("- ").Append(f.Name).Append(": ").Append(state).Append(" | falhas ").Append(f.FailureCount).Append('\n');
                // One indented line is written per recorded hook result.
                foreach (string r in f.HookResults) sb.Append("    hook ").Append(r).Append('\n');
            }
            sb.Append(Diag.Report()).Append('\n');
            // TrimEnd drops the trailing newline(s), so the logged report does not end with a
            // blank line.
            return sb.ToString().TrimEnd('\n');
        }
    }
}
