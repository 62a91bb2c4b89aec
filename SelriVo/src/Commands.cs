/*
 * Defines the mod's console commands, registered through RoR2's ConCommand attribute, and prints
 * each result to the Unity log with Debug.Log. Most commands scan Plugin.Instance.Features for the
 * first feature of a given type and print its report or state. Some commands instead drive the
 * overlay, the config reload, the Probe measurement phases, or list the stage's PortalSpawner
 * fields read through reflection. BuildStatus puts the feature states, the hook results and the
 * Diag report into one string, and CcStatus logs that string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SelriVo.Core;
using RoR2;
using UnityEngine;

namespace SelriVo;

/// <summary>Comandos de console do mod.</summary>
internal static class Commands
{
    [ConCommand(commandName = "selrivo_status", helpText = "Lists the mod's features, failures and hooks.")]
    private static void CcStatus(ConCommandArgs args)
    {
        // Plugin.Instance must already be set, because BuildStatus reads plugin.Features straight
        // away.
        Debug.Log(BuildStatus(Plugin.Instance));
    }

    /// <summary>
    /// With ExecuteOnServer, the command runs on the server, and senderMaster is the master of the
    /// player who typed it.
    /// </summary>
    [ConCommand(commandName = "selrivo_drop", flags = ConVarFlags.ExecuteOnServer,
        helpText = "Drops items from your inventory on the ground: selrivo_drop [name] [amount]. With no arguments, lists what can be dropped.")]
    private static void CcDrop(ConCommandArgs args)
    {
        // Only the first DropFeature in Features is used, and any later one is ignored.
        var drop = (DropFeature)Plugin.Instance.Features.FirstOrDefault(f => f is DropFeature);
        // Covers both a missing DropFeature (null from FirstOrDefault) and one that is disabled.
        if (drop is not { Enabled: true })
        {
            Debug.Log(Loc.T("Drop is off (Drop.Enabled=false).", "Drop desligado (Drop.Enabled=false)."));
            return;
        }

        // The arguments are copied into a list so that a trailing amount can be removed before the
        // remaining words are joined back into the name.
        var parts = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            parts.Add(args[i]);
        }

        // The amount stays 1 when no trailing number is given. TryParse also accepts zero and
        // negative values, and those pass unchanged to Execute.
        int amount = 1;
        // A trailing integer counts as the amount only when a name precedes it: "selrivo_drop
        // Soldier Syringe 5" gives name "Soldier Syringe" and amount 5, while "selrivo_drop 3"
        // searches for an item named "3".
        if (parts.Count > 1 && int.TryParse(parts[^1], out int n))
        {
            amount = n;
            // The number is removed so that it does not become part of the item name.
            parts.RemoveAt(parts.Count - 1);
        }

        // Words are rejoined with single spaces; with no arguments the name is empty.
        Debug.Log(drop.Execute(args.senderMaster, string.Join(" ", parts), amount));
    }

    /// <summary>
    /// This command has no amount. Every argument becomes part of the name, and it does not carry
    /// the ExecuteOnServer flag that selrivo_drop has.
    /// </summary>
    [ConCommand(commandName = "selrivo_drop_menu",
        helpText = "Opens the drop items screen with the item already chosen: selrivo_drop_menu [name]")]
    private static void CcDropMenu(ConCommandArgs args)
    {
        var parts = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            parts.Add(args[i]);
        }

        // OpenWith returns a message, and the message is logged.
        Debug.Log(DropMenu.OpenWith(string.Join(" ", parts)));
    }

    [ConCommand(commandName = "selrivo_demo", helpText = "Shows a notice and test markers (tombstone and target) in front of the player for 15 s.")]
    private static void CcDemo(ConCommandArgs args)
    {
        // The Unity bool check treats a missing body and a destroyed body the same way.
        var body = args.senderBody;
        if (!body)
        {
            Debug.Log(Loc.T("SelriVo: join a run first.", "SelriVo: entre em uma run primeiro."));
            return;
        }

        // The tombstone is placed 15 units ahead of the feet along the facing direction, and the
        // target is placed 20 units behind.
        var front = body.footPosition + body.transform.forward * 15f;
        // "demo-tomb" and "demo-target" are the keys that ClearDemo uses to remove these markers.
        // A second demo reuses the same keys, so the first ClearDemo removes the second demo's
        // markers early.
        Overlay.Mark("demo-tomb", front, Loc.T("Test TOMBSTONE", "LÁPIDE de Teste"), new Color(0.95f, 0.85f, 0.35f), 18);
        Overlay.Mark("demo-target", body.footPosition - body.transform.forward * 20f, Loc.T("CONTRACT TARGET", "ALVO DO CONTRATO"), new Color(0.9f, 0.25f, 0.3f), 18);
        Overlay.Banner(Loc.T("DEMO: this is how the tombstone (yellow) and the contract target (red) look.", "DEMO: assim aparecem a lápide (amarela) e o alvo do contrato (vermelho)."), 15f);
        Chat.AddMessage(Loc.T("<color=#e5c07b>SelriVo:</color> on-screen demo for 15 s.", "<color=#e5c07b>SelriVo:</color> demonstração na tela por 15 s."));
        // The coroutine runs on the plugin instance.
        Plugin.Instance.StartCoroutine(ClearDemo());
    }

    private static IEnumerator ClearDemo()
    {
        // Realtime wait, so pausing does not extend the 15 s.
        yield return new WaitForSecondsRealtime(15f);
        // Only the markers are removed here, because the banner was given its own 15 s duration.
        Overlay.Unmark("demo-tomb");
        Overlay.Unmark("demo-target");
    }

    [ConCommand(commandName = "selrivo_reload", helpText = "Reloads the mod's .cfg (Mode, Limit, Factor, bonuses...). Enabled already applies immediately, between matches.")]
    private static void CcReload(ConCommandArgs args)
    {
        // The .cfg is read again first, and then LogIdentity logs the current settings.
        Plugin.Instance.Config.Reload();
        Plugin.Instance.LogIdentity();
        Debug.Log(Loc.T("SelriVo: config reloaded. The [LimitedCalc]/[Multiplier]/[Difficulty] lines in the log show what changed.", "SelriVo: config recarregada. As linhas [LimitedCalc]/[Multiplier]/[Difficulty] no log mostram o que mudou."));
    }

    [ConCommand(commandName = "selrivo_effects", helpText = "Most frequent effects (needs Particles.CountSpawns): selrivo_effects [top]")]
    private static void CcEffects(ConCommandArgs args)
    {
        // Missing, non-numeric or non-positive input falls back to 20.
        int top = args.Count > 0 && int.TryParse(args[0], out int n) && n > 0 ? n : 20;
        // Unlike selrivo_spend, this command does not check Enabled and dumps the counts in any
        // case.
        foreach (var f in Plugin.Instance.Features)
        {
            if (f is ParticlesFeature pf)
            {
                Debug.Log(pf.DumpCounts(top));
                return;
            }
        }
        Debug.Log("ParticlesFeature indisponível.");
    }

    [ConCommand(commandName = "selrivo_spend", helpText = "Purchases and gold spent per player in this run (needs Spend.Enabled).")]
    private static void CcSpend(ConCommandArgs args)
    {
        foreach (var f in Plugin.Instance.Features)
        {
            if (f is SpendFeature sf)
            {
                // A disabled feature reports that it is off instead of printing a report.
                Debug.Log(f.Enabled ? sf.Report() : "Spend desligada (Spend.Enabled=false).");
                return;
            }
        }
        Debug.Log("SpendFeature indisponível.");
    }

    [ConCommand(commandName = "selrivo_progress", helpText = "Difficulty level between runs and next run multiplier (Progression).")]
    private static void CcProgress(ConCommandArgs args)
    {
        foreach (var f in Plugin.Instance.Features)
        {
            if (f is ProgressionFeature pf)
            {
                // F2 prints the multiplier with two decimals, for example x1.25.
                Debug.Log(Loc.T($"Progression {(f.Enabled ? "on" : "off")}: level {pf.Level}, {pf.Runs} runs, spawn budget x{pf.CurrentMultiplier:F2}", $"Progression {(f.Enabled ? "ligada" : "desligada")}: nível {pf.Level}, {pf.Runs} runs, orçamento de spawn x{pf.CurrentMultiplier:F2}"));
                return;
            }
        }
        Debug.Log("ProgressionFeature indisponível.");
    }

    [ConCommand(commandName = "selrivo_progress_reset", helpText = "Resets the difficulty level between runs (applies from the next run).")]
    private static void CcProgressReset(ConCommandArgs args)
    {
        foreach (var f in Plugin.Instance.Features)
        {
            if (f is ProgressionFeature pf)
            {
                // The reset runs whether the feature is enabled or not.
                pf.Reset();
                Debug.Log(Loc.T("Progression: level reset (applies next run).", "Progression: nível zerado (vale na próxima run)."));
                return;
            }
        }
        Debug.Log("ProgressionFeature indisponível.");
    }

    [ConCommand(commandName = "selrivo_probe_begin", helpText = "Starts a measurement phase: selrivo_probe_begin <name>")]
    private static void CcProbeBegin(ConCommandArgs args)
    {
        // Rejects the command when the name is missing.
        args.CheckArgumentCount(1);
        // Only the first argument becomes the phase name, and any later words are ignored.
        Debug.Log(Plugin.Instance.Probe.Begin(args[0]));
    }

    [ConCommand(commandName = "selrivo_probe_label", helpText = "Labels the following automatic windows (e.g. base, c3): selrivo_probe_label <name>")]
    private static void CcProbeLabel(ConCommandArgs args)
    {
        args.CheckArgumentCount(1);
        // The probe writes CSV, and a comma in the label would split the field.
        Plugin.Instance.Probe.Label = args[0].Replace(',', ';');
        Debug.Log($"Janelas automáticas rotuladas como '{Plugin.Instance.Probe.Label}'.");
    }

    [ConCommand(commandName = "selrivo_probe_end", helpText = "Ends the phase and writes the CSV.")]
    private static void CcProbeEnd(ConCommandArgs args)
    {
        // End's returned text is logged.
        Debug.Log(Plugin.Instance.Probe.End(false));
    }

    [ConCommand(commandName = "selrivo_portals", helpText = "Lists the portal spawners of the current stage (card, chance, conditions, will spawn).")]
    private static void CcPortals(ConCommandArgs args)
    {
        // Both the run and the stage must exist, which rules out menus and the lobby.
        var run = Run.instance;
        var stage = Stage.instance;
        if (!run || !stage)
        {
            Debug.Log(Loc.T("SelriVo: join a run first.", "SelriVo: entre em uma run primeiro."));
            return;
        }

        var sb = new StringBuilder();
        // Stage is clears + 1, so the first stage prints 1; without a sceneDef it prints "?" and
        // order -1.
        sb.Append($"[Portais] estágio {run.stageClearCount + 1} ({(stage.sceneDef ? stage.sceneDef.cachedName : "?")}, ordem {(stage.sceneDef ? stage.sceneDef.stageOrder : -1)}), loop {run.loopClearCount}\n");
        // The teleporter line is skipped on stages that have no teleporter.
        var tp = TeleporterInteraction.instance;
        if (tp)
        {
            var sec = tp.sceneExitController;
            // The destination falls back in order: first the exit controller's destinationScene,
            // then run.nextStageScene, then "?".
            sb.Append($"  teleportador {tp.name}: MS {tp.shouldAttemptToSpawnMSPortal}, loja {tp.shouldAttemptToSpawnShopPortal}, dourado {tp.shouldAttemptToSpawnGoldshoresPortal}, próximo estágio {(sec ? sec.useRunNextStageScene.ToString() : "?")} -> {(sec && sec.destinationScene ? sec.destinationScene.cachedName : run.nextStageScene ? run.nextStageScene.cachedName : "?")}\n");
        }

        // Every spawner reports the same fixed list of private field names.
        var type = typeof(PortalSpawner);
        var fields = new[] { "spawnChance", "minStagesCleared", "requiredExpansion", "requiredEventFlag", "bannedEventFlag", "validStages", "invalidStages", "validStageTiers", "registerSelfToPortalRemotelyOnActivation" };
        // The portal list comes from Unity's FindObjectsOfType, so it holds only the active
        // PortalSpawner objects in loaded scenes.
        var spawners = UnityEngine.Object.FindObjectsOfType<PortalSpawner>();
        if (spawners.Length == 0)
        {
            sb.Append("  nenhum PortalSpawner\n");
        }

        foreach (var sp in spawners)
        {
            // The card prints "-" when a spawner has no PortalSpawnCard.
            sb.Append($"  {sp.name}: card {(sp.PortalSpawnCard ? sp.PortalSpawnCard.name : "-")}, vai nascer {sp.WillSpawn}");
            foreach (var fn in fields)
            {
                // Private fields are read by name; a field that does not exist yields null and
                // prints "-".
                var v = type.GetField(fn, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(sp);
                // Arrays print as [a,b], destroyed Unity objects as "-", and null as "-".
                sb.Append($", {fn}={(v is System.Array a ? $"[{string.Join(",", a.Cast<object>())}]" : v is UnityEngine.Object o ? (o ? o.name : "-") : v ?? "-")}");
            }

            // Each spawner gets its own line, and the final newline is trimmed when the text is
            // logged.
            sb.Append('\n');
        }

        Debug.Log(sb.ToString().TrimEnd('\n'));
    }

    /// <summary>
    /// BuildStatus only builds text and changes no state: a version header, one line per feature
    /// with its hooks indented below it, then the Diag report.
    /// </summary>
    internal static string BuildStatus(Plugin plugin)
    {
        var sb = new StringBuilder();
        sb.Append($"SelriVo v{ModInfo.Version} | jogo {Plugin.GameVersion}\n");
        // plugin and its Features list must be non-null, since Count is read without a check.
        var features = plugin.Features;
        if (features.Count == 0)
        {
            sb.Append("(nenhuma feature)\n");
        }

        foreach (var f in features)
        {
            // Order matters: a shutdown from failures wins over Enabled, and ConfigEnabled without
            // Enabled means the hooks were never registered.
            string state = f.ShutdownByFailures ? "DESLIGADA POR FALHA"
                : f.Enabled ? "ligada"
                : f.ConfigEnabled ? "desligada (hooks não registrados)"
                : "desligada por config";
            // The failure count is printed next to every state, including features that are on.
            sb.Append($"- {f.Name}: {state} | falhas {f.FailureCount}\n");
            foreach (var hook in f.HookResults)
            {
                // Each hook result is printed with its own string form, one per line.
                sb.Append($"    hook {hook}\n");
            }
        }

        // Appended even when there are no features; the final newline is trimmed below.
        sb.Append(Diag.Report()).Append('\n');
        // For example, with one feature and no hooks, the result is the header line, the feature
        // line and the Diag report, with no trailing newline.
        return sb.ToString().TrimEnd('\n');
    }
}
