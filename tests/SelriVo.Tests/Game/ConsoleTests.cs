/*
 * Integration tests for the mod's console commands, screens, settings file and diagnostics. Most
 * tests type lines into the shared game fixture with game.Run and match the text it returns. Tests
 * that need a fresh settings file, or that watch startup and shutdown, start the host as a
 * separate process in a temporary folder. Tests that change the shared settings file or a config
 * entry restore it in finally blocks. The later tests in the "game" collection depend on seeing
 * the original values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using SelriVo.Host;
using Xunit;

namespace SelriVo.Tests.Game;

/// <summary>Console commands, screens, settings and diagnostics (issue 10).</summary>
[Collection("game")]
public class ConsoleTests(Game game)
{
    /// <summary>
    /// The settings file the shared host loaded, inside the mod loader's config folder.
    /// </summary>
    static string CfgPath => Path.Combine(Paths.ConfigPath, "com.velbetia.selrivo.cfg");

    /// <summary>Sets "Key = value" of [section] in the .cfg text.</summary>
    static string Set(string cfg, string section, string key, string value)
        => new Regex($@"(\[{Regex.Escape(section)}\][^\[]*?\n{key} = )[^\n]*").Replace(cfg, "${1}" + value, 1);

    /// <summary>
    /// Runs the host as its own process in <paramref name="dir"/>: a string is typed as a line, an
    /// int waits that many ms, an Action runs in between. Returns what the host printed.
    /// </summary>
    static string HostProcess(string dir, params object[] steps)
    {
        // Standard input and output are redirected with no shell, so lines can be typed into the
        // host and everything it prints can be captured.
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(GameHost).Assembly.Location}\"")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        var output = new StringBuilder();
        using var p = Process.Start(psi)!;
        // Output events arrive on another thread, so the builder is only touched under its lock.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Asynchronous reading starts before any step so the host never stalls on a full output
        // pipe.
        p.BeginOutputReadLine();
        foreach (var step in steps)
        {
            // Each line is flushed at once so the host sees it before the next step runs.
            if (step is string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }
            else if (step is int ms) Thread.Sleep(ms);
            else ((Action)step)();
        }
        // Closing input leaves the host nothing more to read. It must exit within 60 s or the
        // assertion fails.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000), "host did not exit");
        // The wait without a timeout also waits for the asynchronous output events to finish. Only
        // after that does the builder hold every line.
        p.WaitForExit();
        lock (output) return output.ToString();
    }

    static string NewFolder()
    {
        // A unique temporary folder per call, so separate host runs never share settings or
        // heartbeat files.
        var dir = Path.Combine(Path.GetTempPath(), "selrivo-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        return dir;
    }

    [Fact]
    public void StatusEndsWithTheDiagnosticsReportCountingGameErrors()
    {
        // Reads the count of new game errors and the separate PushPickupNotification count. The |$
        // alternative makes the second group empty when that count is missing, and an empty group
        // counts as 0.
        static (int unknown, int noise) Counts(string s) => (
            int.Parse(Regex.Match(s, @"erros do jogo: (\d+) novos").Groups[1].Value),
            int.Parse(Regex.Match(s, @"PushPickupNotification=(\d+)|$").Groups[1].Value is { Length: > 0 } n ? n : "0"));
        // A baseline, since earlier tests may already have logged errors.
        var before = Counts(game.Run("selrivo_status"));
        // The random GUID makes this error text one never seen before.
        UnityEngine.Debug.LogError("Bridge " + Guid.NewGuid() + " fell");
        UnityEngine.Debug.LogError("NullReferenceException in PushPickupNotification");
        // Warnings must not be counted as game errors.
        UnityEngine.Debug.LogWarning("a warning is no game error");

        var status = game.Run("selrivo_status");
        // Carriage returns are removed so the patterns can use \n alone.
        Assert.Contains($"] SelriVo v{ModInfo.Version} | jogo {Plugin.GameVersion}\n- Probe: ", status.Replace("\r", ""));
        Assert.Matches(@"- Tempest: ligada \| falhas 0\n(    hook .*\n)+Diagnóstico:\n  ouro: ", status.Replace("\r", ""));
        // Each count rises by exactly one: the new error in the first and the known noise in the
        // second. The warning adds nothing.
        Assert.Equal((before.unknown + 1, before.noise + 1), Counts(status));
    }

    [Fact]
    public void SettingsFileMigratesItsVersionAndFloorsMaxFailures()
    {
        var dir = NewFolder();
        var cfg = Path.Combine(dir, "BepInEx", "config", "com.velbetia.selrivo.cfg");
        // An old version 2 file with MaxFailures 3, below the minimum, and Spend switched off.
        File.WriteAllText(cfg, "[General]\n\nMaxFailures = 3\n\nConfigVersion = 2\n\n[Spend]\n\nEnabled = false\n");

        var output = HostProcess(dir, "selrivo_status", "quit");

        // The value below the minimum is raised to 50 and reported. The version step is announced.
        Assert.Contains("General.MaxFailures=3 inválido (mínimo 50); usando 50.", output);
        Assert.Contains("General.ConfigVersion=2 -> 3: as features migram as chaves que mudaram.", output);
        Assert.Contains("- Spend: desligada por config | falhas 0", output);
        var text = File.ReadAllText(cfg);
        // The corrected and migrated values are written back to the file.
        Assert.Equal("50", Regex.Match(text, @"\nMaxFailures = (\d+)").Groups[1].Value);
        Assert.Equal("3", Regex.Match(text, @"\nConfigVersion = (\d+)").Groups[1].Value);
        // A user's false survives migration. The entry gains its description, type and default
        // lines above it.
        Assert.Matches(@"\[Spend\]\n\n## Spending per player: [^\n]*\n# Setting type: Boolean\n# Default value: true\nEnabled = false\n", text);
        // Every entry is written under its English description, type and default.
        Assert.DoesNotMatch(@"\n## [^\n]*[ãõç]", text);
        var entries = Regex.Matches(text, @"\n(\w+) = ").Count;
        // Every key line must follow its full comment block. If the counts differ, some entry was
        // written without one.
        Assert.Equal(entries, Regex.Matches(text, @"\n## [^\n]+\n# Setting type: \w+\n# Default value: [^\n]*\n(# [^\n]*\n)*\w+ = ").Count);
        // The file holds exactly the plugin's entries, no more and no fewer.
        Assert.Equal(Plugin.Instance.Config.Count, entries);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The smallest Feature possible: enabling and disabling do nothing, there is no on/off entry,
    /// and Throw reports one failure through Fail.
    /// </summary>
    sealed class Flaky(Cfg cfg) : Feature("Flaky", cfg, new ManualLogSource("Flaky"), (ConfigEntry<bool>)null)
    {
        protected override void OnEnable() { }
        protected override void OnDisable() { }
        public void Throw() => Fail(new InvalidOperationException("boom"));
    }

    [Fact]
    public void FeatureTurnsItselfOffAtMaxFailures()
    {
        // The plugin's own settings file: General.MaxFailures as the host loaded it.
        var cfg = new Cfg(Plugin.Instance.Config, new ManualLogSource("test"));
        var flaky = new Flaky(cfg);
        flaky.Enable();
        // Starting at 1 gives MaxFailures − 1 failures, one short of the limit.
        for (int i = 1; i < cfg.MaxFailures; i++)
            flaky.Throw();
        Assert.True(flaky.Enabled);
        // The failure that reaches the limit switches the feature off.
        flaky.Throw();
        Assert.False(flaky.Enabled);
        Assert.True(flaky.ShutdownByFailures);
        // The loaded MaxFailures is 50, so the count stops there.
        Assert.Equal(50, flaky.FailureCount);
        // After a shutdown by failures, Enable does not turn the feature back on.
        flaky.Enable();
        Assert.False(flaky.Enabled);
    }

    [Fact]
    public void ReloadAppliesEditedValuesAndSwitchesAFeature()
    {
        var original = File.ReadAllText(CfgPath);
        try
        {
            // Three edits: Multiplier 3, Spend off, and MaxFailures 10, which is below the
            // minimum.
            File.WriteAllText(CfgPath, Set(Set(Set(original, "Multiplier", "Value", "3"), "Spend", "Enabled", "false"), "General", "MaxFailures", "10"));
            // Reload, then show status, try spending, and pick up one Hoof under the new
            // multiplier.
            var log = game.Run("selrivo_reload", "selrivo_status", "selrivo_spend", "run_begin", "pickup Hoof");
            Assert.Contains("[Multiplier] Value=3,", log);
            Assert.Equal("50", Regex.Match(File.ReadAllText(CfgPath), @"\nMaxFailures = (\d+)").Groups[1].Value); // the corrected value is written back
            Assert.Contains("Spend: desligada em jogo", log);
            Assert.Contains("- Spend: desligada por config | falhas 0", log);
            Assert.Contains("Spend desligada (Spend.Enabled=false).", log);
            var inventory = PlayerCharacterMasterController.instances[0].master.inventory;
            // One pickup with the multiplier at 3 gives 3 copies.
            Assert.Equal(3, inventory.GetItemCount(ItemCatalog.FindItemIndex("Hoof")));
            game.Run("run_end");

            // Restoring the text and reloading must switch Spend back on in the running game.
            File.WriteAllText(CfgPath, original);
            log = game.Run("selrivo_reload", "selrivo_status");
            Assert.Contains("Spend: ligada em jogo", log);
            Assert.Contains("- Spend: ligada | falhas 0", log);
        }
        finally
        {
            // Runs even after a failed assertion. The shared host ends any run and reloads the
            // original values.
            File.WriteAllText(CfgPath, original);
            game.Run("run_end", "selrivo_reload");
        }
    }

    [Fact]
    public void DemoShowsTheNoticeAndMarkersFor15Seconds()
    {
        // The demo markers only exist inside a run.
        var shown = game.Run("run_begin", "selrivo_demo", "screen");
        Assert.Contains("on-screen demo for 15 s.", shown);
        Assert.Contains("DEMO: this is how the tombstone (yellow) and the contract target (red) look.", shown);
        // The tombstone is 15 m ahead of the player (in view); the target 20 m behind (clamped to the edge).
        Assert.Matches(@"▼ Test TOMBSTONE \(\d+ m\)", shown);
        Assert.Matches(@"◆ CONTRACT TARGET \(\d+ m\)", shown);
        // At 14 s the 15 s demo is still showing.
        var later = game.Run("wait 14", "screen");
        Assert.Contains("Test TOMBSTONE", later);
        // At 16 s it has ended and every marker is gone.
        later = game.Run("wait 2", "screen", "run_end");
        Assert.DoesNotContain("DEMO:", later);
        Assert.DoesNotContain("TOMBSTONE", later);
        Assert.DoesNotContain("CONTRACT TARGET", later);
    }

    [Fact]
    public void PortalsListsTheStageSpawners()
    {
        // Outside a run the command only asks the player to join one.
        Assert.Contains("SelriVo: join a run first.", game.Run("selrivo_portals"));
        var log = game.Run("run_begin", "next_stage", "selrivo_portals");
        // The stage and spawners are read before run_end destroys them.
        var stage = Stage.instance.sceneDef;
        var spawners = UnityEngine.Object.FindObjectsOfType<PortalSpawner>();
        game.Run("run_end");

        Assert.Contains($"[Portais] estágio 2 ({stage.cachedName}, ordem {stage.stageOrder}), loop 0", log);
        Assert.NotEmpty(spawners);
        // Every spawner object present must appear in the listing with its card and spawn
        // settings.
        foreach (var sp in spawners)
            Assert.Matches($@"  {Regex.Escape(sp.name)}: card {Regex.Escape(sp.PortalSpawnCard.name)}, vai nascer {sp.WillSpawn}, spawnChance=[\d.]+, minStagesCleared=\d+, .*validStageTiers=\[[\d,]*\], registerSelfToPortalRemotelyOnActivation=(True|False)", log);
    }

    [Fact]
    public void ProbeWritesAutomaticAndManualWindows()
    {
        // The probe writes its CSV in the mod loader's root folder.
        var csv = Path.Combine(Paths.BepInExRootPath, "selrivo-probe.csv");
        var enabled = Plugin.Instance.Config["General", "ProbeEnabled"];
        try
        {
            // The probe is off unless this entry is set. The finally block turns it off again.
            enabled.BoxedValue = true;
            // 31 s after the run starts, the automatic 30 s window has closed. A 2 s manual window
            // follows.
            var log = game.Run("selrivo_probe_label win,a", "run_begin", "wait 31", "selrivo_probe_begin manual1", "wait 2", "selrivo_probe_end");
            // The comma in the label is stored as a semicolon so it cannot split a CSV column.
            Assert.Contains("Janelas automáticas rotuladas como 'win;a'.", log);
            // The automatic window is closed on a background thread: its CSV row, then its log line,
            // land when that finishes, maybe after these commands' output was taken. The loader's
            // log file keeps the line whenever it comes.
            string Auto()
            {
                // The logger still has the file open for writing, so it is opened with ReadWrite
                // sharing.
                using var r = new StreamReader(new FileStream(Logger.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return Regex.Match(log + r.ReadToEnd(), @"\[Probe\] Fase '(win;a-\d+)': 30\.0s, 1501 frames, média 20\.00 ms").Groups[1].Value;
            }
            var auto = Auto();
            // Polls for up to 200 × 50 ms = 10 s for the background window's log line.
            for (int i = 0; i < 200 && auto.Length == 0; i++) { Thread.Sleep(50); auto = Auto(); }
            Assert.NotEmpty(auto);
            Assert.Matches(@"Fase 'manual1': 2\.\ds, 10\d frames, média 20\.00 ms, p95 20\.00 ms .* -> .*selrivo-probe\.csv", log);
            var lines = File.ReadAllLines(csv);
            Assert.StartsWith("utc,game_version,mod_version,phase,duration_s,frames,mean_ms,p95_ms,", lines[0]);
            Assert.Contains(lines, l => l.Contains($",{ModInfo.Version},{auto},30.0,1501,20.000,20.000,"));
            Assert.Contains(lines, l => Regex.IsMatch(l, @",manual1,2\.\d,10\d,20\.000,20\.000,"));
            // Every row has 27 columns. A comma left in the label would add one.
            Assert.All(lines, l => Assert.Equal(27, l.Split(',').Length));
        }
        finally
        {
            // The label goes back to auto even after a failed assertion.
            game.Run("run_end", "selrivo_probe_label auto");
            enabled.BoxedValue = false;
        }
    }

    [Fact]
    public void DiagnosticsWatchHeartbeatAndStageSummary()
    {
        var dir = NewFolder();
        var beat = Path.Combine(dir, "BepInEx", "selrivo-heartbeat.txt");
        // An old heartbeat left in place looks like a session that never closed, which the host
        // must report at startup.
        File.WriteAllText(beat, "2020-01-01 00:00:00 | estágio velho");
        string during = "";

        // No line is typed during the stage: the game stops updating until the watchdog's heartbeat
        // (every 5 s from its own thread, just before its stall check) shows a gap of 3 s or more.
        var output = HostProcess(dir, "run_begin", (Action)(() =>
        {
            // Polls for up to 300 × 100 ms = 30 s. It stops once the heartbeat shows the last
            // frame 3 s or more ago (one digit 3–9, or two digits).
            for (int i = 0; i < 300 && !Regex.IsMatch(during, @"\| estágio \w+ \| último frame há ([3-9]|\d\d)"); i++)
            {
                Thread.Sleep(100);
                // The host may be rewriting the file, so a read that fails is simply retried.
                try { during = File.ReadAllText(beat); } catch (IOException) { }
            }
        }), "next_stage", "quit");

        Assert.Contains("[Vigia] a sessão anterior não fechou normalmente (travou ou foi encerrada à força). Último sinal: 2020-01-01 00:00:00 | estágio velho", output);
        // The stage name from the summary line is reused to check what the heartbeat wrote.
        var stage = Regex.Match(output, @"\[Estágio\] (\w+) concluído: \d+ s \| pior frame \d+ ms \| abates 0 \| monstros pico \d+ \|").Groups[1].Value;
        Assert.NotEmpty(stage);
        Assert.Matches($@"^\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d \| estágio {stage} \| último frame há [3-9]\.\d s", during);
        Assert.Matches(@"\[Vigia\] jogo sem atualizar há [3-6] s \(monstros ~\d+", output);
        // On a normal quit the heartbeat file is deleted.
        Assert.False(File.Exists(beat), "a clean exit removes the heartbeat");
        Directory.Delete(dir, true);
    }

    [Fact]
    public void StatsKeyCyclesBarTableAndClosed()
    {
        try
        {
            // The first F8 press shows the compact bar with health/max, move speed and damage.
            var bar = game.Run("run_begin tm", "key F8", "wait 0.1", "screen");
            var body = PlayerCharacterMasterController.instances[0].master.GetBody();
            Assert.Contains($"{body.healthComponent.health:0}/{body.maxHealth:0}\n{body.moveSpeed:0.#}\n{body.damage:0}\n", bar.Replace("\r", ""));
            Assert.DoesNotContain("PLAYERS IN THE RUN", bar);

            // The second press opens the full player table with the Tempest section.
            var table = game.Run("key F8", "screen");
            Assert.Contains($"PLAYERS IN THE RUN\n{Util.GetBestMasterName(body.master)}\nHealth:\n{body.healthComponent.health:0}/{body.maxHealth:0}\n", table.Replace("\r", ""));
            Assert.Contains("TEMPEST\nMonsters ", table.Replace("\r", ""));
            Assert.Contains("F8 closes", table);

            // The third press closes everything, so F8 cycles through three states.
            var closed = game.Run("key F8", "screen");
            Assert.DoesNotContain("PLAYERS IN THE RUN", closed);
            Assert.DoesNotContain($"{body.healthComponent.health:0}/{body.maxHealth:0}\n", closed.Replace("\r", ""));

            // Two more presses go through the bar and reach the table again.
            Assert.Contains("PLAYERS IN THE RUN", game.Run("key F8", "key F8", "screen"));
            Assert.DoesNotContain("PLAYERS IN THE RUN", game.Run("run_end", "screen"));
            // A new run starts closed. The display state does not carry over from the last run.
            Assert.DoesNotContain("PLAYERS IN THE RUN", game.Run("run_begin", "wait 0.1", "screen"));
        }
        finally
        {
            game.Run("run_end");
        }
    }

    [Fact]
    public void OptionsMenuShowsEverySettingsEntry()
    {
        var listing = game.Run("mod_options").Replace("\r", "");
        // The menu key itself is not listed among the options.
        var keys = Plugin.Instance.Config.Keys.Where(k => k.Key != "MenuKey").ToList();
        Assert.Contains($"== SelriVo (com.velbetia.selrivo) — {keys.Count} options, icon set", listing);
        // Each section is a [name] line followed by lines indented with two spaces.
        var sections = Regex.Matches(listing, @"^\[(.+)\]\n((?:  .*\n?)*)", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        foreach (var def in keys)
        {
            var entry = Plugin.Instance.Config[def];
            // Each setting type has its own kind of field. Types other than the four listed are
            // shown as Choice.
            var kind = entry.SettingType == typeof(bool) ? "CheckBox" : entry.SettingType == typeof(int) ? "IntField"
                : entry.SettingType == typeof(float) ? "FloatField" : entry.SettingType == typeof(string) ? "StringInputField" : "Choice";
            Assert.Contains($"  {def.Key} ({kind}) = ", sections[def.Section]);
        }
        // Settings that only apply after a restart carry the [restart] tag.
        Assert.Contains("  ProbeEmptyHook (CheckBox) = false [restart] — Probe test:", sections["General"]);
        Assert.Contains("  ScalingValue (FloatField) = 3.5 [restart]", sections["Tempest"]);
    }
}
